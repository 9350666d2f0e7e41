/*
 * Reads every Win32_Processor instance through ManagementObjectQueryService and turns each into a
 * CPU whose properties hold the WMI values as text.
 */
using System;
using System.Collections.Generic;
using PCReporter.Services.WMI;
using PCReporter.Services.Logging;

namespace PCReporter.Services.Scanner.Entities.System
{
    /// <summary>
    /// One processor as reported by Win32_Processor.
    /// </summary>
    public class CPU
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string NumberOfCores { get; set; }
        public string NumberOfLogicalProcessors { get; set; }
        /// <summary>
        /// Win32_Processor reports this in MHz; like the core counts it is kept as a string.
        /// </summary>
        public string MaxClockSpeed { get; set; }

        /// <summary>
        /// Returns one entry per Win32_Processor instance, an empty list when the query yields
        /// none.
        /// </summary>
        public static List<CPU> GetInfo()
        {
            List<CPU> CPUList = new List<CPU>();
            var query = new ManagementObjectQueryService();

            LoggingService.Instance.Info("Getting CPU information");

            foreach (var baseObj in query.Query(@"root\CIMV2", "SELECT * FROM Win32_Processor"))
            {
                // A missing WMI property becomes null through ?.ToString(); a value of 8 cores
                // becomes "8".
                CPUList.Add(new CPU
                {
                    Name = baseObj["Name"]?.ToString(),
                    Manufacturer = baseObj["Manufacturer"]?.ToString(),
                    NumberOfCores = baseObj["NumberOfCores"]?.ToString(),
                    NumberOfLogicalProcessors = baseObj["NumberOfLogicalProcessors"]?.ToString(),
                    MaxClockSpeed = baseObj["MaxClockSpeed"]?.ToString(),
                });
            }

            return CPUList;
        }
    }
}
