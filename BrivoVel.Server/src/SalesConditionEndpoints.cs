/*
 * Maps the same set of condition HTTP endpoints twice, under a sales prefix and a purchase prefix;
 * the purchase routes switch the injected service through ForPurchase before each call. Every
 * handler passes its service call to Run, which returns the result as a 200 response or turns
 * known exceptions into problem responses. A record groups a condition's header, lines, customers
 * and excluded rows and derives a version string by hashing them.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SalesConditionEndpoints
{
    internal static void Map(WebApplication app)
    {
        MapMode(app, "/api/sales-conditions", false);
        MapMode(app, "/api/purchase-conditions", true);
    }

    private static void MapMode(WebApplication app, string prefix, bool purchase)
    {
        // The local function captures the purchase flag, so each request's injected service is
        // switched only on purchase routes.
        SalesConditionService Service(SalesConditionService service) => purchase ? service.ForPurchase() : service;
        app.MapGet(prefix, async (SalesConditionService s, CancellationToken ct) => await Run(() => Service(s).List(ct)));
        app.MapGet(prefix + "/{id:int}", async (int id, SalesConditionService s, CancellationToken ct) => await Run(() => Service(s).Open(id, ct)));
        app.MapGet(prefix + "/lookup", async (bool customer, int field, SalesConditionService s, CancellationToken ct) => await Run(() => Service(s).Lookup(customer, field, ct)));
        app.MapGet(prefix + "/groups", async (int field, SalesConditionService s, CancellationToken ct) => await Run(() => Service(s).Groups(field, ct)));
        // These non-nullable query parameters have no defaults, so minimal API binding rejects a
        // request that omits any of them.
        app.MapGet(prefix + "/materials", async (string search, int field, string group, bool entered, int id, SalesConditionService s, CancellationToken ct) => await Run(() => Service(s).Materials(search, field, group, entered, id, ct)));
        app.MapPost(prefix + "/save", async (SalesConditionInput input, SalesConditionService s, CancellationToken ct) => await Run(() => Service(s).Save(input, ct)));
        app.MapPost(prefix + "/action", async (SalesConditionAction input, SalesConditionService s, CancellationToken ct) => await Run(() => Service(s).Action(input, ct)));
        app.MapPost(prefix + "/conflicts", async (SalesConditionInput input, SalesConditionService s, CancellationToken ct) => await Run(() => Service(s).Conflicts(input, ct)));
    }

    private static async Task<IResult> Run(Func<Task<object>> action)
    {
        // CardRuleException supplies its own status code. Exceptions not caught here propagate
        // unchanged.
        try { return Results.Ok(await action()); }
        catch (CardRuleException exception) { return Results.Problem(statusCode: exception.Status, detail: exception.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Koşul işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException) { return Results.Problem(statusCode: 503, detail: "Koşul işlemi tamamlanamadı. Değişiklikler uygulanmadı."); }
    }
}
internal sealed record SalesConditionGraph(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, List<Dictionary<string, object?>> Customers, List<Dictionary<string, object?>> Excluded)
{
    /// <summary>
    /// Serializes the four collections together as UTF-8 JSON, then hashes them with SHA-256 into
    /// 64 uppercase hex characters. Any changed value or reordered line gives a different version.
    /// </summary>
    internal string Version => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new { Header, Lines, Customers, Excluded })));
}
