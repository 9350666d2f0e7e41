namespace PCReporter.Services.Scanner.Results
{
    using PCReporter.Services.Scanner.Entities;
    using System.Collections.Generic;

    /// <summary>
    /// Security scan result.
    /// </summary>
    public class SecurityScanResult : PCReporter.Common.Base.ScanModuleResult
    {
        /// <inheritdoc/>
        public override object Value
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the current firewalls.
        /// </summary>
        public List<FirewallProperty> CurrentFirewalls
        {
            // These typed lists are kept apart from Value, and each stays null until a module
            // assigns it.
            get; set;
        }

        /// <summary>
        /// Gets or sets the current av.
        /// </summary>
        public List<AVProperty> CurrentAVs
        {
            // An auto-property; null unless set.
            get; set;
        }

    }
}
