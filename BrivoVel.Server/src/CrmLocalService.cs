/*
 * Serves the CRM record kinds (meetings, actions, support, calls and others) as minimal API
 * endpoints. Each call first checks a permission with CrmAccess, using the code from
 * CrmLocalRecords.Code(kind) and an action such as "Oku", "Ekle", "Duzenle" or "Cikar". It then
 * opens a new company connection from FormMenu, wraps it in a CrmLocalStore scoped to the allowed
 * customers, and disposes it in a finally block. "meeting-actions" means actions opened under a
 * meeting and is checked against code "26-1-2" with "Oku". Result turns each return value into
 * JSON and each known exception into an HTTP status.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class CrmLocalService
{
    /// <summary>
    /// menu supplies the company number, the connection factory and the current user.
    /// </summary>
    private readonly FormMenu menu;
    private readonly CrmAccess access;
    private readonly ErpDatabaseSettings settings;
    private readonly IWebHostEnvironment environment;
    public CrmLocalService(FormMenu menu, CrmAccess access, ErpDatabaseSettings settings, IWebHostEnvironment environment)
    {
        this.menu = menu;
        this.access = access;
        this.settings = settings;
        this.environment = environment;
    }
    /// <summary>
    /// Meetings, actions and support use the scoped customer set; every other kind uses
    /// access.Customers.
    /// </summary>
    private Task<CustomerAccess> Customers(string kind, CancellationToken ct) => kind is "meetings" or "actions" or "support" ? access.ScopedCustomers(ct) : access.Customers(ct);

    /// <summary>
    /// A new store is built per opened connection and uses the configured command timeout.
    /// </summary>
    private CrmLocalStore Store(SqlConnection c, CustomerAccess customerAccess) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds, customerAccess);

    internal async Task<object> List(string kind, CrmLocalQuery query, CancellationToken ct)
    {
        await access.Demand(CrmLocalRecords.Code(kind), "Oku", ct);
        // The catalog is read from disk on every call, and Single throws if there is no entry or
        // more than one for kind, an exception Result does not catch.
        using var catalog = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(environment.ContentRootPath, "Configuration", "crm-catalog.json"), ct));
        // Clone is needed because the JsonDocument is disposed when the method returns, while the
        // element is still returned.
        var row = catalog.RootElement.GetProperty("catalog").EnumerateArray().Single(m => m.GetProperty("kind").GetString() == kind).Clone();
        var rows = new List<Dictionary<string, object?>>();
        // In demo mode no database is touched and rows stays empty.
        if (!access.Demo) { var customerAccess = await Customers(kind, ct); var c = menu.SirketBaglantisiOlustur(); try { await c.OpenAsync(ct); rows = await Store(c, customerAccess).List(kind, ct); } finally { await c.DisposeAsync(); } }
        // Type and creator choices are collected before the date filter, so they list values from
        // all loaded actions.
        var types = kind == "actions" ? rows.Select(r => Convert.ToString(r["AksiyonTipi"])).Where(s => !string.IsNullOrEmpty(s)).Distinct().Order().ToArray() : [];
        var creators = kind == "actions" ? rows.Select(r => Convert.ToString(r["Olusturan"])).Where(s => !string.IsNullOrEmpty(s)).Distinct().Order().ToArray() : [];
        if (kind == "actions")
        {
            // With no dates given, the range runs from the first of the current month through
            // today.
            var from = query.From?.Date ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            var to = query.To?.Date ?? DateTime.Today;
            // to equal to DateTime.MaxValue.Date is refused because adding one day to it would
            // overflow.
            if (to < from || to >= DateTime.MaxValue.Date) throw new ArgumentException("Tarih aralığı geçersiz.");
            var end = to.AddDays(1);
            // The end is exclusive at the day after to, so the whole last day counts; rows whose
            // Tarih is not a DateTime are dropped, and a missing or non-positive Parent skips the
            // meeting filter.
            rows = rows.Where(r => r["Tarih"] is DateTime at && at >= from && at < end).Where(r => string.IsNullOrEmpty(query.Type) || Equals(r["AksiyonTipi"], query.Type)).Where(r => string.IsNullOrEmpty(query.Creator) || Equals(r["Olusturan"], query.Creator)).Where(r => !query.Parent.HasValue || query.Parent.Value <= 0 || Convert.ToInt32(r["CrmGorusmeId"]) == query.Parent.Value).ToList();
        }
        // Actions join the non-blank latitude and longitude with ", ", so "40.1" and an empty
        // longitude give "40.1".
        foreach (var r in rows) if (kind is "actions" or "meetings") r["Konum"] = kind == "meetings" ? CrmLocalRecords.MeetingLocation(r.GetValueOrDefault("KonumLat"), r.GetValueOrDefault("KonumLan")) : string.Join(", ", new[] { Convert.ToString(r.GetValueOrDefault("KonumLat")), Convert.ToString(r.GetValueOrDefault("KonumLan")) }.Where(s => !string.IsNullOrWhiteSpace(s)));
        // Zero or missing satisfaction scores are left out, so avgSatisfaction is null when no row
        // has a positive score.
        var rate = rows.Select(r => Convert.ToDecimal(r.GetValueOrDefault("GorusmeMemnuniyeti") ?? 0)).Where(n => n > 0).ToArray();
        // Calls can never be added or updated here and may be deleted only by an admin;
        // distinctCustomers counts only positive CariId values.
        return new { catalog = row, rows = rows.Select(r => CardRecordValues.GridRow(r, "Id")).ToArray(), types, creators, create = kind is "meetings" or "support" && !access.Demo && menu.AktifKullanici?.Admin == true, scope = access.Scope, demo = access.Demo, permissions = new { call = kind == "meetings", writes = kind != "calls" && await access.Allowed(CrmLocalRecords.Code(kind), "Ekle", ct), update = kind != "calls" && await access.Allowed(CrmLocalRecords.Code(kind), "Duzenle", ct), delete = await access.Allowed(CrmLocalRecords.Code(kind), "Cikar", ct) && (kind != "calls" || menu.AktifKullanici?.Admin == true) }, summary = new { totalCount = rows.Count, today = rows.Count(r => r.GetValueOrDefault("Tarih") is DateTime on && on.Date == DateTime.Today), distinctCustomers = rows.Select(r => Convert.ToInt32(r.GetValueOrDefault("CariId")) > 0 ? r["CariId"] : null).Where(v => v != null).Distinct().Count(), avgSatisfaction = rate.Length == 0 ? null : (decimal?)rate.Average() }, notice = access.Demo ? "Örnek ortam · Gerçek ERP kayıtları değiştirilmez." : "" };
    }

    internal async Task<object> Card(string kind, int id, CancellationToken ct)
    {
        bool child = kind == "meeting-actions"; if (child) kind = "actions";
        string code = child ? "26-1-2" : CrmLocalRecords.Code(kind);
        // A child card always needs "Oku"; otherwise id 0 means a new card and needs "Ekle". Demo
        // mode gives 403.
        await access.Demand(code, child ? "Oku" : id == 0 ? "Ekle" : "Oku", ct); if (access.Demo) throw new ErpAccessDeniedException();
        var customerAccess = await Customers(kind, ct);
        var c = menu.SirketBaglantisiOlustur();
        // readOnly is never set for child cards; otherwise it reflects whether the user may add
        // (id 0) or edit.
        try { await c.OpenAsync(ct); var data = await Store(c, customerAccess).Card(kind, id, ct, child); var scope = access.Scope; bool readOnly = !child && !await access.Allowed(code, id == 0 ? "Ekle" : "Duzenle", ct); return new { data, scope, readOnly }; } finally { await c.DisposeAsync(); }
    }

    internal async Task<object> Save(string kind, CrmSave input, CancellationToken ct)
    {
        bool child = kind == "meeting-actions"; if (child) kind = "actions";
        string code = child ? "26-1-2" : CrmLocalRecords.Code(kind);
        // The client's scope is passed to access.Write for checking before anything is written.
        await access.Write(code, child ? "Oku" : input.Id == 0 ? "Ekle" : "Duzenle", input.Scope, ct);
        var customers = await Customers(kind, ct);
        var c = menu.SirketBaglantisiOlustur();
        try { await c.OpenAsync(ct); int id = await Store(c, customers).Save(kind, input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct); return new { id }; } finally { await c.DisposeAsync(); }
    }

    internal async Task<object> Command(string kind, string command, CrmLocalCommand input, CancellationToken ct)
    {
        bool child = kind == "meeting-actions"; if (child) kind = "actions";
        // A meeting status change or any child command needs only "Oku"; otherwise delete needs
        // "Cikar", message needs "Ekle" and anything else needs "Duzenle".
        string code = child ? "26-1-2" : CrmLocalRecords.Code(kind); await access.Write(code, child ? "Oku" : kind == "meetings" && command == "status" ? "Oku" : command == "delete" ? "Cikar" : command == "message" ? "Ekle" : "Duzenle", input.Scope, ct);
        // On top of the permission check, commands on calls are allowed only for an admin.
        if (kind == "calls" && menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException();
        var customers = await Customers(kind, ct);
        var c = menu.SirketBaglantisiOlustur();
        try { await c.OpenAsync(ct); await Store(c, customers).Command(kind, command, new CrmCommand(input.Id, input.Version, input.Scope), menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct, input.Text, child); return new { saved = true }; } finally { await c.DisposeAsync(); }
    }

    internal async Task<object> MeetingCustomers(string search, CancellationToken ct, string kind = "meetings")
    {
        // Only meetings and support may look up customers; demo mode returns an empty list.
        if (kind is not ("meetings" or "support")) throw new ArgumentException("CRM cari seçim türü geçersiz.");
        await access.Demand(CrmLocalRecords.Code(kind), "Oku", ct); if (access.Demo) return new { rows = Array.Empty<object>() };
        var scope = await access.ScopedCustomers(ct); var c = menu.SirketBaglantisiOlustur(); try { await c.OpenAsync(ct); return new { rows = await CustomerLookupReader.ReadCards(c, menu.SirketNo, scope, search, settings.CommandTimeoutSeconds, ct, false) }; } finally { await c.DisposeAsync(); }
    }

    internal static void Map(WebApplication app)
    {
        MapCustomerConversion(app);
        // The map frame is passed as a delegate so it is resolved only when map settings exist.
        app.MapGet("/api/crm/meetings/{id:int}/location", async (int id, HttpContext context, CrmLocalService s, IErpEditionLicense edition, WebMapFrameHost frames, CancellationToken ct) => { context.Response.Headers.CacheControl = "no-store"; return await Result(() => s.MeetingLocation(id, edition, () => frames.ForRequest(context.Request), ct)); });
        app.MapPost("/api/crm/meetings/location", async (CrmMeetingLocationSave input, CrmLocalService s, IErpEditionLicense edition, CancellationToken ct) => await Result(() => s.SaveMeetingLocation(input, edition, ct)));
        app.MapGet("/api/crm/meeting-customers", async (string? search, string? kind, CrmLocalService s, CancellationToken ct) => await Result(() => s.MeetingCustomers(search ?? string.Empty, ct, kind ?? "meetings")));
        app.MapGet("/api/crm/local/{kind}", async (string kind, [Microsoft.AspNetCore.Http.AsParameters] CrmLocalQuery query, CrmLocalService s, CancellationToken ct) => await Result(() => s.List(kind, query, ct)));
        app.MapGet("/api/crm/local/{kind}/{id:int}", async (string kind, int id, CrmLocalService s, CancellationToken ct) => await Result(() => s.Card(kind, id, ct)));
        app.MapPost("/api/crm/local/{kind}", async (string kind, CrmSave input, CrmLocalService s, CancellationToken ct) => await Result(() => s.Save(kind, input, ct)));
        app.MapPost("/api/crm/local/{kind}/{command}", async (string kind, string command, CrmLocalCommand input, CrmLocalService s, CancellationToken ct) => await Result(() => s.Command(kind, command, input, ct)));
    }

    /// <summary>
    /// Exceptions not listed below are not caught here and pass on to the host.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> work)
    {
        try { return Results.Json(await work(), ErpDecimalJson.Api); }
        catch (CardRuleException exception) when (exception.Warnings.Count > 0) { return Results.Json(new { message = exception.Message, warnings = exception.Warnings }, statusCode: exception.Status); }
        catch (CardRuleException exception) { return Results.Problem(statusCode: exception.Status, detail: exception.Message); }
        catch (ArgumentException exception) { return Results.Problem(statusCode: 400, detail: exception.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "CRM kaydı veya işlem yetkisi bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException exception) { return Results.Problem(statusCode: 503, detail: $"Web App · CRM işlemi tamamlanamadı (SQL {exception.Number})."); }
    }

    private async Task<CustomerAccess> MapAccess(IErpEditionLicense edition, bool write, string? scope, CancellationToken ct)
    {
        // Reading and saving a location both need "Duzenle" on "26-1-2"; saving also checks the
        // client's scope, with null treated as an empty string.
        if (write) await access.Write("26-1-2", "Duzenle", scope ?? string.Empty, ct); else await access.Demand("26-1-2", "Duzenle", ct);
        if (access.Demo) throw new CardRuleException("Örnek ortamda gerçek görüşme konumu açılamaz.", 409);
        // Demo mode gives 409 before the edition check, and a non-Professional edition gives 403.
        if (!edition.Professional()) throw new CardRuleException("Harita özellikleri Professional sürüm gerektirir.", 403);
        return await access.ScopedCustomers(ct);
    }
    internal async Task<object> MeetingLocation(int id, IErpEditionLicense edition, Func<string> resolveFrame, CancellationToken ct)
    {
        var customers = await MapAccess(edition, false, null, ct); var c = menu.SirketBaglantisiOlustur(); object? point;
        try
        {
            await c.OpenAsync(ct); point = await Store(c, customers).MeetingLocation(id, ct);
            // mapSite stays empty when the company has no map settings.
            var mapSettings = await ErpMapCompanySettings.Read(menu, settings, ct); var mapSite = mapSettings.Length > 0 ? resolveFrame() : string.Empty;
            return new { point, scope = access.Scope, mapSettings, mapSite };
        }
        finally { await c.DisposeAsync(); }
    }
    internal async Task<object> SaveMeetingLocation(CrmMeetingLocationSave input, IErpEditionLicense edition, CancellationToken ct)
    {
        var customers = await MapAccess(edition, true, input.Scope, ct); var c = menu.SirketBaglantisiOlustur();
        try { await c.OpenAsync(ct); bool saved = await Store(c, customers).SaveMeetingLocation(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct); return new { saved }; }
        finally { await c.DisposeAsync(); }
    }
}
