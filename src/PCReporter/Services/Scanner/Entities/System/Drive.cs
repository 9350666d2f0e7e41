/*
 * Queries Win32_LogicalDisk and converts each disk's byte counts to gibibytes rounded to two
 * decimals.
 */
using System;
using System.Collections.Generic;
using PCReporter.Services.WMI;
using PCReporter.Services.Logging;

namespace PCReporter.Services.Scanner.Entities.System
{
    /// <summary>
    /// One logical disk as reported by Win32_LogicalDisk; sizes in GiB.
    /// </summary>
    public class Drive
    {
        public string Name { get; set; }
        public string FileSystem { get; set; }
        public double Size { get; set; }
        public double FreeSpace { get; set; }

        public static List<Drive> GetInfo()
        {
            List<Drive> DriveList = new List<Drive>();
            var query = new ManagementObjectQueryService();

            LoggingService.Instance.Info("Getting drive information");

            foreach (var baseObj in query.Query(@"root\CIMV2", "SELECT * FROM Win32_LogicalDisk"))
            {
                DriveList.Add(new Drive
                {
                    Name = baseObj["Name"]?.ToString(),
                    FileSystem = baseObj["FileSystem"]?.ToString(),
                    Size = Math.Round(Convert.ToDouble(baseObj["Size"]) / 1024 / 1024 / 1024, 2),
                    FreeSpace = Math.Round(Convert.ToDouble(baseObj["FreeSpace"]) / 1024 / 1024 / 1024, 2),
                });
            }

            return DriveList;
        }
    }
}
