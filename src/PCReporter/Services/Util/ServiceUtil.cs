/*
 * Windows service helpers. They set restart-on-failure actions for this program's own service
 * through the sc command, check whether a service is registered, build the machine's fully
 * qualified name, and list services by their registry Type value. The service name comes from the
 * build environment setting. SetServiceRecoveryOptions and GetUserServiceNames catch, log and
 * report every exception. GetFullyQualifiedDomainName falls back only on
 * NetworkInformationException.
 */
namespace PCReporter.Services.Util
{
    using PCReporter.Common.Base;
    using PCReporter.Common.Enums;
    using PCReporter.Services.Config;
    using PCReporter.Services.Logging;
    using PCReporter.Services.Reporting;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.NetworkInformation;
    using System.ServiceProcess;

    /// <summary>
    /// Utility for Windows service information.
    /// </summary>
    public class ServiceUtil
    {
        /// <summary>
        /// Modifies service recovery options to use on failures.
        /// </summary>
        public static void SetServiceRecoveryOptions()
        {
            // The name depends on the build, e.g. a QA build gives "PCReporterQA.exe", and any
            // unlisted build gives the PROD name.
            var serviceName = GetServiceName();
            // The same 0 ms delay goes into all three restart actions, so each of the first three
            // failures triggers an immediate restart.
            var delay = 0; // In ms
            try
            {
                // Exceptions thrown by ServiceController.GetServices inside this check land in the
                // catch below and are reported like any other failure.
                if (!DoesServiceExist(serviceName))
                {
                    LoggingService.Instance.Warning($"Failed to find service: {serviceName}", Common.Enums.EventID.ServiceRecovery, nameof(SetServiceRecoveryOptions));
                    return;
                }

                // Process.Start returns without waiting for sc to finish. The ?. covers a null
                // return, and Dispose only releases the process handle.
                System.Diagnostics.Process.Start("cmd.exe", $"/c sc failure \"{serviceName}\" reset=0 actions=restart/{delay}/restart/{delay}/restart/{delay}")?.Dispose();
            }
            catch (Exception ex)
            {
                // The value returned by ErrorLogAndReport is discarded, so the method returns
                // without waiting on it.
                _ = LoggingService.Instance.ErrorLogAndReport(ex.Message, ex, EventID.ServiceRecovery, nameof(SetServiceRecoveryOptions));
            }
        }

        /// <summary>
        /// Gets name of service currently being used/accessed.
        /// </summary>
        private static string GetServiceName()
        {
            // Any build value not listed falls back to the PROD name.
            return Common.Settings.Environment.Value switch
            {
                Build.QA => "PCReporterQA.exe",
                Build.STAGING => "PCReporterSTG.exe",
                Build.DEV => "PCReporterDEV.exe",
                Build.PROD => "PCReporter.exe",
                _ => "PCReporter.exe"
            };
        }

        /// <summary>
        /// Does service exist on local machine.
        /// </summary>
        /// <param name="serviceName">Service name.</param>
        /// <returns>Whether or not service exists.</returns>
        private static bool DoesServiceExist(string serviceName)
        {
            // String.Equals here is ordinal and case-sensitive, so "pcreporter.exe" would not
            // match "PCReporter.exe".
            return ServiceController.GetServices(Environment.MachineName).Any(x => x.ServiceName.Equals(serviceName));
        }

        public static string GetFullyQualifiedDomainName()
        {
            try
            {
                // HostName and DomainName are joined with a dot. A null, empty or whitespace
                // DomainName yields the bare HostName.
                var ipProperties = IPGlobalProperties.GetIPGlobalProperties();

                //EDGE CASES: if somehow they don't have a domain name assigned to them
                return string.IsNullOrWhiteSpace(ipProperties.DomainName) ? ipProperties.HostName : $"{ipProperties.HostName}.{ipProperties.DomainName}";
            }
            catch (NetworkInformationException)
            {
                // Only this exception type falls back to the machine name; any other exception
                // reaches the caller.
                return Environment.MachineName;
            }
        }

        public static List<string> GetUserServiceNames()
        {
            var serviceNames = new List<string>();

            try
            {
                // If the Services key cannot be opened, OpenSubKey returns null and the
                // GetSubKeyNames call throws, which the catch turns into an empty list.
                using var servicesKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                            Microsoft.Win32.RegistryHive.LocalMachine,
                            Microsoft.Win32.RegistryView.Default)
                            .OpenSubKey(@"SYSTEM\CurrentControlSet\Services");

                foreach (var subKeyName in servicesKey.GetSubKeyNames())
                {
                    // A subkey that cannot be opened gives null, and GetValue then throws. Any
                    // exception ends the whole loop, keeping only the names gathered before it.
                    using var serviceKey = servicesKey.OpenSubKey(subKeyName);
                    var typeValue = serviceKey.GetValue("Type");

                    if (typeValue != null)
                    {
                        // The unboxing cast works only for a DWORD value; any other registry type
                        // throws and stops the scan.
                        var type = (int)typeValue;
                        // Only these exact values match; a Type carrying any further bits, even
                        // combined with 80, is skipped.
                        if (type == 80 || type == 96)
                        {
                            serviceNames.Add(subKeyName);
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _ = LoggingService.Instance.ErrorLogAndReport(ex.Message, ex, EventID.CommonException, nameof(GetUserServiceNames));
            }

            // After a failure this holds whatever was collected before the exception, possibly
            // nothing.
            return serviceNames;
        }
    }
}
