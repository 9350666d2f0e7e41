using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	/// <summary>
	/// COM binding to a firewall profile; only FirewallEnabled is used. Type is declared so that
	/// FirewallEnabled takes its own place in the interface's vtable.
	/// </summary>
	[ComImport]
	[Guid("174A0DDA-E9F9-449D-993B-21AB667CA456")]
	public interface INetFwProfile
	{
		[DispId(1)]
		int Type { [DispId(1)] get; }

		[DispId(2)]
		bool FirewallEnabled { [DispId(2)] get; [param: In] [DispId(2)] set; }
	}
}
