/*
 * Builds the installed-software list for one scan from two sources. The first is the registry
 * Uninstall keys: machine-wide and under every HKEY_USERS subkey, in both the native and
 * WOW6432Node paths. The second is packaged apps listed by a PowerShell runspace, whose friendly
 * names come from a registry map keyed by install folder. Run stamps the result with the device
 * name, the UTC creation time and the time zone, appends the apps to the registry list, and diffs
 * the combined list against the previous snapshot. That snapshot sits in a static field, so it is
 * shared by all instances, overwritten by every constructor call and replaced on each Run.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PCReporter.Common.Base;
using PCReporter.Common.Enums;
using PCReporter.Common.Extensions;
using PCReporter.Common.Interfaces;
using PCReporter.Services.Logging;
using PCReporter.Services.Scanner.Entities;
using PCReporter.Services.Scanner.Results;
using PCReporter.Services.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management.Automation.Runspaces;

namespace PCReporter.Services.Scanner.Modules
{
    public class SoftwareScanner : IScanModule
    {
        /// <summary>
        /// Baseline for the diff: set by the constructor, then replaced by a copy of the newest
        /// list at the end of every Run.
        /// </summary>
        private static List<SoftwareProperty> _prevInstalledSoftware;

        public SoftwareScanner(List<SoftwareProperty> prevInstalledSoftware)
        {
            _prevInstalledSoftware = prevInstalledSoftware;
        }

        /// <summary>
        /// Each read of this property performs a full scan through Run and moves the baseline
        /// forward, so two reads produce two scans and the second diff is taken against the first.
        /// </summary>
        public SoftwareScanResult Result => (SoftwareScanResult)Run();

        public ScanModuleResult Run()
        {
            var result = new SoftwareScanResult()
            {
                deviceName = ServiceUtil.GetFullyQualifiedDomainName(),
                payloadCreatedAtUTC = DateTime.UtcNow.ToString("o"),
                localTimeZone = TimeZone.CurrentTimeZone.StandardName
            };

            LoggingService.Instance.Info($"Getting software list");
            var softwareList = GetSoftwareList();

            LoggingService.Instance.Info($"Getting windows apps");
            var windowsAppList = GetWindowsApps();
            // AddRange does no uniqueness check, so an app found by both sources appears twice in
            // the combined list.
            if (windowsAppList.Count > 0)
            {
                softwareList.AddRange(windowsAppList);
            }

            result.Value = softwareList;
            // The diff compares the baseline with this scan. The baseline is then stored as a new
            // list, so adding or removing items on result.Value later does not change what the
            // next Run compares against.
            result.softwareDiff = DiffTracker<SoftwareProperty>.createFromList(_prevInstalledSoftware, softwareList);
            _prevInstalledSoftware = new List<SoftwareProperty>(softwareList);
            return result;
        }

        /// <summary>
        /// Lists packaged apps for all users through PowerShell and keeps only those whose install
        /// folder has a display name in the registry map. Any exception ends the whole loop, and
        /// the apps gathered up to that point are still returned.
        /// </summary>
        public static List<SoftwareProperty> GetWindowsApps()
        {
            var appList = new HashSet<SoftwareProperty>();

            try
            {
                Dictionary<string, string> regAppMap = new Dictionary<string, string>();
                // The map must be built before the loop: an app is kept only when its
                // InstallLocation is a key here.
                MakeRegAppMap(regAppMap);

                using (Runspace runspace = RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();
                    using (Pipeline pipeline = runspace.CreatePipeline())
                    {
                        pipeline.Commands.AddScript("Get-AppxPackage -AllUsers | Select Name, Version, Publisher, PackageFullName, InstallLocation, PackageUserInformation");

                        var results = pipeline.Invoke();
                        // Packages whose Name contains a hyphen are dropped before any property is
                        // read.
                        var filtered = results.Where(x => !x.Properties["Name"].Value.ToString().Contains("-"));

                        foreach (var line in filtered)
                        {
                            string friendlyName = string.Empty;
                            string version = line.Properties["Version"].Value.ToString();
                            // The Publisher distinguished name is split on commas, and the text
                            // after the last '=' of the single "CN=" part is kept, so "CN=Example,
                            // O=Org" gives "Example". With no "CN=" part, or more than one, Single
                            // throws and the catch below ends the scan.
                            string company = line.Properties["Publisher"].Value.ToString().Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries)
                                .Single(x => x.StartsWith("CN=")).Split('=').Last();

                            string packageFullName = line.Properties["PackageFullName"].Value.ToString();
                            var installLocation = line.Properties["InstallLocation"].Value;
                            var packageInfo = (object[])line.Properties["PackageUserInformation"].Value;

                            // A hyphen in the CN value sends the code to the package manifest for
                            // a display name instead. It tries each SID from UsersScanner in turn
                            // on the same open runspace.
                            if (company.Contains("-"))
                            {
                                List<string> securityIdentifiers = new UsersScanner().GetSecurityIdentifiers();
                                foreach (var securityIdentifier in securityIdentifiers)
                                {
                                    using (Pipeline getManifestPipeline = runspace.CreatePipeline())
                                    {
                                        Command getManifestCommand = new Command("Get-AppxPackageManifest");
                                        getManifestCommand.Parameters.Add("Package", packageFullName);
                                        // A blank SID runs the manifest query without the User
                                        // parameter.
                                        if (!string.IsNullOrWhiteSpace(securityIdentifier))
                                        {
                                            getManifestCommand.Parameters.Add("User", securityIdentifier);
                                        }
                                        getManifestPipeline.Commands.Add(getManifestCommand);
                                        getManifestPipeline.Commands.AddScript("process { $_.Package.Properties }");

                                        var manifest = getManifestPipeline.Invoke();

                                        // Exactly one property object means the manifest was read,
                                        // so PublisherDisplayName is used and the remaining SIDs
                                        // are skipped. Otherwise the company becomes "Unknown" and
                                        // the next SID is tried. With an empty SID list the CN
                                        // value is kept unchanged.
                                        if (manifest.Count == 1)
                                        {
                                            company = manifest.Single().Properties["PublisherDisplayName"].Value.ToString();
                                            break;
                                        }
                                        else
                                        {
                                            company = "Unknown";
                                        }
                                    }
                                }
                            }

                            // InstallLocation can be null. The lookup is an exact, case-sensitive
                            // string match against the registry's PackageRootFolder values.
                            if (installLocation != null && regAppMap.TryGetValue(installLocation.ToString(), out string tempFriendlyName))
                            {
                                friendlyName = tempFriendlyName;
                            }
                            // Apps without a friendly name from the map are left out of the
                            // result.
                            if (!string.IsNullOrWhiteSpace(friendlyName))
                            {
                                SoftwareProperty appItem = new SoftwareProperty()
                                {
                                    name = friendlyName,
                                    version = version,
                                    company = company,
                                };

                                appList.AddIfUnique(appItem);
                            }
                        }
                    }
                    runspace.Close();
                }
            }
            catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport(e.Message, e);
            }

            return appList.ToList();
        }

        /// <summary>
        /// Maps each package root folder to its display name by walking Repository\Packages under
        /// every HKEY_USERS subkey. The first usable name seen for a folder wins, and the
        /// dictionary is cleared first so that earlier contents never mix in.
        /// </summary>
        private static void MakeRegAppMap(Dictionary<string, string> regAppMap)
        {
            regAppMap.Clear();
            string appRepositoryRegPath = @"SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

            foreach (var securityIdentifier in Registry.Users.GetSubKeyNames())
            {
                using RegistryKey appRepository = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default).OpenSubKey($@"{securityIdentifier}\{appRepositoryRegPath}");
                // Subkeys without the package repository path return null and are skipped.
                if (appRepository != null)
                {
                    foreach (string packageName in appRepository.GetSubKeyNames())
                    {
                        using RegistryKey package = appRepository.OpenSubKey(packageName);
                        if (package != null && package.GetValue("PackageRootFolder") != null
                            && package.GetValue("DisplayName") != null)
                        {
                            var friendlyName = package.GetValue("DisplayName").ToString();
                            var installLocation = package.GetValue("PackageRootFolder").ToString();
                            // Display names containing '@' are not stored. A later hive can still
                            // supply a name without '@' for the same folder, because the key is
                            // not yet taken.
                            if (!package.GetValue("DisplayName").ToString().Contains("@")
                                && !regAppMap.ContainsKey(installLocation))
                            {
                                regAppMap.Add(installLocation, friendlyName);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gathers entries from four Uninstall locations into one set. An exception stops reading
        /// the remaining locations, and the partial set is returned.
        /// </summary>
        private List<SoftwareProperty> GetSoftwareList()
        {
            var softwareList = new HashSet<SoftwareProperty>();

            try
            {
                // On a 64-bit OS, Registry64 makes even a 32-bit process read the native keys
                // instead of being redirected to the WOW6432Node view.
                RegistryView registryView = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;

                // The native Uninstall keys are read on every system; the WOW6432Node paths below
                // exist only on 64-bit systems.
                using (RegistryKey subKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (subKey != null)
                    {
                        AddSoftwareToList(softwareList, subKey);
                    }
                }

                // Every subkey of HKEY_USERS is tried. Those without an Uninstall key yield null
                // and are skipped.
                foreach (string securityIdentifier in Registry.Users.GetSubKeyNames())
                {
                    using (RegistryKey subKey = RegistryKey.OpenBaseKey(RegistryHive.Users, registryView).OpenSubKey($@"{securityIdentifier}\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (subKey != null)
                        {
                            AddSoftwareToList(softwareList, subKey);
                        }
                    }
                }

                using (RegistryKey subKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, registryView).OpenSubKey(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (subKey != null)
                    {
                        AddSoftwareToList(softwareList, subKey);
                    }
                }

                foreach (string securityIdentifier in Registry.Users.GetSubKeyNames())
                {
                    using (RegistryKey subKey = RegistryKey.OpenBaseKey(RegistryHive.Users, registryView).OpenSubKey($@"{securityIdentifier}\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"))
                    {
                        if (subKey != null)
                        {
                            AddSoftwareToList(softwareList, subKey);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport($"Exception occured while trying to get installed software info.", e);
            }

            return softwareList.ToList();
        }

        /// <summary>
        /// Adds one entry per subkey that has a DisplayName, taking the version, publisher and
        /// install date from the same subkey.
        /// </summary>
        private void AddSoftwareToList(HashSet<SoftwareProperty> softwareList, RegistryKey uninstallKey)
        {
            foreach (string subName in uninstallKey.GetSubKeyNames())
            {
                using (RegistryKey subkey = uninstallKey.OpenSubKey(subName))
                {
                    // Subkeys without DisplayName are skipped, which also keeps the name non-null
                    // for the prefix check below.
                    if (subkey.GetValue("DisplayName") != null)
                    {
                        DateTime? installedDate = null;
                        // InstallDate is usually yyyyMMdd. When it is missing or does not parse, the
                        // key's last write time is used as an approximation.
                        if (DateTime.TryParseExact(subkey.GetValue("InstallDate")?.ToString(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date)
                            || DateTime.TryParse(subkey.GetValue("InstallDate")?.ToString(), out date))
                        {
                            // The exact yyyyMMdd form is tried first. The second attempt uses the
                            // current culture's parsing, so a value in another layout can still
                            // succeed.
                            installedDate = date;
                        }
                        else
                        {
                            installedDate = GetLastWriteTimeFromRegistryKey(subkey);
                        }

                        SoftwareProperty sp = new SoftwareProperty
                        {
                            name = subkey.GetValue("DisplayName")?.ToString(),
                            version = subkey.GetValue("DisplayVersion")?.ToString(),
                            company = subkey.GetValue("Publisher")?.ToString(),
                            installDate = installedDate
                        };

                        // Any name beginning with this prefix is cut to the prefix alone, so all
                        // such entries carry one name regardless of the text after it.
                        if (sp.name.StartsWith("Kaseya Agent"))
                        {
                            sp.name = "Kaseya Agent";
                        }

                        softwareList.AddIfUnique(sp);
                    }
                }
            }
        }

        /// <summary>
        /// GetValueOrDefault turns a missing last-write date into DateTime.MinValue, so this method
        /// never returns null even though its type allows it.
        /// </summary>
        private DateTime? GetLastWriteTimeFromRegistryKey(RegistryKey regKey)
        {
            return RegistryUtil.GetLastWriteDate(regKey).GetValueOrDefault();
        }
    }
}
