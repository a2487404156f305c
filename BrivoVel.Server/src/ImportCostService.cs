/*
 * Serves the import-cost list, preview and apply endpoints for the current company. Every service
 * method checks the feature's permission before opening a company connection. Endpoint lambdas
 * pass through Result, which turns known exceptions into HTTP status codes. Demo sessions get an
 * empty list and are refused preview and apply.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Import-cost operations. The desktop feature's permission is checked before
// any SQL connection is opened.
internal sealed class ImportCostService(
    FormMenu menu,
    ForeignTradeAccess access,
    ErpDatabaseSettings settings,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
{
    /// <summary>
    /// Each store uses the connection it is given, the active company number and the configured
    /// command timeout.
    /// </summary>
    private ImportCostStore Store(SqlConnection c)
        => new(c, menu.SirketNo, settings.CommandTimeoutSeconds);

    internal async Task<object> List(
        DateTime? from, DateTime? to, bool load, CancellationToken ct)
    {
        await access.Demand("22-2-9", "Oku", ct);
        // The requested dates go through ImportCostRules.Range, measured against today, and the
        // store receives only the result.
        var (sanitizedFrom, sanitizedTo) =
            ImportCostRules.Range(from, to, DateTime.Today);
        var rows = new List<Dictionary<string, object?>>();
        // With load false or in a demo session the list stays empty and no connection is opened.
        if (load && !access.Demo)
        {
            using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            rows = await Store(c).List(sanitizedFrom, sanitizedTo, ct);
        }
        // Each row also exposes its Id under the lower-case "id" key.
        rows = [.. rows.Select(r => new Dictionary<string, object?>(r, StringComparer.Ordinal)
        {
            ["id"] = r["Id"]
        })];
        return new
        {
            items = rows,
            scope = access.Demo ? "demo" : access.Scope,
            demo = access.Demo,
            mode = await ForeignTradeCatalog.Mode(
                environment, "import-costs", ct),
            canWrite = !access.Demo && await access.Allowed("22-2-9", "Duzenle", ct)
        };
    }

    internal async Task<object> Preview(int id, CancellationToken ct)
    {
        await access.Demand("22-2-9", "Oku", ct);
        // Demo sessions are refused here even after the read check passes, which Result maps to
        // 403.
        if (access.Demo) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c).Preview(id, ct);
    }

    internal async Task<object> Apply(
        int id, ImportCostCommand input, CancellationToken ct)
    {
        // The write check covers the requested scope and edit permission before any connection
        // opens. The active user's id and display name go to the store with the change.
        await access.Write("22-2-9", input.Scope, "Duzenle", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var result = await Store(c).Apply(id, input, menu.AktifKullanici.Id,
            menu.AktifKullanici.DisplayName, ct);
        return result;
    }
}

internal static class ImportCostEndpoints
{
    internal static void Map(WebApplication app)
    {
        // If the load query parameter is omitted, load defaults to true, so rows are loaded.
        app.MapGet("/api/import-costs", (DateTime? from, DateTime? to, bool? load, ImportCostService s, CancellationToken ct) =>
            Result(() => s.List(from, to, load ?? true, ct)));
        app.MapGet("/api/import-costs/{id:int}", (int id, ImportCostService s, CancellationToken ct) =>
            Result(() => s.Preview(id, ct)));
        app.MapPost("/api/import-costs/{id:int}", (int id, ImportCostCommand input, ImportCostService s, CancellationToken ct) =>
            Result(() => s.Apply(id, input, ct)));
    }

    /// <summary>
    /// ArgumentException and its subclasses become 400, and CardRuleException keeps its own status.
    /// Access denial becomes 403, a missing company selection 409, and any SqlException 503 with
    /// its error number. Other exceptions are not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "İthalat masraf işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem("İthalat masraf işlemi tamamlanamadı (SQL " + ex.Number + "). İşlem geri alındı.", statusCode: 503); }
    }
}
