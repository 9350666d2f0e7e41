/*
 * Scan result that adds nothing to its base except overriding Value as a plain auto-property, so
 * any object can be stored there.
 */
namespace PCReporter.Services.Scanner.Results
{
    using PCReporter.Services.Scanner.Entities;

    /// <summary>
    /// System scan result.
    /// </summary>
    public class SystemScanResult : PCReporter.Common.Base.ScanModuleResult
    {
        /// <inheritdoc/>
        public override object Value
        {
            get; set;
        }
    }
}
