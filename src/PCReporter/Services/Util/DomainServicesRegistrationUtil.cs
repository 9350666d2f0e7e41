/*
 * Fetches the machine's domain join status from NetGetJoinScanner. It writes that status to the
 * log under the DomainServices event ID, then returns the same value to the caller unchanged.
 */
#region NameSpaceReferences

using System;
using PCReporter.Common.Enums;
using PCReporter.Services.COM.NetGetJoinInformation;
using PCReporter.Services.Logging;

#endregion NameSpaceReferences

namespace PCReporter.Services.Util
{
    /// <summary>
    /// Utility for Domain services
    /// </summary>
    public static class DomainServicesRegistrationUtil
    {
        /// <summary>
        /// Retrieves the domain join status
        /// </summary>
        /// <returns></returns>
        public static DomainJoinStatus GetDomainJoinStatus()
        {
            DomainJoinStatus status = NetGetJoinScanner.GetDomainJoinStatus();
            LoggingService.Instance.Info(String.Format("Domain Join Status: {0}", status), EventID.DomainServices);
            return status;
        }
    }
}
