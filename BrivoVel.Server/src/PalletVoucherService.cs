/*
 * Serves the pallet voucher HTTP API: PalletVoucherEndpoints maps each route to a
 * PalletVoucherService method and turns its result or exception into JSON or a problem response.
 * Each route that reaches the store first passes Access, which loads the menu state, checks
 * company use and one operation's permission, and builds the BankContext. It then opens a company
 * connection and hands the work to a PalletVoucherStore. Next-number, save and command calls also
 * compare the client's scope string with the current user and company. Department names and
 * existence checks come from a separate system connection.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class PalletVoucherService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config)
{
    /// <summary>
    /// Passed to each permission check and to CustomersAsync in this class.
    /// </summary>
    private const string MenuKey = "8-2-1";

    /// <summary>
    /// Demo holds when the database is not configured or Platform:ForceDemo is true; List then
    /// returns an empty answer, and Access refuses everything else with 409.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Ties a client to user id, company id and company number, e.g. 5, 3 and "01" give "5:3:01";
    /// it dereferences AktifKullanici and AktifSirket, so it is only read after Access has loaded
    /// the menu.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}";

    private async Task<BankContext> Access(string op, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda palet fişi kaydı kullanılamıyor.", 409);
        // The menu must be loaded before AktifKullanici, SirketNo and AktifSirket are read below.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Both company use and the op permission ("Oku", "Ekle", "Duzenle" or "Cikar") must pass;
        // either failing yields 403 through Result.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, op, ct, MenuKey))
            throw new ErpAccessDeniedException();
        return new BankContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, await identities.CustomersAsync(user, menu.SirketNo, ct, MenuKey));
    }

    private PalletVoucherStore Store(SqlConnection c, BankContext a) => new(c, a, settings.CommandTimeoutSeconds);

    internal async Task<object> List(CancellationToken ct)
    {
        if (Demo) return new { rows = Array.Empty<object>(), scope = "demo", permissions = new { add = false, edit = false, delete = false } };
        var a = await Access("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c, a).List(ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Department names live in the system database, so they are joined to the rows in memory
        // here.
        var departments = await SqlRowReader.Read(system, null, "SELECT BolumKodu,Adi FROM dbo.Bolumler WHERE SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        // Equals compares the boxed values, so codes must match in type and value; a row with no
        // match gets null for Bolum.
        foreach (var row in rows) row["Bolum"] = departments.FirstOrDefault(d => Equals(d["BolumKodu"], row["BolumKodu"]))?.GetValueOrDefault("Adi");
        // Three extra permission checks tell the client what it may do; they don't change the rows
        // returned.
        return new { rows, scope = Scope, permissions = new {
            add = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, MenuKey),
            edit = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, MenuKey),
            delete = await identities.CustomerPermission(menu.AktifKullanici!, "Cikar", ct, MenuKey)
        } };
    }
    /// <summary>
    /// Opening one voucher needs only read permission and no scope check.
    /// </summary>
    internal async Task<object> Open(int id, CancellationToken ct) { var a = await Access("Oku", ct); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await Store(c, a).Open(id, ct); }
    internal async Task<object> Lookups(CancellationToken ct)
    {
        var a = await Access("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var departments = await SqlRowReader.Read(system, null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        var lookups = await Store(c, a).Lookups(ct);
        // Departments are cut to the user's list unless access is unrestricted, the same rule used
        // when opening a voucher.
        return new { lookups, departments = departments.Where(r => a.Access.Unrestricted || a.Access.Departments.Contains(Convert.ToString(r["code"]))) };
    }
    internal async Task<object> Numbers(int type, string department, CancellationToken ct) { var a = await Access("Oku", ct); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return new { items = await Store(c, a).Numbers(type, department, ct) }; }
    /// <summary>
    /// Copying a number needs add permission, while listing numbers needs only read.
    /// </summary>
    internal async Task<object> CopyNumber(int type, string department, CancellationToken ct) { var a = await Access("Ekle", ct); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return new { value = await Store(c, a).CopyNumber(type, department, ct) }; }
    internal async Task<object> NextNumber(PalletNumberRequest input, CancellationToken ct)
    {
        var a = await Access("Oku", ct);
        // Read permission alone is not enough here: the user also needs add or edit permission.
        if (!await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, MenuKey) &&
            !await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, MenuKey))
            throw new ErpAccessDeniedException();
        Check(input.Scope);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, a).NextNumber(input, ct);
    }
    /// <summary>
    /// A mismatch means the client's list was opened under another user or company, so the call is
    /// refused with 409 until it reloads.
    /// </summary>
    private void Check(string scope) { if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket değişti. Listeyi yeniden açın.", 409); }
    internal async Task<object> Save(PalletVoucherSave i, CancellationToken ct)
    {
        var a = await Access(i.Id > 0 ? "Duzenle" : "Ekle", ct);
        Check(i.Scope);
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // The department code must exist for this company in the system database before the store
        // is called.
        var department = await SqlRowReader.Read(system, null, "SELECT ID FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo), ("@code", i.Department));
        if (department.Count == 0) throw new CardRuleException("Şb/Bölüm seçin.");
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, a).Save(i, ct);
    }
    internal async Task<object> Command(PalletVoucherCommand i, CancellationToken ct)
    {
        // Only the "delete" action needs Cikar; every other action is checked as an edit.
        var a = await Access(i.Action == "delete" ? "Cikar" : "Duzenle", ct);
        Check(i.Scope);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Store(c, a).Command(i, ct);
    }
}

internal static class PalletVoucherEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/pallet-vouchers", (PalletVoucherService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/pallet-vouchers/{id:int}", (int id, PalletVoucherService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapGet("/api/pallet-vouchers/lookups", (PalletVoucherService s, CancellationToken ct) => Result(() => s.Lookups(ct)));
        app.MapGet("/api/pallet-vouchers/copy-number", (int type, string department, PalletVoucherService s, CancellationToken ct) => Result(() => s.CopyNumber(type, department, ct)));
        app.MapGet("/api/pallet-vouchers/numbers", (int type, string department, PalletVoucherService s, CancellationToken ct) => Result(() => s.Numbers(type, department, ct)));
        app.MapPost("/api/pallet-vouchers/next-number", (PalletNumberRequest i, PalletVoucherService s, CancellationToken ct) => Result(() => s.NextNumber(i, ct)));
        app.MapPost("/api/pallet-vouchers/save", (PalletVoucherSave i, PalletVoucherService s, CancellationToken ct) => Result(() => s.Save(i, ct)));
        app.MapPost("/api/pallet-vouchers/command", (PalletVoucherCommand i, PalletVoucherService s, CancellationToken ct) => Result(() => s.Command(i, ct)));
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // Known exceptions become problem responses: rule errors keep their own status, access
        // denial gives 403, missing company 409, and SQL errors 503 with the SQL error number; any
        // other exception is not caught here.
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Palet fişi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { return Results.Problem(title: $"Web App · Palet fişi işlemi tamamlanamadı (SQL {e.Number}).", statusCode: 503); }
    }
}
