/*
 * Holds the configuration scan's data: security groups, USB and password policies, tracked file
 * shares, group policy objects and the AAD join flag.
 */
using System.Collections.Generic;
using PCReporter.Services.Util;

namespace PCReporter.Services.Scanner.Entities
{
    public class ConfigurationProperty
    {
        public List<string> security_groups;
        public Dictionary<string, bool> usbPolicies;
        public Dictionary<string, object> passwordPolicies;
        public DiffTracker<FileShareProperty> fileShares;
        public List<object> gpo;
        public bool isAADJoined;
    }
}
