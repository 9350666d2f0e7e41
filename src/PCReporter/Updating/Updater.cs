/*
 * Checks for, downloads and installs newer versions on a timer. Enable builds the timer on first
 * use; each tick, serialized by a type-wide lock, runs an update only once
 * ProgramConfig.NextUpdate has passed, after setting a fresh request object and a timestamped zip
 * path in the static Config fields that all steps share. RunUpdate posts the request to the check
 * endpoint; when the response has a non-null result, it derives the MSI name, GetUpdate downloads
 * and extracts the zip, and ApplyUpdate runs msiexec and waits. A completed or empty check
 * schedules the next window; a failure is reported and the extraction folder deleted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Timers;
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCReporter.Common.Enums;
using PCReporter.Services.Logging;
using PCReporter.Utils;

namespace PCReporter.Updating
{
    public class Updater
    {
        protected class UpdateRequest
        {
            /// <summary>
            /// Every property is computed on each read, so each serialization carries the current
            /// tokens, a fresh UTC timestamp and a new message ID.
            /// </summary>
            public string machineToken
            {
                get { return Common.Settings.MachineToken; }
            }
            public string ctrlToken
            {
                get { return Common.Settings.Token; }
            }
            public DateTime timestamp
            {
                get { return DateTime.UtcNow; }
            }
            public string messageType
            {
                get { return "registerServiceMsg"; }
            }
            public string messageID
            {
                // A GUID's 16 bytes encode to 24 Base64 characters, and only the first 8 are kept.
                get { return Convert.ToBase64String(Guid.NewGuid().ToByteArray()).Substring(0, 8); }
            }
            /// <summary>
            /// Always null, so the serializer settings set in init leave this field out of the
            /// JSON.
            /// </summary>
            public string inResponseToMessageID
            {
                get { return null; }
            }
        }

        protected static class Config
        {
            /// <summary>
            /// Captured once when Config is first initialized, so later changes to the endpoint
            /// settings are not seen here.
            /// </summary>
            public static string UpdateCheckURL = Common.Settings.WSURL.AutoUpdate;

            public static string msiName;
            /// <summary>
            /// Default only; TimerEvent replaces it with a timestamped name before each run.
            /// </summary>
            public static string outputZip = Path.Combine(Path.GetTempPath(), "PCRUpdate.zip");
            public static string outputDir = Path.Combine(Path.GetTempPath(), "PCRUpdate");
            public static JsonSerializerSettings jsonSettings = new JsonSerializerSettings();
            public static UpdateRequest requestObject;
            public static Version currentVersion;

            //JSON path to edit in case the update.json file updates locations in its schema
            public const string fileNameJsonPath = "result.installer.file.filename";
            public const string downloadLinkJsonPath = "result.installer.file.downloadLink";

            public static void init()
            {
                // Must run before any request is serialized; without it, null properties would be
                // written as JSON nulls.
                jsonSettings.NullValueHandling = NullValueHandling.Ignore;
                currentVersion = new Version(Common.Settings.CurrentVersion);
            }
        }

        private static System.Timers.Timer updateTimer;
        /// <summary>
        /// Posts the same request JSON to the download link, streams the response body into the zip
        /// file and extracts it. It returns true or throws; any failure reaches the catch in
        /// RunUpdate, which reports it and removes the extracted folder.
        /// </summary>
        private static bool GetUpdate(String downloadLink)
        {

            // These process-wide settings force TLS 1.2 and are set again before every request.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            WriteLog("Starting download of version: " + Config.msiName);
            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(downloadLink);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                using (StreamWriter streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(JsonConvert.SerializeObject(Config.requestObject, Config.jsonSettings));
                }
                HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse();

                // File.OpenWrite does not truncate an existing file; TimerEvent gives each run a
                // new timestamped zip name, so normally no earlier file is there.
                using (Stream output = File.OpenWrite(Config.outputZip))
                using (Stream input = httpResponse.GetResponseStream())
                {
                    input.CopyTo(output);
                }

                WriteLog("Zip downloaded, located at " + Config.outputZip);
                ExtractUpdateZip();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Existing files in the output folder are overwritten. On failure a generic extraction
        /// error is reported, then the original exception is rethrown to the caller.
        /// </summary>
        private static void ExtractUpdateZip()
        {
            try
            {
                WriteLog("Unzipping folder into directory: " + Config.outputDir);

                using (ZipFile zip = ZipFile.Read(Config.outputZip))
                {
                    zip.ExtractAll(Config.outputDir, ExtractExistingFileAction.OverwriteSilently);
                };

                WriteLog("Finished extracting");
            }
            catch (Exception e)
            {
                Exception exN = new ApplicationException("Failed to extract.");
                LoggingService.Instance.ErrorLogAndReport(exN.Message, exN, EventID.UpdaterException);
                throw e;
            }
        }

        private static void ApplyUpdate()
        {
            WriteLog("Executing MSI for update");
            using Process proc = new Process();

            // msiexec /i installs the package and /qn hides all UI. The working directory is the
            // extraction folder, so the bare MSI name resolves there. Quotes are stripped so the
            // name cannot close the quoted argument, and a null name becomes an empty one.
            proc.StartInfo = new ProcessStartInfo()
            {
                FileName = "msiexec.exe",
                WorkingDirectory = Config.outputDir,
                Arguments = "/i \"" + (Config.msiName ?? "").Replace("\"", "") + "\" /qn",
                Verb = "runas",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            proc.Start();
            // Blocks the timer handler until the installer exits.
            proc.WaitForExit();
        }

        /// <summary>
        /// Asks the update service for a newer installer, downloads and
        /// extracts it when one is offered, and runs the MSI to upgrade.
        /// </summary>
        protected static void RunUpdate()
        {
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            WriteLog("Using check update url " + Config.UpdateCheckURL);
            WriteLog("Checking for newer versions");

            try
            {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(Config.UpdateCheckURL);
                webRequest.Method = "POST";
                webRequest.ContentType = "application/json";
                using (StreamWriter streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    streamWriter.Write(JsonConvert.SerializeObject(Config.requestObject, Config.jsonSettings));
                }
                HttpWebResponse httpResponse = (HttpWebResponse)webRequest.GetResponse();

                using (StreamReader responseReader = new StreamReader(httpResponse.GetResponseStream()))
                {
                    JObject response = JObject.Parse(responseReader.ReadToEnd());

                    // A null result means no update is offered, so the next window is scheduled
                    // and nothing is downloaded. If result is missing altogether, SelectToken
                    // returns null and the Type access throws into the catch.
                    if (response.SelectToken("result").Type == JTokenType.Null)
                    {
                        ProgramConfig.SaveNextUpdate();
                        return;
                    }

                    // Every "zip" in the offered file name becomes "msi", for example "PCR_2.zip"
                    // becomes "PCR_2.msi".
                    Config.msiName = response.SelectToken(Config.fileNameJsonPath).ToString().Replace("zip", "msi");

                    if (GetUpdate(response.SelectToken(Config.downloadLinkJsonPath).ToString()))
                    {
                        ApplyUpdate();
                    }
                }

                // Reached only when no exception occurs. After a failure NextUpdate keeps its past
                // value, so the next tick tries again.
                ProgramConfig.SaveNextUpdate();
            }
            catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport("Update failed. " + e.Message, e, EventID.UpdaterException);
                DestroyTempFiles();
            }
        }

        /// <summary>
        /// Removes the extracted update files from the temp directory
        /// </summary>
        private static void DestroyTempFiles()
        {
            // A failed delete is only logged as a warning, so this method never throws.
            try
            {
                if (Directory.Exists(Config.outputDir))
                    Directory.Delete(Config.outputDir, true);
            }
            catch
            {
                LoggingService.Instance.Warning("Failed to remove temp update files.", EventID.UpdaterException);
            }
        }

        private static void InitTimer()
        {
            Config.init();
            updateTimer = new System.Timers.Timer();
            // The interval in minutes becomes milliseconds; for example, 60 becomes 3,600,000.
            // Timer rejects zero or negative values with an ArgumentException.
            updateTimer.Interval = (int) TimeSpan.FromMinutes(ProgramConfig.UpdaterInterval).TotalMilliseconds;
            updateTimer.Elapsed += new ElapsedEventHandler(TimerEvent);
        }


        /// <summary>
        /// Synchronized on a static method locks on the type, so a tick that fires while an update
        /// is still running waits instead of starting a second one.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void TimerEvent(Object source, ElapsedEventArgs args)
        {
            if (CheckIfUpdateTime())
            {
                WriteLog("RunUpdate start");
                Config.requestObject = new UpdateRequest();
                // DateTime.Now.ToFileTime gives a tick count, making the zip name unique per run.
                Config.outputZip = Path.Combine(Path.GetTempPath(), String.Format("PCRUpdate_{0}.zip", DateTime.Now.ToFileTime()));
                RunUpdate();
                WriteLog("RunUpdate end");
            }
        }

        /// <summary>
        /// checks whether the scheduled next update time has passed
        /// </summary>
        private static bool CheckIfUpdateTime()
        {
            DateTime now = DateTime.Now;
            WriteLog(string.Format("Checking time for update window -- Current time: {0}", now));

            // The current time must be strictly later than the stored local time. The check
            // repeats every tick until a run saves a new time.
            return now > ProgramConfig.NextUpdate;
        }

        private static void WriteLog(String message)
        {
            LoggingService.Instance.Info(message, EventID.Update);
        }

        /// <summary>
        /// Enables the update checker
        /// </summary>
        public static void Enable()
        {
            // The first call loads Config and builds the timer; later calls only restart it.
            if (updateTimer == null)
                InitTimer();

            updateTimer.Start();
        }

        /// <summary>
        /// Disables the update checker
        /// </summary>
        public static void Disable()
        {
            // Requires a prior Enable call, since updateTimer stays null until then.
            updateTimer.Stop();
        }
    }
}
