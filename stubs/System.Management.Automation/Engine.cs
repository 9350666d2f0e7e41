// Part of the PowerShell stand-in: runs the stages of a pipeline.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Management.Automation.Runspaces;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management.Automation
{
    internal static class Engine
    {
        /// <summary>
        /// The cmdlets answered from the state, with the CLR types of the properties whose type the
        /// JSON value does not carry.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, Type>> Cmdlets = new Dictionary<string, Dictionary<string, Type>>(StringComparer.OrdinalIgnoreCase)
        {
            { "Get-HotFix", new Dictionary<string, Type>() },
            { "Get-AppxPackage", new Dictionary<string, Type>() },
            { "Get-AppxPackageManifest", new Dictionary<string, Type>() },
            { "Get-NetFirewallProfile", new Dictionary<string, Type> { { "Enabled", typeof(ushort) } } },
            { "Get-MpComputerStatus", new Dictionary<string, Type>() },
        };

        /// <summary>
        /// A command as one stage; a script as the stages its "|" separates.
        /// </summary>
        public static IEnumerable<Command> Stages(Command command)
        {
            if (!command.IsScript)
            {
                return new[] { command };
            }
            // Unlike PowerShell, which parses the whole script, this only cuts at each | that is
            // followed by an even number of quote characters, with ' and " counted alike, and
            // turns every piece into a stage.
            return Regex.Split(command.CommandText, @"\|(?=(?:[^""']*[""'][^""']*[""'])*[^""']*$)").Select(s => StageFromText(s.Trim()));
        }

        private static Command StageFromText(string text)
        {
            var stage = new Command(text, true);
            var tokens = Tokens(text);
            if (tokens.Count > 0 && Cmdlets.ContainsKey(tokens[0]))
            {
                stage = new Command(tokens[0]);
                for (int i = 1; i < tokens.Count; i++)
                {
                    var hasValue = i + 1 < tokens.Count && !tokens[i + 1].StartsWith("-");
                    // A parameter followed by another -name, or by nothing, gets a null value,
                    // whereas PowerShell sets a given switch to true; Run skips null values when
                    // filtering.
                    stage.Parameters.Add(tokens[i].TrimStart('-'), hasValue ? tokens[++i] : null);
                }
            }
            return stage;
        }

        public static List<PSObject> Run(Command stage, List<PSObject> input, Collection<object> errors)
        {
            if (Cmdlets.TryGetValue(stage.CommandText, out var types))
            {
                return HostState.Objects("powershell", stage.CommandText)
                    .Where(o => stage.Parameters.Where(p => p.Value != null).All(p => string.Equals(o["-" + p.Name]?.ToString(), p.Value.ToString(), StringComparison.OrdinalIgnoreCase)))
                    .Select(o => new PSObject(o.Properties().Where(p => !p.Name.StartsWith("-"))
                        .Select(p => new PSPropertyInfo(p.Name, types.TryGetValue(p.Name, out var t) ? p.Value.ToObject(t) : HostState.ToClr(p.Value))).ToList()))
                    .ToList();
            }

            // Only the plain comma-separated form of Select-Object is handled; a name the object
            // lacks gives a property with a null value, as Select-Object does.
            var select = Regex.Match(stage.CommandText, @"^Select(-Object)?\s+(?<names>.+)$", RegexOptions.IgnoreCase);
            if (select.Success)
            {
                var names = select.Groups["names"].Value.Split(',').Select(n => n.Trim()).ToList();
                return input.Select(o => new PSObject(names.Select(n => new PSPropertyInfo(n, o.Properties[n]?.Value)).ToList())).ToList();
            }

            var process = Regex.Match(stage.CommandText, @"^process\s*\{\s*\$_\.(?<path>[\w.]+)\s*\}$", RegexOptions.IgnoreCase);
            if (process.Success)
            {
                var output = new List<PSObject>();
                foreach (var o in input)
                {
                    object value = o;
                    foreach (var name in process.Groups["path"].Value.Split('.'))
                    {
                        value = value is PSObject ps ? ps.Properties[name]?.Value : (value as JObject)?[name];
                    }
                    if (value != null)
                    {
                        output.Add(value as PSObject ?? new PSObject(value));
                    }
                }
                return output;
            }

            // Unlike PowerShell, the input objects are not written to the native program's
            // standard input, and only a failure to start it is reported as an error.
            return RunNative(Tokens(stage.CommandText), errors);
        }

        private static List<PSObject> RunNative(List<string> tokens, Collection<object> errors)
        {
            var output = new List<PSObject>();
            try
            {
                var startInfo = new ProcessStartInfo(tokens[0], string.Join(" ", tokens.Skip(1).Select(Quote)))
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                };
                using (var process = Process.Start(startInfo))
                {
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        output.Add(new PSObject(line));
                    }
                    process.WaitForExit();
                }
            }
            catch (Win32Exception)
            {
                errors.Add($"The term '{tokens[0]}' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            }
            return output;
        }

        /// <summary>
        /// Splits on white space outside quotes; quotes are removed and adjacent parts joined.
        /// </summary>
        private static List<string> Tokens(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            var inToken = false;
            char quote = '\0';
            foreach (var c in text)
            {
                if (quote != '\0')
                {
                    if (c == quote) quote = '\0'; else current.Append(c);
                }
                else if (c == '"' || c == '\'')
                {
                    quote = c;
                    inToken = true;
                }
                else if (char.IsWhiteSpace(c))
                {
                    if (inToken) tokens.Add(current.ToString());
                    current.Clear();
                    inToken = false;
                }
                else
                {
                    current.Append(c);
                    inToken = true;
                }
            }
            if (inToken) tokens.Add(current.ToString());
            return tokens;
        }

        private static string Quote(string argument)
        {
            return argument.Length > 0 && !argument.Any(c => char.IsWhiteSpace(c) || c == '"') ? argument : "\"" + argument.Replace("\"", "\\\"") + "\"";
        }
    }
}
