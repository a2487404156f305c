/*
 * Exposes purchase-dispute operations as HTTP endpoints that hand each call to
 * PurchaseDisputeService and share one error-translation wrapper. Each route gets the service and
 * the request cancellation token from the framework, runs the call through Result, and returns the
 * service's object as 200 OK or as a problem response.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Http;

static internal class PurchaseDisputeEndpoints
{
    static internal void Map(WebApplication app)
    {
        // An omitted from or to stays null, while an omitted status reaches the service as -2.
        _ = app.MapGet("/api/purchase-disputes", async (DateTime? from, DateTime? to, int? status, PurchaseDisputeService s, CancellationToken ct) => await Result(() => s.List(from, to, status ?? -2, ct)));
        _ = app.MapGet("/api/purchase-disputes/{id:int}", async (int id, PurchaseDisputeService s, CancellationToken ct) => await Result(() => s.Open(id, ct)));
        _ = app.MapPost("/api/purchase-disputes/command", async (PurchaseDisputeCommand input, PurchaseDisputeService s, CancellationToken ct) => await Result(() => s.Command(input, ct)));
        _ = app.MapGet("/api/purchase-disputes/invoice/{kind}/{id:int}", async (string kind, int id, PurchaseDisputeService s, CancellationToken ct) => await Result(() => s.InvoiceOpen(kind, id, ct)));
        // Takes a JSON array of commands, all applied under the single invoice kind given in the
        // route.
        _ = app.MapPost("/api/purchase-disputes/invoice-commands/{kind}", async (string kind, PurchaseDisputeCommand[] inputs, PurchaseDisputeService s, CancellationToken ct) => await Result(() => s.InvoiceCommands(kind, inputs, ct)));
        _ = app.MapPost("/api/purchase-disputes/prepare-invoices/{kind}", async (string kind, int[] ids, PurchaseDisputeService s, CancellationToken ct) => await Result(() => s.PrepareInvoices(kind, ids, ct)));
    }
    /// <summary>
    /// Known exceptions become problem responses: access denied gives 403, card-rule failures carry
    /// their own status, argument errors give 400, a missing company selection gives 409, and SQL
    /// failures give 503 with the SQL error number; any other exception propagates unhandled.
    /// </summary>
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Bu işlem için yetkiniz yok.", statusCode: 403); }
        catch (Application.CardRuleException ex) { var detail = ex.Message; return Results.Problem(detail: detail, statusCode: ex.Status); }
        catch (ArgumentException ex) { var detail = ex.Message; return Results.Problem(detail: detail, statusCode: 400); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { var detail = $"Uyuşmazlık işlemi tamamlanamadı (SQL {ex.Number}). Kayıt yapılmadı."; return Results.Problem(detail: detail, statusCode: 503); }
    }

}

/// <summary>
/// Only Scope, Version, Action and Id are required; Days defaults to 0.
/// </summary>
internal sealed record PurchaseDisputeCommand(string Scope, string Version, string Action, int Id, string? Description = null, int? ResponsibleId = null, int Days = 0);
internal sealed record PurchaseDisputeSnapshot(Dictionary<string, object?> Invoice, List<Dictionary<string, object?>> Headers, List<Dictionary<string, object?>> Lines, List<Dictionary<string, object?>> History, List<Dictionary<string, object?>> Details);
internal sealed record PurchaseDisputeOutcome(string Message, bool Blocked);
