/*
 * Runs a second web server, bound to loopback only, that serves the Google map frame files, and
 * builds the Content-Security-Policy headers that connect the frame to the main app. StartAsync
 * must finish before LocalOrigin is set, and until then ForRequest rejects local callers.
 * ForRequest chooses the frame origin for a request and records the caller's origin in a locked
 * set. FramePolicy later lists those origins as allowed frame ancestors. Apply edits the main
 * app's CSP so that its pages may embed the frame origin.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Hosting;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class WebMapFrameHost(IWebHostEnvironment environment, IConfiguration configuration) : IHostedService, IAsyncDisposable
{
    private WebApplication? app;
    /// <summary>
    /// Holds the origins of pages that asked for the frame, compared case-insensitively. ForRequest
    /// adds to it and nothing removes entries; gate guards it against concurrent requests.
    /// </summary>
    private readonly HashSet<string> parents = new(StringComparer.OrdinalIgnoreCase);
    private readonly object gate = new();
    internal string? LocalOrigin { get; private set; }
    internal string? ConfiguredOrigin => Origin(configuration["Erp:Maps:FrameOrigin"]);
    /// <summary>
    /// Reduces an absolute http or https URL to scheme, host and any non-default port, with no
    /// trailing slash. User info, a path other than "/", a query, a fragment or an unparseable
    /// value all yield null.
    /// </summary>
    private static string? Origin(string? value)
    {
        var ok = Uri.TryCreate(value, UriKind.Absolute, out var uri);
        if (ok && uri?.Scheme is not ("http" or "https")) ok = false;
        if (!ok || uri is null || !string.IsNullOrEmpty(uri.UserInfo) || uri.AbsolutePath != "/"
            || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment)) return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }
    internal string ForRequest(HttpRequest request)
    {
        var parent = Origin($"{request.Scheme}://{request.Host}") ?? throw new InvalidOperationException("Harita uygulama adresi doğrulanamadı.");
        if (ConfiguredOrigin is { } frame)
        {
            // A configured frame origin equal to the caller's origin is rejected with 409.
            if (frame.Equals(parent, StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("Google harita çerçevesi ana uygulamadan farklı bir origin kullanmalıdır.", 409);
            return frame;
        }
        // With no configured frame origin, only localhost or loopback-IP callers are served, and
        // only after StartAsync has set LocalOrigin; any other caller gets a 409.
        if (!(request.Host.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || System.Net.IPAddress.TryParse(request.Host.Host, out var ip) && System.Net.IPAddress.IsLoopback(ip)) || LocalOrigin is null) throw new CardRuleException("Uzak erişimde Google harita alanı için Erp:Maps:FrameOrigin ve Erp:Maps:ApplicationOrigin yapılandırılmalıdır.", 409);
        lock (gate) parents.Add(parent);
        return LocalOrigin;
    }
    /// <summary>
    /// Rebuilt on every call from a snapshot of the recorded parents plus
    /// Erp:Maps:ApplicationOrigin when it parses. With neither, frame-ancestors becomes 'none' and
    /// no page may embed the map.
    /// </summary>
    internal string FramePolicy()
    { string[] snapshot; lock (gate) snapshot = [.. parents]; var parent = Origin(configuration["Erp:Maps:ApplicationOrigin"]); if (parent is not null) snapshot = [.. snapshot.Append(parent).Distinct()]; return $"default-src 'none'; script-src 'self' https://maps.googleapis.com https://maps.gstatic.com; style-src 'self' 'unsafe-inline' https://fonts.googleapis.com; img-src 'self' data: blob: https://*.googleapis.com https://*.gstatic.com https://*.google.com https://*.googleusercontent.com https://*.ggpht.com; connect-src https://*.googleapis.com https://*.gstatic.com https://*.google.com data: blob:; font-src https://fonts.gstatic.com; frame-src https://*.google.com; worker-src blob:; frame-ancestors {(snapshot.Length > 0 ? string.Join(' ', snapshot) : "'none'")}; base-uri 'none'; form-action 'none'"; }
    /// <summary>
    /// The Replace has an effect only if the existing header contains exactly "frame-src 'self'
    /// blob:". If it doesn't, or no frame origin is known, the header is left alone. The map
    /// document path then gets the whole frame policy instead.
    /// </summary>
    internal void Apply(HttpContext context) { var originalPolicy = context.Response.Headers.ContentSecurityPolicy.ToString(); var frame = ConfiguredOrigin ?? LocalOrigin; if (frame is not null) context.Response.Headers.ContentSecurityPolicy = originalPolicy.Replace("frame-src 'self' blob:", $"frame-src 'self' blob: {frame}"); if (context.Request.Path.Equals("/maps/google-map.html", StringComparison.OrdinalIgnoreCase)) context.Response.Headers.ContentSecurityPolicy = FramePolicy(); }
    public async Task StartAsync(CancellationToken ct)
    {
        var root = Path.Combine(environment.WebRootPath ?? Path.Combine(environment.ContentRootPath, "wwwroot"), "maps");
        if (!Directory.Exists(root)) throw new InvalidOperationException("Google harita çerçeve dosyaları bulunamadı.");
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = root, EnvironmentName = "Production", Args = [] });
        builder.Logging.ClearProviders();
        // Port 0 lets the OS pick a free loopback port; StartAsync reads the chosen port back into
        // LocalOrigin after start.
        builder.WebHost.UseKestrel(options => options.Listen(System.Net.IPAddress.Loopback, 0));
        app = builder.Build();
        app.MapGet("/maps/{file}", async (string file, HttpContext context) =>
        {
            // Only these three names are served, so the route value cannot reach any other file
            // under root.
            if (file is not ("google-map.html" or "google-map-frame.js" or "google-map.css")) return Microsoft.AspNetCore.Http.Results.NotFound();
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.XContentTypeOptions = "nosniff";
            context.Response.Headers.ContentSecurityPolicy = FramePolicy();
            var bytes = await File.ReadAllBytesAsync(Path.Combine(root, file), context.RequestAborted);
            return Microsoft.AspNetCore.Http.Results.Bytes(bytes, file.EndsWith(".html") ? "text/html;charset=utf-8" : file.EndsWith(".js") ? "application/javascript;charset=utf-8" : "text/css;charset=utf-8");
        });
        await app.StartAsync(ct);
        LocalOrigin = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.Single().TrimEnd('/');
    }
    /// <summary>
    /// Stop and dispose do nothing if StartAsync never built the app.
    /// </summary>
    public async Task StopAsync(CancellationToken ct) { if (app is not null) await app.StopAsync(ct); }
    public async ValueTask DisposeAsync() { if (app is not null) await app.DisposeAsync(); }
}
