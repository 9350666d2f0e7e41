namespace PCReporter.Services.Scanner.Results
{
    using PCReporter.Services.Scanner.Entities;
    using PCReporter.Services.Util;

    /// <summary>
    /// Software scan result.
    /// </summary>
    public class SoftwareScanResult : PCReporter.Common.Base.ScanModuleResult
    {
        /// <inheritdoc/>
        public override object Value
        {
            get; set;
        }

        /// <summary>
        /// all apps that are detected on the machine.
        /// </summary>
        public DiffTracker<SoftwareProperty> softwareDiff { get; set; }
    }
}
