using PCReporter.Common.Base;

namespace PCReporter.Common.Interfaces
{
    /// <summary>
    /// Where the agent's settings are read and written.
    /// </summary>
    public interface IConfig
    {
        PCRConfig Get();
        void Write(string propertyName, object value);
    }

    /// <summary>
    /// Watches the operating system and raises an event when something happens.
    /// </summary>
    public interface IEventMonitor
    {
        event System.EventHandler<PCREvent> OnPCREventTrigger;
    }

    public interface IScanModule
    {
        ScanModuleResult Run();
    }
}
