using System.Collections.Generic;
using PCReporter.Services.Util;

namespace PCReporter.Services.Scanner.Entities
{
    /// <summary>
    /// A Windows service with its state, or the operating system entry.
    /// </summary>
    public class SystemSoftwareProperty
    {
        public string name;
        /// <summary>
        /// "Running" or "Stopped/Paused" for a service, the operating system name for the OS entry.
        /// </summary>
        public string value;
        public string description;
        public string loggedOnAs;
        public string startupType;
        public string version;
        public string company;
        public string category;
        public List<ExtraInfo> extraInfo;

        public override bool Equals(object obj)
        {
            return obj is SystemSoftwareProperty other && name == other.name && value == other.value
                && description == other.description && loggedOnAs == other.loggedOnAs
                && startupType == other.startupType && version == other.version && company == other.company
                && category == other.category && GenericUtil<ExtraInfo>.ListCompare(extraInfo, other.extraInfo);
        }

        public override int GetHashCode()
        {
            return name?.GetHashCode() ?? 0;
        }
    }
}
