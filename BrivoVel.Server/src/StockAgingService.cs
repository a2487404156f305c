/*
 * Serves a stock aging report and a report-designer workspace over HTTP. Options and Report first
 * check demo mode, then get the user's access under a permission code from the stock status
 * service and pass it to the store that loads the data. Workspace calls build a SHA-256 scope from
 * the company, the user and the access lists, and reject any session or request whose stored or
 * sent scope differs from a freshly computed one. Every workspace route is mapped twice, once
 * under the aging prefix and once under the serial prefix, and Result turns known exceptions into
 * HTTP status codes.
 */
using System.Data;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;
using System.Security.Cryptography;
using System.IO;

namespace BrivoVel.Server;
internal sealed partial class StockAgingService
{
    private readonly FormMenu _menu;
    private readonly ErpDatabaseSettings _settings;
    private readonly IConfiguration _config;
    private readonly StockStatusService _stock;
    private readonly StockStatusStore _store;
    public StockAgingService(FormMenu menu, ErpDatabaseSettings settings, IConfiguration config, StockStatusService stock, StockStatusStore store)
    {
        (_menu, _settings, _config, _stock, _store) = (menu, settings, config, stock, store);
    }
    /// <summary>
    /// Demo mode is on when the ERP settings are not configured or when Platform:ForceDemo is true,
    /// so a configured site can still be forced into demo.
    /// </summary>
    private bool Demo => !_settings.Configured || _config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// When hide is true, monetary fields are dropped entirely rather than sent as blank columns.
    /// Width depends on the field: "Durum" gets 350, "Stok Adı" gets 270, any field starting with
    /// "Ortalama" gets 230, and every other field gets 160.
    /// </summary>
    internal static object[] Columns(bool hide) => StockAgingRules.Fields.Where(f => !hide || !StockAgingRules.Monetary.Contains(f)).Select(f =>
        new { key = f, label = f, type = StockAgingRules.Numeric.Contains(f) ? "number" : StockAgingRules.Dates.Contains(f) ? "date" : "text",
            width = f == "Durum" ? 350 : f == "Stok Adı" ? 270 : f.StartsWith("Ortalama") ? 230 : 160, visible = true, resizable = true }).ToArray<object>();

    internal async Task<object> Options(CancellationToken ct)
    {
        var today = DateOnly.FromDateTime(DateTime.Today);
        // In demo mode nothing is read. The response has every column, empty rows and templates,
        // and a default range from 1 January of this year to today.
        if (Demo) return new { columns = Columns(false), defaults = new { from = new DateOnly(today.Year, 1, 1), to = today, rows = Array.Empty<object>(), templates = Array.Empty<object>() }, simulated = true,
            scope = "Örnek ortamda gerçek stok yaşlandırma raporu üretilmez." };
        var (access, _, hide, current) = await _stock.Access(ct, "1-3-14");
        var data = await _store.Options(access, ct);
        // averageLimit is null whenever monetary fields are hidden, so users without cost
        // visibility never get the value returned as current. In this branch, from sits beside
        // defaults instead of inside it.
        return new { columns = Columns(hide), defaults = data, from = new DateOnly(today.Year, 1, 1), simulated = false, averageLimit = hide ? null : (decimal?)current,
            scope = "Dönem tüketimi · FIFO maliyet · Valör en fazla 1.095 gün üzerinden hesaplanır." };
    }
    internal async Task<object> Report(StockStatusFilter f, CancellationToken ct)
    {
        // The filter is validated before the demo check and before any access lookup.
        StockStatusRules.Validate(f);
        if (Demo) throw new CardRuleException("Örnek ortamda gerçek stok yaşlandırma raporu üretilemez.");
        var (access, _, hide, current) = await _stock.Access(ct, "1-3-14");
        // The result of FiiliGercekBelgeYapisiAsync is awaited before Aging is called, and both
        // share the same access, hide flag and current value.
        var rows = await _store.Aging(f, access, await _menu.FiiliGercekBelgeYapisiAsync(ct), hide, current, ct);
        return new { rows, count = rows.Count, filter = f, simulated = false, generatedAt = DateTime.Now,
            scope = "Rapor salt okunurdur. Çoklu ambar seçiminde FIFO, ERP gibi tüm yetkili ambarlardan hesaplanır." };
    }
    private async Task<(AccountingVoucherContext Context, string Scope, bool Hide)> WorkspaceAccess(CancellationToken ct, bool serial = false)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda rapor çalışma alanı açılamaz.");
        // Serial workspaces check permission "1-3-15", while aging workspaces check "1-3-14".
        var (access, _, hide, _) = await _stock.Access(ct, serial ? "1-3-15" : "1-3-14");
        var user = _menu.AktifKullanici;
        var context = new AccountingVoucherContext(_menu.SirketNo, _menu.AktifSirket.Id, user.Id, user.DisplayName,
            access, false, false, false, false, null, false);
        // The lists are sorted before hashing, so the same permissions in a different order give
        // the same scope. Any change to company, user, hide flag or access lists gives a different
        // hex string, and earlier sessions then fail validation.
        var scope = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            context.Company, context.CompanyId, context.UserId, hide,
            access.Unrestricted, Codes = access.Codes.Order(), Departments = access.Departments.Order(),
            Hidden = access.HiddenTypes.Order()
        })));
        return (context, scope, hide);
    }
    internal async Task<WebReportDesignSession> Session(Guid id, WebReportDesignerHost host, CancellationToken ct, bool serial = false)
    {
        var s = host.Session(id);
        // The kind check stops a serial session from being used through the aging routes, and the
        // reverse.
        if (s.Kind != (serial ? "accounting-stock-serial" : "accounting-stock-aging")) throw new ErpAccessDeniedException();
        var expected = await WorkspaceAccess(ct, serial);
        // The session is accepted only if all four stored values equal those computed now for the
        // calling user.
        if (s.UserId != expected.Context.UserId || s.CompanyId != expected.Context.CompanyId
            || s.Company != expected.Context.Company || s.ReportScope != expected.Scope) throw new ErpAccessDeniedException();
        return s;
    }
    /// <summary>
    /// The only difference between the serial and aging stores built here is the report title.
    /// </summary>
    private AccountingReportLegacyStore LegacyStore(SqlConnection c, AccountingVoucherContext context, bool serial = false) =>
        new(c, context, _settings.CommandTimeoutSeconds, 1, serial ? "Serili stok" : "Stok yaşlandırma", 4, 99);
    internal async Task<object> LegacyLayouts(CancellationToken ct, bool serial = false)
    {
        var expected = await WorkspaceAccess(ct, serial);
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { scope = expected.Scope, notice = LegacyNotice,
            layouts = await LegacyStore(c, expected.Context, serial).List(ct) };
    }

    private const string LegacyNotice = "ERP düzenleri Modul=4/Tur=99 raporları arasında ortaktır. Kaydetme, silme ve öndeğer işlemleri ortak ERP düzenlerini etkiler.";

    internal async Task<object> LegacyMutate(AccountingLegacyDefault f, bool delete, CancellationToken ct, bool serial = false)
    {
        var expected = await WorkspaceAccess(ct, serial);
        // The scope sent by the client must match before anything is changed. The store then gets
        // the context's Scope value instead of the hash.
        if (f.Scope != expected.Scope) throw new ErpAccessDeniedException();
        using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The delete flag selects between Delete and SetDefault. Both calls use the same store and
        // the same rewritten scope.
        if (delete) await LegacyStore(c, expected.Context, serial).Delete(f with { Scope = expected.Context.Scope }, ct);
        else await LegacyStore(c, expected.Context, serial).SetDefault(f with { Scope = expected.Context.Scope }, ct);
        return new { saved = true };
    }

    internal async Task<object> LegacySave(AccountingLegacySave f, WebReportDesignerHost host, CancellationToken ct, bool serial = false)
    {
        // The session is checked first, and then the scope the client sent is compared again. A
        // valid session alone is not enough to save.
        var session = await Session(f.SessionId, host, ct, serial);
        var expected = await WorkspaceAccess(ct, serial);
        if (f.Scope != expected.Scope) throw new ErpAccessDeniedException();
        // Reading and saving the draft run under the host's layout-save lock for this session id.
        return await host.WithLayoutSaveLock<object>(f.SessionId, async () =>
        {
            var pivot = Path.Combine(session.Directory, "pivot-draft.xml");
            // This ArgumentException reaches Result as a 400 response when no pivot draft has been
            // prepared yet.
            if (!File.Exists(pivot)) throw new ArgumentException("Önce çalışma alanında pivot düzenini hazırlayın.");
            var bytes = await File.ReadAllBytesAsync(pivot, ct);
            // The draft bytes are checked by the shared pivot policy before they are written to
            // the ERP layout store.
            Quantum.Shared.PivotXmlPolicy.Validate(bytes);
            using var c = _menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            return new { legacyLayoutId = await LegacyStore(c, expected.Context, serial).Save(f with { Scope = expected.Context.Scope }, bytes, ct) };
        }, ct);
    }
}
internal static class StockAgingEndpoints
{
    internal static void Map(WebApplication app)
    {
        MapWorkspace(app);
        app.MapGet("/api/stock-aging/options", (StockAgingService s, CancellationToken ct) => Result(() => s.Options(ct)));
        app.MapPost("/api/stock-aging", (StockStatusFilter f, StockAgingService s, CancellationToken ct) => Result(() => s.Report(f, ct)));
    }
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        // ArgumentException maps to 400, and CardRuleException uses its own status. Access denial
        // maps to 403, a missing company selection to 409, and SQL failures to 503 with the SQL
        // error number. Any other exception is not caught here.
        try { return Results.Ok(await action()); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(title: null, type: null, statusCode: e.Status, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: null, type: null, statusCode: 403, detail: "Stok yaşlandırma raporu, malzeme veya şirket için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: null, type: null, statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException e) { return Results.Problem(title: null, type: null, statusCode: 503, detail: $"Stok yaşlandırma raporu okunamadı (SQL {e.Number}). Kısmi rapor oluşturulmadı."); }
    }

    private static void MapWorkspace(WebApplication app)
    {
        // Each lambda captures the serial value of its own iteration, because foreach gives every
        // iteration a new variable.
        foreach (var serial in new[] { false, true })
        {
            var prefix = serial ? "/api/stock-serial" : "/api/stock-aging";
            app.MapPost(prefix + "/workspace", (StockAgingWorkspaceOpen f, StockAgingService s, WebReportDesignerHost host, CancellationToken ct) =>
                Result(() => s.Workspace(f, host, ct, serial)));
            app.MapPost(prefix + "/runtime/{id:guid}/close", (Guid id, StockAgingService s, WebReportDesignerHost host, CancellationToken ct) =>
                Result(async () => { await s.Session(id, host, ct, serial); host.Close(id); return new { closed = true }; }));
            app.MapMethods(prefix + "/runtime/{id:guid}/{**resource}", new[] { "GET", "POST" }, async (
                Guid id, string resource, HttpContext context, StockAgingService s,
                WebReportDesignerHost host, CancellationToken ct) =>
            {
                // Proxy writes the response itself, so Results.Empty is returned afterwards. Only
                // card-rule and access-denied exceptions become problem responses here. The base
                // path passed in is this prefix plus the session id.
                try { var session = await s.Session(id, host, ct, serial); await host.Proxy(session, resource, context, ct, prefix + "/runtime/" + id + "/"); return Results.Empty; }
                catch (CardRuleException e) { return Results.Problem(title: null, type: null, statusCode: e.Status, detail: e.Message); }
                catch (ErpAccessDeniedException) { return Results.Problem(title: null, type: null, statusCode: 403, detail: "Rapor çalışma alanına erişim yetkiniz yok."); }
            });

            app.MapGet(prefix + "/legacy", (StockAgingService s, CancellationToken ct) =>
                Result(() => s.LegacyLayouts(ct, serial)));
            app.MapPost(prefix + "/legacy/default", (AccountingLegacyDefault f, StockAgingService s, CancellationToken ct) =>
                Result(() => s.LegacyMutate(f, false, ct, serial)));
            app.MapPost(prefix + "/legacy/delete", (AccountingLegacyDefault f, StockAgingService s, CancellationToken ct) =>
                Result(() => s.LegacyMutate(f, true, ct, serial)));
            app.MapPost(prefix + "/legacy/save", (AccountingLegacySave f, StockAgingService s, WebReportDesignerHost host, CancellationToken ct) =>
                Result(() => s.LegacySave(f, host, ct, serial)));
        }
    }
}

/// <summary>
/// LegacyLayoutId defaults to 0, and both MaterialIds and RowIds may be null when the client leaves
/// them out.
/// </summary>
internal sealed record StockAgingWorkspaceOpen(StockStatusFilter Filter, int LegacyLayoutId = 0,
    int[]? MaterialIds = null, string[]? RowIds = null);
