/*
 * Gathers a snapshot of the machine's state into one payload: installed and system software,
 * patches, users, network, system, security and configuration. It can also send a given string to
 * a fixed endpoint or write it to a file. The lists from the previous buildPayload call are kept
 * in static fields, handed to each scanner on the next call, and replaced with the new results.
 * That state is shared by every caller in the process, and ResetDiffs returns it to its empty
 * start. The shared first-payload flag is cleared only once a whole payload has been built.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using PCReporter.Services.Logging;
using PCReporter.Services.Scanner.Entities;
using PCReporter.Services.Scanner.Modules;
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Net;
using System.Net.Http;
using System.Dynamic;
using System.IO;
using PCReporter.Services.Util;
using System.Net.NetworkInformation;
using PCReporter.Services.Scanner.Results;
using PCReporter.Common.Enums;

namespace DeviceReporter
{
    public class SystemPropertiesHarvester
    {
        static string targetURL = @"https:/" +"/10.10.20.5:9000/api/pc-monitor";
        /// <summary>
        /// Each prev list holds the last scan's result. It is null before the first buildPayload
        /// call and after ResetDiffs, and the matching scanner receives that null.
        /// </summary>
        static List<SoftwareProperty> prevInstalledSoftware = null;
        static List<UsersProperty> prevUsers = null;
        static List<SystemSoftwareProperty> prevSystemSoftware = null;
        static List<FirewallProperty> prevFirewalls = null;
        static List<AVProperty> prevAVs = null;
        static List<FileShareProperty> prevFileShares = null;
        static List<PCReporter.Services.Scanner.Entities.Ports> prevPorts = null;
        private static HttpClient client = new HttpClient();
        private static List<string> prevKBs = null;

        public SystemPropertiesHarvester()
        {
        }

        /// <summary>
        /// Resets static fields containing the previous iteration's value
        /// </summary>
        public static void ResetDiffs()
        {
            prevInstalledSoftware = null;
            prevUsers = null;
            prevSystemSoftware = null;
            prevPorts = null;
            prevFirewalls = null;
            prevAVs = null;
            prevFileShares = null;
            prevKBs = null;
        }

        /// <summary>
        /// Scanners run in a fixed order. Each gets the list stored by the previous call, and its
        /// current list is then stored for the next call. If any scan throws, the error is logged
        /// and null is returned. Lists replaced by earlier sections in that run stay replaced.
        /// </summary>
        public static SystemProperties.Payload buildPayload()
        {
            try
            {
                SystemProperties.Payload packet = new SystemProperties.Payload();
                packet.deviceName = ServiceUtil.GetFullyQualifiedDomainName();
                // The "o" format gives an ISO 8601 round-trip string; for a UTC time it ends in Z.
                packet.payloadCreatedAtUTC = DateTime.UtcNow.ToString("o");
                packet.localTimeZone = TimeZone.CurrentTimeZone.StandardName;
                packet.isFirstPayload = PCReporter.Common.Settings.IsFirstPayload;

                #region Software
                SoftwareScanResult sw = new SoftwareScanner(prevInstalledSoftware).Result;
                List<SoftwareProperty> installedSoftware = (List<SoftwareProperty>)sw.Value;
                packet.softwareDiff = sw.softwareDiff;
                // A new list is built from the result, so the stored baseline is a separate list
                // from the one in the scan result.
                prevInstalledSoftware = new List<SoftwareProperty>(installedSoftware);
                #endregion

                #region SystemSoftware
                SystemSoftwareScanResult ss = new SystemSoftwareScanner(prevSystemSoftware).Result;
                List<SystemSoftwareProperty> systemSoftware = (List<SystemSoftwareProperty>)ss.Value;
                packet.systemSoftwareDiff = ss.systemSoftwareDiff;
                prevSystemSoftware = new List<SystemSoftwareProperty>(systemSoftware);
                #endregion

                #region KBPatches
                KBPatchesScanResult kb = new KBPatchesScanner(prevKBs).Result;
                List<string> KBs = (List<string>)kb.Value;
                packet.windowsKBs = kb.windowsKBs;
                prevKBs = new List<string>(KBs);
                #endregion

                #region Users
                UsersScanResult us = new UsersScanner(prevUsers).Result;
                packet.userDiff = us.userDiff;
                List<UsersProperty> currentUsers = (List<UsersProperty>)us.Value;
                prevUsers = new List<UsersProperty>(currentUsers);
                #endregion

                #region Network
                // Network and system scans take no earlier state, so their values are sent in full
                // each time.
                NetworkScanResult ns = new NetworkScanner().Result;
                packet.network = ns.network;
                #endregion

                #region System
                SystemScanResult sys = new SystemScanner().Result;
                packet.system = (SystemProperty)sys.Value;
                #endregion

                #region Security
                // The security scan takes both earlier lists and returns the current firewalls and
                // antivirus entries apart from the payload value, so both baselines can be
                // updated.
                SecurityScanResult sc = new SecurityScanner(prevFirewalls, prevAVs).Result;
                List<FirewallProperty> fw = sc.CurrentFirewalls;
                List<AVProperty> av = sc.CurrentAVs;
                packet.security = (SecurityProperty)sc.Value;
                prevFirewalls = new List<FirewallProperty>(fw);
                prevAVs = new List<AVProperty>(av);
                #endregion

                #region Configuration
                // The configuration scan is diffed only on file shares, the one list kept from run
                // to run for it.
                ConfigurationScanResult cs = new ConfigurationScanner(prevFileShares).Result;
                var fs = cs.CurrentFileShares;
                packet.configuration = (ConfigurationProperty)cs.Value;
                prevFileShares = new List<FileShareProperty>(fs);
                #endregion

                // This is set last, so a failure in any scan above leaves the flag true for the
                // next attempt.
                PCReporter.Common.Settings.IsFirstPayload = false;

                return packet;
            }
            catch (Exception ex)
            {
                LoggingService.Instance.ErrorLogAndReport(ex.Message, ex, EventID.UnknownError);
            }

            return null;
        }

        /// <summary>
        /// Retrieves the Fully Qualified Domain name of the OS.
        /// If this fails, retrieves the machine name
        /// </summary>
        /// <returns></returns>
        public static string GetFullyQualifiedDomainName()
        {
            try
            {
                IPGlobalProperties ipProps = IPGlobalProperties.GetIPGlobalProperties();
                // With host "pc1" and domain "corp.local" this returns "pc1.corp.local". An empty
                // or whitespace domain returns just "pc1".
                return string.IsNullOrWhiteSpace(ipProps.DomainName) ? ipProps.HostName : ipProps.HostName + "." + ipProps.DomainName;
            }
            catch (NetworkInformationException)
            {
                // If the network properties cannot be read, the NetBIOS machine name is used
                // instead.
                return Environment.MachineName;
            }
        }

        static private string getMachineFingerPrint()
        {
            string toBase64 = "v1.0_";
            try
            {
                using (RegistryKey cryptoKey = Registry.LocalMachine.OpenSubKey(@"Computer\HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography\MachineGuid"))
                {
                    if (cryptoKey != null)
                    {
                        object staticVal = cryptoKey.GetValue("Version");
                        if (staticVal != null)
                        {
                            Version osVersion = new Version(staticVal as string);
                        }
                    }
                }

            }
            catch (System.Exception )
            {
            }
            return toBase64;
        }


        /// <summary>
        /// Posts the string as a JSON body, then reads and discards the response body. It returns
        /// true whenever the request completes. Failures, including error status codes that make
        /// GetResponse throw a WebException, reach the caller as exceptions rather than as false.
        /// </summary>
        public static bool UploadPayload(string payload)
        {
            var request = (HttpWebRequest)WebRequest.Create(targetURL);
            request.ContentType = "application/json";
            request.Method = "POST";

            using (var streamWriter = new StreamWriter(request.GetRequestStream()))
            {
                streamWriter.Write(payload);
            }

            var httpResponse = (HttpWebResponse)request.GetResponse();
            using (var streamReader = new StreamReader(httpResponse.GetResponseStream()))
            {
                streamReader.ReadToEnd();
            }
            return true;
        }

        public static bool LogToFile(string payload)
        {
            string fileName = "PCReporterLog.txt";

            // Overwrites the file on each call, so only the latest payload is kept. It throws if
            // the folder does not exist.
            System.IO.File.WriteAllText("c:\\Temp\\" + fileName, payload);
            return true;
        }
    }
}
