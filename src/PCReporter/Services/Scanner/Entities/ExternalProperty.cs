namespace PCReporter.Services.Scanner.Entities
{
    /// <summary>
    /// Data from outside sources; no scan reports it yet.
    /// </summary>
    public class ExternalProperty
    {
    }
}
