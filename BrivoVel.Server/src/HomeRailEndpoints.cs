/*
 * Registers the authenticated home-page endpoints: the to-do and reminder routes, a panel reader
 * that turns HomeRailStore failures into HTTP problem responses, and an updates feed parsed from a
 * remote documentation sitemap.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

static class HomeRailEndpoints
{
    internal static void Map(WebApplication app)
    {
        TodoEndpoints.Map(app);
        ReminderEndpoints.Map(app);
        // filter defaults to 0 and all defaults to false when they are absent from the query
        // string.
        app.MapGet("/api/home-rail/{section}", async (
            string section,
            int? filter,
            bool? all,
            FormMenu menu,
            ErpDatabaseSettings settings,
            CancellationToken ct) =>
        {
            // Exceptions not caught below propagate to the host pipeline.
            try
            {
                var result = await new HomeRailStore(menu, settings)
                    .Read(section, filter ?? 0, all ?? false, ct);
                return Results.Ok(result);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.Problem(
                    title: "Bu panel için ERP yetkiniz bulunmuyor.",
                    statusCode: StatusCodes.Status403Forbidden);
            }
            catch (CompanySelectionRequiredException)
            {
                return Results.Problem(
                    title: "Önce şirket seçin.",
                    statusCode: StatusCodes.Status409Conflict);
            }
            catch (ArgumentException exception)
            {
                // Carries the store's message for an unknown section or a filter outside 0 to 2.
                return Results.BadRequest(new { message = exception.Message });
            }
            catch (SqlException)
            {
                return Results.Problem(
                    title: "Panelin ERP verisi okunamadı. Yeniden deneyin.",
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        }).RequireAuthorization();
        app.MapGet("/api/home-updates", async (
            FormMenu menu,
            IHttpClientFactory clients,
            CancellationToken ct) =>
        {
            // Sıralı isteklerde cookie yenilemesi yeni scope gerektirmesin diye oturum bir kez baştan doğrulanır.
            await menu.YukleAsync(ct);
            // A failure in YukleAsync above is outside this try and is not mapped to 503.
            try
            {
                using var response = await clients.CreateClient("dashboard")
                    .GetAsync("https://docs.vendor.example/sitemap-pages.xml", ct);
                response.EnsureSuccessStatusCode();
                var xml = await response.Content.ReadAsStringAsync(ct);
                var items = HomeRailUpdates.Parse(xml);
                // viewer is the active user id and company id joined by a colon, for example 12:3.
                return Results.Ok(new
                {
                    viewer = $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}",
                    items
                });
            }
            catch (Exception exception) when (
                exception is HttpRequestException or
                System.Xml.XmlException or
                TaskCanceledException)
            {
                // TaskCanceledException covers both an HTTP client timeout and cancellation of the
                // request token, and both are reported as 503.
                return Results.Problem(
                    title: "Yenilikler şu anda yüklenemiyor. Dokümantasyonu açabilir veya yeniden deneyebilirsiniz.",
                    statusCode: StatusCodes.Status503ServiceUnavailable);
            }
        }).RequireAuthorization();
    }
}
