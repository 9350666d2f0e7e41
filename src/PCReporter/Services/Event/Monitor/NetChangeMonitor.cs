/*
 * Turns operating-system network notifications into NetChangedEvent objects raised through
 * OnPCREventTrigger. Both handlers write a log entry first, then read the current status from
 * GetStatus and raise the event. The event is tagged with a label naming which notification fired.
 * CheckPing is a separate reachability probe that returns a bool.
 */
using PCReporter.Common.Base;
using PCReporter.Common.Interfaces;
using PCReporter.Services.Logging;
using System;
using System.Net.NetworkInformation;
using System.Text;
using PCReporter.Common.Enums;

namespace PCReporter.Services.Event.Monitor
{
    /// <summary>
    /// Subscribes to process-wide NetworkChange events from its constructor.
    /// </summary>
    public class NetChangeMonitor : IEventMonitor
    {
        public event EventHandler<PCREvent> OnPCREventTrigger;
        public NetChangeMonitor()
        {
            // The handlers are attached to static events, so each NetChangeMonitor constructed
            // adds another pair, and every change raises one event per instance.
            NetworkChange.NetworkAddressChanged += NetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChanged;
        }

        /// <summary>
        /// Status is queried again instead of being taken from e.IsAvailable, so the two may
        /// disagree.
        /// </summary>
        private void NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            if (e.IsAvailable)
                LoggingService.Instance.Info($"{nameof(NetChangedEvent)} Network is Available {DateTime.Now}", EventID.NetworkAvailabilityChange);
            else
                LoggingService.Instance.Info($"{nameof(NetChangedEvent)} Network is Unavailable {DateTime.Now}", EventID.NetworkAvailabilityChange);

            var status = GetStatus();
            OnPCREventTrigger?.Invoke(this, new NetChangedEvent(status, "NetworkAvailabilityChanged", DateTime.Now));
        }

        private void NetworkAddressChanged(object sender, EventArgs e)
        {
            // Logs the state of every adapter as one entry.
            var interfaces = NetworkInterface.GetAllNetworkInterfaces();
            // With no adapters the fallback message is logged, but the status is still computed
            // and the event is still raised.
            if (interfaces != null && interfaces.Length > 0)
            {
                var log = new StringBuilder();
                foreach (var adapter in interfaces)
                {
                    // One line per adapter, for example "NetworkMonitor Ethernet is Up", so a
                    // machine with three adapters yields one three-line entry.
                    log.AppendLine($"NetworkMonitor {adapter.Name} is {adapter.OperationalStatus}");
                }
                LoggingService.Instance.Info(log.ToString(), EventID.NetworkAvailabilityChange);
            }
            else
            {
                LoggingService.Instance.Info("No Network Interface found!", EventID.NetworkAvailabilityChange);
            }
            var status = GetStatus();

            OnPCREventTrigger?.Invoke(this, new NetChangedEvent(status, "NetworkAddressChanged", DateTime.Now));
        }

        /// <summary>
        /// Online when any interface is up apart from loopback and tunnel interfaces.
        /// </summary>
        private NetworkStatus GetStatus()
        {
            // Only two outcomes are possible; the NetworkStatus result never depends on the
            // adapter list logged above.
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                return NetworkStatus.OFFLINE;
            }

            return NetworkStatus.Connected;
        }

        private bool CheckPing()
        {
            const string DESTINATION = "status-check.example";
            IPStatus status = IPStatus.Unknown;

            try
            {
                var request = new Ping();
                // The timeout is 2000 milliseconds; a timeout comes back as a non-Success status
                // rather than an exception.
                var response = request.Send(DESTINATION, 2000);
                status = response.Status;
            }
            catch (PingException e)
            {
                LoggingService.Instance.ErrorLogAndReport(e.Message, e, EventID.NetworkCheck);
            }

            // Only Success counts; a PingException leaves status at Unknown, so it returns false
            // after logging and reporting the error.
            return (status == IPStatus.Success);
        }

    }
}
