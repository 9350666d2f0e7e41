using PCReporter.Common.Interfaces;

namespace PCReporter.Common.Base
{
    /// <summary>
    /// Handles the events that the monitors it subscribes to raise.
    /// </summary>
    public abstract class EventHandler
    {
        public void Subscribe(IEventMonitor monitor)
        {
            monitor.OnPCREventTrigger += HandleEvent;
        }

        protected abstract void HandleEvent(object sender, PCREvent e);
    }
}
