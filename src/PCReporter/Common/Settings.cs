using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using PCReporter.Common.Base;
using PCReporter.Common.Enums;

namespace PCReporter.Common
{
    /// <summary>
    /// Process-wide settings of the agent. ProgramConfig.Init fills most of them from config.json,
    /// the resources and the license.
    /// </summary>
    public static class Settings
    {
        /// <summary>
        /// The environment of this build, set once at start.
        /// </summary>
        public static class Environment
        {
            public static Build Value { get; set; }
        }

        /// <summary>
        /// Addresses of the web service endpoints, built from the WebServiceURL in config.json.
        /// </summary>
        public class WSEndpoints
        {
            public WSEndpoints()
            {
                var baseURL = JsonConvert.DeserializeObject<PCRConfig>(File.ReadAllText(ConfigPath)).WebServiceURL.TrimEnd('/') + "/";
                Register = baseURL + "Register";
                Heartbeat = baseURL + "Heartbeat";
                Status = baseURL + "Status";
                AutoUpdate = baseURL + "AutoUpdate";
                FaultCollection = baseURL + "FaultCollection";
            }

            public string Register { get; }
            public string Heartbeat { get; }
            public string Status { get; }
            public string AutoUpdate { get; }
            public string FaultCollection { get; }
        }

        public static WSEndpoints WSURL { get; set; }

        public static string CurrentVersion { get; set; }

        /// <summary>
        /// Base64 AES key that encrypts the token stored in config.json.
        /// </summary>
        public static string TokenKey { get; set; }

        public static string Hostname { get; set; }

        public static string MachineId { get; set; }

        /// <summary>
        /// The license token, in clear text, kept in memory only.
        /// </summary>
        public static string Token { get; set; }

        /// <summary>
        /// Given by the web service when the registration is approved.
        /// </summary>
        public static string MachineToken { get; set; }

        public static bool IsFirstPayload { get; set; }

        public static DomainJoinStatus DomainJoinStatus { get; set; }

        /// <summary>
        /// Hardware IDs that several machines share, so they cannot identify one machine.
        /// </summary>
        public static List<string> HardwareIDBlacklist { get; set; } = new List<string>();

        /// <summary>
        /// config.json beside the executable.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.json");

        public static string MachineIDPath { get; set; } = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "PCReporter");

        public static string MachineIDFileName { get; set; } = "machineid.txt";
    }
}
