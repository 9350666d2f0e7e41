/*
 * A firewall entry compared by both name and status, so turning a firewall on or off makes it
 * differ from its earlier entry.
 */
namespace PCReporter.Services.Scanner.Entities
{
    public class FirewallProperty
    {
        public string name;
        /// <summary>
        /// "Enabled" or "Disabled".
        /// </summary>
        public string status;

        public override bool Equals(object obj)
        {
            return obj is FirewallProperty other && name == other.name && status == other.status;
        }

        /// <summary>
        /// Hashes on name only, which equal entries always share.
        /// </summary>
        public override int GetHashCode()
        {
            return name?.GetHashCode() ?? 0;
        }
    }
}
