/*
 * Serves the station pump HTTP endpoints and checks permissions before any company database work.
 * Each request resolves the current user's access profile through the identity service, then opens
 * a company connection and passes a store built from that profile. Writes must echo the scope
 * string the client received from the list call. Writes also get a callback that re-runs the
 * permission check during the operation. Outcomes and known exceptions become JSON or problem
 * responses in one place.
 */
namespace BrivoVel.Server;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
internal sealed class StationPumpService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    FormMenu menu = menu;
    ErpIdentityService identities = identities;
    ErpDatabaseSettings settings = settings;
    IConfiguration configuration = configuration;
    /// <summary>
    /// Demo mode applies when database settings are missing or the Platform:ForceDemo flag is set.
    /// It blocks every access check.
    /// </summary>
    bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Ties a screen session to one user, company record and company number. If the user or company
    /// switches, earlier scope strings stop matching.
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:station-pumps";
    /// <summary>
    /// A null action asks only for read ("Oku") rights on 41-004 plus company access. A named
    /// action also needs its matching flag. For example, "materials" passes with either add or edit
    /// rights.
    /// </summary>
    async Task<AccessProfile> Access(string? action, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        ErpIdentity actor = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        // The read right and company membership are required for every action, so a user who can
        // only edit but not read is still denied.
        if (!await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct) || !await identities.CustomerPermission(actor, "Oku", ct, "41-004")) throw new ErpAccessDeniedException();
        // The movement-delete right is looked up with an empty code, unlike the other three flags.
        bool add = await identities.CustomerPermission(actor, "Ekle", ct, "41-004"), edit = await identities.CustomerPermission(actor, "Duzenle", ct, "41-004"), delete = await identities.CustomerPermission(actor, "Cikar", ct, "41-004"), deleteMovement = await identities.CustomerPermission(actor, "Cikar", ct, string.Empty);
        // Because && binds tighter than ||, each clause is tested on its own. "delete-movement"
        // matches both the edit clause and the last clause, so it needs edit and movement-delete
        // rights together.
        if (action == "materials" && !add && !edit || action == "add" && !add || action is "edit" or "movements" or "add-movement" or "delete-movement" && !edit || action == "delete" && !delete || action == "delete-movement" && !deleteMovement) throw new ErpAccessDeniedException();
        return new(actor, await identities.CustomerScopeAsync(actor, menu.SirketNo, ct), add, edit, delete, deleteMovement);
    }
    /// <summary>
    /// Collections are sorted before serializing, so two profiles with the same rights but
    /// different list order give equal stamps.
    /// </summary>
    static string Stamp(AccessProfile profile) => JsonSerializer.Serialize(new { profile.Actor, profile.Customers.Unrestricted, Codes = profile.Customers.Codes.Order(StringComparer.Ordinal), Departments = profile.Customers.Departments.Order(StringComparer.Ordinal), Types = profile.Customers.HiddenTypes.Order(), profile.Add, profile.Edit, profile.Delete, profile.DeleteMovement });
    /// <summary>
    /// The store gets the company number, actor, current scope string and customer access of this
    /// request's profile.
    /// </summary>
    StationPumpStore Store(SqlConnection c, AccessProfile a) => new(c, new(menu.SirketNo, a.Actor.Id, a.Actor.DisplayName, Scope, a.Customers), settings.CommandTimeoutSeconds);
    async Task<object> Read(string action, int id, DateTime? date, string? search, int skip, CancellationToken ct, string? sort = null, bool descending = false, string? filters = null, int pageSize = 100)
    {
        // Demo mode returns an empty list with all permissions off instead of throwing. Other
        // actions still fail with 403 in Access.
        if (Demo && action == "list") return new { rows = Array.Empty<object>(), scope = "demo", demo = true, permissions = new { add = false, edit = false, delete = false, deleteMovement = false, admin = false } };
        // Detail and list need only read rights. Movements and materials are passed as actions so
        // their extra rules apply.
        AccessProfile access = await Access(action is "movements" or "materials" ? action : null, ct);
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        StationPumpStore store = Store(c, access);
        // A missing date defaults to today. The reported movement-delete permission is true only
        // when edit is also granted, matching the rule in Access. Any other action becomes a 400.
        return action switch { "list" => new { rows = await store.List(date ?? DateTime.Today, ct), scope = Scope, demo = false, permissions = new { add = access.Add, edit = access.Edit, delete = access.Delete, deleteMovement = access.Edit && access.DeleteMovement, admin = access.Actor.Admin } }, "detail" => await store.Detail(id, ct), "materials" => await store.Materials(search, skip, ct, sort, descending, filters, pageSize), "movements" => await store.Movements(id, date ?? DateTime.Today, ct), _ => throw new ArgumentException("Geçersiz pompa işlemi.") };
    }
    async Task<object> Write(string? action, string scope, Func<StationPumpStore, Func<CancellationToken, Task>, Task<object>> work, CancellationToken ct)
    {
        AccessProfile access = await Access(action, ct);
        // A 409 here means the client's scope came from another user or company session.
        if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Calling the callback re-checks access with the operation's token. It throws 409 if the
        // scope or any part of the stamped permission set differs from the profile taken at the
        // start.
        return await work(Store(c, access), async token => { AccessProfile current = await Access(action, token); if (scope != Scope || Stamp(current) != Stamp(access)) throw new CardRuleException("Yetki kapsamı değişti. Ekranı yeniden açın.", 409); });
    }
    /// <summary>
    /// Holds the acting identity, its customer visibility and the four write flags resolved in
    /// Access.
    /// </summary>
    internal sealed record AccessProfile(ErpIdentity Actor, CustomerAccess Customers, bool Add, bool Edit, bool Delete, bool DeleteMovement);
    internal static void Map(WebApplication app)
    {
        RouteGroupBuilder group = app.MapGroup("/api/sectoral/station/pumps");
        // Every pump response gets no-store, so cached results cannot outlive a change of rights
        // or scope.
        group.AddEndpointFilter(async (context, next) => { context.HttpContext.Response.Headers.CacheControl = "no-store"; return await next(context); });
        group.MapGet("", (DateTime? date, StationPumpService s, CancellationToken ct) => Result(() => s.Read("list", 0, date, null, 0, ct)));
        group.MapGet("/materials", (string? search, int? skip, string? sort, bool? descending, string? filters, int? pageSize, StationPumpService s, CancellationToken ct) => Result(() => s.Read("materials", 0, null, search, skip ?? 0, ct, sort, descending ?? false, filters, pageSize ?? 100)));
        group.MapGet("/{id:int}", (int id, StationPumpService s, CancellationToken ct) => Result(() => s.Read("detail", id, null, null, 0, ct)));
        group.MapGet("/{id:int}/movements", (int id, DateTime? date, StationPumpService s, CancellationToken ct) => Result(() => s.Read("movements", id, date, null, 0, ct)));
        // An Id of 0 is treated as a new pump and checked against the add right. Any other Id is
        // checked against the edit right.
        group.MapPost("/save", (StationPumpSave input, StationPumpService s, CancellationToken ct) => Result(() => s.Write(input.Id == 0 ? "add" : "edit", input.Scope, (store, demand) => store.Save(input, demand, ct), ct)));
        group.MapPost("/delete", (StationPumpCommand input, StationPumpService s, CancellationToken ct) => Result(() => s.Write("delete", input.Scope, (store, demand) => store.Delete(input, demand, ct), ct)));
        group.MapPost("/movements/add", (StationPumpMovement input, StationPumpService s, CancellationToken ct) => Result(() => s.Write("add-movement", input.Scope, (store, demand) => store.AddMovement(input, demand, ct), ct)));
        group.MapPost("/movements/delete", (StationPumpMovementDelete input, StationPumpService s, CancellationToken ct) => Result(() => s.Write("delete-movement", input.Scope, (store, demand) => store.DeleteMovement(input, demand, ct), ct)));
    }
    /// <summary>
    /// SQL errors 1205 (deadlock victim) and 1222 (lock request timeout) become 409 because
    /// retrying may succeed. Other SQL failures become 503.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> work)
    {
        try { return Results.Json(await work(), ErpDecimalJson.Api); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ArgumentException e) { return Results.Problem(statusCode: 400, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Pompa veya bağlı kaydı için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException e) { int status = e.Number is 1205 or 1222 ? 409 : 503; return Results.Problem(statusCode: status, detail: $"Web App · Pompa işlemi tamamlanamadı (SQL {e.Number}). Kaydetme işlemi geri alındı; listeyi yenileyin."); }
    }
}
