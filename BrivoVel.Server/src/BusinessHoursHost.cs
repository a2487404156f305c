/*
 * Adds two admin-only entries, 99-021 and 99-022, to the navigation and hides them from other
 * users. It also serves list, open, save and delete endpoints for business-hours calendars. Every
 * service call first passes Demand, then opens its own company connection and hands the work to a
 * new BusinessHoursStore. Reads return a "userId:companyId" scope string. Writes must send that
 * scope back, so a form opened under one user or company cannot save after the session changes.
 * Result turns the known exceptions into problem responses.
 */
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal static class BusinessHoursNavigation
{
    internal static NavigationModule Expand(NavigationModule module)
    {
        // Only a module that already holds item 99-002 gets the two entries. Every other module is
        // returned unchanged.
        if (!module.Items.Any(i => i.Code == "99-002")) return module;
        return module with { Items = module.Items.Append(new NavigationItem(-99021, "İşletme Çalışma Saatleri", "99-021", 1000, 1)).Append(new NavigationItem(-99022, "Otomatik Güncelleme", "99-022", 1001, 1)).ToArray(), ItemCount = module.ItemCount + 2 };
    }
    internal static NavigationModule[] Visible(IReadOnlyList<NavigationModule> modules, bool admin) => modules.Select(m =>
    {
        // The same filter runs on top-level items and on folder items, so non-admins cannot see
        // either entry wherever it sits.
        var items = m.Items.Where(i => admin || (i.Code != "99-021" && i.Code != "99-022")).ToArray();
        var folders = m.Folders.Select(f => f with { Items = f.Items.Where(i => admin || (i.Code != "99-021" && i.Code != "99-022")).ToArray() }).ToArray();
        // ItemCount is recomputed for admins too. Five items plus folders holding 2 and 3 give 10.
        return m with { Items = items, Folders = folders, ItemCount = items.Length + folders.Sum(f => f.Items.Count) };
    }).ToArray();
}

internal sealed class BusinessHoursService
{
    private readonly FormMenu menu;
    private readonly ErpDatabaseSettings settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration config;
    internal const string MenuCode = "99-021";
    public BusinessHoursService(FormMenu menu, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config) { this.menu = menu; this.settings = settings; this.config = config; }
    private async Task Demand(CancellationToken ct)
    {
        // The menu must load before AktifKullanici is read. Access is checked before
        // configuration, so a non-admin gets 403 even on a demo setup.
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici?.Admin != true) throw new ErpAccessDeniedException();
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new BrivoVel.Application.CardRuleException("Çalışma takvimi gerçek ERP bağlantısı gerektirir.");
    }
    /// <summary>
    /// The null-forgiving reads rely on Demand having run first.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}";
    private void Check(string scope) { if (scope != Scope) throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın."); }
    private BusinessHoursStore Store(SqlConnection c) => new(c, settings.CommandTimeoutSeconds, menu.SirketNo);
    internal async Task<object> List(CancellationToken ct)
    {
        await Demand(ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); object rows = await Store(c).List(ct);
        return new { rows, scope = Scope, selectedCompany = menu.AktifSirket };
    }
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        await Demand(ct);
        // A negative id becomes a 400 through the ArgumentException handler in Result.
        if (id < 0) throw new ArgumentException("Takvim kimliği geçersiz.");
        // Id 0 returns an empty new calendar dated today, with no version, and never touches the
        // database.
        if (id == 0) return new { calendar = new BusinessHoursCalendar(0, "", "", DateOnly.FromDateTime(DateTime.Today), null, true, [], []), version = (string?)null, scope = Scope };
        // The calendar and its version are read inside one serializable transaction, which is
        // committed right after the read.
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); await using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var state = await Store(c).Open(id, tx, ct); await tx.CommitAsync(ct);
        return new { calendar = state.Item1, version = state.Item2, scope = Scope };
    }
    internal async Task<object> Save(BusinessHoursSave input, CancellationToken ct)
    {
        // Check runs after Demand because Scope needs the loaded user and company.
        await Demand(ct); Check(input.Scope); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new { id = await Store(c).Save(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct) };
    }
    internal async Task<object> Delete(BusinessHoursDelete input, CancellationToken ct)
    {
        await Demand(ct); Check(input.Scope); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await Store(c).Delete(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, ct); return new { ok = true };
    }
    internal static void Map(WebApplication app)
    {
        // Every route goes through Result, so each failure listed there becomes a problem response
        // rather than an unhandled error.
        app.MapGet("/api/business-hours", (BusinessHoursService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/business-hours/{id:int}", (int id, BusinessHoursService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapPost("/api/business-hours/save", (BusinessHoursSave input, BusinessHoursService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/business-hours/delete", (BusinessHoursDelete input, BusinessHoursService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "İşletme çalışma takvimi yalnız admin kullanıcılar tarafından açılabilir.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (BrivoVel.Application.CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ArgumentException e) { return Results.Problem(title: e.Message, statusCode: 400); }
        catch (SqlException e) { return Results.Problem(title: e.Number is 207 or 208 ? "Veritabanı güncelleme çalıştırınız." : e.Number is 2601 or 2627 ? "Takvim kodu veya istisna tarihi yineleniyor." : e.Number == 1205 ? "Takvim eşzamanlı değiştirildi. Yeniden açıp deneyin." : "Çalışma takvimi işlemi tamamlanamadı. SQL hata kodu: " + e.Number, statusCode: 409); }
    }
}
