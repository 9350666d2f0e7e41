/*
 * Lists recognised Windows releases with fixed numeric values; Unknown is zero, so a
 * default-initialised value means no release was identified.
 */
namespace OSVersionExtension
{
	public enum OperatingSystem
	{
		Unknown = 0,
		Windows2000 = 1,
		WindowsXP = 2,
		WindowsXPProx64 = 3,
		WindowsHomeServer = 4,
		WindowsServer2003 = 5,
		WindowsServer2003R2 = 6,
		WindowsVista = 7,
		WindowsServer2008 = 8,
		WindowsServer2008R2 = 9,
		Windows7 = 10,
		WindowsServer2012 = 11,
		Windows8 = 12,
		Windows81 = 13,
		WindowsServer2012R2 = 14,
		WindowsServer20162019 = 15,
		Windows10 = 16
	}
}
