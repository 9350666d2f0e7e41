// Stand-in for the Service Control Manager (System.ServiceProcess): Mono's ServiceController throws
// on Linux and ServiceBase shares its assembly. ServiceBase.Run hosts the service in this process:
// OnStart, then OnStop on Ctrl+C (SIGINT) or SIGTERM. The services are the Win32_Service instances
// (Name, State) of the WINDOWS_HOST_STATE file.
using System.ComponentModel;
using System.Linq;
using Mono.Unix;
using Mono.Unix.Native;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public enum PowerBroadcastStatus
    {
        QuerySuspend = 0,
        Suspend = 4,
        ResumeSuspend = 7,
        ResumeAutomatic = 18
    }

    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args) { }

        protected virtual void OnStop() { }

        protected virtual bool OnPowerEvent(PowerBroadcastStatus powerStatus) => true;

        public static void Run(ServiceBase service)
        {
            var signals = new[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) };
            service.OnStart(Environment.GetCommandLineArgs().Skip(1).ToArray());
            // WaitAny alone misses a signal that came before it was called.
            while (!signals.Any(s => s.IsSet))
            {
                UnixSignal.WaitAny(signals, 1000);
            }
            service.OnStop();
            // The process ends with the service, as under the SCM, without Mono finalizing what the
            // service still holds (its event log watcher throws when finalized).
            Stdlib.exit(0);
        }
    }

    public class ServiceController : Component
    {
        private ServiceController(string serviceName, ServiceControllerStatus status)
        {
            ServiceName = serviceName;
            Status = status;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status { get; }

        public static ServiceController[] GetServices() => GetServices(".");

        /// <summary>
        /// State is Win32_Service's text, such as "Running" or "Start Pending".
        /// </summary>
        public static ServiceController[] GetServices(string machineName)
        {
            return HostState.Objects("wmi", "Win32_Service")
                .Select(s => new ServiceController((string)s["Name"], (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), ((string)s["State"]).Replace(" ", ""), true)))
                .ToArray();
        }
    }
}
