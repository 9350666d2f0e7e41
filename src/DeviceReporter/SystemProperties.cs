/*
 * Keeps one static Payload for the life of the process and defines Payload, the device report:
 * identity and time fields, DiffTracker wrappers for users, software, system software, ports and
 * KB entries, plus device, network, system, security, configuration and external data. The copy
 * constructor builds a fresh Payload from another, giving it new trackers and lists but sharing
 * the system and configuration objects and the list elements. Equality looks only at device name,
 * time zone, devices, network, security and external entries, so creation time, the first-payload
 * flag, every tracker, system and configuration do not affect it.
 */
using System;
using System.Collections.Generic;
using PCReporter.Common;
using PCReporter.Common.Extensions;
using PCReporter.Services.Logging;
using PCReporter.Services.Scanner;
using PCReporter.Services.Scanner.Entities;
using PCReporter.Services.Util;
using PCReporter.Utils;

namespace DeviceReporter
{
    public static class SystemProperties
    {
        //Persistent copy of payload. Leaving the Lifetime of this object to be the same as the application itself
        public static Payload payload;
        
        public class Payload : IEquatable<Payload>
        {
            public string deviceName;
            public string payloadCreatedAtUTC;
            public string localTimeZone;
            public bool isFirstPayload;
            public DiffTracker<UsersProperty> userDiff;
            public DiffTracker<SoftwareProperty> softwareDiff;
            public DiffTracker<SystemSoftwareProperty> systemSoftwareDiff;
            public DiffTracker<Ports> portsDiff;
            public List<DeviceProperty> devices;
            public DiffTracker<string> windowsKBs;
            
            public NetworkProperty network;
            public SystemProperty system;
            public SecurityProperty security;
            public ConfigurationProperty configuration;

            public List<ExternalProperty> EXTERNAL;

            public Payload() { }
            /// <summary>
            /// A null source leaves every field at its default. Each tracker is always newly
            /// constructed from the source's tracker, even when that tracker is null.
            /// </summary>
            public Payload(Payload source)
            {
                if (source != null)
                {
                    deviceName = source.deviceName;
                    payloadCreatedAtUTC = source.payloadCreatedAtUTC;
                    localTimeZone = source.localTimeZone;
                    isFirstPayload = source.isFirstPayload;
                    portsDiff = new DiffTracker<Ports>(source.portsDiff);
                    // Copied by reference, so the new Payload and the source share these objects
                    // and a change made through one shows in the other.
                    system = source.system;
                    configuration = source.configuration;
                    userDiff = new DiffTracker<UsersProperty>(source.userDiff);
                    softwareDiff = new DiffTracker<SoftwareProperty>(source.softwareDiff);
                    systemSoftwareDiff = new DiffTracker<SystemSoftwareProperty>(source.systemSoftwareDiff);
                    windowsKBs = new DiffTracker<string>(source.windowsKBs);

                    // Lists are copied only when they hold items, so a null or empty source list
                    // leaves the field null. The new list holds the same element objects as the
                    // source.
                    if (!source.devices.IsNullOrEmpty())
                    {
                        devices = new List<DeviceProperty>(source.devices);
                    }

                    network = source.network != null ? new NetworkProperty(source.network) : source.network;
                    security = source.security != null ? new SecurityProperty(source.security) : source.security;
                    
                    if (!source.EXTERNAL.IsNullOrEmpty())
                    {
                        EXTERNAL = new List<ExternalProperty>(source.EXTERNAL);
                    }
                }
            }

             public override Boolean Equals(object obj)
             {
                 // The exact-type check means an instance of a subclass never equals a plain
                 // Payload, even with identical fields.
                 if (obj == null || !GetType().Equals(obj.GetType()))
                 {
                     return false;
                 }
                 return Equals((Payload)obj);
             }

             public Boolean Equals(Payload other)
             {
                 if (other == null)
                 {
                     return false;
                 }

                 // Two arguments resolve to the static object.Equals, so two null names count as
                 // equal and a null against a value does not. For example, two payloads that
                 // differ only in payloadCreatedAtUTC or isFirstPayload compare equal.
                 if (!Equals(deviceName, other.deviceName))
                 {
                     return false;
                 }
                 if (!Equals(localTimeZone, other.localTimeZone))
                 {
                     return false;
                 }

                 if (!GenericUtil<DeviceProperty>.ListCompare(devices, other.devices))
                 {
                     return false;
                 }

                 if (!Equals(network, other.network))
                 {
                     return false;
                 }
                 if (!Equals(security, other.security))
                 {
                     return false;
                 }
                 if (!GenericUtil<ExternalProperty>.ListCompare(EXTERNAL, other.EXTERNAL))
                 {
                     return false;
                 }
                 return true;
             }

            
        }
    }
}
