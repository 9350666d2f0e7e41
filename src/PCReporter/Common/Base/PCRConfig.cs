using System;
using System.Collections.Generic;
using PCReporter.Common.Enums;

namespace PCReporter.Common.Base
{
    /// <summary>
    /// The settings kept in config.json. FileConfig rewrites the file from this class, so every
    /// setting the file holds is a property here.
    /// </summary>
    public class PCRConfig
    {
        public LogLevel LogLevel { get; set; }
        public string Token { get; set; }
        public string MachineID { get; set; }
        public bool UseQuickTimer { get; set; }
        public DateTime? NextUpdate { get; set; }
        /// <summary>
        /// Minutes between two checks for an update.
        /// </summary>
        public int UpdaterInterval { get; set; }
        public List<string> HardwareIDBlacklist { get; set; }
        /// <summary>
        /// Base address of the management web service.
        /// </summary>
        public string WebServiceURL { get; set; }
    }
}
