/*
 * Exposes the warehouse trade API as five minimal-API routes under /api/warehouse-trade. Each
 * route forwards its route, query and body values to the matching WarehouseTradeService method
 * through Result. A missing bulk flag becomes false and a missing lookup search becomes an empty
 * string, so the service never receives null for either.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class WarehouseTradeEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/warehouse-trade", (bool? bulk, DateTime? from, DateTime? to, WarehouseTradeService s, CancellationToken ct) => Result(() => s.List(bulk ?? false, from, to, ct)));
        app.MapGet("/api/warehouse-trade/{id:int}", (int id, bool? bulk, WarehouseTradeService s, CancellationToken ct) => Result(() => s.Preview(id, bulk ?? false, ct)));
        app.MapGet("/api/warehouse-trade/lookup/{kind}", (string kind, string? search, WarehouseTradeService s, CancellationToken ct) => Result(() => s.Lookup(kind, search ?? "", ct)));
        app.MapPost("/api/warehouse-trade", (WarehouseTradeWrite input, WarehouseTradeService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/warehouse-trade/{id:int}/{command}", (int id, string command, WarehouseTradeCommand input, WarehouseTradeService s, CancellationToken ct) => Result(() => s.Command(id, command, input, ct)));
    }
    /// <summary>
    /// Awaits the service call and wraps its object in 200 OK. Argument errors become 400 with a
    /// message body, rule errors keep their own status, access denial becomes 403, a missing
    /// company selection 409, and SQL errors 503 with the SQL error number. Any other exception
    /// escapes unchanged.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch(ArgumentException ex){return Results.BadRequest(new{message=ex.Message});}catch(CardRuleException ex){return Results.Problem(title:ex.Message,statusCode:ex.Status);}catch(ErpAccessDeniedException){return Results.Problem(title:"Antrepo işlemi için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(Microsoft.Data.SqlClient.SqlException ex){return Results.Problem(title:$"Antrepo işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı.",statusCode:503);}
    }
}
