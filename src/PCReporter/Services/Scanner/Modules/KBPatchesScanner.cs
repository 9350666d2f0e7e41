namespace PCReporter.Services.Scanner.Modules
{
    using PCReporter.Common.Base;
    using PCReporter.Common.Interfaces;
    using PCReporter.Services.Logging;
    using PCReporter.Common.Enums;
    using System;
    using System.Collections.Generic;
    using System.Management.Automation;
    using PCReporter.Services.Util;
    using PCReporter.Services.Scanner.Results;

    public class KBPatchesScanner : IScanModule
    {
        /// <summary>
        /// Previous KBs collected
        /// </summary>
        private static List<string> prevKBs;

        public KBPatchesScanner(List<string> prevKBs)
        {
            KBPatchesScanner.prevKBs = prevKBs;
        }

        public KBPatchesScanResult Result
        {
            // Each read runs a full scan and replaces the shared baseline.
            get => (KBPatchesScanResult)this.Run();
        }

        /// <inheritdoc/>
        public ScanModuleResult Run()
        {
            var result = new KBPatchesScanResult
            {
                deviceName = ServiceUtil.GetFullyQualifiedDomainName(),
                payloadCreatedAtUTC = DateTime.UtcNow.ToString("o"),
                localTimeZone = TimeZone.CurrentTimeZone.StandardName
            };

            List<string> kbs = GetKBs();

            result.Value = kbs;

            result.windowsKBs = DiffTracker<string>.createFromList(KBPatchesScanner.prevKBs, kbs);

            // Whatever GetKBs returned becomes the next baseline; after a failure that is the
            // previous baseline.
            KBPatchesScanner.prevKBs = new List<string>(kbs);

            return result;
        }

        /// <summary>
        /// Gets all KBs on the system using powershell
        /// Powershell command: Get-HotFix | Select HotFixID's
        /// </summary>
        /// <returns>List of KBs</returns>
        private static List<string> GetKBs()
        {
            List<string> kbs = new List<string>();

            try
            {
                using (var runspace = System.Management.Automation.Runspaces.RunspaceFactory.CreateRunspace())
                {
                    runspace.Open();

                    using (var pipeline = runspace.CreatePipeline())
                    {
                        pipeline.Commands.AddScript("Get-HotFix | Select HotFixID");

                        var results = pipeline.Invoke();

                        foreach (var psObject in results)
                        {
                            // Removes every case-sensitive "KB", for example "KB1234567" becomes
                            // "1234567".
                            kbs.Add(psObject.Properties["HotFixID"].Value.ToString().Replace("KB", string.Empty));
                        }
                    }

                    runspace.Close();
                }

                foreach (var kb in kbs)
                {
                    LoggingService.Instance.Debug(kb);
                }
            }
            catch (Exception ex)
            {
                // A failure logs and reports, then returns the previous baseline, or the KBs
                // collected so far when there is none.
                _ = LoggingService.Instance.ErrorLogAndReport(ex.Message, ex, EventID.CommonException, nameof(GetKBs));
                return prevKBs ?? kbs;
            }

            return kbs;
        }
    }
}
