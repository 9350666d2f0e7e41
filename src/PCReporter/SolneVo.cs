using PCReporter.Common.Enums;
using PCReporter.Updating;
using PCReporter.Utils;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using DeviceReporter.serviceMessaging;
using DeviceReporter;
using static DeviceReporter.SystemProperties;
using PCReporter.Utils.Messaging;
using PCReporter.Services.Event.Monitor;
using PCReporter.Services.Logging;
using PCReporter.Common;
using PCReporter.Common.Interfaces;
using System.Net.Http;
using System.Net;
using Newtonsoft.Json;
using PCReporter.Common.Model;
using PCReporter.Services.Util;
using PCReporter.serviceMessaging;

namespace PCReporter
{
    /// <summary>
    /// Main Windows service code.
    ///
    /// Each machine passes its current state to the web service. Based on the current state
    /// the machine will either register, do a machine check,
    /// or uninstall when the server asks for it.
    /// 
    /// Only machines in the active state will check for updates.
    /// </summary>
    public class SolneVo : ServiceBase
    {
        #region Member attributes

        /// <summary>
        /// This attribute stores the previous status payload sent.
        /// </summary>
        protected string prevJson = "";

        /// <summary>
        /// Unique identifier of the service in the log.
        /// </summary>
        private int ID;

        /// <summary>
        /// Timer that updates the machine's status
        /// </summary>
        protected System.Timers.Timer statusTimer = new System.Timers.Timer();

        /// <summary>
        /// Timer that pings the server
        /// </summary>
        protected System.Timers.Timer heartbeatTimer = new System.Timers.Timer();

        /// <summary>
        /// Timer that checks for Updates
        /// </summary>
        protected System.Timers.Timer updateTimer = new System.Timers.Timer();

        /// <summary>
        /// Stores the previous sent payload
        /// </summary>
        protected Payload prevPayload;

        /// <summary>
        /// Indicates if the agent is enabled to perform updates.
        /// </summary>
        private bool updateEnabled;

        /// <summary>
        /// One-shot timer for the initial registration.
        /// </summary>
        private System.Threading.Timer startupTimer;

        #endregion

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        #region Constructors

        /// <summary>
        /// Default constructor
        /// </summary>
        public SolneVo()
        {
            // Sets ServiceName, which the service control manager uses to identify this service.
            InitializeComponent();
        }

        #endregion //Constructors

        #region Properties

        /// <summary>
        /// Gets/Sets the current state of the machine
        /// </summary>
        public ServiceStates CurrentState { get; set; }

        /// <summary>
        /// Handles software installation events
        /// </summary>
        public SoftwareInstallHandler SoftwareInstallHandler { get; private set; }

        /// <summary>
        /// This objects is responsible for registering to the operating system specific
        /// software installation event implementation
        /// </summary>
        public SoftwareInstallMonitor SoftwareInstallMonitor { get; private set; }

        /// <summary>
        /// Handles hardware change events
        /// </summary>
        public NetChangedHandler NetChangedHandler { get; private set; }

        /// <summary>
        /// This objects is responsible for registering to the operating system specific
        /// hardware change event implementation
        /// </summary>
        public NetChangeMonitor NetChangeMonitor { get; private set; }
        #endregion //Properties

        #region Logic

        private void InitializeEvents()
        {
            // Software install monitor handling
            this.SoftwareInstallMonitor = new SoftwareInstallMonitor();
            this.SoftwareInstallHandler = new SoftwareInstallHandler(this);
            this.SoftwareInstallHandler.Subscribe(this.SoftwareInstallMonitor);

            // Hardware change monitor handling
            this.NetChangeMonitor = new NetChangeMonitor();
            this.NetChangedHandler = new NetChangedHandler(this);
            this.NetChangedHandler.Subscribe(this.NetChangeMonitor);
        }
        #endregion //Logic

        #region OS Event Override

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            LoggingService.Instance.Info(
                    string.Format("Power Event {0} Detected: {1}", powerStatus, Enum.GetName(typeof(PowerBroadcastStatus), powerStatus)),
                    EventID.PowerEvent
                );

            // Only logs here; the base implementation decides the return value.
            return base.OnPowerEvent(powerStatus);
        }

        #region Service OnStart and OnStop

        /// <summary>
        /// This method runs the service from the command line.
        /// </summary>
        /// <param name="args">Command line arguments</param>
        public void runFromConsole(string[] args)
        {
            Console.WriteLine("Running...");
            // Runs OnStart directly and blocks on ReadLine while the timers work on thread-pool
            // threads. OnStop is never called on this path.
            this.OnStart(args);
            Console.ReadLine();
        }

        /// <summary>
        /// The method which is called when the service starts.
        /// </summary>
        /// <param name="args">Not used.</param>
        protected override void OnStart(string[] args)
        {
            LoggingService.Instance.Info(
                    "PCReporter service started. Running version " + Settings.CurrentVersion + " with status URL: " + Settings.WSURL.Register,
                    EventID.StartingService
                );

            // Initial machine status is first payload
            Settings.IsFirstPayload = true;

            // The domain join status is read only once per start.
            Settings.DomainJoinStatus = DomainServicesRegistrationUtil.GetDomainJoinStatus();

            InitializeEvents();

            // Set REGISTER before any timer starts, so the first status tick runs registration.
            CurrentState = ServiceStates.REGISTER;

            int regTimerInt = ProgramConfig.GetInitialRegistrationTimerInterval();
            // The period is Timeout.Infinite, so this fires exactly once after regTimerInt ms. The
            // field keeps the timer referenced so it is not collected before it fires.
            startupTimer = new System.Threading.Timer(StartupTimerCallback, null, regTimerInt, Timeout.Infinite);

            int heartBeatInterval = ProgramConfig.GetHeartbeatTimerInterval();

            // Create a timer for heart beat 
            heartbeatTimer.Interval = heartBeatInterval;
            heartbeatTimer.Elapsed += new ElapsedEventHandler(this.HeartbeatTimer);
            heartbeatTimer.Start();

            int nTimerInt = ProgramConfig.GetTimerInterval();

            // Create a timer
            statusTimer.Interval = nTimerInt;
            statusTimer.Elapsed += new ElapsedEventHandler(this.ElapsedTimer);
            statusTimer.Start();
        }

        /// <summary>
        /// The method which is called when the service stops.
        /// </summary>
        protected override void OnStop()
        {
            LoggingService.Instance.Info(
                    "PCReporter service stopped.",
                    EventID.StoppingService
                );
            startupTimer?.Dispose();
            statusTimer.Stop();
            heartbeatTimer.Stop();
            SoftwareInstallMonitor?.Stop();
            if (updateEnabled)
            {
                Updater.Disable();
                updateEnabled = false;
            }
        }
        #endregion

        #region Timer Handling

        public void StartupTimerCallback(object state)
        {
            // This timer fires only once. If there is no token yet, registration is not retried
            // here; the status timer does it later, because the state is REGISTER.
            if (String.IsNullOrWhiteSpace(ProgramConfig.PCRConfig.Token))
            {
                // Something is wrong if we don't have the token yet.
                // No data yet
                return;
            }

            LoggingService.Instance.Info(
                "Initial registration timer fired.",
                EventID.Starting
            );

            // Register the machine
            doRegister();
        }

        public void HeartbeatTimer(object sender, ElapsedEventArgs args)
        {
            // The heartbeat does not check CurrentState, so an uninstall request is honoured in
            // every state, including while registration is pending.
            if (ProgramConfig.NetworkStatus == NetworkStatus.OFFLINE)
            {
                // We're offline
                return;
            }

            if (String.IsNullOrWhiteSpace(ProgramConfig.PCRConfig.Token))
            {
                // Something is wrong if we don't have the token yet.
                // No data yet
                return;
            }

            LoggingService.Instance.Info(
                    "Calling heartbeat process.",
                    EventID.ElapsedTimerFiredEvent
                );

            // Pings the server
            doHeartbeat();
        }

        public void ElapsedTimer(object sender, ElapsedEventArgs args)
        {
            try
            {
                // These early returns happen before the timer is stopped, so it keeps firing at
                // its current interval while offline or without a token.
                if (ProgramConfig.NetworkStatus == NetworkStatus.OFFLINE)
                {
                    // We're offline
                    return;
                }

                if (String.IsNullOrWhiteSpace(ProgramConfig.PCRConfig.Token))
                {
                    // Something is wrong if we don't have the token yet.
                    // No data yet
                    return;
                }

                // Stop the timer
                // It will be restarted later
                statusTimer.Stop();

                // Snapshot the state once, because doRegister changes CurrentState while the
                // switch is running.
                ServiceStates currentState = CurrentState;

                switch (currentState)
                {
                    case ServiceStates.REGISTER:
                    case ServiceStates.INTRODUCE:
                        LoggingService.Instance.Info(
                                "Calling registration process.",
                                EventID.ElapsedTimerFiredEvent
                            );
                        // Calls the registration process
                        doRegister();
                        break;
                    case ServiceStates.ACTIVE:
                        // Do a machine check
                        doMachineCheck(BuildPayload());
                        break;
                }

                // Restart the timer
                statusTimer.Interval = ProgramConfig.GetTimerInterval();
                // Re-read the interval each cycle, so a changed configuration takes effect on the
                // next restart.
                statusTimer.Start();

                LoggingService.Instance.Info(
                        "Timer Restart: Current status is " + CurrentState.ToString(),
                        EventID.TimerRestart
                    );
            }
            catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport(e.Message, e, EventID.UnhandledException);
                LoggingService.Instance.Custom(e.Message + " from ElapsedTimer", e, LogType.File, EventID.StoppingService);

                // Restart the timer so we can try again,
                // otherwise the timer will stop on an exception.
                statusTimer.Interval = ProgramConfig.GetTimerInterval();
                // System.Timers.Timer does not restart by itself once it has been stopped above,
                // so the status cycle would end here without this.
                statusTimer.Start();
                LoggingService.Instance.Info(
                        "Restarting Timer: Current status is " + CurrentState.ToString(),
                        EventID.Starting
                    );
            }
        }
        #endregion

        #region Main Logic

        /// <summary>
        /// Does a ping to the server. Uninstalls the client when the server asks for it.
        /// </summary>
        protected void doHeartbeat()
        {
            try
            {
                bool sendResult;
                string receiveResult = TryGetHeartbeatResponse(out sendResult);

                // Malformed JSON throws and ends in the catch below. Only an explicit
                // UninstallMachine flag in a parsed response triggers removal.
                HeartbeatResponsePayload heartbeatResponse = JsonConvert.DeserializeObject<HeartbeatResponsePayload>(receiveResult);

                if (heartbeatResponse == null)
                {
                    LoggingService.Instance.Info("heartbeatResponse is null!", EventID.TraceLogging);
                }

                if (heartbeatResponse != null && heartbeatResponse.UninstallMachine)
                {
                    // Stop both timers first so no further status or heartbeat tick starts once
                    // removal begins.
                    statusTimer.Stop();
                    heartbeatTimer.Stop();
                    Uninstaller.Uninstall();
                }
            }
            catch (Exception e)
            {
                // General exception
                LoggingService.Instance.ErrorLogAndReport(e.Message + " from doHeartbeat", e, EventID.ElapsedTimerFiredEvent);
            }
        }

        /// <summary>
        /// VALID TO INTRODUCE, REGISTER
        /// Tries to perform the registration process of the machine
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.Synchronized)]
        protected bool doRegister()
        {
            LoggingService.Instance.Info(
                    "Register start",
                    EventID.ElapsedTimerFiredEvent
                );
            // The state is INTRODUCE for the whole call. Every path that does not set it again,
            // such as a null parsed response, leaves the machine in INTRODUCE.
            CurrentState = ServiceStates.INTRODUCE;

            bool sendResult;

            string receiveResult = TryGetRegisterResponse(out sendResult);

            LoggingService.Instance.Info(
                    string.Format("Register result = {0}", sendResult),
                    EventID.TraceLogging
                );

            // A send failure returns here through the reset, before the updater-disable step at
            // the end. In that case the updater keeps whatever setting it had.
            if (sendResult == false)
            {
                // Failed to check in.
                ResetStatusDueToWebServiceFailure();
                return false;
            }

            // A response of zero or one characters counts as an unsupported format and sends the
            // machine back to REGISTER.
            if (receiveResult.Length > 1)
            {
                // upload data got accepted
                registerServiceResponse r = registerServiceResponse.createFromJSON(receiveResult);
                if (r != null)
                {
                    // An error response sets REGISTER, but a matching status string below can
                    // still overwrite it.
                    if (r.errorInfo != null)
                    {
                        CurrentState = ServiceStates.REGISTER;
                    }
                    string status = (r.registrationStatus ?? "").ToUpper();
                    // Here we make sure that registration is valid
                    // if not then the service will continue to register
                    // until its approved.
                    if (status.Contains("APPROVAL PENDING"))
                    {
                        CurrentState = ServiceStates.INTRODUCE;
                    }
                    else if (status.Contains("REGISTERED"))
                    {
                        // Since the registration is valid we enter the 
                        // ACTIVE state
                        Settings.MachineToken = r.machineToken;
                        CurrentState = ServiceStates.ACTIVE;

                        // Enables the updater
                        if (updateEnabled == false)
                        {
                            Updater.Enable();
                            updateEnabled = true;
                        }

                        return true;
                    }
                }
            }
            else
            {
                // Something went wrong, unsupported json format.
                LoggingService.Instance.ErrorLogAndReport("Unsupported json format receieved registerServiceResponse", new InvalidOperationException(), EventID.UnknownError);
                CurrentState = ServiceStates.REGISTER;
            }

            // Disable updater
            if (updateEnabled == true)
            {
                Updater.Disable();
                updateEnabled = false;
            }
            
            return false;
        }

        protected string TryGetHeartbeatResponse(out bool sendResult)
        {
            // On an exception, sendResult stays false and the result is an empty string, never
            // null.
            sendResult = false;
            string receiveResult = string.Empty;

            heartbeatServiceMsg msg = new heartbeatServiceMsg();
            msg.controlToken = Settings.Token;
            msg.hardwareID = Settings.MachineId;
            string message = JsonConvert.SerializeObject(msg);

            try
            {
                sendResult = wsInterface.UploadPayload(message, Settings.WSURL.Heartbeat, out receiveResult);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Custom("TryGetHeartbeatResponse : Web service unreachable.\n" + ex.Message, ex, LogType.File, EventID.UnknownError);
            }

            return receiveResult;
        }


        protected string TryGetRegisterResponse(out bool sendResult)
        {
            sendResult = false;
            string receiveResult = string.Empty;

            registerServiceMsg msg = new registerServiceMsg();
            // The same Settings.Token is sent as both the file and the environment control token.
            msg.fileCtrlToken = Settings.Token;
            msg.envCtrlToken = Settings.Token;
            msg.hostName = Settings.Hostname;
            msg.machineID = Settings.MachineId;
            string message = JsonConvert.SerializeObject(msg);
            try
            {
                sendResult = wsInterface.UploadPayload(message, Settings.WSURL.Register, out receiveResult);
            }
            catch (Exception ex)
            {
                LoggingService.Instance.Custom("TryGetRegisterResponse : Web service unreachable.\n" + ex.Message, ex, LogType.File, EventID.UnknownError);
            }

            return receiveResult;
        }

        private String getEnvCtrlToken()
        {
            // First look for the environment variable.
            string envCtrlToken = System.Environment.GetEnvironmentVariable("DRAWBRIDGE_CTRL_TOKEN");
            // An empty variable is treated the same as an unset one.
            if (!String.IsNullOrEmpty(envCtrlToken))
            {
                return envCtrlToken;
            }
            return null;
        }

        private String getFileCtrlToken()
        {
            // Resolved against the process's current directory, not the folder of the executable.
            string filename = Path.Combine(Directory.GetCurrentDirectory(), "drawbridge_config.ini");
            // parse the filename to find our control token.
            if (!File.Exists(filename))
            {
                return null;
            }
            string[] text = File.ReadAllLines(filename);
            foreach (string line in text)
            {
                // The split is on every '=', so only the text between the first and second '=' is
                // kept. For example, "CTRL_TOKEN=ab=c" yields "ab". Keys are compared exactly,
                // without trimming, so "CTRL_TOKEN =x" does not match, and the first matching line
                // wins.
                string[] sp = line.Split('=');
                if (sp.Length < 2)
                {
                    continue;
                }
                string key = sp[0];
                string value = sp[1];
                if (key == "CTRL_TOKEN" && !String.IsNullOrEmpty(value))
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Triggers the status update for web process.
        /// </summary>
        public void SendPayload()
        {
            // Status is only sent from the ACTIVE state. In any other state the call does nothing.
            if (CurrentState == ServiceStates.ACTIVE)
            {
                string payload = BuildPayload();
                // Calls the machine check process
                doMachineCheck(payload);
            }
        }

        // CONDITIONS TO ENTER: IN "ACTIVE STATE", STATUS RECEIVED
        protected bool doMachineCheck(String payload)
        {
            // Returns false only when an exception escapes. The result of uploadStatus is not
            // passed back.
            try
            {
                if (payload != null)
                {
                    LoggingService.Instance.Info("Payload receieved is not null!", EventID.TraceLogging);
                }
                else
                {
                    LoggingService.Instance.Info("Payload received is null!", EventID.TraceLogging);
                }
                LoggingService.Instance.Info("Uploading machine status", EventID.TraceLogging);

                // uploads the status to the web service
                uploadStatus(payload);
            }
            catch (Exception e)
            {
                LoggingService.Instance.ErrorLogAndReport(e.Message + " from doMachineCheck", e, EventID.ElapsedTimerFiredEvent);
                return false;
            }

            return true;
        }

        protected String BuildPayload()
        {
            Payload currentPayload = SystemPropertiesHarvester.buildPayload();

            LoggingService.Instance.Info("Built a payload!", EventID.TraceLogging);

            // A payload that cannot be harvested forces a new registration, and null is passed on
            // to the upload.
            if (currentPayload == null)
            {
                LoggingService.Instance.Warning("Built payload is null.", EventID.TraceLogging);

                // Bad state
                CurrentState = ServiceStates.REGISTER;

                return null;
            }

            // SavePrevPayload keeps prevPayload when nothing changed. The status message below
            // is built and sent whether or not anything changed.
            prevPayload = SavePrevPayload(currentPayload);

            LoggingService.Instance.Info("Updating payload information", EventID.TraceLogging);

            // Builds the status message (cpu, ram,...)
            statusMsg msg = new statusMsg();
            msg.machineToken = Settings.MachineToken;
            msg.controlToken = Settings.Token;
            msg.hardwareID = Settings.MachineId;
            msg.report = currentPayload;
            return msg.getJsonString();
        }

        private Payload SavePrevPayload(Payload payload)
        {
            var jsonSettings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };

            LoggingService.Instance.Info("Serializing built payload", EventID.TraceLogging);
            // Null members are left out of prevJson, so it only records the fields that were
            // actually set.
            string tmpPayloadJson = JsonConvert.SerializeObject(payload, jsonSettings);

            if (prevPayload != null && payload.Equals(prevPayload))
            {
                LoggingService.Instance.Info("No change from previous payload.", EventID.TraceLogging);
                return prevPayload;
            }
            LoggingService.Instance.Info("Saving current payload.", EventID.TraceLogging);
            prevJson = tmpPayloadJson;
            // Stores a new Payload built from the current one, not the same reference.
            return new Payload(payload);
        }

        /// <summary>
        /// Tries to upload the status (machine info.)
        /// </summary>
        /// <param name="json">Status information</param>
        private bool uploadStatus(string json)
        {
            try
            {
                string receiveResult = string.Empty;
                bool sendResult = false;

                try
                {
                    // Only a WebException is handled here. Any other exception goes to the outer
                    // catch and skips the state reset below.
                    sendResult = wsInterface.UploadPayload(json, Settings.WSURL.Status, out receiveResult);
                }
                catch (WebException ex)
                {
                    LoggingService.Instance.Custom("uploadStatus : URL unreachable.\n" + ex.Message, ex, LogType.File, EventID.UnknownError);
                }

                // After a failed upload, the machine has to register again, and
                // SystemPropertiesHarvester.ResetDiffs is called before the next report.
                if (sendResult == false)
                {
                    // Failed to check in.
                    ResetStatusDueToWebServiceFailure();

                    SystemPropertiesHarvester.ResetDiffs();
                    return false;
                }

                // Success means the send worked and the service answered with more than one
                // character.
                if (receiveResult.Length > 1)
                {
                    // upload data got accepted
                    return true;
                }
            }
            catch (Exception e)
            {
                // General exception
                LoggingService.Instance.ErrorLogAndReport(e.Message + " from uploadStatus", e, EventID.UnknownError);
            }

            return false;
        }

        /// <summary>
        /// Puts the service back into the same state it starts in: REGISTER, with the next payload
        /// treated as the first.
        /// </summary>
        private void ResetStatusDueToWebServiceFailure()
        {
            LoggingService.Instance.Warning("Failed to reach web service. Resetting status to Started.", EventID.UnknownError);
            CurrentState = ServiceStates.REGISTER;
            Settings.IsFirstPayload = true;
        }

        #endregion

        #region Component Designer generated code

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed, otherwise false</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "SolneVo";
        }

        #endregion

        #endregion // Member functions
    }
}
