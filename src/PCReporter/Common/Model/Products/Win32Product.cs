namespace PCReporter.Common.Model.Products
{
    /// <summary>
    /// An installed product (WMI Win32_Product).
    /// </summary>
    public class Win32Product
    {
        public string IdentifyingNumber { get; set; }
    }
}
