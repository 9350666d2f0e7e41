/*
 * Abstracts reading one registry value by key and value name, with a fallback default.
 */
namespace OSVersionExt.Registry
{
	public interface IRegistry
	{
		object GetValue(string keyName, string valueName, object defaultValue);
	}
}
