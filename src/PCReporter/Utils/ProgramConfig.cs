/*
 * Holds process-wide configuration read by the rest of the service. Init must run before anything
 * else here: it fills the shared Settings (token key, host name, endpoints, version), creates the
 * IConfig of type T and fails when the token key is blank. It then copies the blacklist, machine
 * ID, token and updater interval from the loaded PCRConfig and loads or creates the next update
 * time. The timer helpers later read PCRConfig.UseQuickTimer to return either fixed short
 * intervals or random ones. SaveNextUpdate picks a random time between midnight and 3:00 the
 * following day and writes it back through Config.
 */
using System;
using System.Globalization;
using PCReporter.Common;
using PCReporter.Common.Base;
using PCReporter.Common.Enums;
using PCReporter.Common.Interfaces;
using PCReporter.Services.Logging;

namespace PCReporter.Utils
{
    public static class ProgramConfig
    {
        public static IConfig Config { get; private set; }

        public static PCRConfig PCRConfig;
        public static NetworkStatus NetworkStatus = NetworkStatus.Connected;
        public static DateTime NextUpdate;
        public static int UpdaterInterval;
        public static void Init<T>() where T : IConfig, new()
        {
            
            Common.Settings.TokenKey = Properties.Resources.TokenKey;
            Common.Settings.Hostname = DeviceReporter.SystemPropertiesHarvester.GetFullyQualifiedDomainName();
            Common.Settings.WSURL = new Common.Settings.WSEndpoints();
            Common.Settings.CurrentVersion = CurrentVersion.GetFileVersion();
            Config = (IConfig) Activator.CreateInstance(typeof(T));

            if (string.IsNullOrWhiteSpace(Common.Settings.TokenKey))
            {
                System.ArgumentNullException ex = new System.ArgumentNullException("TokenKey not supplied.");
                LoggingService.Instance.ErrorLogAndReport(ex.Message, ex, EventID.PCRException);
                throw ex;
            }

            PCRConfig = Config.Get();
            
            //Setting HardwareIDBlacklist if it is seted in the config
            if (PCRConfig.HardwareIDBlacklist != null)
            {
                Common.Settings.HardwareIDBlacklist = PCRConfig.HardwareIDBlacklist;
            }
            
            Common.Settings.MachineId = PCRConfig.MachineID;
            Common.Settings.Token = PCRConfig.Token;
            UpdaterInterval = PCRConfig.UpdaterInterval;

            LoggingService.Instance.Info(string.Format("Updater interval set to {0} min.", UpdaterInterval), EventID.Information);

            // With no stored time, a new one is generated and written back. A stored time may
            // already be past, in which case the first timer tick runs an update.
            if (PCRConfig.NextUpdate == null)
            {
                SaveNextUpdate();
            }
            else
            {
                NextUpdate = (DateTime) (PCRConfig.NextUpdate);
            }
        }

        internal static void SaveNextUpdate()
        {
            NextUpdate = GenerateNextUpdateTime();
            // Written in the sortable yyyy-MM-ddTHH:mm:ss form with the invariant culture.
            Config.Write("NextUpdate", NextUpdate.ToString("s", CultureInfo.InvariantCulture));
        }

        internal static int GetInitialRegistrationTimerInterval()
        {
            // Quick timer mode starts registration at once. Otherwise the delay is a random 5,000
            // to 59,999 ms, since Next excludes its upper bound.
            if (PCRConfig.UseQuickTimer)
            {
                return 0;
            }

            Random randomGen = new(DateTime.Now.Millisecond);
            int interval = randomGen.Next(5 * 1000, 60 * 1000); // seconds -> miliseconds
            LoggingService.Instance.Info(String.Format("Initial registration timer interval set to {0} seconds", TimeSpan.FromMilliseconds(interval).TotalSeconds), EventID.Memory);
            return interval;
        }

        /// <summary>
        /// Quick mode uses 30 seconds. Otherwise the delay is a random 3,600,000 to 7,199,999 ms,
        /// between one and two hours.
        /// </summary>
        internal static int GetHeartbeatTimerInterval()
        {
            if (PCRConfig.UseQuickTimer)
            {
                return 30 * 1000;
            }

            Random randomGen = new(DateTime.Now.Millisecond);
            int interval = randomGen.Next(60 * 60 * 1000, 2 * 60 * 60 * 1000); // seconds -> miliseconds
            LoggingService.Instance.Info(String.Format("Heartbeat timer interval set to {0} seconds", TimeSpan.FromMilliseconds(interval).TotalSeconds), EventID.Memory);
            return interval;
        }

        internal static int GetTimerInterval()
        {
            // Quick mode uses 30 seconds. Otherwise the delay falls between 10,800,000 and
            // 14,399,999 ms, that is, three to four hours.
            if (PCRConfig.UseQuickTimer)
            {
                return 30 * 1000; //seconds -> miliseconds
            }

            Random randomGen = new(DateTime.Now.Millisecond);
            int interval = randomGen.Next(3 * 3600000, 4 * 3600000); // hours -> miliseconds
            LoggingService.Instance.Info(String.Format("Timer interval set to {0} minutes", TimeSpan.FromMilliseconds(interval).TotalMinutes), EventID.Memory);
            return interval;
        }

        /// <summary>
        /// Returns the time which the next update will run. Randomized between midnight and 3:00AM of the next day
        /// </summary>
        private static DateTime GenerateNextUpdateTime()
        {
            TimeSpan startingTime, period;
            int minutesInPeriod, randomMinutes;
            DateTime now = System.DateTime.Now;
            Random randomGen = new(now.Millisecond);

            // randomized to start after midnight, all the way to 3:00AM (3 hours)
            startingTime = TimeSpan.FromHours(0);
            // 180 minutes plus one gives 181, so Next yields 0 to 180 and the window includes
            // 03:00 itself.
            minutesInPeriod = (int) ((TimeSpan.FromHours(3) - startingTime).TotalMinutes) + 1;
            randomMinutes = randomGen.Next(minutesInPeriod);
            period = startingTime.Add(TimeSpan.FromMinutes(randomMinutes));

            // start DateTime today
            now = DateTime.Today;
            now = now.ToLocalTime();

            // move to next day, then add random time period
            now = now.AddDays(1);
            // For example, a call at 14:00 that draws 75 random minutes gives 01:15 the next day.
            now = now.AddTicks(period.Ticks);

            return now;
        }
    }
}
