using System.Threading.RateLimiting;
using Microsoft.AspNetCore.RateLimiting;

namespace BrivoVel.Server;

/// <summary>
/// Rate limits of the web app. "login" (the sign-in, code and public IP proof routes) allows ten
/// requests a minute from one client address; the rest get 429.
/// </summary>
internal static class WebAppPerformance
{
    internal static void ConfigureRateLimiting(RateLimiterOptions options)
    {
        options.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
        options.AddPolicy("login", context => RateLimitPartition.GetFixedWindowLimiter(
            WebLoginNetwork.Normalize(context.Connection.RemoteIpAddress)?.ToString() ?? "",
            _ => new FixedWindowRateLimiterOptions { PermitLimit = 10, Window = TimeSpan.FromMinutes(1), QueueLimit = 0 }));
    }
}
