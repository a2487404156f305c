/*
 * Serves HTTP endpoints that list, batch-save and delete sectoral definitions of a given kind,
 * checking operation permissions before it touches the company database. Each call resolves the
 * kind to a mode and demands read permission, then whatever write permissions the action needs.
 * Writes must also send back the scope string that listing returned; if the scope has changed, the
 * call fails with 409. In demo mode, listing yields no rows and is read-only, and writes are
 * refused. The endpoint wrapper turns known exceptions into problem responses with fixed status
 * codes.
 */
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Security.Claims;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Threading;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Xml.Serialization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using ExcelDataReader;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Primitives;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed record MelratorCommand(
    string Scope,
    bool DateFilter,
    DateTime Start,
    DateTime End,
    bool CategoryFilter,
    string Category,
    string? UserName = null,
    string? Password = null,
    bool SaveCredentials = false);
sealed class SectoralDefinitionService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly IConfiguration _config;

    public SectoralDefinitionService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
    {
        _menu = menu;
        _identities = identities;
        _settings = settings;
        _config = config;
    }

    /// <summary>
    /// True when no ERP database is configured or the Platform:ForceDemo setting is on.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// User id, company id and company number joined by colons, e.g. user 5, company 2, number "01"
    /// gives "5:2:01"; a mismatch on write shows the session changed since listing.
    /// </summary>
    private string Scope => $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}:{_menu.SirketNo}";

    /// <summary>
    /// In demo only "Oku" passes, and the menu is not loaded; otherwise a user who cannot use the
    /// company gets an exception rather than false, and the permission check is scoped to the
    /// mode's program.
    /// </summary>
    private async Task<bool> Allowed(SectoralDefinitionMode mode, string op, CancellationToken ct)
    {
        if (Demo) return op == "Oku";
        await _menu.YukleAsync(ct);
        if (!await _identities.CanUseCompanyAsync(_menu.AktifKullanici, _menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return await _identities.CustomerPermission(_menu.AktifKullanici, op, ct, mode.Program);
    }

    /// <summary>
    /// Turns a false check into ErpAccessDeniedException, which the endpoint wrapper maps to 403.
    /// </summary>
    private async Task Demand(SectoralDefinitionMode mode, string op, CancellationToken ct)
    {
        if (!await Allowed(mode, op, ct)) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// A new store per connection, carrying company number, user and scope; the caller owns and
    /// opens the connection.
    /// </summary>
    private SectoralDefinitionStore Store(SqlConnection c) => new(c, new SectoralDefinitionContext(_menu.SirketNo, _menu.AktifKullanici.Id, _menu.AktifKullanici.DisplayName, Scope), _settings.CommandTimeoutSeconds);

    internal async Task<object> List(string kind, CancellationToken ct)
    {
        var mode = SectoralDefinitions.Mode(kind);
        await Demand(mode, "Oku", ct);
        var add = !Demo && await Allowed(mode, "Ekle", ct);
        var edit = !Demo && await Allowed(mode, "Duzenle", ct);
        // Demo creates no connection, so rows stays an empty collection.
        using var c = Demo ? null : _menu.SirketBaglantisiOlustur();
        if (c is not null) await c.OpenAsync(ct);
        var rows = c is null ? new() : await Store(c).List(mode, ct);
        // For slaughter-parameters, saving needs only "Ekle" and editing only "Duzenle"; every
        // other kind needs both for either flag.
        var canSave = kind == "slaughter-parameters" ? add : add && edit;
        var canEdit = kind == "slaughter-parameters" ? edit : add && edit;
        // Delete is never offered for slaughter-parameters or in demo.
        return new { mode, rows, scope = Demo ? "demo" : Scope, readOnly = Demo, can = new { save = canSave, edit = canEdit, delete = kind != "slaughter-parameters" && !Demo && await Allowed(mode, "Cikar", ct) } };
    }

    internal async Task<object> Save(string kind, SectoralDefinitionBatch input, CancellationToken ct)
    {
        var mode = SectoralDefinitions.Mode(kind);
        await Demand(mode, "Oku", ct);
        // Parameters must arrive as exactly one non-null row; Id > 0 means an existing row and
        // needs "Duzenle", while Id 0 needs "Ekle".
        if (kind == "slaughter-parameters") { if (input.Items is not { Length: 1 } || input.Items[0] is null) throw new ArgumentException("Parametre kaydı tek satır olmalıdır."); await Demand(mode, input.Items[0].Id > 0 ? "Duzenle" : "Ekle", ct); }
        else { await Demand(mode, "Ekle", ct); await Demand(mode, "Duzenle", ct); }
        // Checked after the permission checks, so a changed session with missing rights still
        // yields 403.
        if (Demo || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.", 409);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The store's saved ids are returned to the client wrapped as { ids }.
        var ids = await Store(c).Save(mode, input, ct);
        return new { ids };
    }

    internal async Task<object> Delete(string kind, SectoralDefinitionDelete input, CancellationToken ct)
    {
        var mode = SectoralDefinitions.Mode(kind);
        await Demand(mode, "Oku", ct);
        await Demand(mode, "Cikar", ct);
        if (Demo || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.", 409);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c).Delete(mode, input, ct);
    }
}

static class SectoralDefinitionEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The kind comes from the route; POST bodies bind to the batch or delete records.
        app.MapGet("/api/sectoral/definitions/{kind}", static async (string kind, SectoralDefinitionService s, CancellationToken ct) => await Result(() => s.List(kind, ct)));
        app.MapPost("/api/sectoral/definitions/{kind}/batch", static async (string kind, SectoralDefinitionBatch input, SectoralDefinitionService s, CancellationToken ct) => await Result(() => s.Save(kind, input, ct)));
        app.MapPost("/api/sectoral/definitions/{kind}/delete", static async (string kind, SectoralDefinitionDelete input, SectoralDefinitionService s, CancellationToken ct) => await Result(() => s.Delete(kind, input, ct)));
    }

    /// <summary>
    /// Serializes results with ErpDecimalJson.Api. CardRuleException keeps its own status, argument
    /// and overflow errors give 400, denied access gives 403, a missing company gives 409 and SQL
    /// errors give 503 with the SQL error number. Any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (CardRuleException x) { return Results.Problem(statusCode: x.Status, detail: x.Message); }
        catch (ArgumentException x) { return Results.Problem(statusCode: 400, detail: x.Message); }
        catch (OverflowException) { return Results.Problem(statusCode: 400, detail: "Sayısal değer ERP aralığını aşıyor."); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Sektörel işlem için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException x) { return Results.Problem(statusCode: 503, detail: $"Web App · Sektörel işlem tamamlanamadı (SQL {x.Number}). İşlem geri alındı."); }
    }
}
