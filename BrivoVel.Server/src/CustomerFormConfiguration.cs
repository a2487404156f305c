namespace BrivoVel.Server;

/// <summary>
/// Name of the HTTP client the customer form's lookups use; the start gives it its limits.
/// </summary>
internal static class CustomerFormConfiguration
{
    internal const string HttpName = "customer-form";
}
