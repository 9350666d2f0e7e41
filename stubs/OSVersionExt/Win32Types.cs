// Stand-in for the rest of the OSVersionExt library: the native types that its IWin32API names.
using System.Runtime.InteropServices;

namespace OSVersionExt.Win32API
{
    /// <summary>
    /// The native OSVERSIONINFOEXW structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVERSIONINFOEX
    {
        public int dwOSVersionInfoSize;
        public int dwMajorVersion;
        public int dwMinorVersion;
        public int dwBuildNumber;
        public int dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;
        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public SuiteMask wSuiteMask;
        public ProductType wProductType;
        public byte wReserved;
    }

    /// <summary>
    /// GetSystemMetrics indexes.
    /// </summary>
    public enum SystemMetric
    {
        SM_SERVERR2 = 89
    }
}
