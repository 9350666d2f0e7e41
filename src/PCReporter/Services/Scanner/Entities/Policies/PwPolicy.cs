using System.Collections.Generic;
using System.Management;
using PCReporter.Services.WMI;
using PCReporter.Services.Logging;
using PCReporter.Common.Enums;

namespace PCReporter.Services.Scanner.Entities.Policies
{
    public class PwPolicy
    {
        /// <summary>
        /// The password and account-lockout settings of the resultant policy. The same WMI classes
        /// also hold Kerberos settings, which are left out.
        /// </summary>
        private static HashSet<string> PasswordPolicies { get; } = new HashSet<string>()
        {
            "MinimumPasswordAge", "MaximumPasswordAge", "MinimumPasswordLength", "PasswordHistorySize",
            "PasswordComplexity", "ClearTextPassword", "LockoutBadCount", "ResetLockoutCount", "LockoutDuration",
        };

        public PwPolicy()
        {
        }

        /// <summary>
        /// Each password policy the machine's resultant policy sets, its KeyName with the Setting
        /// that won (Precedence 1).
        /// </summary>
        public Dictionary<string, object> GetValues()
        {
            var values = new Dictionary<string, object>();
            var query = new ManagementObjectQueryService();

            LoggingService.Instance.Info("Getting password policies", EventID.ConfigurationScan);

            const string scope = @"root\rsop\computer";
            foreach (var queryString in new[] { "SELECT * FROM RSOP_SecuritySettingNumeric WHERE Precedence = 1", "SELECT * FROM RSOP_SecuritySettingBoolean WHERE Precedence = 1" })
            {
                foreach (ManagementObject baseObj in query.Query(scope, queryString))
                {
                    var keyName = baseObj["KeyName"]?.ToString();
                    if (PasswordPolicies.Contains(keyName))
                    {
                        values[keyName] = baseObj["Setting"];
                    }
                }
            }

            return values;
        }
    }
}
