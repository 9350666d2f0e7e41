/*
 * Wraps the interface list, with a copy constructor and list-based equality.
 */
using System.Collections.Generic;
using PCReporter.Services.Util;

namespace PCReporter.Services.Scanner.Entities
{
    public class NetworkProperty
    {
        public List<Interface> interfaces;

        public NetworkProperty() { }

        public NetworkProperty(NetworkProperty source)
        {
            // A null list stays null; otherwise a new list holds the same Interface references, so
            // adding or removing on one copy leaves the other alone.
            interfaces = source.interfaces == null ? null : new List<Interface>(source.interfaces);
        }

        public override bool Equals(object obj)
        {
            return obj is NetworkProperty other && GenericUtil<Interface>.ListCompare(interfaces, other.interfaces);
        }

        public override int GetHashCode()
        {
            return interfaces?.Count ?? 0;
        }
    }
}
