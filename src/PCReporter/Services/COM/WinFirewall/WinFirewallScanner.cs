using NetFwTypeLib;
using System;

namespace PCReporter.Services.COM.WinFirewall
{
    public class WinFirewallScanner
    {
        /// <summary>
        /// Creates the firewall manager through its COM ProgID and reports only the current
        /// profile.
        /// </summary>
        public bool IsWinFWEnabled()
        {
            // Create the FirewallManager object.

            INetFwMgr fwMgr = (INetFwMgr)Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwMgr"));
            
            // COM errors propagate to the caller; nothing is caught here.
            return GetStatus(fwMgr);
        }

        /// <summary>
        /// Checks whether the firewall of the current profile is enabled.
        /// </summary>
        /// <param name="fwMgr"> INetFwMgr Object.</param>
        private bool GetStatus(INetFwMgr fwMgr)
        {
            return fwMgr.LocalPolicy.CurrentProfile.FirewallEnabled;
        }
    }
}
