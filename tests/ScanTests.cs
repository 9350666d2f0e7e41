/*
 * Checks each scanner module against the full host state. Most tests run a first scan with no
 * earlier result, change the registry or host state, and run a second scan diffed against the
 * first. The constructor loads the full host and config before every test, because xUnit builds a
 * new instance per test. State overwrites all of host.json, so a second scan sees only what that
 * JSON holds. Names sorts by ordinal comparison, so the expected arrays don't depend on the order
 * a scan returns.
 */
using System.Collections.Generic;
using System.Linq;
using PCReporter.Common;
using PCReporter.Common.Enums;
using PCReporter.Services.Scanner;
using PCReporter.Services.Scanner.Entities;
using PCReporter.Services.Scanner.Modules;
using PCReporter.Services.Util;
using Xunit;

namespace PCReporter.Tests
{
    public class ScanTests : FullHostTest
    {
        public ScanTests()
        {
            FullHost();
            Init();
        }

        /// <summary>
        /// Ordinal order puts capitalized names first: "Spooler" and "Windows x64" sort before
        /// "cdpusersvc", as the system software test expects.
        /// </summary>
        private static string[] Names<T>(IEnumerable<T> items, System.Func<T, string> name) => items.Select(name).OrderBy(n => n, System.StringComparer.Ordinal).ToArray();

        [Fact]
        public void SoftwareScanListsProgramsAndStoreAppsAndDiffsThem()
        {
            // With no earlier list every program counts as new, so all five appear in newEntries.
            var first = new SoftwareScanner(null).Result;
            var software = (List<SoftwareProperty>)first.Value;

            Assert.Equal(new[] { "Contoso Notes", "Contoso Office", "Fabrikam Paint", "Kaseya Agent", "Zoom" }, Names(software, s => s.name));
            Assert.Equal(5, first.softwareDiff.newEntries.Count);
            var office = software.Single(s => s.name == "Contoso Office");
            Assert.Equal(("16.0.1", "Contoso", new System.DateTime(2024, 3, 1)), (office.version, office.company, office.installDate.Value));
            Assert.Equal("Contoso Ltd", software.Single(s => s.name == "Contoso Notes").company);
            Assert.Equal("Fabrikam", software.Single(s => s.name == "Fabrikam Paint").company);

            // Removing the per-user uninstall entry and adding a machine-wide one, then diffing
            // against the first list, should give exactly one added and one deleted name.
            DeleteRegistryKey(@"Users\" + UserSid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Zoom");
            SetRegistry(Uninstall + @"\{44444444-DDDD}", "{ DisplayName: 'Fabrikam VPN', DisplayVersion: '2.1', Publisher: 'Fabrikam', InstallDate: '2024-06-01' }");
            var second = new SoftwareScanner(software).Result;

            Assert.Equal(new[] { "Fabrikam VPN" }, Names(second.softwareDiff.newEntries, s => s.name));
            Assert.Equal(new[] { "Zoom" }, Names(second.softwareDiff.delEntries, s => s.name));
        }

        [Fact]
        public void SystemSoftwareScanListsServicesOnceAndTheOperatingSystem()
        {
            var first = new SystemSoftwareScanner(null).Result;
            var services = (List<SystemSoftwareProperty>)first.Value;

            // The operating system is listed among the services as "Windows x64", and each service
            // name appears once.
            Assert.Equal(new[] { "Spooler", "Windows x64", "cdpusersvc", "wuauserv" }, Names(services, s => s.name));
            var spooler = services.Single(s => s.name == "Spooler");
            Assert.Equal(("Running", "Print Spooler", "LocalSystem", "Auto"), (spooler.value, spooler.description, spooler.loggedOnAs, spooler.startupType));
            Assert.Equal("Stopped/Paused", services.Single(s => s.name == "wuauserv").value);
            var os = services.Single(s => s.name == "Windows x64");
            Assert.Equal(("Windows10", "10.0.19045", "Operating System"), (os.value, os.version, os.category));
            Assert.Equal("True", os.extraInfo.Single(e => e.key == "IsWorkstation").value);

            // Rewrites the WMI data with the spooler stopped; the changed service then shows up in
            // the diff twice, as a new entry with the new value and as a deleted entry with the
            // old one.
            State("{ wmi: {" + Wmi.Replace("{ Name: 'Spooler', State: 'Running'", "{ Name: 'Spooler', State: 'Stopped'") + "} }");
            var second = new SystemSoftwareScanner(services).Result;

            Assert.Equal("Stopped/Paused", second.systemSoftwareDiff.newEntries.Single().value);
            Assert.Equal("Running", second.systemSoftwareDiff.delEntries.Single(s => s.name == "Spooler").value);
        }

        [Fact]
        public void HotfixScanListsKBNumbersAndDiffsThem()
        {
            var first = new KBPatchesScanner(null).Result;
            // The new host state drops one earlier hotfix and adds one; the ID prefix is stripped,
            // so "KB5032189" is reported as "5032189".
            State("{ powershell: { 'Get-HotFix': [{ HotFixID: 'KB5031356' }, { HotFixID: 'KB5032189' }] } }");

            var result = new KBPatchesScanner((List<string>)first.Value).Result;

            // An ID in both scans is in neither diff list: 5031356 was there before and after,
            // 5030219 only before, 5032189 only after.
            Assert.Equal(new[] { "5031356", "5032189" }, (List<string>)result.Value);
            Assert.Equal(new[] { "5032189" }, result.windowsKBs.newEntries);
            Assert.Equal(new[] { "5030219" }, result.windowsKBs.delEntries);
        }

        [Fact]
        public void UsersScanListsLocalUsersAndDiffsThem()
        {
            var first = new UsersScanner(null).Result;

            Assert.Equal(new[] { "alice", "bob" }, Names((List<UsersProperty>)first.Value, u => u.name));
            Assert.Equal(new[] { UserSid, "S-1-5-21-7-1002" }, new UsersScanner().GetSecurityIdentifiers());

            State("{ wmi: { Win32_UserAccount: [{ Name: 'alice', SID: '" + UserSid + "', LocalAccount: true }, { Name: 'dave', SID: 'S-1-5-21-7-1003', LocalAccount: true }] } }");
            // alice is in both scans, so only dave is new and the missing SID ending in -1002 is
            // the one deleted.
            var second = new UsersScanner((List<UsersProperty>)first.Value).Result;

            Assert.Equal("dave", second.userDiff.newEntries.Single().name);
            Assert.Equal("S-1-5-21-7-1002", second.userDiff.delEntries.Single().sid);
        }

        [Fact]
        public void SystemScanReportsUserOSMachineCpuRamAndDrives()
        {
            // Values come straight from the host state, and lists keep the host's order, as the
            // CPU, RAM and drive sequences show.
            var system = (SystemProperty)new SystemScanner().Result.Value;

            Assert.Equal(System.Environment.UserName, system.loggedUser);
            Assert.Equal(("22H2", "19045.3803", "Windows 10 Pro"), (system.osInfo.version, system.osInfo.build, system.osInfo.edition));
            Assert.Equal(("PC01", "Latitude 7420"), (system.machine.Name, system.machine.Model));
            Assert.Equal(new[] { "CPU A", "CPU B" }, system.cpu.Select(c => c.Name));
            Assert.Equal(new[] { 16.0, 8.0 }, system.ram.Select(r => r.Capacity));
            Assert.Equal(new[] { 500.0, 1000.0 }, system.drive.Select(d => d.Size));
        }

        [Fact]
        public void SecurityScanDecodesProductsFallsBackAndDiffs()
        {
            // With no earlier lists, the two firewall and the two antivirus products of the host
            // state are reported in that order with the statuses shown.
            var first = new SecurityScanner(null, null).Result;
            var security = (SecurityProperty)first.Value;

            Assert.Equal(new[] { "Enabled", "Disabled" }, first.CurrentFirewalls.Select(f => f.status));
            Assert.Equal(new[] { "Enabled", "Disabled" }, first.CurrentAVs.Select(a => a.status));
            Assert.True(security.rdp["rdp_enabled"]);

            // Without SecurityCenter2 products: Windows Firewall and Defender through PowerShell.
            State("{ powershell: { 'Get-NetFirewallProfile': [{ Name: 'Domain', Enabled: 0 }, { Name: 'Private', Enabled: 1 }], 'Get-MpComputerStatus': [{ AntivirusEnabled: false }] } }");
            // fDenyTSConnections set to 1 is expected to turn rdp_enabled off; Dispose removes
            // this key after the test.
            SetRegistry(@"LocalMachine\SYSTEM\CurrentControlSet\Control\Terminal Server", "{ fDenyTSConnections: 1 }");
            var second = new SecurityScanner(first.CurrentFirewalls, first.CurrentAVs).Result;
            security = (SecurityProperty)second.Value;

            // With the Domain profile off and the Private profile on, a single Windows Firewall
            // entry is still reported Enabled, and AntivirusEnabled false gives a Disabled
            // antivirus entry.
            Assert.Equal(("Windows Firewall", "Enabled"), (security.firewall.newEntries.Single().name, security.firewall.newEntries.Single().status));
            Assert.Equal(("Windows Defender", "Disabled"), (security.av.newEntries.Single().name, security.av.newEntries.Single().status));
            // Neither earlier firewall product is present now, so both are deleted.
            Assert.Equal(2, security.firewall.delEntries.Count);
            Assert.False(security.rdp["rdp_enabled"]);
        }

        [Fact]
        public void ConfigurationScanReportsPoliciesSharesAndGroupPolicies()
        {
            // The join status is a static setting; it is put back right after the scan, so a
            // failing assertion can't leave it set for later tests.
            Settings.DomainJoinStatus = DomainJoinStatus.Entra;
            var first = new ConfigurationScanner(null).Result;
            var configuration = (ConfigurationProperty)first.Value;
            Settings.DomainJoinStatus = DomainJoinStatus.None;

            Assert.Equal(new[] { "Deny_All", "Deny_Write" }, configuration.usbPolicies.Where(p => p.Value).Select(p => p.Key).OrderBy(k => k));
            // The winning settings only, as the host types them; the Kerberos MaxTicketAge is left out.
            Assert.Equal(new Dictionary<string, object> { ["MinimumPasswordLength"] = 12L, ["LockoutBadCount"] = 5L, ["PasswordComplexity"] = true }, configuration.passwordPolicies);
            Assert.Equal(2, configuration.fileShares.newEntries.Count);
            Assert.Equal(2, configuration.gpo.Count);
            Assert.True(configuration.isAADJoined);
            // The local group lookup (WinNT://) fails off Windows and is logged as a warning.
            Assert.Empty(configuration.security_groups);
            Assert.Contains(new System.Diagnostics.EventLog("PCReporter").Entries.Cast<System.Diagnostics.EventLogEntry>(), e => e.EntryType == System.Diagnostics.EventLogEntryType.Warning && e.InstanceId == (long)EventID.CommonWarning);

            // The doubled escapes pass through both C# and JSON: 'D:\\\\Data' in source is
            // D:\\Data in the JSON text and D:\Data once parsed.
            State("{ wmi: { Win32_Share: [{ Name: 'Data', Path: 'D:\\\\Data', Description: 'Team data', Status: 'OK' }, { Name: 'Scans', Path: 'D:\\\\Scans', Description: 'Scanner', Status: 'OK' }] } }");
            // Diffed against the earlier share list, Scans is new and ADMIN$ is gone, and the new
            // host state holds no group policies.
            var second = (ConfigurationProperty)new ConfigurationScanner(first.CurrentFileShares).Result.Value;

            Assert.Equal("Scans", second.fileShares.newEntries.Single().name);
            Assert.Equal("ADMIN$", second.fileShares.delEntries.Single().name);
            Assert.Empty(second.gpo);
        }

        [Fact]
        public void UsbDevicesAreTheControllersPlugAndPlayEntities()
        {
            // Device names are compared in the order the host lists them.
            Assert.Equal(new[] { "USB Receiver", "USB Ethernet" }, USBDeviceUtil.GetUsbDevices().Select(d => d.name));
        }

        [Fact]
        public void ScannerServiceRunsModulesInTheOrderTheyWereRegistered()
        {
            var scanner = new ScannerService();
            scanner.RegisterModule(new SystemSoftwareScanner(null));
            scanner.RegisterModule(new UsersScanner());
            // Counts the existing entries so only messages logged by this Scan are examined, and
            // filters to the two module messages so anything else logged in between doesn't
            // matter.
            var before = LogEntries().Count;

            scanner.Scan();

            var entries = LogEntries().Skip(before).ToList();
            Assert.Equal(new[] { "Getting system software list", "Getting users list" }, entries.Where(e => e == "Getting system software list" || e == "Getting users list"));
        }
    }
}
