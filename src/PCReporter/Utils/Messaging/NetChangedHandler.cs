/*
 * Handles network events for the owning SolneVo. Each event's status is copied into
 * ProgramConfig.NetworkStatus and logged when it differs from the stored value. Only events whose
 * topic is NetworkAddressChanged then run the parent's SendPayload. They go through a
 * MethodController built with PerMinute(5) and MaxRequest(1) rather than calling it directly.
 */
using System;
using PCReporter.Common.Base;
using PCReporter.Common.Enums;
using PCReporter.Services.Event;
using PCReporter.Services.Logging;
using PCReporter.Services.Util;

namespace PCReporter.Utils.Messaging
{
    public class NetChangedHandler : Common.Base.EventHandler
    {
        private readonly SolneVo Parent;
        private readonly MethodController _methodController;

        public NetChangedHandler(SolneVo parent)
        {
            Parent = parent;
            _methodController = new MethodController().SetMethod(Parent.SendPayload).PerMinute(5).MaxRequest(1);
        }

        protected override void HandleEvent(object sender, PCREvent e)
        {
            // The as-cast gives null for any other event type, and reading its status below would
            // then throw, so only NetChangedEvent instances may be routed here.
            var netchangedevent = e as NetChangedEvent;

            if (ProgramConfig.NetworkStatus != netchangedevent.Status)
            {
                ProgramConfig.NetworkStatus = netchangedevent.Status;
                LoggingService.Instance.Info(String.Format("{0} Status changed to: {1}", nameof(NetChangedEvent), ProgramConfig.NetworkStatus), EventID.NetworkStatusChanged);
            }

            if (e.Topic.Equals(nameof(EventType.NetworkAddressChanged)))
            {
                _methodController.Execute();
            }
        }
    }
}
