namespace PCReporter.Services.Scanner.Results
{
    using PCReporter.Services.Scanner.Entities;
    using PCReporter.Services.Util;


    /// <summary>
    /// Users scan result.
    /// </summary>
    public class UsersScanResult : PCReporter.Common.Base.ScanModuleResult
    {
        /// <inheritdoc/>
        public override object Value
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets all users on system.
        /// </summary>
        public DiffTracker<UsersProperty> userDiff
        {
            // Compares this scan's users with the previous scan's; it stays null until a module
            // assigns it.
            get; set;
        }
    }
}
