namespace PCReporter.Common.Base
{
    /// <summary>
    /// What a scan module returns: where and when it scanned, and its value.
    /// </summary>
    public abstract class ScanModuleResult
    {
        public string deviceName { get; set; }
        public string payloadCreatedAtUTC { get; set; }
        public string localTimeZone { get; set; }

        public abstract object Value { get; set; }
    }
}
