using Microsoft.Win32;
using OSVersionExt.Registry;

namespace OSVersionExt.MajorVersion10
{
    public class RegistryProviderDefault : IRegistry
    {
        /// <summary>
        /// Returns defaultValue when the key or the value is absent.
        /// </summary>
        public object GetValue(string keyName, string valueName, object defaultValue)
        {
            return Microsoft.Win32.Registry.GetValue(keyName, valueName, defaultValue) ?? defaultValue;
        }
    }
}
