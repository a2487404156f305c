/*
 * Maps the payment-link HTTP routes onto CrmPaymentService and sends every call through one
 * wrapper. The wrapper turns a result into a 200 response and turns known failures into problem
 * responses. The framework binds the route values or the JSON body and injects the service and a
 * cancellation token, so the handlers only choose which service method to run.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;
using Results = Microsoft.AspNetCore.Http.Results;

namespace BrivoVel.Server;

internal static class CrmPaymentEndpoints
{
    /// <summary>
    /// Called on the built app during startup. GET routes only read, and every change goes through
    /// POST with a JSON body bound to CrmPaymentCreate, CrmCommand or CrmPaymentSettlement.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // A missing search query arrives as null and is passed on as an empty string, so the
        // service never receives null.
        app.MapGet("/api/crm/payment-links/customers", (string? search, CrmPaymentService s, CancellationToken ct) => Result(() => s.Customers(search ?? "", ct)));
        app.MapGet("/api/crm/payment-links", (CrmPaymentService s, CancellationToken ct) => Result(() => s.List(ct)));
        // Because of the int constraint, a non-numeric id matches no route instead of reaching the
        // wrapper.
        app.MapGet("/api/crm/payment-links/{id:int}", (int id, CrmPaymentService s, CancellationToken ct) => Result(() => s.Card(id, ct)));
        app.MapGet("/api/crm/payment-links/{id:int}/settlement", (int id, CrmPaymentService s, CancellationToken ct) => Result(() => s.SettlementOptions(id, ct)));
        app.MapPost("/api/crm/payment-links/validate", (CrmPaymentCreate input, CrmPaymentService s, CancellationToken ct) => Result(() => s.ValidateCreate(input, ct)));
        app.MapPost("/api/crm/payment-links", (CrmPaymentCreate input, CrmPaymentService s, CancellationToken ct) => Result(() => s.Create(input, ct)));
        app.MapPost("/api/crm/payment-links/sync", (CrmCommand input, CrmPaymentService s, CancellationToken ct) => Result(() => s.Sync(input, ct)));
        app.MapPost("/api/crm/payment-links/delete", (CrmCommand input, CrmPaymentService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        app.MapPost("/api/crm/payment-links/settle", (CrmPaymentSettlement input, CrmPaymentService s, CancellationToken ct) => Result(() => s.Settle(input, ct)));
        app.MapPost("/api/crm/payment-links/retry", (CrmCommand input, CrmPaymentService s, CancellationToken ct) => Result(() => s.Retry(input, ct)));
    }

    /// <summary>
    /// Runs the work and maps exceptions to status codes: unreadable or unreachable remote
    /// responses give 502, cancellation gives 504, rule failures carry their own status, argument
    /// errors give 400, access denial gives 403, a missing company choice gives 409, and SQL errors
    /// give 503 with the SQL error number. Any other exception is not caught and leaves the
    /// wrapper.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> work)
    {
        try { return Results.Ok(await work()); }
        catch (JsonException) { return Results.Problem(detail: "CRM servis yanıtı okunamadı. Sonucu Crm Senkronizasyon ile kontrol edin veya aynı gönderimi yeniden deneyin.", statusCode: StatusCodes.Status502BadGateway); }
        catch (InvalidDataException) { return Results.Problem(detail: "Merkez servis yanıtı okunamadı. Sonucu Crm Senkronizasyon ile kontrol edin veya aynı gönderimi yeniden deneyin.", statusCode: StatusCodes.Status502BadGateway); }
        catch (HttpRequestException) { return Results.Problem(detail: "Merkez servisine erişilemedi. İşlem yaptıysanız yeniden göndermeden önce listeyi yenileyin.", statusCode: StatusCodes.Status502BadGateway); }
        catch (TaskCanceledException) { return Results.Problem(detail: "Merkez servisinden sonuç alınamadı. Yeniden göndermeden önce listeyi yenileyin.", statusCode: StatusCodes.Status504GatewayTimeout); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ArgumentException ex) { return Results.Problem(detail: ex.Message, statusCode: StatusCodes.Status400BadRequest); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "CRM kaydı veya işlem yetkisi bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(detail: $"CRM yerel işlemi tamamlanamadı (SQL {ex.Number}). Merkez işlemi başlattıysanız yeniden göndermeden önce listeyi yenileyin.", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
