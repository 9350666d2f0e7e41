/*
 * Tests how the program's configuration handles the license file, the stored token and the machine
 * ID, checking what reaches the web service's routes, the log and the config file. Service keeps
 * every request from earlier tests too, so a test compares counts taken before and after its own
 * calls. Each test that changes the license file or the static Settings restores it in a finally
 * block.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using PCReporter.Common;
using PCReporter.Common.Enums;
using PCReporter.Services.Config;
using PCReporter.Services.Util;
using PCReporter.Utils;
using Xunit;

namespace PCReporter.Tests
{
    public class ConfigTests : FullHostTest
    {
        /// <summary>
        /// Registry key whose machineID value is the source tried after a blank machine ID file;
        /// the last test sets it and then deletes it to reach the hardware ID.
        /// </summary>
        private const string MachineIDKey = @"LocalMachine\SOFTWARE\WOW6432Node\Northwind Systems Inc.\PCReporter";

        [Fact]
        public void WithoutLicenseNoTokenIsSetAndTheTimersDoNothing()
        {
            WriteConfig("{ UseQuickTimer: true }");
            ProgramConfig.Init<FileConfig>();
            var service = new TestService { CurrentState = ServiceStates.REGISTER };
            // Baseline taken before the calls, because earlier tests' Register and Heartbeat
            // requests stay recorded; the timers must add none.
            var requests = Service.Bodies("Register").Count + Service.Bodies("Heartbeat").Count;

            service.ElapsedTimer(null, null);
            service.HeartbeatTimer(null, null);
            service.StartupTimerCallback(null);

            Assert.True(string.IsNullOrEmpty(ProgramConfig.PCRConfig.Token) && string.IsNullOrEmpty(Settings.Token));
            Assert.Equal(requests, Service.Bodies("Register").Count + Service.Bodies("Heartbeat").Count);
            // The missing license is still reported to the FaultCollection route, with the path
            // TokenUtil gives.
            Assert.Contains(Service.Bodies("FaultCollection"), b => b.Contains($"License file {TokenUtil.GetLicenseFilePath()} not found"));
        }

        /// <summary>
        /// The line end is not counted: "abc\n" has four characters, yet the expected message says
        /// 3; " \n" is whitespace only, so it counts as empty rather than as a short key.
        /// </summary>
        [Theory]
        [InlineData(" \n", "License file is empty")]
        [InlineData("abc\n", "Invalid license key (length: 3)")]
        public void EmptyOrShortLicenseIsRefusedAndReported(string license, string message)
        {
            Init();
            File.WriteAllText(TokenUtil.GetLicenseFilePath(), license);
            try
            {
                Assert.Null(new FileConfig().ClearToken);
                Assert.Contains(Service.Bodies("FaultCollection"), b => (string)JObject.Parse(b)["errorMsg"] == message);
                Assert.Contains(LogEntries(), e => e.Contains(message));
            }
            finally
            {
                // Removed in finally so that no later test starts with a license file present.
                File.Delete(TokenUtil.GetLicenseFilePath());
            }
        }

        [Fact]
        public void TokenIsEncryptedWithTheShippedKeyAndNeverWrittenByWrite()
        {
            Init();
            var first = TokenUtil.Encrypt("ABCD-1234");
            var second = TokenUtil.Encrypt("ABCD-1234");

            // Encrypting the same text twice gives different results, so encryption is not
            // deterministic, yet both results decrypt to the original.
            Assert.NotEqual(first, second);
            Assert.Equal("ABCD-1234", TokenUtil.Decrypt(first));
            Assert.Equal("ABCD-1234", TokenUtil.Decrypt(second));

            var config = new FileConfig();
            config.Write("Token", first);
            config.Write("UpdaterInterval", 30);
            var written = JObject.Parse(File.ReadAllText(Settings.ConfigPath));

            // Write leaves Token empty in the file even when handed an encrypted token, and stores
            // the integer 30 as the string "30"; the file also holds WebServiceURL and LogLevel 2,
            // which this test never passes to Write.
            Assert.Equal("", (string)written["Token"]);
            Assert.Equal(JTokenType.String, written["UpdaterInterval"].Type);
            Assert.Equal("30", (string)written["UpdaterInterval"]);
            Assert.Equal(ServiceURL, (string)written["WebServiceURL"]);
            Assert.Equal(2, (int)written["LogLevel"]);

            // Reading the config logs no stored token.
            WriteConfig("{ Token: 'STORED-TOKEN-TEXT' }");
            new FileConfig().Get();
            Assert.DoesNotContain(LogEntries(), e => e.Contains("STORED-TOKEN-TEXT"));
        }

        [Fact]
        public void MachineIDComesFromTheFileThenTheRegistryThenTheHardware()
        {
            FullHost();
            Init();
            var file = Path.Combine(Settings.MachineIDPath, Settings.MachineIDFileName);
            File.WriteAllText(file, "MID-FILE");
            // A non-blank file wins, and write comes back false.
            Assert.Equal("MID-FILE", FileConfig.GetMachineID(out var write));
            Assert.False(write);

            // A blank file falls through to the registry, whose value then moves to the file.
            File.WriteAllText(file, " ");
            SetRegistry(MachineIDKey, "{ machineID: 'MID-REG' }");
            Assert.Equal("MID-REG", new FileConfig().Get().MachineID);
            Assert.Equal("MID-REG", File.ReadAllText(file));

            File.WriteAllText(file, "");
            DeleteRegistryKey(MachineIDKey);
            // With an empty file and no registry key, the ID is built from the hardware: "IDv1_",
            // then BFEB02, the ID of the second of the full host's two processors, then "_", the
            // product UUID 4C4C-0001 and a trailing "_"; write is true this time.
            Assert.Equal("IDv1_BFEB02_4C4C-0001_", FileConfig.GetMachineID(out write));
            Assert.True(write);

            // A hardware ID on the blacklist is not used and a GUID comes back instead; Settings
            // is static, so the list is cleared in finally.
            Settings.HardwareIDBlacklist = new System.Collections.Generic.List<string> { "IDv1_BFEB02_4C4C-0001_" };
            try
            {
                Assert.True(Guid.TryParse(FileConfig.GetMachineID(out _), out _));
            }
            finally
            {
                Settings.HardwareIDBlacklist.Clear();
            }
        }
    }
}
