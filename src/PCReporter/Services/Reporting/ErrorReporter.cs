/*
 * Sends error text as a JSON POST to the fault collection URL and returns the server's success
 * flag. FaultCollectionsRequest is serialized with null properties left out, so
 * inResponseToMessageID never appears in the body. Its other values are read from settings and
 * resources when it is serialized. Send(Exception) chooses between the full exception text and
 * just the message, then hands off to Send(string).
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCReporter.Common;
using static PCReporter.Common.Settings;
using PCReporter.Services.Logging;
using System;
using System.Net;
using System.IO;
using PCReporter.Common.Enums;

namespace PCReporter.Services.Reporting
{
    public class ErrorReporter
    {
        protected class FaultCollectionsRequest
        {
            public FaultCollectionsRequest(string message)
            {
                this.errorMsg = message;
            }

            public string authToken => Properties.Resources.authToken;
            public string machineID => Settings.MachineId;
            public string ctrlToken => Settings.Token;
            public string hostname => Settings.Hostname;
            public string errorMsg { get; }
            public string softwareVersion => Settings.CurrentVersion;
            public DateTime timestamp => DateTime.UtcNow;
            public string messageType => "faulCollectionsMsg";
            /// <summary>
            /// Each read makes a new GUID, base64-encodes its 16 bytes and keeps the first 8
            /// characters.
            /// </summary>
            public string messageID => Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 8);
            public string inResponseToMessageID => null;
        }

        private readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings()
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        private string URL => WSURL.FaultCollection;

        public bool Send(Exception error)
        {
            // Example: an exception whose ToString is 2500 characters is reported by its Message
            // alone, while 2000 or fewer sends the full text with the stack trace.
            var msg = error.ToString().Length > 2000 ? error.Message : error.ToString();
            return Send(msg);
        }

        public bool Send(string message)
        {
            var response = false;

            //Format for server start
            System.Net.ServicePointManager.Expect100Continue = true;
            // Both settings are process-wide on ServicePointManager, so they also apply to other
            // HTTP requests in the process.
            System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            LoggingService.Instance.Info($"Using fault collections url {URL}", EventID.ErrorReport);

            try
            {
                var faultCall = new FaultCollectionsRequest(message);
                var request = (HttpWebRequest)WebRequest.Create(URL);
                request.Method = "POST";
                request.ContentType = "application/json";

                using (var streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(JsonConvert.SerializeObject(faultCall, jsonSettings));
                }

                using (var httpResponse = (HttpWebResponse)request.GetResponse())
                using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    // A body that is not JSON, or one without a success field, throws and is
                    // caught below, leaving the result false.
                    response = JObject.Parse(streamReader.ReadToEnd())["success"].Value<bool>();
                }
            }
            catch (Exception)
            {
                //failure, do not report
            }

            // False after any failure, including network errors, as well as when the server
            // replies false.
            return response;
        }
    }
}
