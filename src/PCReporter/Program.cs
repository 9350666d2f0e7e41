/*
 * Starts the reporter by marking the build as production, setting service recovery options and
 * loading file-based configuration, all before the SolneVo monitor is created.
 */
using System;
using System.ServiceProcess;
using PCReporter.Common;
using PCReporter.Common.Enums;
using PCReporter.Services.Config;
using PCReporter.Services.Util;
using PCReporter.Utils;

namespace PCReporter
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Settings.Environment.Value = Build.PROD;
            ServiceUtil.SetServiceRecoveryOptions();
            ProgramConfig.Init<FileConfig>();
            // An interactive session runs the monitor from the console with the command-line
            // arguments; otherwise it runs under the Windows service host.
            if (Environment.UserInteractive)
            {
                SolneVo monitor = new();
                monitor.runFromConsole(args);
            }
            else
            {
                ServiceBase.Run(new SolneVo());
            }
        }
    }
}
