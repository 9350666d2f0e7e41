using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using PCReporter.Common;
using PCReporter.Common.Base;
using PCReporter.Common.Enums;
using PCReporter.Services.Event;
using PCReporter.Services.Logging;
using PCReporter.Services.Logging.Base;
using PCReporter.Utils;
using Xunit;

namespace PCReporter.Tests
{
    public class LoggingAndEventTests : FullHostTest
    {
        [Fact]
        public void EntriesFollowTheConfiguredLevel()
        {
            Init("{ LogLevel: 1 }");
            var logger = LoggingService.Instance;
            try
            {
                logger.SetLogLevel();
                Assert.Equal(LogLevel.Basic, BaseLogger.Setting.CurrentLogLevel);
                // At Basic the Info entry is expected to be dropped and the Warning kept; both
                // outcomes are checked only after every level has run.
                logger.Info("info at basic");
                logger.Warning("warning at basic", EventID.CommonWarning);

                WriteConfig("{ LogLevel: 2 }");
                logger.SetLogLevel();
                // The 1000-character message is expected back as an entry of exactly 800 'x'
                // characters, since Assert.Contains on a list compares whole elements.
                logger.Info(new string('x', 1000));
                // The File-type entry is checked by prefix below: at level 2 none appears, and at
                // level 3 it carries a caller prefix naming this method, this file and a line.
                logger.Custom("file entry at info", new Exception("detail"), LogType.File);

                WriteConfig("{ LogLevel: 3 }");
                logger.SetLogLevel();
                logger.Custom("file entry at debug", new Exception("detail"), LogType.File);

                var entries = LogEntries();
                Assert.DoesNotContain("info at basic", entries);
                Assert.Contains("warning at basic", entries);
                Assert.Contains(new string('x', 800), entries);
                Assert.DoesNotContain(entries, e => e.StartsWith("file entry at info"));
                Assert.Contains(entries, e => e.StartsWith("[EntriesFollowTheConfiguredLevel in LoggingAndEventTests.cs at line ") && e.Contains("file entry at debug"));
            }
            finally
            {
                // Restores the default config and level so later tests log at the shipped setting.
                WriteConfig();
                logger.SetLogLevel();
            }
        }

        [Fact]
        public void EachBuildEnvironmentLogsToItsOwnLog()
        {
            // Under the QA build the EventLogger writes to the "QA-PCReporter" log instead of
            // "PCReporter"; PROD is put back before the assertion, so a failure can't leave later
            // tests logging elsewhere.
            Settings.Environment.Value = Build.QA;
            try
            {
                new EventLogger().Info("entry of the QA build");
            }
            finally
            {
                Settings.Environment.Value = Build.PROD;
            }
            Assert.Contains("entry of the QA build", LogEntries("QA-PCReporter"));
        }

        /// <summary>
        /// Loads the full host, a successful Status answer and the given state, then runs SolneVo's
        /// private InitializeEvents through reflection so the monitors and handlers used below are
        /// wired.
        /// </summary>
        private static TestService ServiceWithEvents(ServiceStates state)
        {
            FullHost();
            Init();
            Service.Answer("Status", "{ success: true }");
            var service = new TestService { CurrentState = state };
            typeof(SolneVo).GetMethod("InitializeEvents", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);
            return service;
        }

        [Fact]
        public void SoftwareInstallEntriesSendAStatusWhenActive()
        {
            var service = ServiceWithEvents(ServiceStates.ACTIVE);
            // A second Start replaces the watched log, so each entry still sends once.
            service.SoftwareInstallMonitor.Start();
            try
            {
                var sent = Service.Bodies("Status").Count;
                EventLog.WriteEntry("MsiInstaller", "Product: Contoso -- Installation completed successfully.", EventLogEntryType.Information, 11707);
                WaitFor(() => Service.Bodies("Status").Count == sent + 1);

                service.CurrentState = ServiceStates.INTRODUCE;
                EventLog.WriteEntry("MsiInstaller", "Product: Contoso -- Removal completed successfully.", EventLogEntryType.Information, 11724);
                // Waiting for the removal log entry makes sure the event was handled before
                // checking that no Status went out outside ACTIVE.
                WaitFor(() => LogEntries().Contains("Detected removal of software"));
                Assert.Equal(sent + 1, Service.Bodies("Status").Count);
            }
            finally
            {
                service.SoftwareInstallMonitor.Stop();
            }
        }

        [Fact]
        public void NetworkChangesSendAtMostOneStatusAndOfflineStopsTheTimers()
        {
            var service = ServiceWithEvents(ServiceStates.ACTIVE);
            // Both callbacks are private, so they are reached through reflection and invoked with
            // a null sender.
            var addressChanged = typeof(PCReporter.Services.Event.Monitor.NetChangeMonitor).GetMethod("NetworkAddressChanged", BindingFlags.NonPublic | BindingFlags.Instance);
            var handle = typeof(PCReporter.Utils.Messaging.NetChangedHandler).GetMethod("HandleEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            var sent = Service.Bodies("Status").Count;
            try
            {
                addressChanged.Invoke(service.NetChangeMonitor, new object[] { null, EventArgs.Empty });
                addressChanged.Invoke(service.NetChangeMonitor, new object[] { null, EventArgs.Empty });
                // Two address changes in a row are expected to produce only one Status request.
                Assert.Equal(sent + 1, Service.Bodies("Status").Count);

                handle.Invoke(service.NetChangedHandler, new object[] { null, new NetChangedEvent(NetworkStatus.OFFLINE, "NetworkAvailabilityChanged", DateTime.Now) });
                Assert.Equal(NetworkStatus.OFFLINE, ProgramConfig.NetworkStatus);
                var requests = Service.Bodies("Status").Count + Service.Bodies("Heartbeat").Count;
                // The timer callbacks are called directly while OFFLINE and must add no Status or
                // Heartbeat body.
                service.ElapsedTimer(null, null);
                service.HeartbeatTimer(null, null);
                Assert.Equal(requests, Service.Bodies("Status").Count + Service.Bodies("Heartbeat").Count);

                handle.Invoke(service.NetChangedHandler, new object[] { null, new NetChangedEvent(NetworkStatus.Connected, "NetworkAvailabilityChanged", DateTime.Now) });
                Assert.Equal(NetworkStatus.Connected, ProgramConfig.NetworkStatus);
            }
            finally
            {
                // Puts the network status back for later tests and stops the install monitor that
                // InitializeEvents started.
                ProgramConfig.NetworkStatus = NetworkStatus.Connected;
                service.SoftwareInstallMonitor.Stop();
            }
        }
    }
}
