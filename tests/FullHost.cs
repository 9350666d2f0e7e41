/*
 * Describes a Windows host as data for tests that read it. Two constants hold the wmi and
 * powershell sections of the host state as relaxed JSON with unquoted names and single quotes.
 * FullHost joins them into one state object and writes registry keys through HostTest's State and
 * SetRegistry, and a test calls it before Init, as ConfigTests does. The entries include missing
 * and null fields and values in differing formats.
 */
namespace PCReporter.Tests
{
    /// <summary>
    /// A Windows host with two or more of everything each scan reads.
    /// </summary>
    public abstract class FullHostTest : HostTest
    {
        /// <summary>
        /// SID of alice, the local account whose hive holds the per-user uninstall entry and the
        /// app repository, and the only user that any Appx package or manifest names.
        /// </summary>
        protected const string UserSid = "S-1-5-21-7-1001";
        protected const string Uninstall = @"LocalMachine\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        /// <summary>
        /// App repository path inside that user's hive; FullHost writes one key under it per
        /// package.
        /// </summary>
        protected const string AppRepository = @"Users\" + UserSid + @"\SOFTWARE\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";

        /// <summary>
        /// Each name is a WMI class, mapped to its instances, that a FROM clause or an object path
        /// looks up. Memory capacities and disk sizes exceed Int32's 2147483647, so JSON reads them
        /// as 64-bit integers. After verbatim and JSON unescaping, Dependent holds
        /// DeviceID="USB\\VID_046D&amp;PID_C52B\\5&amp;2B", with each backslash doubled as in a WMI
        /// object path, while the matching PNPDeviceID reads USB\VID_046D&amp;PID_C52B\5&amp;2B;
        /// the PCI entity has no USB link. Of the three cdpusersvc services, two carry a suffix,
        /// and all three have a null StartName.
        /// </summary>
        protected const string Wmi = @"
            Win32_Processor: [{ ProcessorID: 'BFEB01', Name: 'CPU A', Manufacturer: 'GenuineIntel', NumberOfCores: 4, NumberOfLogicalProcessors: 8, MaxClockSpeed: 2600 },
                              { ProcessorID: 'BFEB02', Name: 'CPU B', Manufacturer: 'GenuineIntel', NumberOfCores: 4, NumberOfLogicalProcessors: 8, MaxClockSpeed: 2600 }],
            Win32_ComputerSystemProduct: [{ UUID: '4C4C-0001' }],
            Win32_ComputerSystem: [{ Name: 'PC01', Manufacturer: 'Dell Inc.', Model: 'Latitude 7420', Domain: 'WORKGROUP' }],
            Win32_PhysicalMemory: [{ BankLabel: 'BANK 0', Capacity: 17179869184, Speed: 3200, Manufacturer: 'Samsung', Name: 'Physical Memory' },
                                   { BankLabel: 'BANK 1', Capacity: 8589934592, Speed: 3200, Manufacturer: 'Samsung', Name: 'Physical Memory' }],
            Win32_LogicalDisk: [{ Name: 'C:', FileSystem: 'NTFS', Size: 536870912000, FreeSpace: 107374182400 },
                                { Name: 'D:', FileSystem: 'NTFS', Size: 1073741824000, FreeSpace: 536870912000 }],
            Win32_UserAccount: [{ Name: 'alice', SID: '" + UserSid + @"', LocalAccount: true },
                                { Name: 'bob', SID: 'S-1-5-21-7-1002', LocalAccount: true },
                                { Name: 'carol', SID: 'S-1-5-21-9-1100', LocalAccount: false }],
            Win32_Service: [{ Name: 'Spooler', State: 'Running', Description: 'Print Spooler', StartName: 'LocalSystem', StartMode: 'Auto' },
                            { Name: 'wuauserv', State: 'Stopped', Description: 'Windows Update', StartName: 'LocalSystem', StartMode: 'Manual' },
                            { Name: 'cdpusersvc', State: 'Running', Description: 'Connected Devices', StartName: null, StartMode: 'Auto' },
                            { Name: 'cdpusersvc_1a2b', State: 'Running', Description: 'Connected Devices', StartName: null, StartMode: 'Auto' },
                            { Name: 'cdpusersvc_3c4d', State: 'Running', Description: 'Connected Devices', StartName: null, StartMode: 'Auto' }],
            FirewallProduct: [{ DisplayName: 'Contoso Firewall', ProductState: 69632 }, { DisplayName: 'Fabrikam Firewall', ProductState: 65536 }],
            AntiVirusProduct: [{ DisplayName: 'Contoso AV', ProductState: 397568 }, { DisplayName: 'Fabrikam AV', ProductState: 393472 }],
            Win32_Share: [{ Name: 'ADMIN$', Path: 'C:\\Windows', Description: 'Remote Admin', Status: 'OK' },
                          { Name: 'Data', Path: 'D:\\Data', Description: 'Team data', Status: 'OK' }],
            RSOP_GPO: [{ Name: 'Default Domain Policy', Enabled: true }, { Name: 'Baseline', Enabled: true }, { Name: 'Old', Enabled: false }],
            RSOP_SecuritySettingNumeric: [{ KeyName: 'MinimumPasswordLength', Setting: 12, Precedence: 1 }, { KeyName: 'MinimumPasswordLength', Setting: 8, Precedence: 2 },
                                          { KeyName: 'LockoutBadCount', Setting: 5, Precedence: 1 }, { KeyName: 'MaxTicketAge', Setting: 10, Precedence: 1 }],
            RSOP_SecuritySettingBoolean: [{ KeyName: 'PasswordComplexity', Setting: true, Precedence: 1 }],
            Win32_USBControllerDevice: [{ Dependent: '\\\\PC01\\root\\cimv2:Win32_PnPEntity.DeviceID=""USB\\\\VID_046D&PID_C52B\\\\5&2B""' },
                                        { Dependent: '\\\\PC01\\root\\cimv2:Win32_PnPEntity.DeviceID=""USB\\\\VID_0BDA&PID_8153\\\\0001""' }],
            Win32_PnPEntity: [{ PNPDeviceID: 'USB\\VID_046D&PID_C52B\\5&2B', Description: 'USB Receiver' },
                              { PNPDeviceID: 'USB\\VID_0BDA&PID_8153\\0001', Description: 'USB Ethernet' },
                              { PNPDeviceID: 'PCI\\VEN_8086', Description: 'PCI bridge' }],
            Win32_Product: [{ Name: 'PCReporter', IdentifyingNumber: '{6F1C2D3E-0000-4000-8000-000000000001}' }]";

        /// <summary>
        /// Cmdlet names are quoted because of the hyphen. Keys that begin with "-" are matched
        /// against a call's parameters and then dropped: Get-AppxPackageManifest with -Package set
        /// to the first package's PackageFullName and -User set to UserSid returns one object
        /// holding only Package, while the same call for the second package returns nothing. The
        /// third package names no user.
        /// </summary>
        protected const string PowerShell = @"
            'Get-HotFix': [{ HotFixID: 'KB5031356' }, { HotFixID: 'KB5030219' }],
            'Get-AppxPackage': [
                { Name: 'Contoso.Notes', Version: '1.2.0.0', Publisher: 'CN=2C1B0A9F-1111-2222-3333-444455556666', PackageFullName: 'Contoso.Notes_1.2.0.0_x64__abc',
                  InstallLocation: 'C:\\Program Files\\WindowsApps\\Contoso.Notes_1.2.0.0_x64__abc', PackageUserInformation: [ '" + UserSid + @"' ] },
                { Name: 'Fabrikam.Paint', Version: '3.0.1.0', Publisher: 'CN=Fabrikam, O=Fabrikam, C=US', PackageFullName: 'Fabrikam.Paint_3.0.1.0_x64__def',
                  InstallLocation: 'C:\\Program Files\\WindowsApps\\Fabrikam.Paint_3.0.1.0_x64__def', PackageUserInformation: [ '" + UserSid + @"' ] },
                { Name: 'Windows.Runtime-Helper', Version: '1.0.0.0', Publisher: 'CN=Microsoft', PackageFullName: 'Windows.Runtime-Helper_1.0.0.0_x64__ms',
                  InstallLocation: 'C:\\Windows\\SystemApps\\Helper', PackageUserInformation: [] }],
            'Get-AppxPackageManifest': [{ '-Package': 'Contoso.Notes_1.2.0.0_x64__abc', '-User': '" + UserSid + @"', Package: { Properties: { PublisherDisplayName: 'Contoso Ltd' } } }]";

        /// <summary>
        /// Writes the state and the registry of the full host.
        /// </summary>
        protected static void FullHost()
        {
            // The fragments are wrapped as { wmi: {...}, powershell: {...} }, the two sections
            // that the WMI and PowerShell classes read by name through HostState.Objects.
            State("{ wmi: {" + Wmi + "}, powershell: {" + PowerShell + "} }");
            // Windows version values: UBR and the major and minor version numbers are integers,
            // while the build is given as text under both CurrentBuild and CurrentBuildNumber.
            SetRegistry(@"LocalMachine\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "{ UBR: 3803, CurrentBuild: '19045', CurrentBuildNumber: '19045', ProductName: 'Windows 10 Pro', DisplayVersion: '22H2', CurrentMajorVersionNumber: 10, CurrentMinorVersionNumber: 0, InstallationType: 'Client' }");
            // Three machine-wide uninstall entries: two give InstallDate in different formats,
            // yyyyMMdd and yyyy-MM-dd, the second's DisplayName ends in a bracketed tag, and the
            // third has no DisplayName.
            SetRegistry(Uninstall + @"\{11111111-AAAA}", "{ DisplayName: 'Contoso Office', DisplayVersion: '16.0.1', Publisher: 'Contoso', InstallDate: '20240301' }");
            SetRegistry(Uninstall + @"\{22222222-BBBB}", "{ DisplayName: 'Kaseya Agent (abc123)', DisplayVersion: '9.5', Publisher: 'Kaseya', InstallDate: '2023-11-20' }");
            SetRegistry(Uninstall + @"\{33333333-CCCC}", "{ DisplayVersion: '1.0', Publisher: 'Hidden component' }");
            // A per-user uninstall entry in alice's hive, alongside the machine-wide ones.
            SetRegistry(@"Users\" + UserSid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Zoom", "{ DisplayName: 'Zoom', DisplayVersion: '5.17', Publisher: 'Zoom Video', InstallDate: '2024-05-02' }");
            // Repository keys exist only for the two packages assigned to alice; each
            // PackageRootFolder equals that package's InstallLocation in the PowerShell section.
            SetRegistry(AppRepository + @"\Contoso.Notes_1.2.0.0_x64__abc", @"{ PackageRootFolder: 'C:\\Program Files\\WindowsApps\\Contoso.Notes_1.2.0.0_x64__abc', DisplayName: 'Contoso Notes' }");
            SetRegistry(AppRepository + @"\Fabrikam.Paint_3.0.1.0_x64__def", @"{ PackageRootFolder: 'C:\\Program Files\\WindowsApps\\Fabrikam.Paint_3.0.1.0_x64__def', DisplayName: 'Fabrikam Paint' }");
            // Mono's registry gives key names in lower case, so the per-user services are named so.
            SetRegistry(@"LocalMachine\SYSTEM\CurrentControlSet\Services\cdpusersvc", "{ Type: 80 }");
            // By Windows' meaning of this value, 0 lets Remote Desktop connections in; it is
            // stored as an integer.
            SetRegistry(@"LocalMachine\SYSTEM\CurrentControlSet\Control\Terminal Server", "{ fDenyTSConnections: 0 }");
            // The policy values are the strings '1' and '0' rather than integers; the next key
            // adds Deny_Write under a GUID-named subkey.
            SetRegistry(@"LocalMachine\Software\Policies\Microsoft\Windows\RemovableStorageDevices", "{ Deny_All: '1', AllowRemoteDASD: '0' }");
            SetRegistry(@"LocalMachine\Software\Policies\Microsoft\Windows\RemovableStorageDevices\{53f5630d-b6bf-11d0-94f2-00a0c91efb8b}", "{ Deny_Write: '1' }");
        }
    }
}
