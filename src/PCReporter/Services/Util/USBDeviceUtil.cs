namespace PCReporter.Services.Util {
    using System.Collections.Generic;
    using PCReporter.Services.Scanner.Entities;
    using PCReporter.Services.WMI;
    using System;
    using System.Management;
    using PCReporter.Services.Logging;
    using PCReporter.Common.Enums;
    using System.Linq;

    public class USBDeviceUtil
    {
        /// <summary>
        /// Gets a list of plug and play devices conected to the system.
        /// </summary>
        /// <returns>A list of the plug and play devices that are conected to the system.</returns>

        public static IList<DeviceProperty> GetUsbDevices()
        {
            LoggingService.Instance.Info("Getting USB Devices", EventID.USBDevices);
            // Each ID is looked up in Win32_PnPEntity, and each match adds one entry named by its
            // Description.
            IList<string> usbDeviceIDs = GetUSBDeviceIDs();
            List<DeviceProperty> usbDevices = new List<DeviceProperty>();

            foreach (string usbDeviceID in usbDeviceIDs)
            {
                ManagementObjectQueryService managementObjectQueryService = new ManagementObjectQueryService();
                // The ID is inserted without added quotes, so any quoting it carries is what
                // delimits the value.
                IEnumerable<ManagementObject> managementObjects = managementObjectQueryService.Query($"Select * from Win32_PnPEntity where PNPDeviceID = {usbDeviceID}");

                foreach (ManagementObject managementObject in managementObjects)
                {
                    usbDevices.Add(new DeviceProperty()
                    {
                        name = (string)managementObject.GetPropertyValue("Description"),
                    });
                }
            }
            LoggingService.Instance.DebugJSON(usbDevices, "Retrieved USB Devices");
            return usbDevices;
        }

        /// <summary>
        /// Gets a list of IDs for the USB devices conected to the system.
        /// </summary>
        /// <returns>A list of the Ids of the USB devices that are conected to the system.</returns>

        public static IList<string> GetUSBDeviceIDs()
        {
            ManagementObjectQueryService managementObjectQueryService = new ManagementObjectQueryService();
            List<string> usbDeviceIDs = new List<string>();
            IEnumerable<ManagementObject> managementObjects = managementObjectQueryService.Query("Select * from Win32_USBControllerDevice");

            foreach (ManagementObject managementObject in managementObjects)
            {
                string id = (string)managementObject.GetPropertyValue("Dependent");
                // Keeps everything after the first "DeviceID=" as is; a Dependent value without it
                // makes index 1 throw.
                id = id.Split(new string[] { "DeviceID=" }, 2, StringSplitOptions.None)[1];
                usbDeviceIDs.Add(id);
            }
            return usbDeviceIDs;
        }
    }
}
