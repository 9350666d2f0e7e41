/*
 * Equality covers name, version, company and install date, so an upgrade to a new version makes
 * the entry differ, while the hash uses name alone.
 */
using System;

namespace PCReporter.Services.Scanner.Entities
{
    /// <summary>
    /// An installed program or store app.
    /// </summary>
    public class SoftwareProperty
    {
        public string name;
        public string version;
        public string company;
        /// <summary>
        /// Nullable; two null dates compare equal, a null and a set date do not.
        /// </summary>
        public DateTime? installDate;

        public override bool Equals(object obj)
        {
            return obj is SoftwareProperty other && name == other.name && version == other.version
                && company == other.company && installDate == other.installDate;
        }

        public override int GetHashCode()
        {
            return name?.GetHashCode() ?? 0;
        }
    }
}
