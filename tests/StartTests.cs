/*
 * Starts the built agent as a separate mono process from a copy of the test output, with its own
 * config.json and event log folder. It waits for the start message, stops the process with SIGINT,
 * and checks that the missing license is both logged and reported.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Mono.Unix.Native;
using Xunit;

namespace PCReporter.Tests
{
    public class StartTests : HostTest
    {
        /// <summary>
        /// Runs PCReporter.exe as the README does, without a license.key: the service starts, logs
        /// and reports the missing license file, and stops on Ctrl+C.
        /// </summary>
        [Fact]
        public void ServiceStartsWithoutLicenseAndStopsOnCtrlC()
        {
            var appDir = Path.Combine(Dir, "app");
            var logDir = Path.Combine(Dir, "app-eventlog");
            Directory.CreateDirectory(appDir);
            // In a folder of its own the child reads config.json and looks for license.key there,
            // as the expected message path shows.
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory).Where(f => f.EndsWith(".dll") || f.EndsWith("PCReporter.exe")))
            {
                File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)), true);
            }
            WriteConfig("{}", Path.Combine(appDir, "config.json"));
            State("{}");

            var start = new ProcessStartInfo("mono", "PCReporter.exe") { WorkingDirectory = appDir, UseShellExecute = false };
            // A separate log folder keeps the child's entries apart from the test process's; the
            // rest of the environment set by HostTest is inherited.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + logDir;
            string LogText() => Directory.Exists(logDir) ? string.Join("\n", Directory.GetFiles(logDir, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";

            using (var process = Process.Start(start))
            {
                WaitFor(() => LogText().Contains("PCReporter service started"), 60);
                // SIGINT is the signal Ctrl+C sends.
                Syscall.kill(process.Id, Signum.SIGINT);
                Assert.True(process.WaitForExit(30000));
            }

            Assert.Contains($"License file {appDir}/license.key not found", LogText());
            Assert.Contains("PCReporter service stopped.", LogText());
            Assert.Contains(Service.Bodies("FaultCollection"), b => b.Contains("license.key not found"));
        }
    }
}
