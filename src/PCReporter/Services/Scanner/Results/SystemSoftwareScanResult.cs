namespace PCReporter.Services.Scanner.Results
{
    using PCReporter.Services.Scanner.Entities;
    using PCReporter.Services.Util;

    /// <summary>
    /// Software scan result.
    /// </summary>
    public class SystemSoftwareScanResult : PCReporter.Common.Base.ScanModuleResult
    {
        /// <inheritdoc/>
        public override object Value
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets tracker for diff'ing system applications.
        /// </summary>
        public DiffTracker<SystemSoftwareProperty> systemSoftwareDiff
        {
            // Compares this scan's system applications with the previous scan's; it stays null
            // until assigned.
            get; set;
        }
    }
}
