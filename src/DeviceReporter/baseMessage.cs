/*
 * Base type for JSON messages sent to and from the service, carrying shared version, type, ID and
 * UTC timestamp fields. Subclasses pass their type name and null to the constructor to get a
 * generated ID. getJsonString serializes the whole derived object, and buildMessageFromJson
 * deserializes into any given type, returning null after logging on failure.
 */
using Newtonsoft.Json;
using PCReporter.Services.Logging;
using System;
using System.Linq;

namespace DeviceReporter
{
    public class baseMessage
    {
        public string payloadVersion = "1.0.2";
        public string softwareVersion = PCReporter.Common.Settings.CurrentVersion;
        public string messageType;
        public string messageID;
        public string inResponseToMessageID;

        /// <summary>
        /// Set when the object is created, so each message records its own construction time in
        /// UTC.
        /// </summary>
        public DateTime timestamp = DateTime.UtcNow;

        public baseMessage(string mt, string ID)
        {
            messageType = mt;
            if (ID == null)
            {
                // A Guid's 16 bytes encode to 24 Base64 characters, and the first 8 are kept. This
                // gives a short ID of 48 bits from the Guid, which may contain '+' or '/'.
                messageID = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 8);
            } else
            {
                messageID = ID;
            }
        }
        public string getJsonString()
        {
            try
            {
                JsonSerializerSettings setting = new JsonSerializerSettings();
                setting.NullValueHandling = NullValueHandling.Ignore; // leave out nulls out of json due to inheritence issues with register
                return JsonConvert.SerializeObject(this, setting);
            } catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport("Failed to generate json string for object", e, PCReporter.Common.Enums.EventID.UnknownError);
            }
            return null;
        }
        /// <summary>
        /// Static method that builds an object of type theType from a json string
        /// </summary>
        public static object buildMessageFromJson(string json, Type theType)
        {
            try {
                // Returns a plain object for the caller to cast to theType. Callers get null when
                // parsing fails.
                return JsonConvert.DeserializeObject(json, theType);
            } catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport("Failed to deserialize object\n Source json is json", e, PCReporter.Common.Enums.EventID.UnknownError);
            }
            return null;
        }
    }
}
