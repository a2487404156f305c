/*
 * Serves a sales campaign module over HTTP. Each route hands its request to SalesCampaignService,
 * which checks permissions and opens a company database connection. It then builds a
 * SalesCampaignStore scoped to the user's customer access and department and returns an anonymous
 * object, which Run sends as 200 or turns into a problem response. In demo mode, reads return
 * empty data and writes are refused. Every service method calls Demand before Store, so the menu's
 * user, company and department are loaded before the store reads them.
 */
namespace BrivoVel.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Routing;
using BrivoVel.Application;
using System.Data;

/// <summary>
/// Id and Version are passed unchanged to the store's Mutate; Action must be delete, approve or
/// unapprove, which SalesCampaignService.Action checks.
/// </summary>
sealed record SalesCampaignAction(int Id, string Version, string Action);

internal sealed class SalesCampaignService
{
    FormMenu menu; ErpIdentityService identities; ErpDatabaseSettings settings; Microsoft.Extensions.Configuration.IConfiguration config;
    /// <summary>
    /// Program code passed to every customer permission and access lookup.
    /// </summary>
    const string Program = "2-1-10";
    public SalesCampaignService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
    { this.menu = menu; this.identities = identities; this.settings = settings; this.config = config; }
    /// <summary>
    /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is
    /// true; a missing key reads as false.
    /// </summary>
    bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// In demo mode only "Oku" is granted, with no menu load or database call. Otherwise the menu
    /// is loaded and company access is checked; if access fails this throws instead of returning
    /// false.
    /// </summary>
    async Task<bool> Permission(string operation, CancellationToken ct)
    { if (Demo) return operation == "Oku"; await menu.YukleAsync(ct); if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct)) throw new ErpAccessDeniedException(); return await identities.CustomerPermission(menu.AktifKullanici, operation, ct, Program); }
    /// <summary>
    /// Both read permission and the requested operation are required, so "Oku" is checked twice.
    /// </summary>
    async Task Demand(string operation, CancellationToken ct) { if (!await Permission("Oku", ct) || !await Permission(operation, ct)) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Read-only stores keep the menu's active department as it is.
    /// </summary>
    async Task<SalesCampaignStore> Store(SqlConnection c, CancellationToken ct, bool writing = false)
    { var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program); var department = menu.BolumNo;
      // When writing, the company's departments are limited to those the user may use, or all of
      // them for an admin. If the active department is not among them, the first allowed code in
      // BolumKodu order is used: active "03" with allowed {"01","02"} becomes "01". With none
      // allowed this fails with 403.
      if (writing) { var rows = await SqlRowReader.Read(c, null, "SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo)); var allowed = rows.Select(r => Convert.ToString(r["BolumKodu"])!).Where(code => menu.AktifKullanici.Admin || access.Departments.Contains(code)).ToArray(); if (!allowed.Contains(department)) department = allowed.FirstOrDefault(); if (department is null) throw new CardRuleException("Şirket bölüm yetkiniz yok veya aktif bölüm tanımlanmamış.", 403); }
      return new SalesCampaignStore(c, menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, settings.CommandTimeoutSeconds, access, department); }
    /// <summary>
    /// Group names are the distinct, sorted GRUPADI values, with null read as "". In demo mode
    /// every permission flag is false, and seriesNo is granted only to admins.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    { await Demand("Oku", ct); var rows = new List<Dictionary<string,object?>>(); if (!Demo) { await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); rows = await store.List(ct); } var groups = rows.Select(r => Convert.ToString(r["GRUPADI"]) ?? "").Distinct().Order().ToArray(); return new { rows, groups, demo = Demo, permissions = new { create = !Demo && await Permission("Ekle", ct), edit = !Demo && await Permission("Duzenle", ct), delete = !Demo && await Permission("Cikar", ct), seriesNo = !Demo && menu.AktifKullanici.Admin } }; }
    /// <summary>
    /// Decimals become invariant-culture strings that keep their scale, so 1234.50m is sent as
    /// "1234.50"; all other values pass through unchanged.
    /// </summary>
    static Dictionary<string, object?> Exact(Dictionary<string, object?> row) => row.ToDictionary(p => p.Key, p => p.Value is decimal d ? (object)d.ToString(System.Globalization.CultureInfo.InvariantCulture) : p.Value);
    /// <summary>
    /// The graph is read inside a serializable transaction, committed only after the read, so
    /// header, lines and quotas come from one consistent state. Customers and alternatives are
    /// returned without Exact.
    /// </summary>
    internal async Task<object> Open(int id, CancellationToken ct)
    { await Demand("Oku", ct); if (Demo) throw new CardRuleException("Örnek ortamda kampanya kaydı bulunmuyor.", 404); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await using var tx = c.BeginTransaction(IsolationLevel.Serializable); var store = await Store(c, ct); var graph = await store.Open(id, tx, ct); await tx.CommitAsync(ct); return new { header = Exact(graph.Header), lines = graph.Lines.Select(Exact), graph.Customers, graph.Alternatives, quotas = graph.Quotas.Select(Exact), version = graph.Version }; }
    /// <summary>
    /// Id 0 means create and needs "Ekle"; any other Id needs "Duzenle". After saving, Open reloads
    /// the record, which runs Demand again on a new connection.
    /// </summary>
    internal async Task<object> Save(SalesCampaignInput input, CancellationToken ct)
    { await Demand(input.Id == 0 ? "Ekle" : "Duzenle", ct); if (Demo) throw new CardRuleException("Örnek ortamda kayıt kapalıdır.", 409); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct, true); var id = await store.Save(input, ct); return await Open(id, ct); }
    /// <summary>
    /// The action name is validated before any permission check. Delete needs "Cikar", while
    /// approve and unapprove need only read access and an admin user. In demo mode, approve is
    /// denied as 403 before the 409 demo check is reached.
    /// </summary>
    internal async Task<object> Action(SalesCampaignAction input, CancellationToken ct)
    { if (input.Action is not ("delete" or "approve" or "unapprove")) throw new CardRuleException("Kampanya işlemi geçersiz.", 400); await Demand(input.Action == "delete" ? "Cikar" : "Oku", ct); if (input.Action != "delete" && (Demo || !menu.AktifKullanici.Admin)) throw new ErpAccessDeniedException(); if (Demo) throw new CardRuleException("Örnek ortamda kayıt kapalıdır.", 409); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); await store.Mutate(input.Id, input.Version, input.Action, ct); return new { input.Id }; }
    /// <summary>
    /// A null search or group is replaced by "" before the store is queried.
    /// </summary>
    internal async Task<object> Cards(string kind, string search, int field, string group, CancellationToken ct) { await Demand("Oku", ct); if (Demo) return new { rows = Array.Empty<object?>() }; await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); var rows = await store.Cards(kind, search ?? "", field, group ?? "", ct); return new { rows = rows.Select(Exact) }; }
    internal async Task<object> Groups(int field, CancellationToken ct) { await Demand("Oku", ct); if (Demo) return new { rows = Array.Empty<object?>() }; await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); return new { rows = await store.Groups(field, ct) }; }
    internal async Task<object> Quotas(int id, DateTime from, DateTime to, CancellationToken ct) { await Demand("Oku", ct); if (Demo) return new { rows = Array.Empty<object?>() }; await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store = await Store(c, ct); return new { rows = (await store.Quotas(id, from, to, ct)).Select(Exact) }; }
    /// <summary>
    /// Totals touches no database, so it also works in demo mode, where "Oku" is always granted.
    /// </summary>
    internal async Task<object> Totals(SalesCampaignInput input, CancellationToken ct) { await Demand("Oku", ct); return SalesCampaignRules.Calculate(input); }
}

internal static class SalesCampaignEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/sales-campaigns", (SalesCampaignService s, CancellationToken ct) => Run(() => s.List(ct)));
        // The int constraint keeps non-numeric segments such as "cards" from binding to this
        // route.
        app.MapGet("/api/sales-campaigns/{id:int}", (int id, SalesCampaignService s, CancellationToken ct) => Run(() => s.Open(id, ct)));
        app.MapGet("/api/sales-campaigns/cards", (string kind, string? search, int field, string? group, SalesCampaignService s, CancellationToken ct) => Run(() => s.Cards(kind, search, field, group, ct)));
        app.MapGet("/api/sales-campaigns/groups", (int field, SalesCampaignService s, CancellationToken ct) => Run(() => s.Groups(field, ct)));
        app.MapGet("/api/sales-campaigns/quotas", (int id, DateTime from, DateTime to, SalesCampaignService s, CancellationToken ct) => Run(() => s.Quotas(id, from, to, ct)));
        app.MapPost("/api/sales-campaigns/save", (SalesCampaignInput input, SalesCampaignService s, CancellationToken ct) => Run(() => s.Save(input, ct)));
        app.MapPost("/api/sales-campaigns/action", (SalesCampaignAction input, SalesCampaignService s, CancellationToken ct) => Run(() => s.Action(input, ct)));
        app.MapPost("/api/sales-campaigns/totals", (SalesCampaignInput input, SalesCampaignService s, CancellationToken ct) => Run(() => s.Totals(input, ct)));
    }
    /// <summary>
    /// Known exceptions map to fixed statuses: a rule's own status, 403 for denied access, 409 for
    /// no company, 400 for overflow and 503 for SQL errors. Any other exception propagates.
    /// </summary>
    static async Task<IResult> Run(Func<Task<object>> action)
    { try { return Results.Ok(await action()); } catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); } catch (ErpAccessDeniedException) { return Results.Problem(title: "Kampanya işlemi veya bağlı kayıtlara erişim için yetkiniz bulunmuyor.", statusCode: 403); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); } catch (OverflowException) { return Results.Problem(title: "Kampanya tutarı hesaplama sınırını aşıyor.", statusCode: 400); } catch (SqlException) { return Results.Problem(title: "Kampanya işlemi tamamlanamadı. Değişiklikler uygulanmadı.", statusCode: 503); } }
}
