// Part of the stand-ins for Windows (stubs/): reads the stand-in Windows host's state, the JSON file
// named by the WINDOWS_HOST_STATE environment variable, on every call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

internal static class HostState
{
    /// <summary>
    /// The whole state; an unset variable or a missing file is a host with nothing on it.
    /// </summary>
    public static JObject Read()
    {
        var path = Environment.GetEnvironmentVariable("WINDOWS_HOST_STATE");
        return string.IsNullOrEmpty(path) || !File.Exists(path) ? new JObject() : JObject.Parse(File.ReadAllText(path));
    }

    /// <summary>
    /// The objects listed under section.name, names compared without case.
    /// </summary>
    public static IEnumerable<JObject> Objects(string section, string name)
    {
        var list = (Read()[section] as JObject)?.Properties().FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase))?.Value;
        return list == null ? Enumerable.Empty<JObject>() : list.Children<JObject>();
    }

    /// <summary>
    /// A JSON value as the CLR value a Windows API would give: text, bool, long, double, object[].
    /// </summary>
    public static object ToClr(JToken token)
    {
        switch (token.Type)
        {
            case JTokenType.Null: return null;
            case JTokenType.Array: return token.Select(ToClr).ToArray();
            case JTokenType.Object: return token;
            default: return ((JValue)token).Value;
        }
    }
}
