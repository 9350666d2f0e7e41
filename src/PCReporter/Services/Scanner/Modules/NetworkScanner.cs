/*
 * Builds a network scan result listing the machine's wired and Wi-Fi IPv4 addresses, each with its
 * adapter, gateway, DHCP, DNS and traffic details. Run stamps the result with the device name, UTC
 * creation time and time zone, then fills it from GetNICs. GetNICs walks every interface and keeps
 * an address only when the interface has a gateway and the address passes IsValidIP and
 * IsPhysicalAdapter. At most one entry is flagged primary here: the first that is up and whose
 * gateway and DNS servers answer a ping. An exception during the walk is logged and reported, and
 * the entries gathered up to that point are still returned.
 */
using Newtonsoft.Json;
using PCReporter.Common.Interfaces;
using PCReporter.Services.Logging;
using PCReporter.Services.Scanner.Entities;
using PCReporter.Services.Scanner.Results;
using PCReporter.Services.Util;
using PCReporter.Services.WMI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;

namespace PCReporter.Services.Scanner.Modules
{
    public class NetworkScanner : IScanModule
    {
        /// <summary>
        /// Each read runs a complete new scan, with its WMI queries and pings; nothing is cached
        /// between reads.
        /// </summary>
        public NetworkScanResult Result => (NetworkScanResult)Run();

        public Common.Base.ScanModuleResult Run()
        {
            // The round-trip "o" format keeps seven-digit fractional seconds and the UTC marker,
            // so the timestamp sorts and parses back without loss.
            var result = new NetworkScanResult
            {
                deviceName = ServiceUtil.GetFullyQualifiedDomainName(),
                payloadCreatedAtUTC = DateTime.UtcNow.ToString("o"),
                localTimeZone = TimeZone.CurrentTimeZone.StandardName
            };

            LoggingService.Instance.Info("Getting network list");

            result.network = new NetworkProperty()
            {
                interfaces = GetNICs()
            };

            LoggingService.Instance.Info("Done getting network list");

            return result;
        }

        public static List<Interface> GetNICs()
        {
            // Set once an interface passes CheckPrimaryIP; after that no later interface is
            // pinged, so isPrimary is assigned true for at most one entry.
            bool hasPrimary = false;
            // Collects a short summary per kept address, written as a single Debug entry after the
            // walk, even when the walk stopped early on an exception.
            StringBuilder primaryLog = new StringBuilder();
            List<Interface> result = new List<Interface>();

            try
            {
                NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
                LoggingService.Instance.Info($"Interface list is {networkInterfaces.Length}");

                foreach (NetworkInterface networkInterface in networkInterfaces)
                {
                    LoggingService.Instance.Info($"NIC info {networkInterface}");

                    // Only Wi-Fi and Ethernet interfaces are considered; loopback, tunnel and
                    // other types are skipped before any property lookup.
                    if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                    {
                        IPInterfaceProperties ipp = networkInterface.GetIPProperties();

                        // An interface with no gateway is ignored, which drops disconnected and
                        // host-only links and also means the gateway list below is never empty.
                        if (ipp.GatewayAddresses.Count != 0)
                        {
                            LoggingService.Instance.Info("GetNICs looking at interface" + JsonConvert.SerializeObject(networkInterface));

                            foreach (UnicastIPAddressInformation ip in networkInterface.GetIPProperties().UnicastAddresses)
                            {
                                LoggingService.Instance.Info($"GetNICs looking at IP info {ip.Address}");

                                // IsPhysicalAdapter is called once per address, so an interface
                                // with several IPv4 addresses is queried in WMI and listed once
                                // per address.
                                if (IsValidIP(ip) && IsPhysicalAdapter(networkInterface.Id))
                                {
                                    var input = networkInterface.GetPhysicalAddress().ToString();

                                    LoggingService.Instance.Info("The physical address is " + input);

                                    // GetPhysicalAddress gives twelve hex digits with no
                                    // separators, which are split into six pairs and joined with
                                    // colons, e.g. 001A2B3C4D5E becomes 00:1A:2B:3C:4D:5E. A
                                    // shorter string makes Substring throw, which ends the walk in
                                    // the outer catch.
                                    string macAddress = string.Join(":",
                                        Enumerable.Range(0, 6)
                                            .Select(i => input.Substring(i * 2, 2))
                                    );

                                    // The byte counters are cumulative IPv4 totals read at scan
                                    // time, not amounts since the previous scan.
                                    var newInterface = new Interface()
                                    {
                                        name = networkInterface.Name,
                                        description = networkInterface.Description,
                                        type = networkInterface.NetworkInterfaceType.ToString(),
                                        id = networkInterface.Id,
                                        ip = ip.Address.ToString(),
                                        macAddress = macAddress,
                                        state = networkInterface.OperationalStatus.ToString(),
                                        bytesReceived = networkInterface.GetIPv4Statistics().BytesReceived,
                                        bytesSent = networkInterface.GetIPv4Statistics().BytesSent,
                                        subnetMask = ip.IPv4Mask.ToString()
                                    };

                                    newInterface.gateways.AddRange(ipp.GatewayAddresses.Select(x => x.Address.ToString()));
                                    // The first gateway in the list is taken as the default one.
                                    newInterface.defaultGateway = newInterface.gateways?.FirstOrDefault();
                                    newInterface.dhcpServers.AddRange(ipp.DhcpServerAddresses?.Select(x => x.ToString()));

                                    // Only IPv4 and IPv6 DNS entries are copied; addresses of any
                                    // other family are dropped.
                                    foreach (var addr in ipp.DnsAddresses)
                                    {
                                        if (addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork ||
                                            addr.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                        {
                                            newInterface.dnsServers.Add(addr.ToString());
                                        }
                                    }

                                    // Pings run only for up interfaces and only until one passes;
                                    // a failed check leaves hasPrimary false, so the next up
                                    // interface gets its turn.
                                    if (networkInterface.OperationalStatus == OperationalStatus.Up && hasPrimary == false)
                                    {
                                        hasPrimary = newInterface.isPrimary = CheckPrimaryIP(ipp);
                                    }

                                    primaryLog.AppendLine($"name: {newInterface.name},")
                                        .AppendLine($"description: {newInterface.description},")
                                        .AppendLine($"state: {newInterface.state},")
                                        .AppendLine($"detectionState: {ip.DuplicateAddressDetectionState},")
                                        .AppendLine($"isPrimary: {newInterface.isPrimary}")
                                        .AppendLine();

                                    result.Add(newInterface);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Instance.ErrorLogAndReport(ex.Message ?? "", ex);
            }

            // The whole list is serialized into the Info log on every call, including partial
            // lists after an error.
            string serializeObject = JsonConvert.SerializeObject(result);
            LoggingService.Instance.Info($"Network Information retrieval succesful. Returning structure.{serializeObject}");
            LoggingService.Instance.Debug(primaryLog.ToString());
            return result;
        }

        private static bool CheckPrimaryIP(IPInterfaceProperties ipp)
        {
            // The DNS check runs only after a gateway answered, so an unreachable gateway costs no
            // DNS pings and yields false.
            bool result = TryReachGateway(ipp);

            if (result)
                result = TryReachDns(ipp);

            return result;
        }

        private static bool TryReachGateway(IPInterfaceProperties ipp)
        {
            bool reached = false;
            using Ping ping = new Ping();

            try
            {
                foreach (GatewayIPAddressInformation gw in ipp.GatewayAddresses)
                {
                    // Each ping waits up to 2000 ms; gateways are tried in order and the loop
                    // stops at the first success, so the worst case is about two seconds per
                    // gateway.
                    PingReply reply = ping.Send(gw.Address, 2000);
                    if (reply.Status == IPStatus.Success)
                    {
                        reached = true;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from a ping is logged and the method returns what reached held at
                // that moment.
                LoggingService.Instance.ErrorLogAndReport(ex.Message ?? "", ex);
            }

            return reached;
        }

        private static bool TryReachDns(IPInterfaceProperties ipp)
        {
            bool reached = false;
            using Ping ping = new Ping();

            try
            {
                // Unlike the gateway loop, every DNS address is pinged even after one answers; the
                // result is true if any reply succeeded before the loop ended or threw.
                foreach (IPAddress dns in ipp.DnsAddresses)
                {
                    PingReply reply = ping.Send(dns, 2000);
                    if (reply.Status == IPStatus.Success)
                    {
                        reached = true;
                    }
                }
            }
            catch (Exception ex)
            {
                LoggingService.Instance.ErrorLogAndReport(ex.Message ?? "", ex);
            }

            return reached;
        }

        private static bool IsValidIP(UnicastIPAddressInformation ip)
        {
            // Only IPv4 addresses pass, so IPv6 addresses on the same interface are never
            // reported.
            return ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork
                && !ip.Equals(IPAddress.Loopback);
        }

        private static bool IsPhysicalAdapter(string networkID)
        {
            var mos = new ManagementObjectQueryService();
            // Backslashes and single quotes are escaped so the adapter ID can sit inside the
            // single-quoted WQL string literal.
            string escapedID = networkID?.Replace("\\", "\\\\").Replace("'", "\\'");
            // MSFT_NetAdapter lists network adapters; requiring ConnectorPresent = True keeps
            // those with a physical connector, and a DeviceID match ties the row to this
            // interface.
            var networkAdapters = mos.Query("\\\\localhost\\root\\StandardCimv2",
                $"SELECT * FROM MSFT_NetAdapter WHERE ConnectorPresent = True AND DeviceID = '{escapedID}'");

            return networkAdapters.Any();
        }
    }
}
