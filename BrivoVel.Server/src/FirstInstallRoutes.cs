namespace BrivoVel.Server;

internal static class FirstInstallRoutes
{
    /// <summary>
    /// These three method and path pairs must match the routes mapped in FirstInstallEndpoints.Map.
    /// </summary>
    internal static bool Bootstrap(string method, PathString path) =>
        (HttpMethods.IsGet(method) && path == "/api/installation/status") ||
        (HttpMethods.IsPost(method) && (path == "/api/installation/complete" || path == "/api/installation/update"));
}
