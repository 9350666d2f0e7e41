using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Timers;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using PCReporter.Common;
using PCReporter.Common.Enums;
using PCReporter.Services.Logging;
using PCReporter.Services.Util;
using PCReporter.Updating;
using PCReporter.Utils;
using Xunit;

namespace PCReporter.Tests
{
    /// <summary>
    /// The service with its timers in reach.
    /// </summary>
    public class TestService : SolneVo
    {
        public Timer StatusTimer => statusTimer;
        /// <summary>
        /// The Of suffix keeps the inherited HeartbeatTimer callback reachable, since a property of
        /// that name would hide it.
        /// </summary>
        public Timer HeartbeatTimerOf => heartbeatTimer;
    }

    public class WebServiceTests : FullHostTest
    {
        private static bool UpdaterEnabled()
        {
            // updateTimer is a private static field; a null timer counts as disabled.
            var timer = (Timer)typeof(Updater).GetField("updateTimer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return timer != null && timer.Enabled;
        }

        [Fact]
        public void RegistrationIsApprovedByTheService()
        {
            Init();
            var service = new TestService { CurrentState = ServiceStates.REGISTER };

            // "Approval pending" moves REGISTER to INTRODUCE; "Registered" with a machineToken
            // then moves to ACTIVE, stores the token and enables the updater.
            Service.Answer("Register", "{ success: true, registrationStatus: 'Approval pending' }");
            service.ElapsedTimer(null, null);
            Assert.Equal(ServiceStates.INTRODUCE, service.CurrentState);

            Service.Answer("Register", "{ success: true, registrationStatus: 'Registered', machineToken: 'MT-42' }");
            service.ElapsedTimer(null, null);
            Assert.Equal(ServiceStates.ACTIVE, service.CurrentState);
            Assert.Equal("MT-42", Settings.MachineToken);
            Assert.True(UpdaterEnabled());
            var sent = JObject.Parse(Service.Bodies("Register").Last());
            Assert.Equal(Token, (string)sent["fileCtrlToken"]);
            Assert.Equal(Settings.MachineId, (string)sent["machineID"]);
            // Stops the update timer so it can't fire during later tests.
            Updater.Disable();
        }

        [Theory]
        [InlineData("{ success: true, errorInfo: 'Unknown token', registrationStatus: 'Denied' }")]
        [InlineData("{ success: true, errorInfo: 'Unknown token' }")]
        [InlineData("1")]
        [InlineData(null)]
        public void FailedRegistrationGoesBackToRegister(string response)
        {
            Init();
            var service = new TestService { CurrentState = ServiceStates.INTRODUCE };
            // No response: nothing listens where the service is looked for.
            Service.Answer("Register", response ?? "");
            WriteConfig(response == null ? "{ WebServiceURL: 'http://127.0.0.1:1/api/' }" : "{}");
            // The endpoints are rebuilt after each config write so they follow the URL just
            // written, and rebuilt again after the restore, before the assertion.
            Settings.WSURL = new Settings.WSEndpoints();

            service.StartupTimerCallback(null);

            WriteConfig();
            Settings.WSURL = new Settings.WSEndpoints();
            Assert.Equal(ServiceStates.REGISTER, service.CurrentState);
        }

        [Fact]
        public void HeartbeatUninstallRequestStopsTimersAndRemovesTheProduct()
        {
            FullHost();
            Init();
            var service = new TestService();
            service.StatusTimer.Start();
            service.HeartbeatTimerOf.Start();

            // A body that isn't JSON leaves the heartbeat response null: the error is logged and
            // both timers keep running.
            Service.Answer("Heartbeat", "not json");
            service.HeartbeatTimer(null, null);
            Assert.True(service.StatusTimer.Enabled && service.HeartbeatTimerOf.Enabled);
            Assert.Contains("heartbeatResponse is null!", LogEntries());

            Service.Answer("Heartbeat", "{ success: true, UninstallMachine: true }");
            service.HeartbeatTimer(null, null);
            Assert.False(service.StatusTimer.Enabled || service.HeartbeatTimerOf.Enabled);
            // The product code comes from the full host state, and the stub records the msiexec
            // command line in the bin log.
            Assert.Contains("msiexec /x {6F1C2D3E-0000-4000-8000-000000000001}/NoRestart /Passive", BinCalls());
            Assert.Equal(Token, (string)JObject.Parse(Service.Bodies("Heartbeat").Last())["controlToken"]);
        }

        [Fact]
        public void UninstallFindsTheProductOfTheQABuild()
        {
            Init();
            // Under the QA build the uninstaller is expected to find the QA product name in
            // Win32_Product and run msiexec with its IdentifyingNumber.
            State("{ wmi: { Win32_Product: [{ Name: 'PCReporterQA', IdentifyingNumber: '{QA-1}' }] } }");
            Settings.Environment.Value = Build.QA;
            try
            {
                Uninstaller.Uninstall();
            }
            finally
            {
                Settings.Environment.Value = Build.PROD;
            }
            Assert.Contains("msiexec /x {QA-1}/NoRestart /Passive", BinCalls());
        }

        [Fact]
        public void StatusReportHoldsEveryScanAndAFailedUploadResetsTheState()
        {
            FullHost();
            Init();
            var service = new TestService { CurrentState = ServiceStates.ACTIVE };
            Service.Answer("Status", "{ success: true }");
            // Resetting the diffs makes every scanned item count as new, so the counts match the
            // scan tests: five programs, four system services, two hotfixes.
            DeviceReporter.SystemPropertiesHarvester.ResetDiffs();

            service.SendPayload();

            var status = JObject.Parse(Service.Bodies("Status").Last());
            Assert.Equal("statusMsg", (string)status["messageType"]);
            var report = status["report"];
            Assert.Equal(5, report["softwareDiff"]["newEntries"].Count());
            Assert.Equal(4, report["systemSoftwareDiff"]["newEntries"].Count());
            Assert.Equal(2, report["windowsKBs"]["newEntries"].Count());
            Assert.Equal(2, report["userDiff"]["newEntries"].Count());
            Assert.Equal(2, report["system"]["cpu"].Count());
            Assert.Equal(2, report["security"]["firewall"]["newEntries"].Count());
            Assert.Equal(2, report["security"]["av"]["newEntries"].Count());
            Assert.Equal(2, report["configuration"]["fileShares"]["newEntries"].Count());
            Assert.True(JToken.DeepEquals(JObject.Parse("{ MinimumPasswordLength: 12, LockoutBadCount: 5, PasswordComplexity: true }"), report["configuration"]["passwordPolicies"]));
            Assert.Equal(ServiceStates.ACTIVE, service.CurrentState);

            // A failed upload sends the service back to REGISTER and marks the next payload as the
            // first, so the rebuilt payload carries the full lists again.
            Service.Answer("Status", "{ success: false }");
            service.SendPayload();
            Assert.Equal(ServiceStates.REGISTER, service.CurrentState);
            Assert.True(Settings.IsFirstPayload);
            var rebuilt = DeviceReporter.SystemPropertiesHarvester.buildPayload();
            Assert.Equal((5, 2, 2), (rebuilt.softwareDiff.newEntries.Count, rebuilt.security.av.newEntries.Count, rebuilt.windowsKBs.newEntries.Count));
        }

        [Fact]
        public void AutoUpdateInstallsTheOfferedVersionAndSchedulesTheNext()
        {
            Init("{ UseQuickTimer: true, NextUpdate: '2000-01-01T00:00:00' }");
            var zip = new MemoryStream();
            using (var archive = new ZipFile())
            {
                archive.AddEntry("PCReporter-2.0.msi", "installer");
                archive.Save(zip);
            }
            Service.Answer("PCReporter-2.0.zip", zip.ToArray());
            Service.Answer("AutoUpdate", "{ result: { installer: { file: { filename: 'PCReporter-2.0.zip', downloadLink: '" + ServiceURL + "PCReporter-2.0.zip' } } } }");
            // Disable right after Enable keeps the timer from firing on its own, so the update
            // runs only through the reflected TimerEvent calls below.
            Updater.Enable();
            Updater.Disable();
            var timerEvent = typeof(Updater).GetMethod("TimerEvent", BindingFlags.NonPublic | BindingFlags.Static);

            timerEvent.Invoke(null, new object[] { null, null });

            Assert.Contains("msiexec /i PCReporter-2.0.msi /qn", BinCalls());
            // The MSI is expected to be extracted to PCRUpdate in the temp folder and installed
            // quietly, and the next check time saved both to config.json and to ProgramConfig.
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "PCRUpdate", "PCReporter-2.0.msi")));
            Assert.Equal(Token, (string)JObject.Parse(Service.Bodies("AutoUpdate").Last())["ctrlToken"]);
            var next = (DateTime)JObject.Parse(File.ReadAllText(Settings.ConfigPath))["NextUpdate"];
            Assert.True(next > DateTime.Now && next == ProgramConfig.NextUpdate);

            // No newer version: only the next time is saved.
            File.Delete(BinLog);
            // Deleting the bin log first lets the empty BinCalls check below show that no install
            // ran.
            Service.Answer("AutoUpdate", "{ result: null }");
            ProgramConfig.NextUpdate = new DateTime(2000, 1, 1);
            timerEvent.Invoke(null, new object[] { null, null });
            Assert.Empty(BinCalls());
            Assert.True(ProgramConfig.NextUpdate > DateTime.Now);
        }

        [Fact]
        public void ErrorsAreReportedToFaultCollection()
        {
            Init();

            // The posted errorMsg is expected to hold the exception's type and message, not only
            // the text passed in.
            LoggingService.Instance.ErrorLogAndReport("Disk failure", new IOException("Disk failure"), EventID.UnknownError);

            var report = JObject.Parse(Service.Bodies("FaultCollection").Last());
            Assert.Contains("System.IO.IOException: Disk failure", (string)report["errorMsg"]);
            Assert.Equal("YOUR_AUTH_TOKEN", (string)report["authToken"]);
            Assert.Equal(Token, (string)report["ctrlToken"]);
            Assert.Equal(Settings.MachineId, (string)report["machineID"]);
            Assert.Equal(Settings.Hostname, (string)report["hostname"]);
            Assert.Equal("1.0.0.0", (string)report["softwareVersion"]);
            Assert.Equal("faulCollectionsMsg", (string)report["messageType"]);
            Assert.Contains("Disk failure", LogEntries());
        }

        [Fact]
        public void RecoveryOptionsAreSetOnlyForAnInstalledService()
        {
            Init();
            // With no matching service the lookup fails and is logged; once the service is present
            // the recovery command runs through the cmd stub and is polled for, because it may
            // reach the log after the call returns.
            State("{ wmi: { Win32_Service: [] } }");
            ServiceUtil.SetServiceRecoveryOptions();
            Assert.Contains("Failed to find service: PCReporter.exe", LogEntries());

            State("{ wmi: { Win32_Service: [{ Name: 'PCReporter.exe', State: 'Running' }] } }");
            ServiceUtil.SetServiceRecoveryOptions();
            WaitFor(() => BinCalls().Contains("cmd.exe /c sc failure PCReporter.exe reset=0 actions=restart/0/restart/0/restart/0"));
        }
    }
}
