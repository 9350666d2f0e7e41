using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	/// <summary>
	/// COM binding to a firewall profile; only FirewallEnabled is used.
	/// </summary>
	[ComImport]
	[Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
	public interface INetFwProfile
	{
		[DispId(2)]
		bool FirewallEnabled { [DispId(2)] get; [param: In] [DispId(2)] set; }
	}
}
