/*
 * Reply to a registration, holding a status, error details and a machine token. createFromJSON
 * deserializes raw JSON into this type and returns null when parsing fails, because the base
 * helper logs the error and returns null.
 */
namespace DeviceReporter.serviceMessaging
{
    class registerServiceResponse:baseMessage
    {
        public string registrationStatus;
        public string errorInfo;
        public string machineToken;
        public registerServiceResponse():base("registerServiceResponse",null)
        {

        }
        public static registerServiceResponse createFromJSON(string raw)
        {
            return (registerServiceResponse)baseMessage.buildMessageFromJson(raw, typeof(registerServiceResponse));
        }
    }
}
