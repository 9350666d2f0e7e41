/*
 * Queries WMI Win32_PhysicalMemory and builds one RAM object per memory module, with its bank
 * label, size, speed, maker and name. Only those five properties are filled; VisibleMemory,
 * FreePhysicalMemory, VirtualMemory and FreeVirtualMemory stay null.
 */
using System;
using System.Collections.Generic;
using System.Management;
using PCReporter.Services.WMI;
using PCReporter.Services.Logging;
using PCReporter.Common.Enums;

namespace PCReporter.Services.Scanner.Entities.System
{
    public class RAM
    {
        public string Label { get; set; }
        public double Capacity { get; set; }
        public string Speed { get; set; }
        public string Manufacturer { get; set; }
        public string Name { get; set; }

        public string VisibleMemory { get; set; }
        public string FreePhysicalMemory { get; set; }
        public string VirtualMemory { get; set; }
        public string FreeVirtualMemory { get; set; }

        public static List<RAM> GetInfo()
        {
            List<RAM> RAMList = new List<RAM>();
            var query = new ManagementObjectQueryService();

            LoggingService.Instance.Info("Getting RAM information", EventID.RAM);

            const string scope = @"root\CIMV2";
            const string queryString = "SELECT * FROM Win32_PhysicalMemory";
            foreach (var baseObj in query.Query(scope, queryString))
            {
                // Capacity arrives in bytes and is divided by 1024 three times to give GiB,
                // rounded to two places; 8589934592 bytes become 8. A missing Capacity converts to
                // 0.
                RAM ram = new RAM
                {
                    Label = baseObj["BankLabel"]?.ToString(),
                    Capacity = Math.Round(Convert.ToDouble(baseObj["Capacity"]) / 1024 / 1024 / 1024, 2),
                    Speed = baseObj["Speed"]?.ToString(),
                    Manufacturer = baseObj["Manufacturer"]?.ToString(),
                    Name = baseObj["Name"]?.ToString(),
                };
                RAMList.Add(ram);
            }

            return RAMList;
        }
    }
}
