/*
 * On every software-install event, logs the event topic and has the owning SolneVo send its
 * payload right away, with no rate control in between.
 */
using PCReporter.Common.Base;
using PCReporter.Common.Enums;
using PCReporter.Services.Logging;

namespace PCReporter.Utils.Messaging
{
    public class SoftwareInstallHandler : Common.Base.EventHandler
    {
        private readonly SolneVo Parent;

        public SoftwareInstallHandler(SolneVo parent)
        {
            Parent = parent;
        }

        protected override void HandleEvent(object sender, PCREvent e)
        {
            LoggingService.Instance.Info(e.Topic, EventID.SoftwareInstalled);
            Parent.SendPayload();
        }
    }
}
