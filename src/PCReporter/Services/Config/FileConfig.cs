using System;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Management;
using PCReporter.Common;
using PCReporter.Common.Enums;
using PCReporter.Common.Interfaces;
using PCReporter.Services.Util;
using PCReporter.Common.Base;
using PCReporter.Services.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PCReporter.Services.WMI;

namespace PCReporter.Services.Config
{
    /// <summary>
    /// Reads the token once at construction, keeps it only in memory and rewrites the config with
    /// an encrypted copy. Construction never throws; failures are logged and reported.
    /// </summary>
    public class FileConfig : IConfig
    {
        public string ConfigPath { get; } = Settings.ConfigPath;

        public FileConfig()
        {
            try
            {
                // If this throws, the encrypted write is skipped and ClearToken stays null.
                ClearToken = TokenUtil.GetTokenFromFile(this);

                // Store the access token encrypted
                WriteToken(TokenUtil.Encrypt(ClearToken));
            }
            catch(Exception exception)
            {
                LoggingService.Instance.ErrorLogAndReport(exception.ToString(), exception, EventID.FILE_CONFIG_FAILURE);
            }
        }

        /// <summary>
        /// In-memory here to ensure no tokens are written to the disk.
        /// </summary>
        public string ClearToken { get; private set; }

        /// <summary>
        /// Returns the settings from disk, but the token comes from memory and the machine ID from
        /// the file, the registry or the hardware. A newly found ID is persisted before returning.
        /// </summary>
        public PCRConfig Get()
        {
            try
            {
                // ReadFromFile throws on invalid JSON, which is reported below.
                var config = ReadFromFile(ConfigPath);

                var machineID = GetMachineID(out var writeNewValue);
                // Only IDs taken from the registry or newly generated are written, so the file
                // location takes over on later runs.
                if(writeNewValue)
                    WriteMachineID(machineID);

                return new PCRConfig
                {
                    LogLevel = config.LogLevel,
                    Token = ClearToken,
                    MachineID = machineID,
                    UseQuickTimer = config.UseQuickTimer,
                    NextUpdate = config.NextUpdate,
                    UpdaterInterval = config.UpdaterInterval,
                    HardwareIDBlacklist = config.HardwareIDBlacklist
                };
            }
            catch (JsonReaderException jx)
            {
                LoggingService.Instance.ErrorLogAndReport($"Failed to read config file.", jx, EventID.FILE_CONFIG_FAILURE, nameof(Get));
                throw jx;
            }
        }

        /// <summary>
        /// The token can never be changed through this public path; only WriteToken sets it.
        /// </summary>
        public void Write(string propertyName, object value)
        {
            //We handle tokens in a safe way. No need for the service to write them
            if (propertyName.Equals("Token"))
                return;

            WritePrivate(propertyName, value);
        }

        /// <summary>
        /// Rewrites the whole file with a single property replaced. The value is always stored as
        /// its string form, so a number or bool becomes a JSON string.
        /// </summary>
        private void WritePrivate(string propertyName, object value)
        {
            // The token itself, even encrypted, is never logged.
            var shownValue = propertyName.Equals("Token") ? "(token)" : value;
            WriteLog($"Writing value {shownValue}");
            
            try
            {
                // Keeps date strings as raw text so they round-trip without reformatting.
                var settings = new JsonSerializerSettings
                {
                    DateParseHandling = DateParseHandling.None
                };

                // This read also throws on invalid JSON.
                var current = ReadFromFile(ConfigPath);
                var jObject = JObject.Parse(JsonConvert.SerializeObject(current, settings));

                jObject[propertyName] = value.ToString();

                File.WriteAllText(ConfigPath, jObject.ToString());
            }
            catch(Exception exception)
            {
                string message = $"Exception occurred trying to write to config {ConfigPath}: Name:{propertyName} Value:{shownValue}";
                LoggingService.Instance.ErrorLogAndReport(message, exception, EventID.FILE_CONFIG_FAILURE, nameof(WritePrivate));

                throw exception;
            }
            
        }

        /// <summary>
        /// Attempts to write the token to the config file.
        /// Removes the license file once that succeeded.
        /// </summary>
        /// <param name="value">Token</param>
        private void WriteToken(string value)
        {
            // The license file is deleted only after the token is safely stored in the config, so
            // a failed write never loses the token.
            if(WriteTokenToFile(value))
            {
                var path = TokenUtil.GetLicenseFilePath();

                if (File.Exists(path))
                    File.Delete(path);
            }
        }

        /// <summary>
        /// Turns any write failure into false so that the constructor does not delete the license
        /// file.
        /// </summary>
        private bool WriteTokenToFile(string value)
        {
            try
            {
                WritePrivate("Token", value);
                return true;
            }
            catch
            {
                return false;
            }
            
        }

        /// <summary>
        /// Updates machineid.txt on disk. Will create it if it does not exist.
        /// </summary>
        /// <param name="value">GUID v4 machine id</param>
        private void WriteMachineID(string value)
        {
            try
            {
                // CreateDirectory already succeeds when the directory exists; the check only
                // avoids the call.
                if (!Directory.Exists(Settings.MachineIDPath))
                    Directory.CreateDirectory(Settings.MachineIDPath);

                string path = Path.Combine(Settings.MachineIDPath, Settings.MachineIDFileName);
                File.WriteAllText(path, value);

                LoggingService.Instance.Info("Wrote machineid " + value + " to file " + path, EventID.INFO, nameof(WriteMachineID));
            }
            catch (Exception exception)
            {
                LoggingService.Instance.ErrorLogAndReport("Could not write machineid", exception, EventID.MACHINE_ID_FAILURE, nameof(WriteMachineID));
                throw exception;
            }
        }

        /// <summary>
        /// Empties token property and writes it to the config file.
        /// </summary>
        public void ResetToken()
        {
            // This also deletes the license file when the write succeeds.
            ClearToken = string.Empty;
            WriteToken(string.Empty);
        }

        /// <summary>
        /// Attempts to parse the config file.
        /// </summary>
        /// <param name="filePath">Filepath to config.json</param>
        /// <returns>Config POCO</returns>
        private PCRConfig ReadFromFile(string filePath)
        {
            // Invalid JSON is logged and rethrown, so Get reports it.
            PCRConfig result = null;
            var rawJson = File.ReadAllText(filePath);

            // The raw text holds the stored token, so only the path is logged.
            WriteLog($"Raw config: { filePath }");

            var settings = new JsonSerializerSettings
            {
                DateParseHandling = DateParseHandling.None,
                NullValueHandling = NullValueHandling.Ignore
            };

            try
            {
                result = JsonConvert.DeserializeObject<PCRConfig>(rawJson, settings);
            }
            catch
            {
                LoggingService.Instance.Warning("Invalid json config file read.", EventID.FILE_CONFIG_FAILURE, nameof(ReadFromFile));
                throw;
            }

            return result;
        }

        /// <summary>
        /// Returns the ID linking this computer with the account owning it.
        /// Tries getting it from file, registry or platform otherwise.
        /// </summary>
        /// <param name="writeNewValue">
        /// False if we read machineid from file, 
        /// True if we read it from registry or platform.
        /// This signals if we need to migrate machineid
        /// to newer locations.
        /// </param>
        /// <returns></returns>
        public static string GetMachineID(out bool writeNewValue)
        {
            // Lookup order: file, then registry, then hardware. The first non-blank value wins.
            string machineID;

            // Newer location, read first.
            {
                var machineIDPath = Path.Combine(Settings.MachineIDPath, Settings.MachineIDFileName);
                if (File.Exists(machineIDPath))
                {
                    machineID = File.ReadAllText(machineIDPath);
                    // A blank file falls through to the registry lookup instead of being returned.
                    if (!string.IsNullOrWhiteSpace(machineID))
                    {
                        writeNewValue = false;
                        return machineID;
                    }
                }
            }

            // Read from registry below. Machineid would be here only for agents migrating from previous uninstall logic.

            if (RegistryUtil.ReadMachineIDFromRegistry("machineID", out machineID, true))
            {
                // Machineid found in registry but not yet written to file.
                writeNewValue = true;
                return machineID;
            }

            // Generate a new value, above lines not hit.
            machineID = GetNewMachineID();

            // If blacklisted, use guid
            while (Settings.HardwareIDBlacklist.Contains(machineID))
                machineID = Guid.NewGuid().ToString();

            writeNewValue = true;
            return machineID;
        }

        /// <summary>
        /// Creates a new hardware-bound machineid
        /// from processor id and product UUID.
        /// </summary>
        /// <returns></returns>
        private static string GetNewMachineID()
        {
            // Format is "IDv1_<processorID>_<UUID>_", for example "IDv1_ABC_123_". A failed lookup
            // leaves a part empty, giving "IDv1__123_".
            string machineID = "IDv1_";

            ManagementObjectQueryService qs = new ManagementObjectQueryService();
            var query = qs.Query("Select ProcessorID From Win32_processor");

            string processorID = String.Empty;
            // On machines with several processors, the last one returned wins.
            foreach (ManagementObject mo in query)
            {
                // A null ProcessorID makes this part empty in the ID.
                processorID = mo["ProcessorID"] as string;
            }

            machineID += $"{processorID}_";

            var query2 = qs.Query("SELECT UUID FROM Win32_ComputerSystemProduct");

            string uuid = String.Empty;
            foreach (ManagementObject mo in query2)
            {
                uuid = mo["UUID"] as string;
            }

            machineID += $"{uuid}_";

            return machineID;
        }

        private static void WriteLog(string message)
        {
            LoggingService.Instance.Info(message, EventID.INFO, nameof(WriteLog));
        }
    }
}
