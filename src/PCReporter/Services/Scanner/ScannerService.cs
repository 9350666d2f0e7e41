/*
 * Collects scan modules through RegisterModule and, on Scan, runs each one in registration order,
 * appending its result to a private list. Nothing in this class clears that list, so calling Scan
 * again adds a second set of results after the first.
 */
namespace PCReporter.Services.Scanner
{
    using PCReporter.Common.Base;
    using PCReporter.Common.Interfaces;
    using System.Collections.Generic;

    public class ScannerService
    {
        private readonly IList<IScanModule> scanModules;

        private IList<ScanModuleResult> results;

        public ScannerService()
        {
            this.scanModules = new List<IScanModule>();
            this.results = new List<ScanModuleResult>();
        }

        public void RegisterModule(IScanModule module)
        {
            scanModules.Add(module);
        }

        public void Scan()
        {
            foreach (IScanModule scanModule in scanModules)
            {
                this.results.Add(scanModule.Run());
            }
        }
    }
}
