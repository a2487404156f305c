/*
 * Serves the construction-manufacturing list, detail and command endpoints for the active user and
 * company. Each non-demo call goes through Access, which checks identity, company use and customer
 * permissions under "14-5-8". It then opens a company SQL connection and hands work to a
 * ConstructionManufacturingStore built with the current company, actor and customer scope.
 * Commands must echo the current Scope string. They also give the store a callback that repeats
 * the access check and aborts with 409 if the actor or customer scope has changed. Result
 * serializes with ErpDecimalJson.Api and maps exceptions to problem responses.
 */
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using static BrivoVel.Application.ConstructionManufacturingRules;

namespace BrivoVel.Server;

internal sealed class ConstructionManufacturingService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is
    /// true.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins user id, active company id, company number and a fixed suffix. For example, user 7,
    /// company 3 and number "01" give "7:3:01:construction-manufacturing".
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:construction-manufacturing";

    /// <summary>
    /// A null action needs read permission only. "delete" also needs the "Cikar" permission, and any
    /// other action needs an admin actor. Demo mode is always denied.
    /// </summary>
    private async Task<(ErpIdentity Actor,CustomerAccess Access,bool CanDelete)> Access(string? action, CancellationToken ct)
    {
        if (Demo) throw new ErpAccessDeniedException();
        // The menu is loaded before AktifKullanici and SirketNo are read below.
        await menu.YukleAsync(ct);
        var actor = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        var company = await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct);
        if (!company || !await identities.CustomerPermission(actor, "Oku", ct, "14-5-8")) throw new ErpAccessDeniedException();
        // The delete permission is looked up even for reads, because List reports it back as
        // Permissions.Delete.
        var delete = await identities.CustomerPermission(actor, "Cikar", ct, "14-5-8");
        if (action == "delete" && !delete) throw new ErpAccessDeniedException();
        if (action != null && action != "delete" && !actor.Admin) throw new ErpAccessDeniedException();
        // The customer scope is fetched only after every permission check has passed.
        return (actor, await identities.CustomerScopeAsync(actor, menu.SirketNo, ct), delete);
    }

    /// <summary>
    /// Codes, departments and hidden types are sorted before serializing. Two scopes with the same
    /// members in a different order therefore give the same stamp.
    /// </summary>
    private static string AccessStamp(CustomerAccess access) => JsonSerializer.Serialize(new { access.Unrestricted, Codes=access.Codes.Order(StringComparer.Ordinal).ToArray(), Departments=access.Departments.Order(StringComparer.Ordinal).ToArray(), Hidden=access.HiddenTypes.Order().ToArray() });
    private ConstructionManufacturingStore Store(SqlConnection c, ErpIdentity actor, CustomerAccess access) => new(c, new ConstructionManufacturingContext(menu.SirketNo, actor.Id, actor.DisplayName, Scope, access), settings.CommandTimeoutSeconds);

    internal async Task<object> List(CancellationToken ct)
    {
        // In demo mode the method returns an empty payload without calling Access, which would
        // throw in demo mode.
        if (Demo) return new { Items = Array.Empty<object>(), Scope = "demo", Demo = true, Permissions = new { Delete=false, Admin=false } };
        var access = await Access(null, ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var items = await Store(c, access.Actor, access.Access).List(ct); return new { Items = items, Scope, Demo = false, Permissions = new { Delete=access.CanDelete, Admin=access.Actor.Admin } };
    }
    internal async Task<object?> Detail(int id, CancellationToken ct) { var access = await Access(null, ct); using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await Store(c, access.Actor, access.Access).Detail(id, ct); }

    internal async Task<object> Command(string action, ConstructionManufacturingCommand input, CancellationToken ct)
    {
        // Non-delete actions go through Changes from ConstructionManufacturingRules before any
        // permission or database work.
        if (action != "delete") Changes(action, string.Empty, DateTime.Now);
        var access = await Access(action, ct);
        // A Scope sent for another user or company is rejected with 409 before a connection is
        // opened.
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The callback runs Access again with the store's token. It requires the same Scope, an
        // equal actor and an identical AccessStamp; otherwise it throws a 409 CardRuleException.
        return await Store(c, access.Actor, access.Access).Command(action, input, async token => { var now = await Access(action, token); if (input.Scope != Scope || now.Actor != access.Actor || AccessStamp(now.Access) != AccessStamp(access.Access)) throw new CardRuleException("Yetki kapsamı değişti. Ekranı yeniden açın.",409); }, ct);
    }

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/sectoral/construction/manufacturing", (ConstructionManufacturingService s, CancellationToken ct) => Result(() => s.List(ct)));
        // The detail response is marked no-store before the result is produced.
        app.MapGet("/api/sectoral/construction/manufacturing/{id:int}", async (int id, ConstructionManufacturingService s, HttpContext context, CancellationToken ct) => { context.Response.Headers.CacheControl = "no-store"; return await Result(() => s.Detail(id, ct)); });
        // The route segment becomes the action. Access lets "delete" through on the "Cikar"
        // permission and requires an admin actor for any other action.
        app.MapPost("/api/sectoral/construction/manufacturing/{action}", (string action, ConstructionManufacturingCommand input, ConstructionManufacturingService s, CancellationToken ct) => Result(() => s.Command(action, input, ct)));
    }

    /// <summary>
    /// SQL errors 1205 (deadlock victim) and 1222 (lock request timeout) map to 409. Every other
    /// SQL error number maps to 503.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        // Results.Json is used with ErpDecimalJson.Api so that the result is serialized with those
        // shared JSON settings.
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (CardRuleException error) { return Results.Problem(statusCode: error.Status, detail: error.Message); }
        catch (ArgumentException error) { return Results.Problem(statusCode: 400, detail: error.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "İnşaat imalatı veya bağlı kaydı için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException error) { var conflict = error.Number is 1205 or 1222; return Results.Problem(statusCode: conflict ? 409 : 503, detail: $"Web App · İmalat işlemi tamamlanamadı (SQL {error.Number}). Kayıt işlemi geri alındı; listeyi yenileyin."); }
    }
}

/// <summary>
/// Customers carries the CustomerAccess captured by Access for the store's use.
/// </summary>
internal sealed record ConstructionManufacturingContext(string Company,int UserId,string UserName,string Scope,CustomerAccess Customers);
/// <summary>
/// Scope must equal the service's current Scope. Id and Version are passed on to the store
/// unchanged.
/// </summary>
internal sealed record ConstructionManufacturingCommand(int Id,string Version,string Scope);
