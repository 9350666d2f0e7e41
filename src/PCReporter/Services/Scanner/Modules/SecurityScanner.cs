/*
 * Reports the machine's firewall and antivirus products and whether Remote Desktop is enabled, and
 * tracks how the product lists change between scans. Run gathers the current firewalls and
 * antivirus products and builds a DiffTracker for each from the previously seen list and the new
 * one. It then stores copies of the new lists as the baseline for the next Run. Firewall data
 * comes from Security Center through WMI, then PowerShell, then a COM firewall check, each source
 * tried only when the ones before yielded nothing; antivirus data falls back from WMI to
 * PowerShell only. The baselines are static, so every instance shares them and each constructor
 * call replaces them.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PCReporter.Common.Interfaces;
using PCReporter.Services.COM.WinFirewall;
using PCReporter.Services.Logging;
using PCReporter.Services.Scanner.Entities;
using PCReporter.Services.Scanner.Results;
using PCReporter.Services.Util;
using PCReporter.Services.WMI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace PCReporter.Services.Scanner.Modules
{
    public class SecurityScanner : IScanModule
    {
        /// <summary>
        /// Shared by GetFirewall and GetAV for their Security Center queries.
        /// </summary>
        private readonly ManagementObjectQueryService _managementObjectQueryService;
        /// <summary>
        /// Static, so whichever list the last Run or constructor stored is the one the next diff
        /// starts from, whichever instance runs it.
        /// </summary>
        private static List<FirewallProperty> _prevFirewalls;
        private static List<AVProperty> _prevAVs;

        /// <summary>
        /// Each read runs a full scan and advances the stored baselines, so a second read diffs
        /// against the first read's lists rather than the constructor's.
        /// </summary>
        public SecurityScanResult Result => (SecurityScanResult)Run();

        /// <summary>
        /// Constructor.
        /// </summary>
        public SecurityScanner(List<FirewallProperty> prevFirewalls, List<AVProperty> prevAVs)
        {
            _managementObjectQueryService = new ManagementObjectQueryService();
            // The passed lists are stored by reference as the baseline for the first Run.
            _prevFirewalls = prevFirewalls;
            _prevAVs = prevAVs;
        }

        public Common.Base.ScanModuleResult Run()
        {
            var result = new SecurityScanResult
            {
                deviceName = ServiceUtil.GetFullyQualifiedDomainName(),
                payloadCreatedAtUTC = DateTime.UtcNow.ToString("o"),
                localTimeZone = TimeZone.CurrentTimeZone.StandardName
            };

            LoggingService.Instance.Info("Getting security software information", Common.Enums.EventID.SECURITY_INFORMATION);

            result.CurrentFirewalls = GetFirewall();
            result.CurrentAVs = GetAV();
            // Both trackers must be built before the baselines are replaced below; otherwise each
            // would compare the current lists with themselves.
            DiffTracker<FirewallProperty> diffTrackerFW = DiffTracker<FirewallProperty>.createFromList(_prevFirewalls, result.CurrentFirewalls);
            DiffTracker<AVProperty> diffTrackerAV = DiffTracker<AVProperty>.createFromList(_prevAVs, result.CurrentAVs);

            result.Value = new SecurityProperty
            {
                firewall = diffTrackerFW,
                av = diffTrackerAV,
                rdp = GetRDPDetails()
            };

            // Copies are stored so that later changes to result.CurrentFirewalls or
            // result.CurrentAVs do not alter the baseline.
            _prevFirewalls = new List<FirewallProperty>(result.CurrentFirewalls);
            _prevAVs = new List<AVProperty>(result.CurrentAVs);

            return result;
        }

        private List<FirewallProperty> GetFirewall()
        {
            List<FirewallProperty> firewalls = new List<FirewallProperty>();
            try
            {
                // A failing query is caught and logged, leaving the list empty so the PowerShell
                // fallback runs.
                var managementObjectCollection = _managementObjectQueryService.Query("root\\SecurityCenter2",
                    "SELECT * FROM FirewallProduct");

                foreach (ManagementObject product in managementObjectCollection)
                {
                    FirewallProperty firewall = new FirewallProperty
                    {
                        name = product["DisplayName"]?.ToString(),
                        status = DecodeState(product["ProductState"]?.ToString())
                    };

                    firewalls.Add(firewall);
                }
            }
            catch (Exception)
            {
                LoggingService.Instance.Info("Could not perform FirewallProduct search, falling back to Windows Firewall check via powershell", Common.Enums.EventID.SECURITY_WARNING);
            }

            if (!firewalls.Any())
            {
                try
                {
                    using (var runspace = RunspaceFactory.CreateRunspace())
                    {
                        runspace.Open();

                        using (var pipeline = runspace.CreatePipeline())
                        {
                            // Get-NetFirewallProfile returns one object per firewall profile
                            // (domain, private, public).
                            pipeline.Commands.Add("Get-NetFirewallProfile");

                            var output = pipeline.Invoke();

                            // Only one entry is added however many profiles come back: the loop
                            // breaks after the first item, and its status reads Enabled if any
                            // profile has Enabled equal to 1. The unboxing cast needs a boxed
                            // ushort; any other type throws into the catch, leaving the list empty
                            // for the COM check.
                            foreach (var item in output)
                            {
                                LoggingService.Instance.Info("Found result for Get-NetFirewallProfile", Common.Enums.EventID.SECURITY_INFORMATION);
                                firewalls.Add(new FirewallProperty
                                {
                                    name = "Windows Firewall",
                                    status = output.Any(x => (ushort)x.Properties["Enabled"].Value == 1) ? 
                                        "Enabled" : "Disabled"
                                });

                                break;
                            }
                        }

                        runspace.Close();
                    }
                }
                catch (Exception)
                {
                    LoggingService.Instance.Info("Could not perform Windows Firewall check via powershell", Common.Enums.EventID.SECURITY_WARNING);
                }
            }

            try 
            {
                // Last resort, run only when both earlier sources produced nothing; a failure here
                // leaves the returned list empty.
                if (!firewalls.Any())
                {
                    LoggingService.Instance.Info("Get windows firewall data via HNetCfg.FwMgr", Common.Enums.EventID.SECURITY_WARNING);

                    bool isEnabled = new WinFirewallScanner().IsWinFWEnabled();
                    firewalls.Add(new FirewallProperty
                    {
                        name = "Windows Firewall",
                        status = isEnabled ?
                                        "Enabled" : "Disabled"
                    });
                }
            }
            catch (Exception)
            {
                LoggingService.Instance.Info("Could not perform Windows Firewall check via HNetCfg.FwMgr", Common.Enums.EventID.SECURITY_WARNING);
            }

            return firewalls;
        }

        private List<AVProperty> GetAV()
        {
            List<AVProperty> avproducts = new List<AVProperty>();
            try
            {
                // As with firewalls, a failing query only logs and leaves the list empty so the
                // Defender fallback runs.
                var managementObjectCollection = _managementObjectQueryService.Query("root\\SecurityCenter2", "SELECT * FROM AntiVirusProduct");

                foreach (ManagementObject product in managementObjectCollection)
                {
                    AVProperty av = new AVProperty
                    {
                        name = product["DisplayName"]?.ToString(),
                        status = DecodeState(product["ProductState"]?.ToString())
                    };

                    avproducts.Add(av);
                }
            }
            catch (Exception)
            {
                LoggingService.Instance.Info("Could not perform AntiVirusProduct search, falling back to Windows Defender only check", Common.Enums.EventID.SECURITY_WARNING);
            }

            if (!avproducts.Any())
            {
                try
                {
                    using (var runspace = RunspaceFactory.CreateRunspace())
                    {
                        runspace.Open();

                        using (var pipeline = runspace.CreatePipeline())
                        {
                            pipeline.Commands.Add("Get-MpComputerStatus");

                            var output = pipeline.Invoke();

                            // Only the first result is used; AntivirusEnabled must be a boxed
                            // bool, otherwise the cast throws and no Defender entry is added.
                            foreach (var item in output)
                            {
                                LoggingService.Instance.Info($"Found result for Get-MpComputerStatus, value of AntivirusEnabled is {item.Properties["AntivirusEnabled"].Value}", Common.Enums.EventID.SECURITY_INFORMATION);
                                avproducts.Add(new AVProperty
                                {
                                    name = "Windows Defender",
                                    status = (bool)item.Properties["AntivirusEnabled"].Value ?
                                        "Enabled" : "Disabled"
                                });

                                break;
                            }
                        }

                        runspace.Close();
                    }
                }
                catch (Exception)
                {
                    LoggingService.Instance.Info("Could not perform default Windows Defender search", Common.Enums.EventID.SECURITY_INFORMATION);
                }
            }

            return avproducts;
        }

        private Dictionary<string, bool> GetRDPDetails()
        {
            Dictionary<string, bool> rdpDetails = new Dictionary<string, bool>();
            bool isEnabled = IsRDPEnabled();
            // Always holds exactly the one key "rdp_enabled".
            rdpDetails.Add("rdp_enabled", isEnabled);
            return rdpDetails;
        }

        private bool IsRDPEnabled()
        {
            bool enabled = false;
            using (RegistryKey Key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Terminal Server"))
            {
                if (Key != null)
                {
                    // fDenyTSConnections equal to 0 means connections are not denied, so RDP
                    // counts as enabled; any other value, or a missing value or key, gives false.
                    enabled = Key.GetValue("fDenyTSConnections")?.ToString().Equals("0") ?? false;
                }
            }
            return enabled;
        }

        /// <summary>
        /// Tests bit 12 (0x1000, product on) of the ProductState number. Padding to 24 digits and
        /// reversing means string index i equals bit i counted from the least significant bit.
        /// Example: 266240 = 2^18 + 4096 gives Enabled. Text that won't parse leaves c at 0, which
        /// gives Disabled.
        /// </summary>
        private string DecodeState(string s)
        {
            int.TryParse(s, out int c);
            // For a negative number Convert.ToString with base 2 yields the 32-bit
            // two's-complement form, and after the reversal index 12 is still bit 12.
            string bits = new string(ToBinary(c).Reverse().ToArray());

            bool IsEnabled = GetBit(bits, 12);
            if (!IsEnabled) return "Disabled";

            return "Enabled";
        }

        private string ToBinary(int value)
        {
            string bin = Convert.ToString(value, 2);
            // The padding guarantees index 12 exists for small values. Longer binary strings are
            // left as they are, and index 12 still maps to bit 12 after the reversal.
            return bin.PadLeft(24, '0');
        }

        private bool GetBit(string value, int index)
        {
            // Only the character "1" counts as set; "0" or anything else gives false.
            return value.Substring(index, 1)?.Equals("1") ?? false;
        }
    }
}
