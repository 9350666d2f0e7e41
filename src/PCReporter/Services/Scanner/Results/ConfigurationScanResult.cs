namespace PCReporter.Services.Scanner.Results
{
    /// <summary>
    /// Configuration scan result.
    /// </summary>
    public class ConfigurationScanResult : PCReporter.Common.Base.ScanModuleResult
    {
        /// <inheritdoc/>
        public override object Value
        {
            // Holds the ConfigurationProperty built by ConfigurationScanner.
            get; set;
        }

        /// <summary>
        /// Gets or sets the current file shares.
        /// </summary>
        public System.Collections.Generic.List<PCReporter.Services.Scanner.Entities.FileShareProperty> CurrentFileShares
        {
            // Raw shares from this scan; the scanner copies them as the next diff baseline.
            get; set;
        }

    }
}
