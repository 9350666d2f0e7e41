/*
 * Holds one EventLogger for the whole process, created when the class is initialized, and exposes
 * it as a BaseLogger.
 */
using static PCReporter.Common.Settings;
using PCReporter.Services.Logging.Base;

namespace PCReporter.Services.Logging
{
    public static class LoggingService
    {
        public static BaseLogger Instance { get; } = new EventLogger();
    }
}
