/*
 * Defines the logging contract. Each level method takes a message or exception plus an EventID,
 * and the Caller attributes let the compiler fill in the calling member, file path and line, so
 * callers pass only the content. The nested Setting class holds static state that every logger
 * shares: the current LogLevel, a cap on text length and an event log name chosen from the build
 * environment. SetLogLevel reads the level through LoggingUtil and stores it in that shared
 * static, so the change affects all instances.
 */
using PCReporter.Common.Enums;
using PCReporter.Services.Util;
using System;
using System.Runtime.CompilerServices;

namespace PCReporter.Services.Logging.Base
{
    public abstract class BaseLogger
    {
        public class Setting
        {
            /// <summary>
            /// Upper bound on the characters in one log entry; EventLogger cuts longer messages to
            /// this length.
            /// </summary>
            internal const int MaxLogText = 800;

            public static LogLevel CurrentLogLevel { get; set; }

            internal static string ServiceLogName
            {
                get
                {
                    // QA, staging and dev builds each get their own log name. PROD and any
                    // unlisted value fall through to the plain name.
                    switch (Common.Settings.Environment.Value)
                    {
                        case Build.QA:
                            return "QA-PCReporter";
                        case Build.STAGING:
                            return "STG-PCReporter";
                        case Build.DEV:
                            return "DEV-PCReporter";
                        case Build.PROD:
                        default:
                            return "PCReporter";
                    }
                }
            }
        }

        public abstract void Info(string message, EventID eventId = EventID.General,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0);

        public abstract void Warning(string message, EventID eventId,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0);

        /// <summary>
        /// Unlike the other methods this one returns a bool, so an implementation can pass back the
        /// outcome of reporting the exception.
        /// </summary>
        public abstract bool ErrorLogAndReport(string message, Exception e, EventID eventId = EventID.General,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0);

        public abstract void Error(Exception e, EventID eventId,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0);

        public abstract void Debug(string message,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0);

        public abstract void DebugJSON(object obj, string description = "",
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0);

        public abstract void Custom(string message, Exception e, LogType logType, EventID eventId = EventID.General,
            [CallerMemberName] string memberName = null,
            [CallerFilePath] string filePath = null,
            [CallerLineNumber] int lineNumber = 0);

        public virtual void SetLogLevel()
        {
            // Whatever integer LoggingUtil returns is cast to LogLevel as it is.
            Setting.CurrentLogLevel = (LogLevel)LoggingUtil.GetLogLevel();
        }
    }
}
