/*
 * A PCREvent that adds a NetworkStatus, set by the constructor, to the message and date the base
 * type takes.
 */
using PCReporter.Common.Base;
using PCReporter.Common.Enums;
using System;

namespace PCReporter.Services.Event
{
    public class NetChangedEvent : PCREvent
    {
        public NetworkStatus Status { get; set; }

        public NetChangedEvent(NetworkStatus status, string message, DateTime date) : base(message, date)
        {
            Status = status;
        }
    }
}
