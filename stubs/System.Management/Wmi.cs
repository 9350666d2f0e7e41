// Stand-in for WMI (System.Management), which Mono does not implement: the members PCReporter calls.
// Every instance comes from the "wmi" section of the WINDOWS_HOST_STATE file, one list of
// property objects per class. The scope is not used.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly IEnumerable<PropertyData> properties;

        internal PropertyDataCollection(IEnumerable<PropertyData> properties)
        {
            this.properties = properties;
        }

        public IEnumerator GetEnumerator() => properties.GetEnumerator();
    }

    public class ManagementObject : IDisposable
    {
        private readonly Dictionary<string, object> values;

        internal ManagementObject(Dictionary<string, object> values)
        {
            this.values = values;
        }

        /// <summary>
        /// Binds to the instance a WMI path names, such as Win32_Service.Name="Spooler".
        /// </summary>
        public ManagementObject(string path)
        {
            var match = Regex.Match(path, @"^(?<cls>\w+)\.(?<key>\w+)=(?<value>.+)$");
            var key = match.Groups["key"].Value;
            var value = Wql.Literal(match.Groups["value"].Value);
            values = HostState.Objects("wmi", match.Groups["cls"].Value).Select(Wql.Values)
                .FirstOrDefault(o => o.TryGetValue(key, out var v) && Wql.Matches(v, value));
        }

        public object this[string propertyName] => GetPropertyValue(propertyName);

        public object GetPropertyValue(string propertyName)
        {
            if (values == null || !values.TryGetValue(propertyName, out var value))
            {
                throw new ManagementException("Not found");
            }
            return value;
        }

        /// <summary>
        /// With no instance bound, values is null and this throws ArgumentNullException, while WMI
        /// reports a missing instance as a ManagementException.
        /// </summary>
        public PropertyDataCollection Properties => new PropertyDataCollection(values.Select(p => new PropertyData(p.Key, p.Value)));

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();

        public void Dispose() { }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        /// <summary>
        /// Runs SELECT * | a, b FROM Class [WHERE p = v [AND q = w]].
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(query, @"^\s*SELECT\s+(?<props>.+?)\s+FROM\s+(?<cls>\w+)(\s+WHERE\s+(?<where>.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query");
            }
            // Only p = v terms joined by AND are read. A WHERE clause with other operators or OR
            // yields fewer conditions, or none, so more instances come back, where WMI applies the
            // whole clause.
            var conditions = Wql.Conditions(match.Groups["where"].Value);
            var props = match.Groups["props"].Value.Trim();
            var selected = props == "*" ? null : props.Split(',').Select(p => p.Trim()).ToList();

            var result = new List<ManagementObject>();
            foreach (var values in HostState.Objects("wmi", match.Groups["cls"].Value).Select(Wql.Values))
            {
                if (conditions.All(c => values.TryGetValue(c.Key, out var v) && Wql.Matches(v, c.Value)))
                {
                    result.Add(new ManagementObject(selected == null ? values
                        : selected.ToDictionary(p => p, p => values.TryGetValue(p, out var v) ? v : null, StringComparer.OrdinalIgnoreCase)));
                }
            }
            return new ManagementObjectCollection(result);
        }

        public void Dispose() { }
    }

    internal static class Wql
    {
        public static Dictionary<string, object> Values(JObject o)
        {
            return o.Properties().ToDictionary(p => p.Name, p => HostState.ToClr(p.Value), StringComparer.OrdinalIgnoreCase);
        }

        public static List<KeyValuePair<string, object>> Conditions(string where)
        {
            var conditions = new List<KeyValuePair<string, object>>();
            foreach (Match m in Regex.Matches(where, @"(?<p>\w+)\s*=\s*(?<v>'(\\.|[^'\\])*'|""(\\.|[^""\\])*""|[^\s]+)(\s+AND\s+|\s*$)", RegexOptions.IgnoreCase))
            {
                conditions.Add(new KeyValuePair<string, object>(m.Groups["p"].Value, Literal(m.Groups["v"].Value)));
            }
            return conditions;
        }

        /// <summary>
        /// 'text' or "text" with \\ \' \" escapes, True/False, or a number.
        /// </summary>
        public static object Literal(string text)
        {
            if (text.Length >= 2 && (text[0] == '\'' || text[0] == '"') && text[text.Length - 1] == text[0])
            {
                return Regex.Replace(text.Substring(1, text.Length - 2), @"\\(.)", "$1");
            }
            if (bool.TryParse(text, out var flag))
            {
                return flag;
            }
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            {
                return number;
            }
            return text;
        }

        /// <summary>
        /// WQL compares text without case.
        /// </summary>
        public static bool Matches(object value, object literal)
        {
            switch (literal)
            {
                case bool flag:
                    return value is bool b && b == flag;
                case double number:
                    return value != null && !(value is string) && !(value is bool) && Convert.ToDouble(value, CultureInfo.InvariantCulture) == number;
                default:
                    return string.Equals(value?.ToString(), (string)literal, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
