/*
 * Watches the Windows Application event log and raises OnPCREventTrigger with a
 * SoftwareInstallEvent when a written entry carries one of two instance IDs. The constructor calls
 * Start, which opens the log with EnableRaisingEvents and subscribes EntryWritten. EntryWritten
 * sends the entry's InstanceId to OnInstall or OnUninstall. Stop unsubscribes and disposes the
 * current log.
 */
using PCReporter.Common.Base;
using PCReporter.Common.Interfaces;
using System;
using System.Diagnostics;

namespace PCReporter.Services.Event.Monitor
{
    public class SoftwareInstallMonitor : IEventMonitor
    {
        public event EventHandler<PCREvent> OnPCREventTrigger;
        /// <summary>
        /// Each written entry's InstanceId is compared against these two values; entries with any
        /// other ID raise nothing.
        /// </summary>
        private const long INSTALL_OPERATION = 11707;
        private const long UNINSTALL_OPERATION = 11724;

        private EventLog _eventLog;

        /// <summary>
        /// Watching starts on construction. Another Start call stops watching the EventLog it
        /// replaces, so every matching entry is raised once.
        /// </summary>
        public SoftwareInstallMonitor()
        {
            Start();
        }

        public void EntryWritten(object sender, EntryWrittenEventArgs e)
        {
            switch (e.Entry.InstanceId)
            {
                case INSTALL_OPERATION:
                    OnInstall();
                    break;
                case UNINSTALL_OPERATION:
                    OnUninstall();
                    break;
            }
        }

        public void OnInstall()
        {
            // The event carries only a fixed message and the local time, not which software
            // changed.
            OnPCREventTrigger?.Invoke(this, new SoftwareInstallEvent("Detected new software installed", DateTime.Now));
        }

        public void OnUninstall()
        {
            OnPCREventTrigger?.Invoke(this, new SoftwareInstallEvent("Detected removal of software", DateTime.Now));
        }

        public void Start()
        {
            if (_eventLog != null)
                Stop();
            _eventLog = new EventLog("Application")
            {
                EnableRaisingEvents = true
            };
            _eventLog.EntryWritten += EntryWritten;
        }

        public void Stop()
        {
            // Relies on _eventLog having been set by Start, which the constructor calls; the field
            // still holds the disposed instance afterwards.
            _eventLog.EntryWritten -= EntryWritten;
            _eventLog.Dispose();
        }
    }
}
