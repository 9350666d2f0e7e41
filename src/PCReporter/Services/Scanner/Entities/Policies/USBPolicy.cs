/*
 * Reads removable-storage policy values from HKEY_LOCAL_MACHINE and reports whether each is
 * enabled. USBPolicies maps each value name to the registry key that holds it; the first three sit
 * under a GUID subkey. GetValues returns an entry for every mapped name. The entry is false when
 * the key or value is missing, or when the value is not "1".
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;

namespace PCReporter.Services.Scanner.Entities.Policies
{
    public class USBPolicy
    {
        public const string GUID = "{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}";
        public const string RegPath = @"Software\Policies\Microsoft\Windows\RemovableStorageDevices";
        private static Dictionary<string, string> USBPolicies { get; } = new Dictionary<string, string>()
        {
            { "Deny_Write", $@"{RegPath}\{GUID}" },
            { "Deny_Read", $@"{RegPath}\{GUID}" },
            { "Deny_Execute", $@"{RegPath}\{GUID}" },
            { "Deny_All", RegPath },
            { "AllowRemoteDASD", RegPath},
        };

        public Dictionary<string, bool> GetValues()
        {
            var values = new Dictionary<string, bool>();

            foreach (var key in USBPolicies.Keys)
            {
                var value = IsPolicyEnabled(key);
                values.Add(key, value);
            }

            return values;
        }

        private bool IsPolicyEnabled(string policyName)
        {
            if (USBPolicies.TryGetValue(policyName, out var regPath))
            {
                using var registry = Registry.LocalMachine.OpenSubKey(regPath);
                if (registry != null)
                {
                    var value = registry.GetValue(policyName)?.ToString();
                    if (string.IsNullOrEmpty(value))
                    {
                        return false;
                    }
                    // Only a value whose text is exactly "1" counts as enabled; "0", "2" or any
                    // other text gives false.
                    return value.Equals("1");
                }
            }
            return false;
        }
    }
}
