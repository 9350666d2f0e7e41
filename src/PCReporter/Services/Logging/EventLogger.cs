/*
 * Implements BaseLogger by writing to a Windows event log named after the build environment, or to
 * the console when the process runs interactively. The constructor loads the log level and writes
 * the log name to the Application source. It then creates the event source if it is missing and
 * points WindowsLog at it; failures there are written to the Application log. Every public method
 * cuts the caller's file path down to a file name and passes the entry to LogToWindows, which
 * filters by level, adds caller details in Debug mode, caps the length and maps LogType to an
 * entry type.
 */
using PCReporter.Services.Logging.Base;
using PCReporter.Services.Reporting;
using System;
using System.Diagnostics;
using PCReporter.Common.Enums;
using System.Runtime.CompilerServices;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace PCReporter.Services.Logging
{
    public class EventLogger : BaseLogger
    {
        /// <summary>
        /// Gets its Source and Log in the constructor; if that step throws, they stay unset.
        /// </summary>
        private EventLog WindowsLog { get; } = new EventLog();
        /// <summary>
        /// Fallback log written through the Application source, used for the startup entry and for
        /// setup failures.
        /// </summary>
        private EventLog SystemLog { get; } = new EventLog { Source = "Application" };

        public EventLogger() : base()
        {
            SetLogLevel();
            // Each time a logger is constructed, the service log name is written here with event
            // ID 9999.
            SystemLog.WriteEntry(Setting.ServiceLogName, EventLogEntryType.Information, 9999);

            var logname = Setting.ServiceLogName;
            var source = Setting.ServiceLogName;
            try
            {
                // This check and the creation can throw, for example without sufficient rights.
                // The exception is then written to the Application log and not passed on.
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, logname);
                }

                WindowsLog.Source = source;
                WindowsLog.Log = logname;
            }
            catch (Exception e)
            {
                SystemLog.WriteEntry(e.ToString(), EventLogEntryType.Information, 9999);
            }
        }

        public override void Info(string message, EventID eventId = EventID.General,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            var source = GetSourceFileFromPath(filePath);
            LogToWindows(message, LogType.Info, eventId, memberName, source, lineNumber);
        }

        public override void Warning(string message, EventID eventId,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            var source = GetSourceFileFromPath(filePath);
            LogToWindows(message, LogType.Warning, eventId, memberName, source, lineNumber);
        }

        public override bool ErrorLogAndReport(string message, Exception e, EventID eventId = EventID.General,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            var source = GetSourceFileFromPath(filePath);
            LogToWindows(message, LogType.Error, eventId, memberName, source, lineNumber);
            // The full exception text is logged only above the Basic level. The report is sent
            // either way, and its result is returned.
            if (Setting.CurrentLogLevel > LogLevel.Basic)
            {
                LogToWindows(e.ToString(), LogType.Error, eventId, memberName, source, lineNumber);
            }
            return ReportingService.ErrorReporter.Send(e);
        }

        public override void Error(Exception e, EventID eventId,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            var source = GetSourceFileFromPath(filePath);
            // Only e.Message is logged, without the stack trace.
            LogToWindows(e.Message, LogType.Error, eventId, memberName, source, lineNumber);
        }

        public override void Debug(string message,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            var source = GetSourceFileFromPath(filePath);
            // Debug writes with LogType.Info, so it is filtered like Info and has no level of its
            // own.
            LogToWindows(message, LogType.Info, EventID.General, memberName, source, lineNumber);
        }

        public override void Custom(string message, Exception e, LogType logType, EventID eventId = EventID.General,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            var source = GetSourceFileFromPath(filePath);
            // Info entries carry the full exception text, including the stack trace; other types
            // carry only the message.
            var exceptionAsText = logType == LogType.Info ? e.ToString() : e.Message;
            LogToWindows(string.Join(Environment.NewLine, message, exceptionAsText) ?? "", logType, eventId, memberName, source, lineNumber);
        }

        public override void DebugJSON(object obj, string description = "",
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0)
        {
            var source = GetSourceFileFromPath(filePath);
            var jsonSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            };
            var text = JsonConvert.SerializeObject(obj, jsonSettings);
            // An empty description still puts a newline before the JSON.
            LogToWindows(string.Join(Environment.NewLine, description, text), LogType.Info, EventID.General, memberName, source, lineNumber);
        }

        private void LogToWindows(string message, LogType logType, EventID ID,
            string memberName, string source, int lineNumber)
        {
            // In an interactive session every message goes to the console unfiltered, skipping the
            // level check, the caller details and the length cap.
            if(Environment.UserInteractive)
            {
                Console.WriteLine(message);
                return;
            }

            // Blank messages are dropped. Entries whose LogType is above the current level are
            // dropped too.
            if (string.IsNullOrWhiteSpace(message) || InsufficientLevel(logType))
            {
                return;
            }

            if (Setting.CurrentLogLevel == LogLevel.Debug)
            {
                // The caller prefix is added before truncation, so in Debug mode it uses part of
                // the MaxLogText budget.
                message = $"[{memberName} in {source} at line {lineNumber}]{Environment.NewLine}{message}";
            }

            var winType = MapToWinType(logType);

            try
            {
                // Longer entries lose their tail.
                if (message.Length > Setting.MaxLogText)
                    message = message.Substring(0, Setting.MaxLogText);
                // A failed write is swallowed, so it does not throw to the caller.
                WindowsLog.WriteEntry(message, winType, (int)ID);
            }
            catch (Exception)
            {
            }
        }

        private EventLogEntryType MapToWinType(LogType type)
        {
            switch (type)
            {
                case LogType.Error:
                    return EventLogEntryType.Error;
                case LogType.Warning:
                    return EventLogEntryType.Warning;
                case LogType.Info:
                    return EventLogEntryType.Information;
                default:
                    return EventLogEntryType.Information;
            }
        }

        private bool InsufficientLevel(LogType logType)
        {
            // Compares the two enums by their numbers. Example: a level with value 1 and a LogType
            // with value 2 give 1 < 2, so the entry is skipped; equal values pass.
            return (int)Setting.CurrentLogLevel < (int)logType;
        }

        private static string GetSourceFileFromPath(string filePath)
        {
            // Splits on the platform separator and keeps the last part. Example: a Windows path
            // ending in \Logging\EventLogger.cs yields EventLogger.cs.
            return filePath.Split(Path.DirectorySeparatorChar).Last();
        }
    }
}
