using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using PCReporter.Common;
using PCReporter.Services.Config;
using PCReporter.Utils;
using WebServiceStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PCReporter.Tests
{
    /// <summary>
    /// What every test runs against: the stand-in Windows host (WINDOWS_HOST_STATE, Mono's
    /// registry, a local event log, stubs/bin on PATH), the web service stand-in on a free loopback
    /// port, and the agent's config.json and machineid.txt in a folder of the test run.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        private static readonly HashSet<string> registryKeys = new HashSet<string>();

        protected static readonly string Dir = Path.Combine(Path.GetTempPath(), "pcr-tests-" + Guid.NewGuid().ToString("N"));
        protected static readonly string StatePath = Path.Combine(Dir, "host.json");
        protected static readonly string BinLog = Path.Combine(Dir, "stub-bin.log");
        protected static readonly string EventLogDir = Path.Combine(Dir, "eventlog");
        protected static readonly string RepoDir;
        protected static readonly string ServiceURL;
        protected static readonly WebService Service;
        protected const string Token = "TEST-TOKEN";

        static HostTest()
        {
            Directory.CreateDirectory(Dir);
            RepoDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(RepoDir, "stubs", "bin")))
            {
                RepoDir = Path.GetDirectoryName(RepoDir.TrimEnd('/'));
            }
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + EventLogDir);
            Environment.SetEnvironmentVariable("WINDOWS_HOST_STATE", StatePath);
            Environment.SetEnvironmentVariable("STUB_BIN_LOG", BinLog);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(RepoDir, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            ServiceURL = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/api/";
            probe.Stop();
            Service = new WebService(ServiceURL);
            Service.Answer("FaultCollection", "{\"success\": true}");

            Settings.ConfigPath = Path.Combine(Dir, "config.json");
            Settings.MachineIDPath = Path.Combine(Dir, "machineid");
            WriteConfig();
        }

        /// <summary>
        /// The shipped config.json, pointed at the web service stand-in, with the changes given.
        /// </summary>
        protected static JObject WriteConfig(string changes = "{}", string path = null)
        {
            var config = JObject.Parse(File.ReadAllText(Path.Combine(RepoDir, "config.json")));
            config["WebServiceURL"] = ServiceURL;
            config.Merge(JObject.Parse(changes));
            File.WriteAllText(path ?? Settings.ConfigPath, config.ToString());
            return config;
        }

        /// <summary>
        /// Starts the agent's configuration as Main does, then sets the token in-process.
        /// </summary>
        protected static void Init(string configChanges = "{\"UseQuickTimer\": true}")
        {
            WriteConfig(configChanges);
            ProgramConfig.Init<FileConfig>();
            ProgramConfig.PCRConfig.Token = Settings.Token = Token;
        }

        /// <summary>
        /// Writes the stand-in Windows host's state (JSON, property names may go unquoted).
        /// </summary>
        protected static void State(string json)
        {
            File.WriteAllText(StatePath, JObject.Parse(json).ToString());
        }

        protected static string[] BinCalls()
        {
            return File.Exists(BinLog) ? File.ReadAllLines(BinLog) : new string[0];
        }

        /// <summary>
        /// The messages of the entries in an event log, oldest first.
        /// </summary>
        protected static List<string> LogEntries(string log = "PCReporter")
        {
            return new EventLog(log).Entries.Cast<EventLogEntry>().Select(e => e.Message).ToList();
        }

        protected static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(100);
            }
            Assert.True(condition());
        }

        /// <summary>
        /// Sets registry values under an HKLM or HKU path ("LocalMachine\..." or "Users\...").
        /// </summary>
        protected static void SetRegistry(string path, string values)
        {
            registryKeys.Add(path);
            using (var key = Hive(path, out var sub).CreateSubKey(sub))
            {
                foreach (var value in JObject.Parse(values).Properties())
                {
                    key.SetValue(value.Name, value.Value.Type == JTokenType.Integer ? (object)(int)value.Value : (string)value.Value);
                }
            }
        }

        protected static void DeleteRegistryKey(string path)
        {
            Hive(path, out var sub).DeleteSubKeyTree(sub, false);
        }

        /// <summary>
        /// Removes what the test wrote into the registry.
        /// </summary>
        public void Dispose()
        {
            foreach (var path in registryKeys)
            {
                DeleteRegistryKey(path);
            }
            registryKeys.Clear();
        }

        private static RegistryKey Hive(string path, out string sub)
        {
            var parts = path.Split(new[] { '\\' }, 2);
            sub = parts[1];
            return parts[0] == "Users" ? Registry.Users : Registry.LocalMachine;
        }
    }
}
