/*
 * Status message carrying the machine and control tokens, a hardware ID and a full
 * SystemProperties payload as its report; machineToken starts empty rather than null.
 */
using DeviceReporter;

namespace PCReporter.serviceMessaging
{
    internal class statusMsg : baseMessage
    {
        public string machineToken = "";
        public string controlToken;
        public string hardwareID;
        public SystemProperties.Payload report;

        public statusMsg() : base("statusMsg", null) { }

    }
}
