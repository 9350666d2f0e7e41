namespace PCReporter.Services.Scanner.Entities
{
    /// <summary>
    /// Open ports; no scan reports them yet.
    /// </summary>
    public class Ports
    {
    }
}
