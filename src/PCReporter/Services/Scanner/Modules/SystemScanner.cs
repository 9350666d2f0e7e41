/*
 * Takes a one-off snapshot of the machine: Run stamps a SystemScanResult with the device name, the
 * UTC creation time and the standard time-zone name, then fills it with the account name of the
 * current process and the OS, machine, CPU, RAM and drive details built by their entity types. It
 * keeps no previous state and computes no diff.
 */
using PCReporter.Common.Base;
using PCReporter.Common.Enums;
using PCReporter.Common.Interfaces;
using PCReporter.Services.Logging;
using PCReporter.Services.Scanner.Entities;
using PCReporter.Services.Scanner.Entities.System;
using PCReporter.Services.Scanner.Results;
using PCReporter.Services.Util;
using System;
using System.Collections.Generic;
using System.Security.Principal;

namespace PCReporter.Services.Scanner.Modules
{
    public class SystemScanner : IScanModule
    {
        /// <summary>
        /// Every read runs a new scan.
        /// </summary>
        public SystemScanResult Result => (SystemScanResult)Run();
        public SystemScanner() { }
        public ScanModuleResult Run()
        {
            var result = new SystemScanResult()
            {
                deviceName = ServiceUtil.GetFullyQualifiedDomainName(),
                payloadCreatedAtUTC = DateTime.UtcNow.ToString("o"),
                localTimeZone = TimeZone.CurrentTimeZone.StandardName
            };

            LoggingService.Instance.Info($"Getting system information");
            var systemInfo = GetSystemInfo();

            result.Value = systemInfo;
            return result;
        }

        private SystemProperty GetSystemInfo()
        {
            return new SystemProperty()
            {
                loggedUser = GetLoggedUser(),
                osInfo = GetOSInfo(),
                machine = GetMachine(),
                cpu = GetCPU(),
                ram = GetRAM(),
                drive = GetDrive()
            };
        }

        private string GetLoggedUser()
        {
            return WindowsIdentity.GetCurrent().Name;
        }

        private OSInfo GetOSInfo()
        {
            return new OSInfo();

        }

        private Machine GetMachine()
        {
            return new Machine();
        }

        private List<CPU> GetCPU()
        {
            return CPU.GetInfo();
        }

        private List<RAM> GetRAM()
        {
            return RAM.GetInfo();
        }

        private List<Drive> GetDrive()
        {
            return Drive.GetInfo();
        }
    }
}
