namespace PCReporter.Services.Scanner.Results
{
    using PCReporter.Services.Util;

    public class KBPatchesScanResult : PCReporter.Common.Base.ScanModuleResult
    {
        /// <inheritdoc/>
        public override object Value
        {
            // Holds the raw KB list with "KB" removed.
            get; set;
        }

        /// <summary>
        /// Gets or sets the collected KBs.
        /// </summary>
        public PCReporter.Services.Util.DiffTracker<string> windowsKBs
        {
            // Difference between the previous scan's KBs and this scan's.
            get; set;
        }
    }
}
