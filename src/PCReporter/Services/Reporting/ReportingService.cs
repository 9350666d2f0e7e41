/*
 * Holds a single static ErrorReporter that EventLogger reports exceptions through.
 */
namespace PCReporter.Services.Reporting
{
    public class ReportingService
    {
        public static ErrorReporter ErrorReporter { get; } = new ErrorReporter();
    }
}
