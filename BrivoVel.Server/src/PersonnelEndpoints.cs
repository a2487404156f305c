/*
 * Exposes personnel operations as HTTP endpoints under /api/personnel. Each route takes a required
 * program query value, receives PersonnelService (and for cost centers also
 * MaterialClassificationService) from dependency injection, and forwards the request-aborted
 * CancellationToken. Every handler's work runs through Result, which returns any IResult
 * unchanged, writes other values as JSON, and turns known exceptions into 400, 403, 409 or
 * exception-chosen problem responses.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class PersonnelEndpoints
{
    /// <summary>
    /// The :int constraints keep literal segments such as lookup, payroll and documents from being
    /// bound as an id, so these routes can coexist in any order.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/personnel/cost-centers", (string program, PersonnelService service, MaterialClassificationService classifications, CancellationToken cancellationToken) =>
            Result(() => service.CostCenters(program, classifications, cancellationToken)));
        app.MapGet("/api/personnel/{id:int}/statement-options", (string program, int id, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.StatementOptions(program, id, cancellationToken)));
        app.MapPost("/api/personnel/payroll", (string program, PersonnelPayrollRequest input, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Calculate(program, input, cancellationToken)));
        app.MapGet("/api/personnel/lookup", (string program, string field, string? search, string? department, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Lookup(program, field, search, department, cancellationToken)));
        // departments arrives as a JSON array in the query string, e.g. ["A","B"] becomes a
        // two-element string[]. Deserializing it inside the lambda puts a malformed value inside
        // Result's try, so it becomes a 400 instead of an unhandled error.
        app.MapGet("/api/personnel/{id:int}/related/{mode}", (string program, int id, string mode, DateOnly? from, DateOnly? to, string? departments, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Related(program, id, mode, from, to, cancellationToken,
                departments is null ? null : JsonSerializer.Deserialize<string[]>(departments))));
        app.MapGet("/api/personnel/{id:int}/preview", (string program, int id, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Preview(program, id, cancellationToken)));
        app.MapGet("/api/personnel/{id:int}/documents", (string program, int id, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Documents(program, id, cancellationToken)));
        app.MapGet("/api/personnel/{id:int}/documents/{document:int}", (string program, int id, int document, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Download(program, id, document, cancellationToken)));
        // Saving and deleting a document share the PersonnelDocumentSave body; only the boolean
        // passed to SaveDocument differs: false here, true on the delete route.
        app.MapPost("/api/personnel/documents", (string program, PersonnelDocumentSave input, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.SaveDocument(program, input, false, cancellationToken)));
        app.MapPost("/api/personnel/documents/delete", (string program, PersonnelDocumentSave input, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.SaveDocument(program, input, true, cancellationToken)));
        app.MapGet("/api/personnel", (string program, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.List(program, cancellationToken)));
        app.MapGet("/api/personnel/{id:int}", (string program, int id, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Open(program, id, cancellationToken)));
        app.MapPost("/api/personnel", (string program, PersonnelSave input, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Save(program, input, cancellationToken)));
        // Delete and approval share PersonnelCommand and Command; true selects delete and false
        // selects approval.
        app.MapPost("/api/personnel/delete", (string program, PersonnelCommand input, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Command(program, input, true, cancellationToken)));
        app.MapPost("/api/personnel/approval", (string program, PersonnelCommand input, PersonnelService service, CancellationToken cancellationToken) =>
            Result(() => service.Command(program, input, false, cancellationToken)));
    }

    /// <summary>
    /// The action is a factory, so synchronous throws and faults of the returned task are both
    /// caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            var result = await action();
            // A service can return its own IResult and it passes through untouched. Any other
            // value is serialized with the ErpDecimalJson.Api options.
            return result as IResult ?? Results.Json(result, ErpDecimalJson.Api);
        }
        catch (JsonException)
        {
            // Only the departments filter is deserialized here, so a JsonException gets a fixed
            // message about that filter.
            return Results.BadRequest(new { error = "Personel bölüm filtresi geçersiz." });
        }
        catch (ArgumentException exception)
        {
            return Results.BadRequest(new { error = exception.Message });
        }
        catch (CardRuleException exception)
        {
            // CardRuleException carries its own HTTP status, so the service decides the code.
            return Results.Problem(title: exception.Message, statusCode: exception.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: "Personel işlemi veya maaş bilgisi için yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict);
        }
        catch (SqlException exception)
        {
            // The SQL error number goes into the title, but any SqlException is reported as 409.
            return Results.Problem(title: $"Web App · Personel işlemi tamamlanamadı (SQL {exception.Number}).", statusCode: StatusCodes.Status409Conflict);
        }
    }
}

/// <summary>
/// Body of the payroll POST. Salary stays an optional string, so Calculate has to handle null and
/// parse the text.
/// </summary>
internal sealed record PersonnelPayrollRequest(
    int Id,
    string Scope,
    string Version,
    string Operation,
    string? Salary,
    int NetGross,
    int Kind);
