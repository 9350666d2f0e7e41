/*
 * Binds the firewall policy COM interface; CurrentProfile returns the active profile whose enabled
 * state is read.
 */
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	[ComImport]
	[Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC")]
	public interface INetFwPolicy
	{
		[DispId(1)]
		INetFwProfile CurrentProfile { [return: MarshalAs(UnmanagedType.Interface)][DispId(1)] get; }
	}
}
