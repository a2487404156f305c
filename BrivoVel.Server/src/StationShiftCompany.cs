/*
 * Lets authorised users map station shifts whose warehouse has no company code to the current
 * company, or remove that mapping, through a GET and a POST endpoint. The service checks access
 * and session scope, then hands the work to StationShiftOwnership, which changes mappings through
 * CompanyRecordOwnership inside one serializable transaction. StationShiftOwnership's SQL
 * fragments also decide company ownership of shifts in other queries. Result turns the known
 * exceptions into problem responses.
 */
namespace BrivoVel.Server;

/// <summary>
/// Version and Scope come back from the listing. Remove false maps the shift to the current
/// company; true drops the mapping.
/// </summary>
internal sealed record StationShiftCompanyCommand(int Id, string Version, string Scope, bool Remove = false);

internal sealed class StationShiftCompanyService
{
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration config;

    public StationShiftCompanyService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
    {
        this.menu = menu;
        this.identities = identities;
        this.settings = settings;
        config = configuration;
    }

    /// <summary>
    /// Ties a listing to the active user, company and company number, so a command built from a
    /// list opened in another session is rejected.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:station-shift-company";

    private async Task<ErpIdentity> Demand(CancellationToken ct)
    {
        // Access is refused when no ERP database is configured or demo mode is forced. Non-admins
        // also need use of the current company and the "Oku" right for 41-001.
        if (!settings.Configured || config.GetValue<bool>("Platform:ForceDemo")) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        var actor = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!actor.Admin && (!await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct) || !await identities.CustomerPermission(actor, "Oku", ct, "41-001"))) throw new ErpAccessDeniedException();
        return actor;
    }

    private StationShiftOwnership Store(Microsoft.Data.SqlClient.SqlConnection c) => new(c, menu.SirketNo, settings.CommandTimeoutSeconds);

    internal async Task<object> List(CancellationToken ct)
    {
        await Demand(ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { list = "station-shifts", data = await Store(c).Review(ct), scope = Scope, companyCode = menu.SirketNo, companyName = menu.AktifSirket.Name };
    }

    internal async Task<object> Change(StationShiftCompanyCommand input, CancellationToken ct)
    {
        var actor = await Demand(ct);
        if (input.Scope != Scope) throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Eşleme listesini yeniden açın.", 409);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The callback repeats the access check inside the transaction, before reading and again
        // before commit. It fails if the identity no longer equals the first one or the scope
        // changed meanwhile.
        await Store(c).Change(input.Id, input.Version, input.Remove, actor.Id, actor.DisplayName, async token => { var current = await Demand(token); if (current != actor || input.Scope != Scope) throw new BrivoVel.Application.CardRuleException("Kullanıcı/şirket oturumu değişti. Eşleme listesini yeniden açın.", 409); }, ct);
        return new { ok = true };
    }

    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        // Every response in the group is marked no-store, so shift lists and results are not
        // cached.
        var route = app.MapGroup("/api/sectoral/station/shift-company").AddEndpointFilter(async (context, next) => { context.HttpContext.Response.Headers.CacheControl = "no-store"; return await next(context); });
        route.MapGet("", (StationShiftCompanyService s, CancellationToken ct) => Result(() => s.List(ct)));
        route.MapPost("", (StationShiftCompanyCommand input, StationShiftCompanyService s, CancellationToken ct) => Result(() => s.Change(input, ct)));
    }

    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> work)
    {
        try { return Microsoft.AspNetCore.Http.Results.Json(await work(), ErpDecimalJson.Api); }
        catch (BrivoVel.Application.CardRuleException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ArgumentException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 400, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 403, detail: "Vardiya şirket eşlemesi için yönetici ve İstasyon Vardiyaları okuma yetkisi gerekir."); }
        catch (CompanySelectionRequiredException) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Microsoft.AspNetCore.Http.Results.Problem(statusCode: e.Number is 1205 or 1222 ? 409 : 503, detail: $"Web App · Vardiya şirket eşlemesi tamamlanamadı (SQL {e.Number}). Listeyi yenileyin."); }
    }
}

internal sealed class StationShiftOwnership(Microsoft.Data.SqlClient.SqlConnection connection, string company, int timeout)
{
    /// <summary>
    /// Expects the shift aliased as v and adds its warehouse as sw and its company mapping as so,
    /// both optional.
    /// </summary>
    internal const string Joins = " LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id ";
    internal const string Company = "((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company))";
    internal const string Unresolved = "(NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode IS NULL)";
    private CompanyRecordOwnership Mapping => new(connection, company, timeout, CompanyOwnershipKind.StationShift);
    private Task<List<Dictionary<string, object>>> Rows(Microsoft.Data.SqlClient.SqlTransaction? tx, string sql, CancellationToken ct, params (string, object)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    internal Task Ensure(int id, int user, Microsoft.Data.SqlClient.SqlTransaction tx, CancellationToken ct) => Mapping.Ensure(id, user, tx, ct);
    internal Task Remove(int id, Microsoft.Data.SqlClient.SqlTransaction tx, CancellationToken ct) => Mapping.Remove(id, tx, ct);

    internal async Task<List<Dictionary<string, object>>> Review(CancellationToken ct)
    {
        // Shifts mapped to another company, or owned through their warehouse, stay hidden; the
        // newest shifts come first.
        var rows = await Rows(null, "SELECT v.*,so.CompanyCode,so.Version MappingVersion FROM dbo.IstasyonVardiya v" + Joins + " WHERE NULLIF(sw.SirketKodu,'') IS NULL AND (so.ShiftId IS NULL OR so.CompanyCode=@company) ORDER BY v.Id DESC", ct, ("@company", company));
        return rows.Select(row => { row["version"] = BrivoVel.Application.CardRecordValues.Version(row); return BrivoVel.Application.CardRecordValues.GridRow(row, "Id")!; }).ToList();
    }

    internal async Task Change(int id, string version, bool remove, int user, string name, Func<CancellationToken, Task> demand, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Vardiya seçin.");
        // Serializable isolation plus the lock hints keep the shift and its mapping fixed until
        // commit. Leaving without commit disposes, and so rolls back, the transaction.
        var tx = (Microsoft.Data.SqlClient.SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            await demand(ct);
            // A shift that is missing, owned through its warehouse or mapped to another company
            // yields no row, and therefore a 403.
            var row = (await Rows(tx, "SELECT v.*,so.CompanyCode,so.Version MappingVersion FROM dbo.IstasyonVardiya v WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.MalzemeAmbarlari sw WITH(HOLDLOCK) ON sw.ID=v.AmbarId LEFT JOIN dbo.WebStationShiftCompany so WITH(UPDLOCK,HOLDLOCK) ON so.ShiftId=v.Id WHERE v.Id=@id AND NULLIF(sw.SirketKodu,'') IS NULL AND (so.ShiftId IS NULL OR so.CompanyCode=@company)", ct, ("@id", id), ("@company", company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // The version must equal the one the user listed; otherwise the user must refresh.
            if (BrivoVel.Application.CardRecordValues.Version(row) != version) throw new BrivoVel.Application.CardRuleException("Vardiya veya şirket eşlemesi değişti. Listeyi yenileyin.", 409);
            // The filter above only admits unmapped or own-company rows, so a non-null CompanyCode
            // here means the shift is already mapped to this company.
            if (remove) { await Mapping.Demand(id, tx, ct); await Mapping.Remove(id, tx, ct); } else { if (row["CompanyCode"] is not null) throw new BrivoVel.Application.CardRuleException("Vardiya zaten şirkete eşlenmiş.", 409); await Mapping.Ensure(id, user, tx, ct); }
            await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 41, 1, id, "İstasyon vardiyası şirket eşlemesi " + (remove ? "kaldırıldı" : "yapıldı"), false, ct, details: ErpBusinessLog.Fields(("Vardiya No", id), ("Açılış", row["AcilisTarihi"]), ("Açıklama", row["Aciklama"]), ("Şirket", company)));
            // The access check runs once more right before commit, so a session change during the
            // work still aborts it.
            await demand(ct); await tx.CommitAsync(ct);
        }
        finally { tx.Dispose(); }
    }
}
