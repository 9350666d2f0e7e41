/*
 * Binds the firewall manager COM interface, exposing only LocalPolicy, which leads to the policy
 * interface.
 */
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
	[ComImport]
	[Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2")]
	public interface INetFwMgr
	{
		[DispId(1)]
		INetFwPolicy LocalPolicy { [return: MarshalAs(UnmanagedType.Interface)][DispId(1)] get; }
	}
}
