/*
 * Declares a static check over hosting environment and configuration that does nothing.
 */
using Microsoft.AspNetCore.Hosting;
namespace BrivoVel.Server;

internal static class PostedRecordSourceRules
{
    internal static void Verify(IWebHostEnvironment environment, IConfiguration config)
    {
    }
}
