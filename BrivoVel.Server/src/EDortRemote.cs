namespace BrivoVel.Server;

/// <summary>
/// Name of the HTTP client for the e-document provider's remote look-ups; the start gives it its limits and user agent.
/// </summary>
internal static class EDortRemote
{
    internal const string HttpName = "e-dort-remote";
}
