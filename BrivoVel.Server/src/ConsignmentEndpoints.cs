/*
 * Maps the consignment HTTP routes onto ConsignmentService calls. Each handler wraps its call in
 * Result, which returns the service's object as a 200 response and turns known exceptions into
 * problem responses. Query values that are left out get defaults before the service sees them.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ConsignmentEndpoints
{
    internal static void Map(WebApplication app)
    {
        // When materialId or customerId is absent it is passed as 0, while a missing from or to
        // date stays null.
        app.MapGet("/api/consignment/materials/{kind}", (string kind, int? materialId, int? customerId, DateTime? from, DateTime? to, ConsignmentService s, CancellationToken ct) => Result(() => s.Materials(kind, materialId ?? 0, customerId ?? 0, from, to, ct)));
        app.MapGet("/api/consignment/materials/outstanding/{id:int}/invoice", (int id, ConsignmentService s, CancellationToken ct) => Result(() => s.MaterialInvoice(id, ct)));
        app.MapPost("/api/consignment/dispatch/prepare", (int[] ids, ConsignmentService s, CancellationToken ct) => Result(() => s.PrepareDispatch(ids, ct)));
        app.MapGet("/api/consignment/dispatch/serials/{id:int}", (int id, ConsignmentService s, CancellationToken ct) => Result(() => s.DispatchSerials(id, ct)));
        app.MapGet("/api/consignment/dispatch/number", (string number, int year, ConsignmentService s, CancellationToken ct) => Result(() => s.DispatchNumber(number, year, ct)));
        app.MapPost("/api/consignment/dispatch", (ConsignmentDispatchInput input, ConsignmentService s, CancellationToken ct) => Result(() => s.SaveDispatch(input, ct)));
        // When the unapproved query value is omitted it defaults to true, so the unapproved money
        // list is returned.
        app.MapGet("/api/consignment/money", (bool? unapproved, ConsignmentService s, CancellationToken ct) => Result(() => s.Money(unapproved ?? true, ct)));
        app.MapGet("/api/consignment/money/{id:int}", (int id, ConsignmentService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapPost("/api/consignment/money", (ConsignmentMoneySave input, ConsignmentService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/consignment/money/command", (ConsignmentCommand input, ConsignmentService s, CancellationToken ct) => Result(() => s.Command(input, ct)));
    }

    /// <summary>
    /// A CardRuleException supplies its own status code. ArgumentException maps to 400, access
    /// denial to 403 and a missing company selection to 409. Any other exception type is not caught
    /// here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException error) { return Results.Problem(statusCode: error.Status, detail: error.Message); }
        catch (ArgumentException error) { return Results.Problem(statusCode: 400, detail: error.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Emanet işlemi veya şirket için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException error)
        {
            // SQL failures are recorded through WebAppAudit before the 503 response is built. The
            // response includes only the SQL error number, not the exception message.
            WebAppAudit.RecordFailure(error);
            return Results.Problem(statusCode: 503, detail: "Emanet işlemi tamamlanamadı (SQL " + error.Number + "). Kayıt yapılmadı.");
        }
    }
}
