/*
 * Puts a fixed Content-Security-Policy on responses for the map document path, matched
 * case-insensitively, and leaves all other responses untouched.
 */
using Microsoft.AspNetCore.Http;

namespace BrivoVel.Server;

internal static class WebMapFramePolicy
{
    internal const string DocumentPath = "/maps/google-map.html";
    /// <summary>
    /// Has the same directives as WebMapFrameHost.FramePolicy, except that frame-ancestors allows
    /// only the document's own origin to embed it.
    /// </summary>
    internal const string ContentSecurityPolicy = "default-src 'none'; script-src 'self' https://maps.googleapis.com https://maps.gstatic.com; style-src 'self' 'unsafe-inline' https://fonts.googleapis.com; img-src 'self' data: blob: https://*.googleapis.com https://*.gstatic.com https://*.google.com https://*.googleusercontent.com https://*.ggpht.com; connect-src https://*.googleapis.com https://*.gstatic.com https://*.google.com data: blob:; font-src https://fonts.gstatic.com; frame-src https://*.google.com; worker-src blob:; frame-ancestors 'self'; base-uri 'none'; form-action 'none'";

    internal static void Apply(HttpContext context)
    {
        if (context.Request.Path.Equals(DocumentPath, StringComparison.OrdinalIgnoreCase))
            context.Response.Headers.ContentSecurityPolicy = ContentSecurityPolicy;
    }
}
