using System;

namespace PCReporter.Common.Base
{
    /// <summary>
    /// An event raised by a monitor; the topic says what happened.
    /// </summary>
    public class PCREvent : EventArgs
    {
        public string Topic { get; }
        public DateTime Date { get; }

        public PCREvent(string topic, DateTime date)
        {
            Topic = topic;
            Date = date;
        }
    }
}
