/*
 * Declares an interface over RtlGetVersion and GetSystemMetrics, plus the enums their results use:
 * the NTSTATUS success code, suite flags and product types.
 */
using System;

namespace OSVersionExt.Win32API
{
	public interface IWin32API
	{
		NTSTATUS RtlGetVersion(ref OSVERSIONINFOEX versionInfo);

		int GetSystemMetrics(SystemMetric smIndex);
	}

	public enum NTSTATUS : uint
	{
		STATUS_SUCCESS = 0
	}

	/// <summary>
	/// These values combine with bitwise OR, so one mask can hold several suites at once.
	/// </summary>
	[Flags]
	public enum SuiteMask : ushort
	{
		VER_SUITE_SMALLBUSINESS = 0x0001,
		VER_SUITE_ENTERPRISE = 0x0002,
		VER_SUITE_BACKOFFICE = 0x0004,
		VER_SUITE_TERMINAL = 0x0010,
		VER_SUITE_SMALLBUSINESS_RESTRICTED = 0x0020,
		VER_SUITE_EMBEDDEDNT = 0x0040,
		VER_SUITE_DATACENTER = 0x0080,
		VER_SUITE_SINGLEUSERTS = 0x0100,
		VER_SUITE_PERSONAL = 0x0200,
		VER_SUITE_BLADE = 0x0400,
		VER_SUITE_WH_SERVER = 0x08000,
		VER_SUITE_STORAGE_SERVER = 0x2000,
		VER_SUITE_COMPUTE_SERVER = 0x4000
	}

	/// <summary>
	/// Backed by a byte to match the one-byte product type field of OSVERSIONINFOEX.
	/// </summary>
	public enum ProductType : byte
	{
		Workstation = 0x0001,
		DomainController = 0x0002,
		Server = 0x0003
	}
}
