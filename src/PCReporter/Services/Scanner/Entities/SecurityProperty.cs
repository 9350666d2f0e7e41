/*
 * Security scan data: firewall and antivirus change trackers plus RDP settings, with a copy
 * constructor and an equality that compares the trackers by their new and deleted entries.
 */
using System.Collections.Generic;
using System.Linq;
using PCReporter.Services.Util;

namespace PCReporter.Services.Scanner.Entities
{
    public class SecurityProperty
    {
        public DiffTracker<FirewallProperty> firewall;
        public DiffTracker<AVProperty> av;
        public Dictionary<string, bool> rdp;

        public SecurityProperty() { }

        public SecurityProperty(SecurityProperty source)
        {
            firewall = new DiffTracker<FirewallProperty>(source.firewall);
            av = new DiffTracker<AVProperty>(source.av);
            rdp = source.rdp == null ? null : new Dictionary<string, bool>(source.rdp);
        }

        public override bool Equals(object obj)
        {
            return obj is SecurityProperty other && DiffEquals(firewall, other.firewall) && DiffEquals(av, other.av)
                && (rdp == null ? other.rdp == null : other.rdp != null && rdp.Count == other.rdp.Count && !rdp.Except(other.rdp).Any());
        }

        public override int GetHashCode()
        {
            return rdp?.Count ?? 0;
        }

        private static bool DiffEquals<T>(DiffTracker<T> a, DiffTracker<T> b)
        {
            // Two null trackers are equal, exactly one null is not, otherwise both newEntries and
            // delEntries must match.
            return a == null ? b == null : b != null && GenericUtil<T>.ListCompare(a.newEntries, b.newEntries)
                && GenericUtil<T>.ListCompare(a.delEntries, b.delEntries);
        }
    }
}
