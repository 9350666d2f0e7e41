/*
 * Removes the installed product whose name matches the current build's service name. ServiceName
 * maps the build environment to that name, and a WMI query on Win32_Product finds the product. Its
 * identifying number is passed to an msiexec uninstall command, run as a script in a PowerShell
 * runspace. Script errors are reported line by line. An exception is reported, and then the stored
 * token is reset and ProgramConfig is initialized again.
 */
using System;
using System.Linq;
using System.Management.Automation.Runspaces;
using PCReporter.Common;
using PCReporter.Common.Enums;
using PCReporter.Common.Model;
using PCReporter.Common.Model.Products;
using PCReporter.Services.Config;
using PCReporter.Services.Logging;
using PCReporter.Services.WMI;

namespace PCReporter.Utils
{
    public class Uninstaller
    {
        /// <summary>
        /// Build values without a case fall back to the production name.
        /// </summary>
        internal static string ServiceName
        {
            get
            {
                switch (Settings.Environment.Value)
                {
                    case Build.QA:
                        return "PCReporterQA";
                    case Build.STAGING:
                        return "PCReporterSTG";
                    case Build.DEV:
                        return "PCReporterDEV";
                    case Build.PROD:
                        return "PCReporter";
                }
                return "PCReporter";
            }
        }

        public static void Uninstall()
        {
            var serviceName = ServiceName;
            var query =
                new ManagementObjectQueryService().Query<Win32Product>(
                    "Select * from Win32_Product WHERE Name =\"" + serviceName + "\"");
            var product = query.FirstOrDefault();
            // Thrown before the try block, so it reaches the caller instead of triggering the
            // token reset below.
            if (product == null)
            {
                throw new ProductNotFoundException("products is empty.");
            }
            var productid = product.IdentifyingNumber;
            // msiexec /x removes the product by its identifying number; /Passive shows only
            // progress and /NoRestart suppresses reboots.
            var commandUninstall = "msiexec /x \"" + productid + "\"/NoRestart /Passive";

            try
            {
                using (Runspace rs = RunspaceFactory.CreateRunspace())
                {
                    rs.Open();
                    var pipeline = rs.CreatePipeline();
                    pipeline.Commands.AddScript(commandUninstall);
                    pipeline.Invoke();
                    // Non-terminating errors from the script do not throw. Each error record is
                    // reported on its own, tagged with the name of this method and with no
                    // exception.
                    if (pipeline.HadErrors)
                        foreach (var errorLine in pipeline.Error.ReadToEnd())
                            LoggingService.Instance.ErrorLogAndReport(string.Format("{0} from {1}", errorLine,
                                                                              System.Reflection.MethodBase
                                                                                  .GetCurrentMethod().Name),
                                                                          null,
                                                                          EventID.OnUninstall);
                    rs.Close();
                }
            }
            catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport((e.Message + " from " + System.Reflection.MethodBase.GetCurrentMethod().Name),
                                                          e, EventID.OnUninstall);
                // After any exception the stored token is reset and Init runs again, so the shared
                // settings are reloaded from the reset configuration.
                var fileConfig = new FileConfig();
                fileConfig.ResetToken();
                ProgramConfig.Init<FileConfig>();
            }
        }
    }
}
