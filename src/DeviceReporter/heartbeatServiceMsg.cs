/*
 * Heartbeat message carrying a hardware ID and a control token, typed "heartbeatServiceMsg" with a
 * generated ID.
 */
namespace DeviceReporter
{
    public class heartbeatServiceMsg:baseMessage
    {
        public string hardwareID;
        public string controlToken;
        public heartbeatServiceMsg():base("heartbeatServiceMsg",null)
        {

        }
    }
}
