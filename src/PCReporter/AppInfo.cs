using System;
using System.Collections.Generic;
using System.Management.Automation;

namespace PCReporter
{
    /// <summary>
    /// One entry per package returned by Get-AppxPackage. Any field may be null when the package
    /// has no such property or the property has no value.
    /// </summary>
    class AppInfo
    {
        /// <summary>
        /// The unique name / title of the app / service / driver etc
        /// </summary>
        public string Name;

        /// <summary>
        /// Version information about this app / service / driver etc. To be set after deduce.
        /// </summary>
        public string versionInfo;

        /// <summary>
        /// The location on the system where this item is (if any). To be set after deduce.
        /// </summary>
        public string installedLocation;

        /// <summary>
        /// Extract a property from PowerShell result as a string, eg: Name
        /// </summary>
        /// <param name="key">The enum of the property</param>
        /// <param name="result">The PowerShell result from which the retrieval has to happen</param>
        /// <returns>Serialized representation of the values</returns>
        private static string getPropValAsString(string key, PSObject result)
        {
            try
            {
                // A missing property or a null Value throws inside the try, so callers get null
                // rather than an exception.
                return result.Properties[key].Value.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Parse powershell Appx Applications response to list of App Info class
        /// </summary>
        /// <returns>List of App info</returns>
        public static List<AppInfo> getApps()
        {
            var appList = new List<AppInfo>();
            using var ps = PowerShell.Create();
            ps.AddCommand("Get-AppxPackage");

            // Invoke runs synchronously and returns every package before the loop starts.
            var results = ps.Invoke();
            foreach (var item in results)
            {
                var appInfo = new AppInfo();
                appInfo.Name = getPropValAsString("Name", item);
                appInfo.versionInfo = getPropValAsString("Version", item);
                appInfo.installedLocation = getPropValAsString("InstallLocation", item);

                Console.WriteLine(item);
                appList.Add(appInfo);
            }

            return appList;
        }
    }
}
