/*
 * Lists the operating system and every Windows service with its state, description, logon account
 * and start mode, then diffs the list against the previous scan held in a shared static field.
 * Per-user services, recognised by names that start with any template from ServiceUtil, are folded
 * into one entry per name with the last underscore part removed. Such an entry reports "Running"
 * only when every instance matching that name is running. Service details come from one WMI
 * Win32_Service lookup per entry, keyed by the entry name.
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
using System.Linq;
using System.Management;
using System.Security.Principal;
using System.ServiceProcess;

namespace PCReporter.Services.Scanner.Modules
{
    public class SystemSoftwareScanner : IScanModule
    {
        /// <summary>
        /// Shared by all instances: overwritten by each constructor call and replaced by a copy of
        /// the newest list at the end of Run.
        /// </summary>
        private static List<SystemSoftwareProperty> _prevSystemSoftware;

        public SystemSoftwareScanner(List<SystemSoftwareProperty> prevSystemSoftware)
        {
            _prevSystemSoftware = prevSystemSoftware;
        }

        /// <summary>
        /// Every read performs a full scan and advances the baseline.
        /// </summary>
        public SystemSoftwareScanResult Result => (SystemSoftwareScanResult)Run();

        public ScanModuleResult Run()
        {
            var result = new SystemSoftwareScanResult()
            {
                deviceName = ServiceUtil.GetFullyQualifiedDomainName(),
                payloadCreatedAtUTC = DateTime.UtcNow.ToString("o"),
                localTimeZone = TimeZone.CurrentTimeZone.StandardName
            };

            LoggingService.Instance.Info($"Getting system software list");
            var systemSoftwareList = GetSystemSoftwareList();

            result.Value = systemSoftwareList;
            // The diff runs before the baseline is replaced, so it compares the previous list with
            // this one.
            result.systemSoftwareDiff = DiffTracker<SystemSoftwareProperty>.createFromList(_prevSystemSoftware, systemSoftwareList);
            _prevSystemSoftware = new List<SystemSoftwareProperty>(systemSoftwareList);
            return result;
        }

        private List<SystemSoftwareProperty> GetSystemSoftwareList()
        {
            var systemSoftwareList = new HashSet<SystemSoftwareProperty>();

            // Fetch all services
            var allServices = ServiceController.GetServices();

            // Segregate the per-user services from other services
            var userSpecificServices = allServices
                .Where(x => UserServiceTemplates.Any(y => x.ServiceName.StartsWith(y)));

            var systemServices = allServices.Where(x => !userSpecificServices.Any(y => y.ServiceName.Equals(x.ServiceName)));

            // Add OS information as a metric
            systemSoftwareList.Add(GetOSVersion());

            // Loop through the services list and for each service, add it to the result with its status
            // Per-user services need special attention.

            foreach (var userSpecificService in userSpecificServices)
            {
                // For example, "Svc_1a2b3" becomes "Svc", the name shared by all per-user
                // instances of that service.
                var newName = SanitizeServiceName(userSpecificService.ServiceName);
                // Every per-user service whose name starts with the cut name counts, and a single
                // instance that is not Running marks the entry "Stopped/Paused".
                var state = userSpecificServices
                    .Where(x => x.ServiceName.StartsWith(newName))
                    .Any(y => y.Status != ServiceControllerStatus.Running) ? "Stopped/Paused" : "Running";

                SystemSoftwareProperty systemSoftware = new SystemSoftwareProperty()
                {
                    name = newName,
                    value = state,
                };

                // The WMI lookup uses the cut name, so the details come from the service with that
                // base name, not from the per-user instance.
                PopulateWin32ServiceInfo(systemSoftware);

                // Only the first instance for each cut name is added; later instances with the
                // same name are dropped here.
                if (!systemSoftwareList.Any(x => x.name.Equals(systemSoftware.name)))
                {
                    systemSoftwareList.Add(systemSoftware);
                }
            }
            foreach (ServiceController systemService in systemServices)
            {
                var state = systemService.Status == ServiceControllerStatus.Running ? "Running" : "Stopped/Paused";
                SystemSoftwareProperty systemSoftware = new SystemSoftwareProperty()
                {
                    name = systemService.ServiceName,
                    value = state,
                };

                PopulateWin32ServiceInfo(systemSoftware);

                systemSoftwareList.AddIfUnique(systemSoftware);
            }
            LoggingService.Instance.Info($"System Software List: {systemSoftwareList.Count}");
            return systemSoftwareList.ToList();
        }

        private static void PopulateWin32ServiceInfo(SystemSoftwareProperty sysSoftwareProperty)
        {
            // The WMI object path is built by inserting the service name between quotes.
            using (var winService = new ManagementObject($"Win32_Service.Name=\"{sysSoftwareProperty.name}\""))
            {
                sysSoftwareProperty.description = winService.GetPropertyValue("Description")?.ToString();
                sysSoftwareProperty.loggedOnAs = winService.GetPropertyValue("StartName")?.ToString();
                sysSoftwareProperty.startupType = winService.GetPropertyValue("StartMode")?.ToString();
            }
        }

        // Per User Services append the service name with a random suffix, this need to be ignored to get a proper result of the service
        private static string SanitizeServiceName(string serviceName)
        {
            // Everything after the last underscore is removed: "A_B_c1" gives "A_B", and a name
            // without an underscore comes back unchanged.
            string[] splitString = serviceName.Split('_');
            if (splitString.Length == 1)
            {
                return serviceName;
            }
            Array.Resize(ref splitString, splitString.Length - 1);
            return string.Join("_", splitString);
        }

        private static SystemSoftwareProperty GetOSVersion()
        {
            SystemSoftwareProperty system = new SystemSoftwareProperty();
            var is64Bit = OSVersionExtension.OSVersion.Is64BitOperatingSystem;
            var arch = is64Bit ? "x64" : "x86";

            system.name = $"Windows {arch}";
            system.value = OSVersionExtension.OSVersion.GetOperatingSystem().ToString();
            // The version joins Major, Minor and Build with dots, so 10, 0 and 19045 give
            // "10.0.19045".
            system.version = $"{OSVersionExtension.OSVersion.GetOSVersion().Version.Major}."
            + $"{OSVersionExtension.OSVersion.GetOSVersion().Version.Minor}."
            + $"{OSVersionExtension.OSVersion.GetOSVersion().Version.Build}";
            system.company = "Microsoft";
            system.category = "Operating System";

            // The three flags are stored as bool text, "True" or "False", with empty descriptions.
            system.extraInfo = new List<ExtraInfo>();
            system.extraInfo.Add(new ExtraInfo
            {
                key = "IsWorkstation",
                value = OSVersionExtension.OSVersion.IsWorkstation.ToString(),
                description = string.Empty
            });
            system.extraInfo.Add(new ExtraInfo
            {
                key = "IsServer",
                value = OSVersionExtension.OSVersion.IsServer.ToString(),
                description = string.Empty
            });
            system.extraInfo.Add(new ExtraInfo
            {
                key = "Is64BitOperatingSystem",
                value = is64Bit.ToString(),
                description = string.Empty
            });

            return system;
        }

        /// <summary>
        /// A static field, so the template names are read from ServiceUtil once and shared by every
        /// scan.
        /// </summary>
        private static readonly List<string> UserServiceTemplates = ServiceUtil.GetUserServiceNames();
    }
}
