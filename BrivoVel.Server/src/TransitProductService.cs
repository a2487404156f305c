/*
 * Lists and saves transit-product records in the selected company's database behind the "22-2-8"
 * permission, and exposes both actions as HTTP endpoints. Reading needs "Oku" and saving needs
 * "Duzenle". In demo mode the list is empty, read-only and touches no database. Each endpoint runs
 * the service through Result, which turns known exceptions into HTTP error responses.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class TransitProductService(FormMenu menu, ForeignTradeAccess access, ErpDatabaseSettings settings, IWebHostEnvironment environment)
{
    internal async Task<object> List(bool includeClosed, string? search, CancellationToken ct)
    {
        // The permission check runs before any connection is opened.
        await access.Demand("22-2-8", "Oku", ct);
        // Demo mode returns this empty page, and still reports the catalog mode and field list.
        var page = new TransitProductPage([], []);
        if (!access.Demo)
        {
            await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
            page = await new TransitProductStore(c, menu.SirketNo, settings.CommandTimeoutSeconds).List(includeClosed, search, ct);
        }
        // writable is checked separately from the read permission, so a reader without "Duzenle"
        // gets the list with writable false.
        return new { page.Items, page.UnsupportedFields, mode = await ForeignTradeCatalog.Mode(environment, "transit", ct), TransitProducts.Fields, scope = access.Demo ? "demo" : access.Scope, readOnly = access.Demo, writable = await access.Allowed("22-2-8", "Duzenle", ct) };
    }
    internal async Task<object> Save(TransitProductWrite input, CancellationToken ct)
    {
        await access.Write("22-2-8", input.Scope, "Duzenle", ct);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The change is stored against the active user's id and display name.
        await new TransitProductStore(c, menu.SirketNo, settings.CommandTimeoutSeconds).Save(input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { ok = true };
    }
}

internal static class TransitProductEndpoints
{
    internal static void Map(WebApplication app)
    {
        // no-store keeps browsers and proxies from caching the list. A missing includeClosed
        // counts as false.
        app.MapGet("/api/transit-products", async (bool? includeClosed, string? search, HttpResponse response, TransitProductService s, CancellationToken ct) => { response.Headers.CacheControl = "no-store"; return await Result(() => s.List(includeClosed == true, search, ct)); });
        app.MapPost("/api/transit-products", async (TransitProductWrite input, TransitProductService s, CancellationToken ct) => await Result(() => s.Save(input, ct)));
    }
    /// <summary>
    /// ArgumentException gives a 400 with an error body, and the other known exceptions give
    /// problem responses with fixed or rule-supplied status codes. Any other exception is not
    /// caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Yoldaki ürün işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Yoldaki ürün işlemi tamamlanamadı (SQL {ex.Number}). Değişiklikler geri alındı.", statusCode: 503); }
    }
}
