using System;

namespace PCReporter.Common.Model
{
    /// <summary>
    /// The web service's answer to a heartbeat.
    /// </summary>
    public class HeartbeatResponsePayload
    {
        public bool UninstallMachine { get; set; }
    }

    /// <summary>
    /// The agent's own product is not installed.
    /// </summary>
    public class ProductNotFoundException : Exception
    {
        public ProductNotFoundException(string message) : base(message)
        {
        }
    }
}
