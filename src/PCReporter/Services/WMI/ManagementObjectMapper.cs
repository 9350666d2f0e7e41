#region NameSpaceReferences

using System;
using System.Linq;
using System.Management;
using System.Reflection;

#endregion NameSpaceReferences

namespace PCReporter.Services.WMI
{
    /// <summary>
    /// Mapper to convert Management Object instances to custom entities.
    /// Sourced from https://stackoverflow.com/questions/2399653/how-can-i-use-wmi-but-store-results-in-a-strongly-typed-class
    /// and https://blog.niteco.se/2017/09/29/simple-convert-wmi-to-objects-with-generic-in-c/
    /// </summary>
    public static class ManagementObjectMapper
    {
        /// <summary>
        /// Maps the specified Management Object to the given type
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="obj"></param>
        /// <returns></returns>
        public static T Map<T>(ManagementObject obj)
        {
            // T needs a public parameterless constructor, or CreateInstance throws.
            var instance = Activator.CreateInstance<T>();
            var properties = typeof(T).GetProperties();
            var propertyDatas = obj.Properties.OfType<PropertyData>();

            foreach (var property in properties)
            {
                // Names match case-insensitively. Properties of T with no WMI counterpart keep
                // their default values.
                var propertyData = propertyDatas.FirstOrDefault(p => string.Equals(p.Name, property.Name, StringComparison.InvariantCultureIgnoreCase));

                // ChangeType throws when a null Value targets a value type or when the WMI value
                // cannot convert to the property type.
                if (propertyData != null)
                    property.SetValue(instance, Convert.ChangeType(propertyData.Value, property.PropertyType), null);
            }

            return instance;
        }
    }
}
