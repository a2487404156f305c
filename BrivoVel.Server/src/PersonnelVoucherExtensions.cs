/*
 * Maps the personnel-voucher HTTP routes onto PersonnelVoucherService calls and funnels every
 * handler through one wrapper that turns results into JSON and known failures into HTTP problem
 * responses. Each route resolves the service and a CancellationToken from the request, passes
 * route, query or body values straight through, and leaves all business logic to the service. The
 * wrapper turns argument errors into 400, a card-rule error into its own status, and access,
 * company-selection, mobile-service, JSON and SQL failures into 403 or 409 problems.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

static class PersonnelVoucherEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/personnel-vouchers/{id:int}/documents", (int id, PersonnelVoucherService s, CancellationToken ct) => Result(() => s.Documents(id, ct)));
        // The service call is awaited inside an async lambda so Result receives a task it can
        // await and wrap like the other routes.
        app.MapGet("/api/personnel-vouchers/{id:int}/documents/{document:int}", async (int id, int document, PersonnelVoucherService s, CancellationToken ct) => await Result(async () => await s.Download(id, document, ct)));
        // Saving and deleting a document share SaveDocument, and the boolean second argument alone
        // tells the two routes apart.
        app.MapPost("/api/personnel-vouchers/documents", (PersonnelDocumentSave input, PersonnelVoucherService s, CancellationToken ct) => Result(() => s.SaveDocument(input, false, ct)));
        app.MapPost("/api/personnel-vouchers/documents/delete", (PersonnelDocumentSave input, PersonnelVoucherService s, CancellationToken ct) => Result(() => s.SaveDocument(input, true, ct)));
        app.MapPost("/api/personnel-vouchers/number", (PersonnelVoucherNumber input, PersonnelVoucherService s, CancellationToken ct) => Result(() => s.Number(input, ct)));
        app.MapPost("/api/personnel-vouchers/codes", (PersonnelVoucherCodes input, PersonnelVoucherService s, CancellationToken ct) => Result(() => s.Codes(input, ct)));
        app.MapGet("/api/personnel-vouchers/personnel/{id:int}/summary", (int id, PersonnelVoucherService s, CancellationToken ct) => Result(() => s.Summary(id, ct)));
        app.MapPost("/api/personnel-vouchers/calculate", (PersonnelVoucherCalculation input, PersonnelVoucherService s, CancellationToken ct) => Result(() => s.Calculate(input, ct)));
        app.MapPost("/api/personnel-vouchers/assign", (PersonnelVoucherAssignment input, PersonnelVoucherService s, CancellationToken ct) => Result(() => s.Assign(input, ct)));
        app.MapGet("/api/personnel-vouchers", (PersonnelVoucherService service, CancellationToken ct) => Result(() => service.List(ct)));
        // Both query values are nullable, so a request without kind or search still reaches
        // Lookup, with nulls.
        app.MapGet("/api/personnel-vouchers/lookup", (string? kind, string? search, PersonnelVoucherService service, CancellationToken ct) => Result(() => service.Lookup(kind, search, ct)));
        // The int route constraint keeps this route from matching "lookup". A missing type becomes
        // 6, and copy counts only when it is literally true, so an absent or false flag opens the
        // voucher normally.
        app.MapGet("/api/personnel-vouchers/{id:int}", (int id, int? type, bool? copy, PersonnelVoucherService service, CancellationToken ct) => Result(() => service.Open(id, type ?? 6, copy == true, ct)));
        app.MapPost("/api/personnel-vouchers", (BrivoVel.Application.PersonnelVoucherSave input, PersonnelVoucherService service, CancellationToken ct) => Result(() => service.Save(input, ct)));
        app.MapPost("/api/personnel-vouchers/delete", (BrivoVel.Application.PersonnelVoucherCommand input, PersonnelVoucherService service, CancellationToken ct) => Result(() => service.Delete(input, ct)));
    }

    /// <summary>
    /// Catch clauses are tried in order, so each specific exception type gets its own status and
    /// message. An exception of any other type is not caught here and leaves the handler unchanged.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object?>> action)
    {
        try
        {
            var value = await action();
            // A value that is already an IResult is returned as is, so the service can send its
            // own response, such as a file. Anything else, null included, is written as JSON with
            // the ErpDecimalJson.Api options.
            return value as IResult ?? Results.Json(value, ErpDecimalJson.Api);
        }
        catch (ArgumentException error) { return Results.BadRequest(new { message = error.Message }); }
        catch (BrivoVel.Application.CardRuleException error) { return Results.Problem(title: error.Message, statusCode: error.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Personel hareketi veya maaş bilgisi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (PersonnelMobileRejected error) { return Results.Problem(title: error.Rule ?? $"Web App · Mobil servis işlemi reddetti (HTTP {error.Status}).", statusCode: 409); }
        catch (HttpRequestException) { return Results.Problem(title: "Web App · Mobil servise ulaşılamadı.", statusCode: 409); }
        catch (TaskCanceledException) { return Results.Problem(title: "Web App · Mobil servis yanıt süresi aşıldı.", statusCode: 409); }
        catch (JsonException) { return Results.Problem(title: "Web App · Mobil servis yanıtı geçersiz.", statusCode: 409); }
        catch (SqlException error) { return Results.Problem(title: $"Web App · Personel fişi tamamlanamadı (SQL {error.Number}).", statusCode: 409); }
    }
}

/// <summary>
/// Request body for the codes route: a scope string plus the codes to pass to the service's Codes
/// method.
/// </summary>
internal sealed record PersonnelVoucherCodes(string Scope, string[] Codes);
