namespace PCReporter.Services.Scanner.Results
{
    using PCReporter.Services.Scanner.Entities;

    /// <summary>
    /// Network scan result.
    /// </summary>
    public class NetworkScanResult : PCReporter.Common.Base.ScanModuleResult
    {
        /// <inheritdoc/>
        public override object Value
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the network property.
        /// </summary>
        public NetworkProperty network
        {
            // An auto-property with no validation; it stays null until the producing module sets
            // it.
            get; set;
        }

    }
}
