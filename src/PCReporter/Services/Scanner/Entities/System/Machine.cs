/*
 * Fills itself from Win32_ComputerSystem in its constructor, so every new Machine runs a WMI
 * query.
 */
using PCReporter.Services.WMI;
using PCReporter.Services.Logging;

namespace PCReporter.Services.Scanner.Entities.System
{
    /// <summary>
    /// The computer as reported by Win32_ComputerSystem.
    /// </summary>
    public class Machine
    {
        public string Name { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Domain { get; set; }

        public Machine()
        {
            LoggingService.Instance.Info("Getting machine information");

            // Each instance overwrites the four properties, so the last one wins; with no
            // instances all four stay null.
            foreach (var baseObj in new ManagementObjectQueryService().Query(@"root\CIMV2", "SELECT * FROM Win32_ComputerSystem"))
            {
                Name = baseObj["Name"]?.ToString();
                Manufacturer = baseObj["Manufacturer"]?.ToString();
                Model = baseObj["Model"]?.ToString();
                Domain = baseObj["Domain"]?.ToString();
            }
        }
    }
}
