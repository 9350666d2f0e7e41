/*
 * Declares WMI queries that return ManagementObject results or results typed as T. Each form has
 * an overload that also takes a scope string.
 */
using System.Collections.Generic;
using System.Management;
using PCReporter.Common.Enums;
using PCReporter.Services.WMI;
using PCReporter.Common;
using PCReporter.Services.Logging;
using PCReporter.Services.Util;

namespace PCReporter.Services.WMI
{
    public interface IManagementObjectQueryService
    {
        IEnumerable<ManagementObject> Query(string query);
        IEnumerable<ManagementObject> Query(string scope, string query);
        IEnumerable<T> Query<T>(string query);
        IEnumerable<T> Query<T>(string scope, string query);
    }
}
