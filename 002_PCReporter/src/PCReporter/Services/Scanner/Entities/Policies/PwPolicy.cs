using System.Collections.Generic;
using System.Management;
using PCReporter.Services.WMI;
using PCReporter.Services.Logging;
using PCReporter.Common.Enums;

namespace PCReporter.Services.Scanner.Entities.Policies
{
    public class PwPolicy
    {
        public PwPolicy()
        {
        }

        /// <summary>
        /// Always returns a new, empty dictionary.
        /// </summary>
        public Dictionary<string, object> GetValues()
        {
            var values = new Dictionary<string, object>();
            return values;
        }
    }
}
