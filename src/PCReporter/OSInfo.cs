using Microsoft.Win32;
using PCReporter.Common.Enums;
using PCReporter.Services.Logging;
using System;

namespace PCReporter
{
    /// <summary>
    /// OS Information. This class is incomplete, and only covers the basic attributes.
    /// Uses UAP's registry class for various details
    /// Reference: https://github.com/dotnet/UAP/blob/master/src/Microsoft.Win32.Registry/RegistryKey.cs
    /// </summary>
    public class OSInfo
    {
        /// <summary>
        /// The platform of the host operating system.
        /// </summary>
        public readonly string platform;

        /// <summary>
        /// The version of the host operating system, as a string.
        /// </summary>
        public readonly string version;

        /// <summary>
        /// The major number of the version of the host operating system.
        /// </summary>
        public readonly int versionMajor;

        /// <summary>
        /// The minor number of the version of the host operating system.
        /// </summary>
        public readonly int versionMinor;

        /// <summary>
        /// The service pack of the host operating system.
        /// </summary>
        public readonly string servicePack;

        /// <summary>
        /// The build number of the host operating system.
        /// </summary>
        public readonly string build;

        /// <summary>
        /// The edition of the host operating system.
        /// </summary>
        public readonly string edition;

        /// <summary>
        /// All registry reads run here, so constructing an instance logs three messages. It throws
        /// if the CurrentVersion key or its UBR value is missing.
        /// </summary>
        public OSInfo()
        {
            // Platform and major/minor come from Environment.OSVersion. Version, build and edition
            // come from the registry. The two sources are read independently.
            OperatingSystem osInfo = Environment.OSVersion;

            this.platform = osInfo.Platform.ToString();
            this.version = GetVersion();
            this.versionMajor = osInfo.Version.Major;
            this.versionMinor = osInfo.Version.Minor;
            this.build = GetBuild();
            this.edition = GetEdition();
        }

        /// <summary>
        /// Gets the current build
        /// </summary>
        /// <returns>Build</returns>
        public string GetBuild()
        {
            LoggingService.Instance.Info("Retrieving OS Build from registry");

            using RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            // UBR is not null-checked before ToString, so this value must exist.
            string UBR = key.GetValue("UBR").ToString();
            // CurrentBuild 19045 and UBR 3803 give "19045.3803". An absent CurrentBuild leaves the
            // result starting with the dot.
            return key.GetValue("CurrentBuild") + "." + UBR;
        }

        /// <summary>
        /// Gets the current edition
        /// </summary>
        /// <returns>Edition string</returns>
        private string GetEdition()
        {
            LoggingService.Instance.Info("Retrieving OS Edition from registry");
            // The null-conditional returns null only when ProductName is absent. A missing key
            // still throws.
            using RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            return key.GetValue("ProductName")?.ToString();
        }

        /// <summary>
        /// Gets the Current version
        /// </summary>
        /// <returns>Version in string</returns>
        private string GetVersion()
        {
            LoggingService.Instance.Info("Retrieving OS Version from registry");
            // Version is null when DisplayVersion is absent.
            using RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion");
            return key.GetValue("DisplayVersion")?.ToString();
        }
    }
}
