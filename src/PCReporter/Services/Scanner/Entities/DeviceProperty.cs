/*
 * Equals and GetHashCode both use only name, so two devices with the same name count as one.
 */
namespace PCReporter.Services.Scanner.Entities
{
    /// <summary>
    /// A plug and play device.
    /// </summary>
    public class DeviceProperty
    {
        public string name;

        public override bool Equals(object obj)
        {
            return obj is DeviceProperty other && name == other.name;
        }

        public override int GetHashCode()
        {
            return name?.GetHashCode() ?? 0;
        }
    }
}
