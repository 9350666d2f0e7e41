namespace PCReporter.Common.Enums
{
    /// <summary>
    /// The environment this build reports to; it names the service and its event log.
    /// </summary>
    public enum Build
    {
        PROD,
        QA,
        STAGING,
        DEV
    }

    /// <summary>
    /// Event log IDs of the agent's entries.
    /// </summary>
    public enum EventID
    {
        General = 1000,
        INFO,
        Information,
        Logging,
        TraceLogging,
        Memory,
        RAM,
        USBDevices,
        Starting,
        StartingService,
        StoppingService,
        TimerRestart,
        ElapsedTimerFiredEvent,
        PowerEvent,
        SoftwareInstalled,
        NetworkAvailabilityChange,
        NetworkStatusChanged,
        NetworkCheck,
        DomainServices,
        NET_JOIN_INFORMATION_TEST,
        ConfigurationScan,
        SECURITY_INFORMATION,
        SECURITY_WARNING,
        ServiceRecovery,
        Update,
        UpdaterException,
        OnUninstall,
        ErrorReport,
        FILE_CONFIG_FAILURE,
        MACHINE_ID_FAILURE,
        CommonWarning,
        CommonException,
        PCRException,
        UnhandledException,
        UnknownError
    }

    /// <summary>
    /// Kind of a log entry. An entry is written when its number does not exceed the LogLevel number.
    /// </summary>
    public enum LogType
    {
        Error = 0,
        Warning = 1,
        Info = 2,
        File = 3
    }

    /// <summary>
    /// Configured verbosity (config.json LogLevel): Basic keeps errors and warnings, Info adds
    /// information, Debug keeps everything.
    /// </summary>
    public enum LogLevel
    {
        Basic = 1,
        Info = 2,
        Debug = 3
    }

    public enum NetworkStatus
    {
        Connected,
        OFFLINE
    }

    /// <summary>
    /// Registration state of the service with the web service.
    /// </summary>
    public enum ServiceStates
    {
        REGISTER,
        INTRODUCE,
        ACTIVE
    }

    public enum DomainJoinStatus
    {
        None,
        Domain,
        Entra
    }

    public enum CipherAction
    {
        Encrypt,
        Decrypt
    }

    public enum EventType
    {
        NetworkAddressChanged
    }
}
