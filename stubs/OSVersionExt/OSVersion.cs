// Stand-in for the rest of the OSVersionExt library, which no package registry serves: the members
// PCReporter calls, reading the Windows version through the library's own IRegistry and
// IEnvironment providers (HKLM SOFTWARE\Microsoft\Windows NT\CurrentVersion).
using System;
using OSVersionExt;
using OSVersionExt.Environment;
using OSVersionExt.MajorVersion10;
using OSVersionExt.Registry;

namespace OSVersionExtension
{
    public static class OSVersion
    {
        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        private static readonly IRegistry registry = new RegistryProviderDefault();
        private static readonly IEnvironment environment = new EnvironmentProvider();

        public static bool Is64BitOperatingSystem => environment.Is64BitOperatingSystem();

        /// <summary>
        /// InstallationType is "Client" on workstations and "Server" or "Server Core" on servers.
        /// </summary>
        public static bool IsWorkstation => "Client".Equals(registry.GetValue(CurrentVersionKey, "InstallationType", null));

        public static bool IsServer => registry.GetValue(CurrentVersionKey, "InstallationType", null)?.ToString().StartsWith("Server") ?? false;

        /// <summary>
        /// Windows 10 and later keep the version in CurrentMajorVersionNumber and
        /// CurrentMinorVersionNumber, older versions in CurrentVersion ("6.3").
        /// </summary>
        public static VersionInfo GetOSVersion()
        {
            var major = registry.GetValue(CurrentVersionKey, "CurrentMajorVersionNumber", null);
            var minor = registry.GetValue(CurrentVersionKey, "CurrentMinorVersionNumber", null);
            if (major == null)
            {
                var parts = (registry.GetValue(CurrentVersionKey, "CurrentVersion", "0.0")?.ToString() ?? "0.0").Split('.');
                major = parts[0];
                minor = parts.Length > 1 ? parts[1] : "0";
            }
            var build = registry.GetValue(CurrentVersionKey, "CurrentBuildNumber", "0") ?? "0";
            return new VersionInfo(Convert.ToInt32(major), Convert.ToInt32(minor), Convert.ToInt32(build));
        }

        public static OperatingSystem GetOperatingSystem()
        {
            var version = GetOSVersion().Version;
            var server = IsServer;
            return (version.Major, version.Minor) switch
            {
                (10, _) => server ? OperatingSystem.WindowsServer20162019 : OperatingSystem.Windows10,
                (6, 3) => server ? OperatingSystem.WindowsServer2012R2 : OperatingSystem.Windows81,
                (6, 2) => server ? OperatingSystem.WindowsServer2012 : OperatingSystem.Windows8,
                (6, 1) => server ? OperatingSystem.WindowsServer2008R2 : OperatingSystem.Windows7,
                (6, 0) => server ? OperatingSystem.WindowsServer2008 : OperatingSystem.WindowsVista,
                (5, 2) => server ? OperatingSystem.WindowsServer2003 : OperatingSystem.WindowsXPProx64,
                (5, 1) => OperatingSystem.WindowsXP,
                (5, 0) => OperatingSystem.Windows2000,
                _ => OperatingSystem.Unknown
            };
        }
    }
}
