/*
 * Serves the weighbridge ticket and freight HTTP API. Each WeighbridgeService method first runs a
 * permission check through Permission and Demand, then either returns an empty demo answer or
 * passes the work to a new WeighbridgeStore. Scope combines the session's user, company and
 * company number. List sends it to the client, and Save, Command and DemandDispatch reject input
 * that carries a different scope. WeighbridgeEndpoints maps routes onto these methods, and Result
 * turns their values and known exceptions into JSON or problem responses.
 */
#nullable disable
using System.Security.Claims;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Mail;
using Microsoft.Extensions.Logging;

namespace BrivoVel.Server;

internal sealed class WeighbridgeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
{
    /// <summary>
    /// Demo mode is on when the database settings are not configured or when Platform:ForceDemo is
    /// true. A missing key reads as false.
    /// </summary>
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// This reads, for example, "7:3:1" for user 7, company 3 and company number 1. Every non-demo
    /// path reads it only after Demand has run menu.YukleAsync, which is what the null-forgiving
    /// operators rely on.
    /// </summary>
    string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}";
    /// <summary>
    /// Each access builds a fresh store, so no store state carries over between calls.
    /// </summary>
    WeighbridgeStore Store => new(menu, settings);

    /// <summary>
    /// In demo mode only the "Oku" operation is granted. Otherwise a missing user or a company the
    /// user cannot use throws instead of returning false. Only the per-operation customer
    /// permission for the mode's program can yield false.
    /// </summary>
    async Task<bool> Permission(string mode, string operation, CancellationToken ct)
    {
        var program = BrivoVel.Application.WeighbridgeRules.Program(mode);
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct); var u = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(u, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(u, operation, ct, program);
    }
    /// <summary>
    /// Turns a refused permission into ErpAccessDeniedException, which Result reports as 403.
    /// </summary>
    async Task Demand(string mode, string op, CancellationToken ct) { if (!await Permission(mode, op, ct)) throw new ErpAccessDeniedException(); }

    /// <summary>
    /// This always checks the tickets mode, whatever list the dispatch starts from, and needs both
    /// read and edit. A source Id of zero or less, or a scope from another session, gets 409.
    /// </summary>
    internal async Task DemandDispatch(BrivoVel.Application.WeighbridgeDispatchReference source, CancellationToken ct)
    { await Demand("tickets","Oku",ct);await Demand("tickets","Duzenle",ct); if(Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda irsaliye oluşturulmaz.",409); if (source.Id <= 0 || source.Scope != Scope) throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Kantar listesini yeniden açın.", 409); }
    /// <summary>
    /// Each of the three permission flags runs the full Permission check again. In demo mode the
    /// client gets no rows and the scope "demo", so later saves cannot match a real Scope.
    /// </summary>
    internal async Task<object> List(string mode, bool hideClosed, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        var rows = Demo ? new List<Dictionary<string, object?>>() : await Store.List(mode, hideClosed, ct);
        return new { rows, scope = Demo ? "demo" : Scope, demo = Demo, permissions = new { edit = await Permission(mode, "Duzenle", ct), add = await Permission(mode, "Ekle", ct), delete = await Permission(mode, "Cikar", ct) } };
    }

    /// <summary>
    /// Read permission is enough to print. Demo mode answers 409 before the store is touched.
    /// </summary>
    internal async Task<BrivoVel.Application.ReportDataSnapshot> Print(string mode, int id, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda gerçek tartım çıktısı kapalıdır.", 409);
        return await Store.Print(id, ct);
    }

    /// <summary>
    /// Demo mode answers 404 here because it holds no records, unlike the 409 used for the blocked
    /// actions.
    /// </summary>
    internal async Task<object> Card(string mode, int id, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda tartım kaydı bulunmuyor.", 404);
        return await Store.Card(id, ct);
    }

    /// <summary>
    /// Loads the editor's data with read permission alone. The add or edit right is checked only
    /// later in Save.
    /// </summary>
    internal async Task<object> Editor(string mode, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda kayıt kapalıdır.", 409);
        return await Store.Editor(ct);
    }

    /// <summary>
    /// The 100-character limit is checked before the demo branch, so demo mode returns 400 for long
    /// searches too. The search is passed on untrimmed.
    /// </summary>
    internal async Task<object> Lookup(string mode, string field, string search, int current, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        if (search.Length > 100) throw new BrivoVel.Application.CardRuleException("Arama en fazla 100 karakter olabilir.", 400);
        return Demo
            ? new { rows = Array.Empty<object>(), more = false }
            : await Store.Lookup(field, search, current, ct);
    }

    /// <summary>
    /// An Id above zero counts as an edit and needs "Duzenle". Zero or a negative Id needs "Ekle".
    /// The order is permission, then demo block, then scope, so a user without rights gets 403 even
    /// in demo.
    /// </summary>
    internal async Task<object> Save(string mode, BrivoVel.Application.WeighbridgeSave input, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        await Demand(mode, input.Id > 0 ? "Duzenle" : "Ekle", ct);
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda kayıt kapalıdır.", 409);
        if (input.Scope != Scope) throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.", 409);
        return await Store.Save(input, ct);
    }

    /// <summary>
    /// Needs no store and has no demo block, so the calculation works in demo mode as well. The
    /// input fields go to WeighbridgeRules.FreightPrice unchanged.
    /// </summary>
    internal async Task<object> Calculate(string mode, WeighbridgeCalculation input, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        var (quantity, total) = BrivoVel.Application.WeighbridgeRules.FreightPrice(input.First, input.Last, input.Price, input.Total, input.FromTotal);
        return new { quantity, total };
    }

    /// <summary>
    /// The mode is checked before any permission, so a wrong mode gives 400 even to users without
    /// rights. The length check counts the whitespace that Trim removes afterwards.
    /// </summary>
    internal async Task<object> Invoices(string mode, string search, CancellationToken ct)
    {
        if (mode != "freight") throw new BrivoVel.Application.CardRuleException("Fatura seçimi nakliye listesinden açılır.", 400);
        await Demand(mode, "Oku", ct);
        await Demand(mode, "Duzenle", ct);
        if (search.Length > 100) throw new BrivoVel.Application.CardRuleException("Arama en fazla 100 karakter olabilir.", 400);
        return Demo
            ? new { rows = Array.Empty<object>(), more = false }
            : await Store.Invoices(search.Trim(), ct);
    }

    /// <summary>
    /// Like Save, but limited to freight mode and always needing edit permission.
    /// </summary>
    internal async Task<object> Command(string mode, BrivoVel.Application.WeighbridgeCommand input, CancellationToken ct)
    {
        if (mode != "freight") throw new BrivoVel.Application.CardRuleException("Bu işlem nakliye listesinden yapılır.", 400);
        await Demand(mode, "Oku", ct);
        await Demand(mode, "Duzenle", ct);
        if (Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda kayıt kapalıdır.", 409);
        if (input.Scope != Scope) throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.", 409);
        return await Store.Command(input, ct);
    }
}

internal static class WeighbridgeEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The literal "dispatch" segment outranks {mode} in ASP.NET Core routing, so these two
        // posts go to InvoiceEditorService and never to the {mode}/save route.
        app.MapPost("/api/weighbridge/dispatch/save", (BrivoVel.Application.WeighbridgeDispatchSave input, InvoiceEditorService s, CancellationToken ct) => Result(() => s.SaveWeighbridgeDispatch(input, ct)));
        app.MapPost("/api/weighbridge/dispatch/prepare", (BrivoVel.Application.WeighbridgeDispatchRequest input, InvoiceEditorService s, CancellationToken ct) => Result(() => s.PrepareWeighbridgeDispatch(input, ct)));
        // When the query omits hideClosed, closed records are hidden.
        app.MapGet("/api/weighbridge/{mode}", (string mode, bool? hideClosed, WeighbridgeService s, CancellationToken ct) => Result(() => s.List(mode, hideClosed ?? true, ct)));
        app.MapGet("/api/weighbridge/{mode}/invoices", (string mode, string? search, WeighbridgeService s, CancellationToken ct) => Result(() => s.Invoices(mode, search ?? "", ct)));
        // The int constraint keeps segments such as "editor" or "invoices" from binding as an id.
        app.MapGet("/api/weighbridge/{mode}/{id:int}", (string mode, int id, WeighbridgeService s, CancellationToken ct) => Result(() => s.Card(mode, id, ct)));
        app.MapGet("/api/weighbridge/{mode}/editor", (string mode, WeighbridgeService s, CancellationToken ct) => Result(() => s.Editor(mode, ct)));
        // When no current value is sent, 0 is passed to the lookup.
        app.MapGet("/api/weighbridge/{mode}/lookup/{field}", (string mode, string field, string? search, int? current, WeighbridgeService s, CancellationToken ct) => Result(() => s.Lookup(mode, field, search ?? "", current ?? 0, ct)));
        app.MapPost("/api/weighbridge/{mode}/save", (string mode, BrivoVel.Application.WeighbridgeSave input, WeighbridgeService s, CancellationToken ct) => Result(() => s.Save(mode, input, ct)));
        app.MapPost("/api/weighbridge/{mode}/calculate", (string mode, WeighbridgeCalculation input, WeighbridgeService s, CancellationToken ct) => Result(() => s.Calculate(mode, input, ct)));
        app.MapPost("/api/weighbridge/{mode}/command", (string mode, BrivoVel.Application.WeighbridgeCommand input, WeighbridgeService s, CancellationToken ct) => Result(() => s.Command(mode, input, ct)));
    }
    /// <summary>
    /// Values are serialized with the ErpDecimalJson.Api options. Exceptions of types not caught
    /// here propagate to the host. SQL errors always give 503: a message asking for the database
    /// update when the schema is missing, otherwise the SQL error number.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ArgumentException ex) { return Results.Problem(ex.Message, statusCode: 400); }
        catch (BrivoVel.Application.CardRuleException ex) { return Results.Problem(ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem("Kantar işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(WebDatabaseErrors.MissingSchema(ex) ? "Veritabanı güncelleme çalıştırınız." : $"Web App · Kantar işlemi tamamlanamadı (SQL {ex.Number}).", statusCode: 503); }
    }
}

/// <summary>
/// The request body for the calculate route, passed field by field to
/// WeighbridgeRules.FreightPrice.
/// </summary>
internal sealed record WeighbridgeCalculation(decimal First, decimal Last, decimal Price, decimal Total, bool FromTotal);
