/*
 * Publishes the assembly's WebAppUpdatedAtUtc metadata value on an uncached health endpoint.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using System.Reflection;

namespace BrivoVel.Server;

internal static class ApplicationBuildInfo
{
    public static void Map(WebApplication app)
    {
        // Read once at mapping time. It is null when the attribute is absent.
        string? updatedAtUtc = typeof(ApplicationBuildInfo).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(attribute => attribute.Key == "WebAppUpdatedAtUtc")?.Value;
        app.MapGet("/health/application-build", (HttpContext context) =>
        {
            // no-store keeps clients and proxies from serving a stale build time.
            context.Response.Headers.CacheControl = "no-store";
            return Results.Ok(new { updatedAtUtc });
        });
    }
}
