/*
 * Builds and serves the license summary for the signed-in web user at GET /api/licensing/summary.
 * The handler checks the user claim and the request's seat, loads the current license state, and
 * builds the summary with Create. It then adds the stored customer name and the session-view
 * permission, and enriches the result with SOAP license information when that call succeeds.
 */
using System.Net.Http;
using System.Security.Claims;
using System.Xml;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;
internal static class WebLicenseSummaryService
{
    internal static WebLicenseSummary Create(WebSoapLicenseState state, LicenseSeat seat)
    {
        var settings = state.Settings;
        // With no settings, a placeholder package name, a null mobile user count and an empty
        // module list are returned.
        if (settings is null) return new WebLicenseSummary("Paket bilgisi merkezde tanımlanmamış", seat.Limit, seat.Used, null, [], state.LicenseExpiresUtc);
        WebLicensePackageCatalog.Resolve(settings);
        // Base modules of the package come first, then selected optional modules; names that
        // differ only in case are kept once.
        var modules = WebLicensePackageCatalog.BaseModules(settings.Paket).Concat(
            WebLicensePackageCatalog.Options().Where(x => settings.EkModuller.Contains(x.Id)).Select(x => x.Name)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        return new WebLicenseSummary(WebLicensePackageCatalog.Packages[settings.Paket], seat.Limit, seat.Used, settings.MobilKullaniciSayisi, modules, state.LicenseExpiresUtc);
    }
    internal static void Map(WebApplication app) => app.MapGet("/api/licensing/summary", async (HttpContext context, WebServerLicense license, WebSoapLicenseStore states, WebLicenseSoapClient soap, ErpIdentityService identities, ILogger<WebServerLicense> logger, CancellationToken ct) =>
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!context.User.HasClaim(c => c.Type == "erpUserId")) return Results.Unauthorized();
        // A missing or disallowed seat yields 503 rather than 401.
        if (context.Items["webLicenseSeat"] is not LicenseSeat seat || !seat.Allowed) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        var state = await license.CurrentState(ct);
        if (state is null) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);
        // The stored customer name wins; the SOAP name below only fills a null.
        var summary = Create(state, seat) with { CustomerName = await states.CustomerName(state.LicenseId, ct), CanViewSessions = await WebActiveSessions.CanRead(context, identities, ct) };
        // SOAP errors are logged by type only and the summary is returned without
        // VersionUpdateEnd; caller cancellation is rethrown.
        try { var info = await soap.Information(state.LicenseId, ct, false); summary = summary with { VersionUpdateEnd = info.VersionUpdateEnd, CustomerName = summary.CustomerName ?? info.CustomerName }; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or InvalidDataException or XmlException) { logger.LogWarning("Web App license details unavailable. ErrorType {ErrorType}", ex.GetType().Name); }
        return Results.Ok(summary);
    });
}
