/*
 * Serves the ERP calendar over HTTP: each route runs through Result, which turns known exceptions
 * into status codes. Every handler first calls Access, which checks configuration, company rights
 * and the user's calendar flag, and builds the PaymentPlanningContext that scopes all later
 * queries. Calendar rows, notes and the "other" entries are read and written through
 * ErpCalendarStore on the company connection. The per-user settings live in dbo.Kullanicilar on
 * the system connection. Open hands out their version, and Save only accepts that version back.
 */
using System.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// ERP Takvimi kullanıcı ayarları tek satırlık, satır sürüm ile korunan bir değerdir.
internal sealed class ErpCalendarService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration, Microsoft.Extensions.Logging.ILogger<ErpCalendarService> logger)
{
    /// <summary>
    /// Open, both reads in Save, and Options all use these column names, so a column added here
    /// must also be handled in Options and in the UPDATE.
    /// </summary>
    private const string Fields = "ErpTakvimAyarChechkFinansalveriler,ErpTakvimAyarCheckPlanlananOdemeler,ErpTakvimAyarCheckOzelNotlar,ErpTakvimAyarCheckDigerOdemeVeAlacaklar,ErpTakvimAyarCheckRandevu,ErpTakvimAyarCheckGruplu,ErpTakvimAyarRenklendirmeTuru";
    /// <summary>
    /// Needs financial read rights plus the "Oku" permission on "4-2-14". The add and delete
    /// permissions are returned as flags next to the rows instead of being required.
    /// </summary>
    internal async Task<object> OtherList(CancellationToken ct)
    {
        var access = await Access(ct);
        if (!access.CanReadFinancial || !await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "4-2-14")) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return new { data = await new ErpCalendarStore(c, settings.CommandTimeoutSeconds, access.Context).OtherList(ct), canAdd = await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "4-2-14"), canDelete = await identities.CustomerPermission(menu.AktifKullanici, "Cikar", ct, "4-2-14") };
    }
    internal async Task<object> Other(ErpCalendarOtherCommand input, CancellationToken ct)
    {
        ErpCalendarRules.Validate(input); var access = await Access(ct);
        // The third check asks for "Ekle" only when Action is exactly "add", so every other action
        // value is checked against the "Cikar" permission.
        if (!access.CanReadFinancial || !await identities.CustomerPermission(menu.AktifKullanici, "Oku", ct, "4-2-14") || !await identities.CustomerPermission(menu.AktifKullanici, input.Action == "add" ? "Ekle" : "Cikar", ct, "4-2-14")) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await new ErpCalendarStore(c, settings.CommandTimeoutSeconds, access.Context).Other(input, ct);
    }
    /// <summary>
    /// Checks run in order and stop at the first failure: missing configuration or forced demo
    /// gives 409, then a missing user, a forbidden company or a missing user row each give access
    /// denied.
    /// </summary>
    private async Task<(PaymentPlanningContext Context, bool CanReadFinancial)> Access(CancellationToken ct)
    {
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("ERP Takvimi için kullanıcı girişi ve gerçek şirket bağlantısı gereklidir.", 409);
        await menu.YukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        using (var c = menu.SistemBaglantisiOlustur())
        {
            await c.OpenAsync(ct); var rows = await SqlRowReader.Read(c, null, "SELECT AracErpTakvimiAktif,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
            var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Only a true value unlocks the calendar for non-admins, so a null column counts as
            // disabled.
            if (!user.Admin && row["AracErpTakvimiAktif"] is not true) throw new ErpAccessDeniedException();
            // The flag is the opposite way round: admins, or users whose restriction column is not
            // exactly true (false or null), may see financial data. BolumNo falls back to an empty
            // string.
            return (new PaymentPlanningContext(menu.SirketNo, user.Id, user.DisplayName, await identities.CustomerScopeAsync(user, menu.SirketNo, ct), menu.AktifSirket!.Id, menu.BolumNo ?? ""), user.Admin || row["DigerYetkiFiyatTutarsalAlanlarKapali"] is not true);
        }
    }
    /// <summary>
    /// A bit column counts as set only when it holds true, so null gives false. The sixth flag has
    /// no column and is always false here, so Save never stores it. A null colour becomes 0.
    /// </summary>
    private static ErpCalendarOptions Options(Dictionary<string, object?> r) => new((r["ErpTakvimAyarChechkFinansalveriler"] as bool?) == true,(r["ErpTakvimAyarCheckPlanlananOdemeler"] as bool?) == true,(r["ErpTakvimAyarCheckOzelNotlar"] as bool?) == true,(r["ErpTakvimAyarCheckDigerOdemeVeAlacaklar"] as bool?) == true,(r["ErpTakvimAyarCheckRandevu"] as bool?) == true,false,(r["ErpTakvimAyarCheckGruplu"] as bool?) == true,Convert.ToInt32(r["ErpTakvimAyarRenklendirmeTuru"] ?? 0));
    internal async Task<object> Open(CancellationToken ct)
    {
        var access = await Access(ct);
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // Single throws if the row vanished after Access read it, and that exception is not mapped
        // by Result.
        var r = (await SqlRowReader.Read(c, null, "SELECT " + Fields + " FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", access.Context.UserId))).Single();
        // Save compares its input against this version.
        return new { scope = access.Context.Scope, version = CardRecordValues.Version(r), options = Options(r), canReadFinancialData = access.CanReadFinancial };
    }
    internal async Task<object> Read(ErpCalendarRequest input, CancellationToken ct)
    {
        // Users without financial rights who ask for any of the four money-related options are
        // refused outright instead of having those options dropped. DateTime.Today is the server's
        // local date.
        ErpCalendarRules.Validate(input); var access = await Access(ct); if (!access.CanReadFinancial && (input.Options.Financial || input.Options.Planned || input.Options.Other || input.Options.Dbs)) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows = await new ErpCalendarStore(c, settings.CommandTimeoutSeconds, access.Context).Read(input, DateTime.Today, ct);
        return new { data = rows, scope = access.Context.Scope };
    }
    internal async Task<object> Note(ErpCalendarNote input, CancellationToken ct)
    { ErpCalendarRules.Validate(input); var access = await Access(ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await new ErpCalendarStore(c, settings.CommandTimeoutSeconds, access.Context).Note(input, ct); }
    internal async Task<object> Save(ErpCalendarSettings input, CancellationToken ct)
    {
        // Checked before Access, so a missing options body fails with 400 without opening a
        // connection.
        if (input.Options is null) throw new ArgumentException("Renklendirme seçin.");
        var access = await Access(ct);
        // The scope must equal the one Access computes now. If the customer scope changed since
        // Open, the save is refused.
        if (input.Scope != access.Context.Scope) throw new ErpAccessDeniedException();
        using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        // The serializable transaction and UPDLOCK/HOLDLOCK keep the row locked from the version
        // check to the commit, so two concurrent saves cannot both pass the check. Disposing the
        // transaction without a commit rolls everything back.
        using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        var r = (await SqlRowReader.Read(c, tx, "SELECT " + Fields + " FROM dbo.Kullanicilar WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", access.Context.UserId))).Single();
        // A stale version gives 409 and the client must reopen the calendar.
        if (CardRecordValues.Version(r) != input.Version) throw new CardRuleException("Takvim ayarları değişti. Takvimi yeniden açın.", 409);
        var options = input.Options;
        // Colours 0 and 1 are always accepted. Any other value passes only if it equals the stored
        // one: with stored 3, input 3 passes and input 2 is rejected.
        if (options.Color is not 0 and not 1 && options.Color != Options(r).Color) throw new ArgumentException("Renklendirme seçin.");
        // Users without financial rights cannot change the three financial flags; their stored
        // values are written back unchanged.
        if (!access.CanReadFinancial) { var old = Options(r); options = options with { Financial = old.Financial, Planned = old.Planned, Other = old.Other }; }
        using var q = new SqlCommand("UPDATE dbo.Kullanicilar SET ErpTakvimAyarChechkFinansalveriler=@f,ErpTakvimAyarCheckPlanlananOdemeler=@p,ErpTakvimAyarCheckOzelNotlar=@n,ErpTakvimAyarCheckDigerOdemeVeAlacaklar=@o,ErpTakvimAyarCheckRandevu=@a,ErpTakvimAyarCheckGruplu=@g,ErpTakvimAyarRenklendirmeTuru=@c WHERE ID=@id", c, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
        foreach (var (name, value) in new[] { ("@id", (object)access.Context.UserId), ("@f", options.Financial), ("@p", options.Planned), ("@n", options.Notes), ("@o", options.Other), ("@a", options.Appointments), ("@g", options.Grouped), ("@c", options.Color) })
            q.Parameters.AddWithValue(name, value);
        await q.ExecuteNonQueryAsync(ct);
        // The log entry is written inside the same transaction, so a failure here undoes the
        // update too.
        await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, access.Context.Company, access.Context.UserId, access.Context.UserName, 0, 0, access.Context.UserId, "ERP Takvimi ayarları", false, ct);
        // Re-reading inside the transaction returns the new version, so the client can save again
        // without calling Open.
        var saved = (await SqlRowReader.Read(c, tx, "SELECT " + Fields + " FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", access.Context.UserId))).Single();
        await tx.CommitAsync(ct); return new { version = CardRecordValues.Version(saved) };
    }
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/erp-calendar/other", (ErpCalendarService s, CancellationToken ct) => s.Result(() => s.OtherList(ct)));
        app.MapPost("/api/erp-calendar/other", (ErpCalendarOtherCommand r, ErpCalendarService s, CancellationToken ct) => s.Result(() => s.Other(r, ct)));
        app.MapGet("/api/erp-calendar", (ErpCalendarService s, CancellationToken ct) => s.Result(() => s.Open(ct)));
        app.MapPost("/api/erp-calendar/query", (ErpCalendarRequest r, ErpCalendarService s, CancellationToken ct) => s.Result(() => s.Read(r, ct)));
        app.MapPost("/api/erp-calendar/notes", (ErpCalendarNote r, ErpCalendarService s, CancellationToken ct) => s.Result(() => s.Note(r, ct)));
        app.MapPost("/api/erp-calendar/settings", (ErpCalendarSettings r, ErpCalendarService s, CancellationToken ct) => s.Result(() => s.Save(r, ct)));
    }
    /// <summary>
    /// Exceptions not listed here propagate. SqlException is logged with its number and the user
    /// and company ids, not its message, and becomes 503.
    /// </summary>
    private async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException e) { return Results.BadRequest(new { message = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(detail: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "ERP Takvimi veya mali veri görüntüleme yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException e) { logger.LogWarning("Web App | ERP Takvimi SQL {Number} | Kullanici {UserId} | Sirket {CompanyId}", e.Number, menu.AktifKullanici?.Id, menu.AktifSirket?.Id); return Results.Problem(detail: "ERP Takvimi okunamadı veya kayıt geri alındı. Şirket bağlantısını ve tablo şemasını kontrol edin.", statusCode: 503); }
    }
}
