/*
 * Builds one configuration snapshot of the machine: local and, on domain-joined machines, domain
 * security groups, USB and password policy values, enabled computer GPOs, and file shares as a
 * diff against the previous scan. Run reads the join status into a field that GetGroups uses. It
 * then collects the current shares before diffing and replaces the stored baseline only after the
 * result is assembled. Both WMI queries go through one query service created per scanner instance.
 */
namespace PCReporter.Services.Scanner.Modules
{
    using PCReporter.Common.Base;
    using PCReporter.Common.Enums;
    using PCReporter.Common.Interfaces;
    using PCReporter.Services.Logging;
    using PCReporter.Services.Scanner.Entities;
    using PCReporter.Services.Scanner.Entities.Policies;
    using PCReporter.Services.Scanner.Results;
    using PCReporter.Services.WMI;
    using System;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.DirectoryServices.AccountManagement;
    using System.Linq;
    using System.Management;
    using PCReporter.Services.Util;
    using PCReporter.Common.Extensions;

    public class ConfigurationScanner : IScanModule
    {
        private readonly ManagementObjectQueryService _managementObjectQueryService;
        /// <summary>
        /// Snapshot of the join status taken at the start of each Run, so GetGroups decides on the
        /// domain query from the same value for the whole scan.
        /// </summary>
        private DomainJoinStatus domainJoinStatus;

        public ConfigurationScanner(List<FileShareProperty> prevFileShares)
        {
            // One query service serves both the Win32_Share and RSOP_GPO queries for the life of
            // this scanner.
            _managementObjectQueryService = new ManagementObjectQueryService();
            _prevFileShares = prevFileShares;
        }

        /// <inheritdoc/>
        public ConfigurationScanResult Result
        {
            // Each read runs a full scan and moves the file-share baseline forward.
            get => (ConfigurationScanResult)this.Run();
        }

        /// <summary>
        /// Shares from the previous Run, or the list passed to the constructor before the first
        /// Run; each successful Run replaces it with a copy.
        /// </summary>
        private List<FileShareProperty> _prevFileShares;

        /// <inheritdoc/>
        public ScanModuleResult Run()
        {
            // Must be set before GetGroups, which reads this snapshot to decide on the domain
            // query.
            domainJoinStatus = Common.Settings.DomainJoinStatus;

            // The "o" format gives an ISO 8601 round-trip timestamp ending in "Z" for UTC.
            // StandardName gives the standard-time name even while daylight saving time is in
            // effect.
            var result = new ConfigurationScanResult()
            {
                deviceName = ServiceUtil.GetFullyQualifiedDomainName(),
                payloadCreatedAtUTC = DateTime.UtcNow.ToString("o"),
                localTimeZone = TimeZone.CurrentTimeZone.StandardName,
            };

            LoggingService.Instance.Info("Getting configuration", EventID.ConfigurationScan);

            // Shares must be gathered before the diff below and before the baseline is replaced.
            result.CurrentFileShares = GetFileShares();

            // Members are evaluated in the order written. GetFileShares and GetGPOFromWMI have no
            // catch, so a WMI failure there leaves Run before the baseline is replaced, and the
            // next scan diffs against the old shares.
            ConfigurationProperty configurationProperty = new ConfigurationProperty()
            {
                security_groups = GetGroups(),
                usbPolicies = GetUSBPolicies(),
                passwordPolicies = GetPasswordPolicies(),
                fileShares = DiffTracker<FileShareProperty>.createFromList(_prevFileShares, result.CurrentFileShares),
                gpo = GetGPOFromWMI(),
                isAADJoined = Common.Settings.DomainJoinStatus == DomainJoinStatus.Entra
            };

            result.Value = configurationProperty;

            // A copy is taken, so later changes to the result's list do not alter the next scan's
            // baseline.
            _prevFileShares = new List<FileShareProperty>(result.CurrentFileShares);

            return result;
        }

        private List<string> GetGroups()
        {
            List<string> groups = new List<string>();

            try
            {
                // The WinNT provider lists the local machine's groups.
                using (DirectoryEntry machine = new DirectoryEntry($"WinNT://{Environment.MachineName},computer"))
                {
                    // Children include users and other objects besides groups, so each entry is
                    // checked by schema class.
                    foreach (DirectoryEntry group in machine.Children)
                    {
                        if (group.SchemaClassName.Equals("Group"))
                        {
                            groups.AddIfUnique(group.Name);
                        }
                        // Every child entry is disposed, whether or not it was a group.
                        group.Dispose();
                    }
                }

                // Entra-joined and other machines report local groups only.
                if (this.domainJoinStatus == DomainJoinStatus.Domain)
                {
                    // The domain is taken from the current process user's domain name.
                    using (var principalContext = new PrincipalContext(ContextType.Domain, Environment.UserDomainName))
                    using (var groupPrincipal = new GroupPrincipal(principalContext)
                    {
                        IsSecurityGroup = true
                    })
                    {
                        using (PrincipalSearcher principalSearcher = new PrincipalSearcher(groupPrincipal))
                        {
                            // The GroupPrincipal acts as a query filter, so only security groups
                            // in the domain are returned.
                            foreach (GroupPrincipal searchedGroupPrincipal in principalSearcher.FindAll())
                            {
                                groups.AddIfUnique(searchedGroupPrincipal.Name);
                            }
                        }
                    }
                }
            }
            catch (Exception Ex)
            {
                // Any failure logs a warning, and the groups already collected are still returned.
                LoggingService.Instance.Warning(Ex.Message, EventID.CommonWarning);
            }

            return groups;
        }

        private Dictionary<string, bool> GetUSBPolicies()
        {
            // A new policy reader is created on each call, so values are read fresh for every
            // scan.
            var usbPolicy = new USBPolicy();
            return usbPolicy.GetValues();
        }

        private Dictionary<string, object> GetPasswordPolicies()
        {
            var pwPolicy = new PwPolicy();

            return pwPolicy.GetValues();
        }

        private List<FileShareProperty> GetFileShares()
        {
            var fileShares = new List<FileShareProperty>();

            // Any share property that WMI leaves unset becomes a null string below instead of
            // throwing.
            IEnumerable<ManagementObject> managementObjects = _managementObjectQueryService.Query(@"root\CIMV2", "SELECT * FROM Win32_Share");

            foreach (ManagementObject managementObject in managementObjects)
            {
                var fileShare = new FileShareProperty()
                {
                    name = managementObject["Name"]?.ToString(),
                    path = managementObject["Path"]?.ToString(),
                    description = managementObject["Description"]?.ToString(),
                    status = managementObject["Status"]?.ToString(),
                };

                fileShares.AddIfUnique(fileShare);
            }

            return fileShares;
        }

        private List<object> GetGPOFromWMI() {
            var gpoList = new List<object>();

            // The rsop\computer namespace holds the resultant set of policy applied to the
            // computer, not to users.
            IEnumerable<ManagementObject> managementObjects = _managementObjectQueryService.Query(@"root\rsop\computer", "Select * from RSOP_GPO");

            foreach (ManagementObject managementObject in managementObjects) {
                string gpoName = managementObject["Name"]?.ToString();
                // Enabled is compared as the text "True"; a missing value gives null and is
                // excluded.
                bool? isEnabled = managementObject["Enabled"]?.ToString().Equals(bool.TrueString);

                // Anonymous types compare by property value, so two GPOs with the same name are
                // equal.
                var gpo = new { name = gpoName };
                // A GPO is kept only when Enabled is true and its name is not blank or whitespace.
                if (isEnabled == true && !String.IsNullOrWhiteSpace(gpoName)) {

                    gpoList.AddIfUnique<object>(gpo);

                }
            }
            return gpoList;
        }
    }
}
