/*
 * Serves the balance plan HTTP endpoints: Map binds each route to a service method, and Result
 * turns the outcome or a known exception into an HTTP response. Each non-demo operation calls
 * Access before it uses a company connection, and Access builds a BalancePlanContext from
 * system-database rights. Save, Command and Calculate then compare that context's Scope with the
 * scope the client received from Open, so a session whose user or company changed is rejected. Row
 * work is handed to BalancePlanStore over a fresh company connection.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using System.Data;

namespace BrivoVel.Server;

internal sealed class BalancePlanService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, SqlCompanyCatalog companies)
{
    private const string Program = "13-1-3";
    /// <summary>
    /// Demo mode is on when database settings are not configured or Platform:ForceDemo is true;
    /// Open then returns an empty read-only payload, and Access refuses every other operation with
    /// 409.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The user row is read with Single, so a missing or duplicated ID throws. A non-admin whose
    /// DigerYetkiFiyatTutarsalAlanlarKapali is true is denied, and CanHidden goes to admins or to
    /// users whose GizliBelgeKullanimi is true.
    /// </summary>
    internal async Task<BalancePlanContext> Access(string operation, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda bilanço kayıt işlemleri kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var u = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // && binds tighter than ||, so company use and the Oku permission are always required, and
        // the operation's own permission is checked only when it is not Oku.
        if (!await identities.CanUseCompanyAsync(u, menu.SirketNo, ct) || !await identities.CustomerPermission(u, "Oku", ct, Program) || operation != "Oku" && !await identities.CustomerPermission(u, operation, ct, Program)) throw new ErpAccessDeniedException();
        await using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var user = (await SqlRowReader.Read(system, null, "SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", u.Id))).Single();
        if (!u.Admin && user["DigerYetkiFiyatTutarsalAlanlarKapali"] is true) throw new ErpAccessDeniedException();
        return new(menu.SirketNo, menu.AktifSirket.Id, u.Id, u.DisplayName, await identities.CustomersAsync(u, menu.SirketNo, ct, Program), u.Admin || user["GizliBelgeKullanimi"] is true, await menu.FiiliGercekBelgeYapisiAsync(ct));
    }

    /// <summary>
    /// A scope such as 5:12:A:13-1-3 taken before switching to company 14 no longer matches and
    /// gives 409.
    /// </summary>
    private static void Scope(BalancePlanContext c, string scope) { if (c.Scope != scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.", 409); }
    private BalancePlanStore Store(SqlConnection c, BalancePlanContext ctx) => new(c, ctx, settings.CommandTimeoutSeconds);
    internal async Task<object> Open(CancellationToken ct)
    {
        if (Demo) return new { Scope = "demo", Version = "", Items = Array.Empty<object>(), ReadOnly = true, CanHidden = false, Actual = false, Permissions = new { Add = false, Edit = false, Delete = false, Seed = false } };
        var ctx = await Access("Oku", ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c, ctx).Read(null, ct);
        var add = await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, Program);
        // The single & queries Duzenle even when add is false; Edit needs both Ekle and Duzenle,
        // the same pair Save requires.
        var edit = add & await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, Program);
        // Outside demo Seed is always reported as true, while Open itself only needs the Oku
        // permission.
        return new { ctx.Scope, Version = BalancePlanStore.Snapshot(rows), Items = rows, ReadOnly = false, ctx.CanHidden, Actual = ctx.Actual, Permissions = new { Add = add, Edit = edit, Delete = await identities.CustomerPermission(menu.AktifKullanici!, "Cikar", ct, Program), Seed = true } };
    }
    /// <summary>
    /// The second Access call is kept only for its permission checks, and the scope is compared
    /// against the first context.
    /// </summary>
    internal async Task<object> Save(BalancePlanBatch input, CancellationToken ct) { var ctx = await Access("Ekle", ct); await Access("Duzenle", ct); Scope(ctx, input.Scope); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var rows = await Store(c, ctx).Save(input.Items, ct); return new { Items = rows }; }
    /// <summary>
    /// Delete needs Cikar; the other branch seeds from input.Version and needs Ekle, and both check
    /// the scope before connecting.
    /// </summary>
    internal async Task<object> Command(BalancePlanCommand input, bool delete, CancellationToken ct) { var ctx = await Access(delete ? "Cikar" : "Ekle", ct); Scope(ctx, input.Scope); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return delete ? (object)new { Deleted = await Store(c, ctx).Delete(input, ct) } : new { Inserted = await Store(c, ctx).Seed(input.Version, ct) }; }
    /// <summary>
    /// Önceki dönem hesabı, kullanıcıya görünür şirketten serileştirilebilir
    /// kilitle okunur.
    /// </summary>
    internal async Task<object> Calculate(BalancePlanCalculation input, CancellationToken ct)
    {
        input.Validate();
        var ctx = await Access("Oku", ct);
        Scope(ctx, input.Scope);
        // Hidden level 2 is refused unless the context allows hidden documents.
        if (input.Hidden == 2 && !ctx.CanHidden) throw new ErpAccessDeniedException();
        (BalancePlanAccount[] Accounts, BalancePlanMovement[] Movements)? data = null;
        // Only the previous period loads data here; for any other period data stays null when
        // passed to Store.Calculate.
        if (input.Period is "previous")
        {
            using var system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var row = (await SqlRowReader.Read(system, null, "SELECT GecenYilSirketKodu FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", ctx.CompanyId))).Single();
            var code = Convert.ToString(row["GecenYilSirketKodu"]);
            // A null or blank GecenYilSirketKodu stops the calculation with 409.
            if (string.IsNullOrWhiteSpace(code)) throw new CardRuleException("Önceki dönem şirketi tanımlı değil.", 409);
            // The previous company must be among the user's authorized companies, matched by code;
            // SingleOrDefault throws if more than one matches.
            var choice = (await menu.YetkiliSirketlerAsync(ct)).SingleOrDefault(a => a.Code == code) ?? throw new ErpAccessDeniedException();
            var access = await identities.CustomersAsync(menu.AktifKullanici!, code, ct, Program);
            var (policyConnection, _) = await companies.ResolveAsync(choice.Id, ct);
            await using var previous = new SqlConnection(policyConnection);
            await previous.OpenAsync(ct);
            // The serializable transaction keeps the accounts and movements read together
            // consistent. The context is rebuilt with the previous company's code, id and customer
            // access, so that company's rows are read under the current user.
            await using var snapshot = await previous.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            data = await BalancePlanStore.ReadCalculation(previous, (SqlTransaction)snapshot, ctx with { Company = code, CompanyId = choice.Id, Access = access }, input, settings.CommandTimeoutSeconds, ct);
            await snapshot.CommitAsync(ct);
        }
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new { Calculated = await Store(c, ctx).Calculate(input, data, ct) };
    }

    internal static void Map(WebApplication app)
    {
        // Open is the only GET route; delete and standards share BalancePlanCommand and differ
        // only by the delete flag.
        app.MapGet("/api/balance-plan", async (BalancePlanService s, CancellationToken ct) => await Result(() => s.Open(ct)));
        app.MapPost("/api/balance-plan/batch", async (BalancePlanBatch input, BalancePlanService s, CancellationToken ct) => await Result(() => s.Save(input, ct)));
        app.MapPost("/api/balance-plan/delete", async (BalancePlanCommand input, BalancePlanService s, CancellationToken ct) => await Result(() => s.Command(input, true, ct)));
        app.MapPost("/api/balance-plan/standards", async (BalancePlanCommand input, BalancePlanService s, CancellationToken ct) => await Result(() => s.Command(input, false, ct)));
        app.MapPost("/api/balance-plan/calculate", async (BalancePlanCalculation input, BalancePlanService s, CancellationToken ct) => await Result(() => s.Calculate(input, ct)));
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // Access denial maps to 403, company selection to 409, rule errors to their own status,
        // argument and overflow errors to 400 and SQL errors to 503; any other exception is not
        // caught here.
        try { return Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Bilanço kayıtları veya işlem için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ArgumentException ex) { return Results.BadRequest(new { ex.Message }); }
        catch (OverflowException) { return Results.BadRequest(new { Message = "Bilanço tutarı hesaplama aralığını aşıyor. İşlem geri alındı." }); }
        catch (SqlException) { return Results.Problem(title: "Bilanço işlemi tamamlanamadı. Kayıt değişiklikleri geri alındı.", statusCode: 503); }
    }
}
