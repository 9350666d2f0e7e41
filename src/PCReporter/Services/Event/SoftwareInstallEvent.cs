/*
 * A PCREvent with no fields of its own; SoftwareInstallMonitor creates it with a fixed message and
 * the local time.
 */
using PCReporter.Common.Base;
using PCReporter.Common.Enums;
using PCReporter.Services.Reporting;
using System;

namespace PCReporter.Services.Event
{
    public class SoftwareInstallEvent : PCREvent
    {
        public SoftwareInstallEvent(string message, DateTime date) : base(message, date)
        {
        }
    }
}
