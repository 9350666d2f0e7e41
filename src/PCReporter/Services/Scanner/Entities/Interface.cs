/*
 * Describes one interface entry with its addressing, servers and traffic counters, and defines
 * equality over every field, comparing the three server lists through GenericUtil.ListCompare.
 */
using System.Collections.Generic;
using PCReporter.Services.Util;

namespace PCReporter.Services.Scanner.Entities
{
    /// <summary>
    /// One IPv4 address of a physical network adapter.
    /// </summary>
    public class Interface
    {
        public string name;
        public string description;
        public string type;
        public string id;
        public string ip;
        public string macAddress;
        public string state;
        /// <summary>
        /// bytesReceived and bytesSent take part in Equals, so any traffic between two scans makes
        /// the same adapter address compare unequal.
        /// </summary>
        public long bytesReceived;
        public long bytesSent;
        public string subnetMask;
        public string defaultGateway;
        public bool isPrimary;
        /// <summary>
        /// The three lists start empty rather than null, so Equals passes non-null lists to
        /// ListCompare unless a caller assigns null.
        /// </summary>
        public List<string> gateways = new List<string>();
        public List<string> dhcpServers = new List<string>();
        public List<string> dnsServers = new List<string>();

        public override bool Equals(object obj)
        {
            return obj is Interface other && name == other.name && description == other.description && type == other.type
                && id == other.id && ip == other.ip && macAddress == other.macAddress && state == other.state
                && bytesReceived == other.bytesReceived && bytesSent == other.bytesSent && subnetMask == other.subnetMask
                && defaultGateway == other.defaultGateway && isPrimary == other.isPrimary
                && GenericUtil<string>.ListCompare(gateways, other.gateways)
                && GenericUtil<string>.ListCompare(dhcpServers, other.dhcpServers)
                && GenericUtil<string>.ListCompare(dnsServers, other.dnsServers);
        }

        /// <summary>
        /// Hashes on id alone; two addresses of one adapter can share an id and a hash while Equals
        /// tells them apart by ip.
        /// </summary>
        public override int GetHashCode()
        {
            return id?.GetHashCode() ?? 0;
        }
    }
}
