/*
 * Lists local accounts from Win32_UserAccount and wraps them in a UsersScanResult with the host
 * name and time stamps. It also records the change since the last Run through
 * DiffTracker.createFromList. Each Run diffs against the shared baseline and then replaces it.
 */
using PCReporter.Common.Base;
using PCReporter.Common.Interfaces;
using PCReporter.Services.Logging;
using PCReporter.Services.Scanner.Entities;
using PCReporter.Services.Scanner.Results;
using PCReporter.Services.Util;
using PCReporter.Services.WMI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PCReporter.Services.Scanner.Modules
{
    /// <summary>
    /// Lists the local user accounts and diffs them against the previous scan.
    /// </summary>
    public class UsersScanner : IScanModule
    {
        /// <summary>
        /// Static baseline shared by all instances; a scanner built with a baseline overwrites it.
        /// </summary>
        private static List<UsersProperty> _prevUsers;

        public UsersScanner() { }

        public UsersScanner(List<UsersProperty> prevUsers)
        {
            _prevUsers = prevUsers;
        }

        /// <summary>
        /// Each read runs a full scan and advances the baseline, so a second read diffs against the
        /// users found by the first.
        /// </summary>
        public UsersScanResult Result => (UsersScanResult)Run();

        public ScanModuleResult Run()
        {
            var result = new UsersScanResult()
            {
                deviceName = ServiceUtil.GetFullyQualifiedDomainName(),
                payloadCreatedAtUTC = DateTime.UtcNow.ToString("o"),
                localTimeZone = TimeZone.CurrentTimeZone.StandardName
            };

            LoggingService.Instance.Info($"Getting users list");
            var users = GetUsers();

            result.Value = users;
            result.userDiff = DiffTracker<UsersProperty>.createFromList(_prevUsers, users);
            // A copy is stored, so later edits to the returned Value list leave the baseline
            // alone.
            _prevUsers = new List<UsersProperty>(users);
            return result;
        }

        /// <summary>
        /// Security identifiers of the local users.
        /// </summary>
        public List<string> GetSecurityIdentifiers()
        {
            // Runs a fresh query and leaves the baseline untouched.
            return GetUsers().Select(x => x.sid).ToList();
        }

        private static List<UsersProperty> GetUsers()
        {
            var users = new List<UsersProperty>();

            foreach (var user in new ManagementObjectQueryService().Query("SELECT Name, SID FROM Win32_UserAccount WHERE LocalAccount = True"))
            {
                users.Add(new UsersProperty
                {
                    name = user["Name"]?.ToString(),
                    sid = user["SID"]?.ToString()
                });
            }

            return users;
        }
    }
}
