/*
 * Sends JSON payloads to a web endpoint and turns the reply into a success flag. UploadPayload
 * logs an approximate size and posts the text. It logs the response body, returns it through the
 * out parameter, and returns the body's success value. Any failure returns false with an empty
 * response. HTTP errors whose status is in the ignore list get only a warning; other HTTP errors
 * and other exceptions are reported as errors. LogToFile writes a payload to a timestamped file
 * instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Newtonsoft.Json.Linq;
using PCReporter.Common.Enums;
using PCReporter.Services.Logging;

namespace PCReporter.Utils
{
    public class wsInterface
    {
        private static List<HttpStatusCode> IgnoreStatusCodes = new()
        {
            HttpStatusCode.InternalServerError,
            HttpStatusCode.BadRequest,
            HttpStatusCode.Unauthorized
        };

        /// <summary>
        /// Estimates size at two bytes per character, the in-memory UTF-16 size rather than the
        /// bytes sent. For example, 300 characters give 0.5859 KB, shown as 0.6 KB. 600,000
        /// characters give 1171.875 KB, which is over 1024, so the result is 1.1 MB.
        /// </summary>
        static private string GetPayloadSize(String payload)
        {
            //size in bytes
            decimal size = ((2* payload.Length)/1024.0M);
            string sizeToPass;

            if(size > 1024)
            {
                sizeToPass = (decimal.Round( size / 1024,1)).ToString() +" MB";
            } else
            {
                sizeToPass = (decimal.Round(size, 1)).ToString()+" KB";
            }

            
            return sizeToPass;
        }
        

        public static bool UploadPayload(String payload, String targetURL, out String responsePayload)
        {
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            try
            {
               string payloadSize =  GetPayloadSize(payload);

                //Logging size of the send payload
                LoggingService.Instance.Debug("Sending payload with size: " + payloadSize);

                HttpWebRequest webRequest = (HttpWebRequest)HttpWebRequest.Create(targetURL);
                webRequest.ContentType = "application/json";
                webRequest.Method = "POST";

                using (StreamWriter streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(payload);
                }

                HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse();
                using (StreamReader responseReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    string payloadResult = responseReader.ReadToEnd();
                    LoggingService.Instance.Info("Result of call is " + payloadResult, EventID.Logging);
                    responsePayload = payloadResult;
                }

                // If the body is not valid JSON, the parse throws into the general catch, so the
                // method returns false and responsePayload is reset to empty.
                return GetSuccessValue(responsePayload);
            }
            catch (WebException webExcp)
            {
                var resp = webExcp.Response;
                // A WebException with no HTTP response, such as a timeout or a name-resolution
                // failure, is not logged at all before false is returned.
                if (resp is HttpWebResponse)
                {
                    var httpResponse = resp as HttpWebResponse;
                    if (!IgnoreStatusCodes.Contains(httpResponse.StatusCode))
                    {
                        LoggingService.Instance.ErrorLogAndReport(webExcp.Message, webExcp, EventID.Logging);
                    }
                    else
                    {
                        LoggingService.Instance.Warning(string.Format("Ignoring error reporting for http response code {0}", httpResponse.StatusCode), EventID.Logging);
                    }
                }
            }
            catch (Exception exception)
            {
                LoggingService.Instance.ErrorLogAndReport(exception.Message, exception, EventID.Logging);
            }
            responsePayload = "";
            return false;
        }

        /// <summary>
        /// Blank bodies count as failure. Otherwise the body must parse as a JSON object, and its
        /// success field is read as a bool.
        /// </summary>
        public static bool GetSuccessValue(String responsePayload)
        {
            //if response is empty then return failiure
            if(string.IsNullOrWhiteSpace(responsePayload))
            {
                return false;
            }
            
              JObject resp = JObject.Parse(responsePayload);
              return resp["success"].Value<bool>();
        
        }

        public static bool LogToFile(String payload)
        {
            string address = @"c:\Temp\";
            // The name uses the UTC time to the second with a literal Z suffix, so two calls in
            // the same second write the same file. The folder must already exist or WriteAllText
            // throws; the method never returns false.
            string TimeLog =$"PCReporterLog-{DateTime.UtcNow:yyyyMMddHHmmssZ}.json";

            File.WriteAllText($"{address}{TimeLog}", payload);
            return true;
        }
    }
}
