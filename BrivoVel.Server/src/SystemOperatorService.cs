/*
 * Serves a system-operator screen in two modes: "codes" works on rows in the system database, and
 * "locks" works on rows in the company database. Each request loads the active user and company,
 * opens the connection for its mode and checks permissions with Authorize inside the transaction
 * the store uses, before any read or write. List hands out a scope string of user, company and
 * mode. Writes must send that scope back, so a change sent after the session has switched is
 * rejected with 409.
 */
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using System.Data;


namespace BrivoVel.Server;

internal sealed class SystemOperatorService(FormMenu menu, ErpDatabaseSettings settings, IConfiguration configuration)
{
    private FormMenu menu = menu; private ErpDatabaseSettings settings = settings; private IConfiguration configuration = configuration;
    /// <summary>
    /// Demo is true when the database settings are not configured or Platform:ForceDemo is set;
    /// List then returns an empty demo payload, while the other operations fail in Ready with
    /// access denied.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Only "codes" (true) and "locks" (false) are accepted; any other mode throws
    /// ArgumentException, which Result turns into a 400.
    /// </summary>
    private static bool Codes(string mode)
        => mode == "codes" ? true : mode == "locks" ? false : throw new ArgumentException("Geçersiz sistem işletmeni ekranı.");
    /// <summary>
    /// For example, user 7 in company 3 opening locks gets "7:3:locks"; Check compares a request's
    /// scope with this.
    /// </summary>
    private string Scope(string mode) => $"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{mode}";
    /// <summary>
    /// Call this before any member that uses AktifKullanici or AktifSirket, because those members
    /// rely on the values YukleAsync loads.
    /// </summary>
    private async Task Ready(CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        if (menu.AktifKullanici is null || menu.AktifSirket is null) throw new ErpAccessDeniedException();
    }
    private SqlConnection Connection(bool codes) => codes ? menu.SistemBaglantisiOlustur() : menu.SirketBaglantisiOlustur();
    /// <summary>
    /// The company connection is opened here only to read its database name for the store, and it
    /// is disposed on return.
    /// </summary>
    private SystemOperatorStore Store(SqlConnection c)
    { using var meta = menu.SirketBaglantisiOlustur(); return new(c, menu.SirketNo, settings.CommandTimeoutSeconds, meta.Database); }
    internal static async Task Authorize(SqlConnection c, SqlTransaction tx, string systemDatabase, int actor, string company, bool codes, string field, int timeout, CancellationToken ct)
    {
        // The field is put into the SQL as a bracketed column name, so it is limited to these four
        // names.
        if (field is not ("Oku" or "Ekle" or "Duzenle" or "Cikar")) throw new ArgumentException("Geçersiz izin.");
        // Doubling ] keeps a database name that contains ] valid inside the bracketed three-part
        // prefix.
        var db = "[" + systemDatabase.Replace("]", "]]") + "].dbo.";
        // Under HOLDLOCK the rows read stay locked until the caller's transaction ends, so
        // permissions cannot change between this check and the store's writes.
        var users = await SqlRowReader.Read(c, tx, $"SELECT ID,AdminYetki,YetkiGrubuId,KilitlemeYetkisi FROM {db}Kullanicilar WITH(HOLDLOCK) WHERE ID=@user", timeout, ct, ("@user", actor));
        var user = users.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // This runs before the admin shortcut, so any lock write needs KilitlemeYetkisi even for
        // an admin.
        if (!codes && field != "Oku" && user["KilitlemeYetkisi"] is not true) throw new ErpAccessDeniedException();
        if (user["AdminYetki"] is true) return;
        // A non-admin needs at least one KullaniciBolumYetki row for this company with YetkiVar=1.
        if (await SqlRowReader.Read(c, tx, $"SELECT TOP(1) KullaniciId FROM {db}KullaniciBolumYetki WITH(HOLDLOCK) WHERE KullaniciId=@user AND SirketNo=@company AND YetkiVar=1", timeout, ct, ("@user", actor), ("@company", company)) is not { Count: > 0 })
            throw new ErpAccessDeniedException();
        // The row is matched by group when YetkiGrubuId > 0 and otherwise by user, with a null
        // group read as 0. The program is "99-014" for codes and "99-010" for locks. For locks
        // only Oku is read, because lock writes were already gated on KilitlemeYetkisi. When
        // several rows match, the one with the lowest Id wins.
        var rows = await SqlRowReader.Read(c, tx, $"SELECT TOP(1) Oku,[{(codes ? field : "Oku")}] allowed FROM {db}KullaniciYetkileri WITH(HOLDLOCK) WHERE Program=@program AND ((@group>0 AND YetkiGrubuId=@group) OR (@group=0 AND KullaniciId=@user)) ORDER BY Id", timeout, ct, ("@user", actor), ("@group", Convert.ToInt32(user["YetkiGrubuId"] ?? 0)), ("@program", codes ? "99-014" : "99-010"));
        if (rows is not { Count: > 0 } || rows[0]["Oku"] is not true || rows[0]["allowed"] is not true) throw new ErpAccessDeniedException();
    }
    private Task Demand(SqlConnection c, SqlTransaction tx, bool codes, string field, CancellationToken ct)
    { using var m = menu.SistemBaglantisiOlustur(); return Authorize(c, tx, m.Database, menu.AktifKullanici!.Id, menu.SirketNo, codes, field, settings.CommandTimeoutSeconds, ct); }
    internal async Task<object> List(string mode, CancellationToken ct)
    {
        var codes = Codes(mode); var modules = SystemOperatorRules.Modules.Select(m => new { id = m.Id, name = m.Name }); var dates = SystemOperatorRules.PreviousMonth(DateTime.Today);
        if (Demo) return new { demoMode = true, rows = Array.Empty<object>(), scope = "demo", modules, defaultRange = new { from = dates.From.ToString("yyyy-MM-dd"), to = dates.To.ToString("yyyy-MM-dd") }, permissions = new { add = false, edit = false, delete = false }, reason = "Örnek ortamda sistem tanımları değiştirilemez." };
        // One serializable transaction covers the read check, the listing and the permission
        // probes, so all of them see the same state.
        await Ready(ct); using var c = Connection(codes); await c.OpenAsync(ct); using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        await Demand(c, tx, codes, "Oku", ct); var rows = await Store(c).List(codes, tx, ct);
        // For locks, a null KitlenenModul is passed to ModuleName as null instead of being
        // converted.
        foreach (var row in rows) { row["version"] = CardRecordValues.Version(row); if (!codes) row["moduleName"] = SystemOperatorRules.ModuleName(row["KitlenenModul"] is null ? null : Convert.ToInt32(row["KitlenenModul"])); }
        // D turns an access-denied result into false, so a user who can only read still gets the
        // list with its flags; other exceptions still propagate.
        async Task<bool> D(string f) { try { await Demand(c, tx, codes, f, ct); return true; } catch (ErpAccessDeniedException) { return false; } }
        // Locks have no edit right, so edit is always false in locks mode.
        var add = await D("Ekle"); var edit = codes ? await D("Duzenle") : false; var delete = await D("Cikar");
        await tx.CommitAsync(ct); return new { demoMode = false, rows, scope = Scope(mode), modules, defaultRange = new { from = dates.From.ToString("yyyy-MM-dd"), to = dates.To.ToString("yyyy-MM-dd") }, permissions = new { add, edit, delete } };
    }
    private void Check(string mode, string scope) { if (scope != Scope(mode)) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409); }
    internal async Task<object> SaveCodes(OperatorCodeSave input, CancellationToken ct)
    {
        await Ready(ct); Check("codes", input.Scope); using var c = Connection(true); await c.OpenAsync(ct);
        // The callback runs inside the store's transaction. Rows with Id 0 are new and need Ekle,
        // rows with Id > 0 need Duzenle, and a mixed list needs both. An empty list needs only
        // Oku.
        await Store(c).SaveCodes(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, async tx =>
        { await Demand(c, tx, true, "Oku", ct); if (input.Rows is null) throw new ArgumentException("Yetki kodu listesi gerekli."); if (input.Rows.Any(r => r.Id == 0)) await Demand(c, tx, true, "Ekle", ct); if (input.Rows.Any(r => r.Id > 0)) await Demand(c, tx, true, "Duzenle", ct); }, ct);
        return new { saved = true };
    }
    internal async Task<object> AddLock(OperatorLockSave input, CancellationToken ct)
    { await Ready(ct); Check("locks", input.Scope); using var c = Connection(false); await c.OpenAsync(ct); var id = await Store(c).AddLock(input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, tx => Demand(c, tx, false, "Ekle", ct), ct); return new { saved = true, id }; }
    internal async Task<object> Delete(string mode, OperatorCommand input, CancellationToken ct)
    { var codes = Codes(mode); await Ready(ct); Check(mode, input.Scope); using var c = Connection(codes); await c.OpenAsync(ct); await Store(c).Delete(codes, input, menu.AktifKullanici!.Id, menu.AktifKullanici.DisplayName, tx => Demand(c, tx, codes, "Cikar", ct), ct); return new { deleted = true }; }
}

internal static class SystemOperatorEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/system-operator/{mode}", (string mode, SystemOperatorService s, CancellationToken ct) => Result(() => s.List(mode, ct)));
        app.MapPost("/api/system-operator/codes/save", (OperatorCodeSave input, SystemOperatorService s, CancellationToken ct) => Result(() => s.SaveCodes(input, ct)));
        app.MapPost("/api/system-operator/locks/save", (OperatorLockSave input, SystemOperatorService s, CancellationToken ct) => Result(() => s.AddLock(input, ct)));
        app.MapPost("/api/system-operator/{mode}/delete", (string mode, OperatorCommand input, SystemOperatorService s, CancellationToken ct) => Result(() => s.Delete(mode, input, ct)));
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Bu işlem için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem(title: $"Web App · Sistem işletmeni işlemi tamamlanamadı (SQL {ex.Number}). Kayıt geri alındı; listeyi yenileyin.", statusCode: 409); }
    }
}
