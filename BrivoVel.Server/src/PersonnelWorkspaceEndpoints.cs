/*
 * Exposes personnel workspace operations as minimal-API HTTP routes under
 * /api/personnel-workspace. Each handler passes its query, route and body values and the request
 * cancellation token to an injected PersonnelWorkspaceService. Every service call is wrapped in
 * Result, which awaits it and turns the outcome or a known exception into an HTTP response. A
 * snapshot record at the end holds a version string and two lists of string-keyed rows.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class PersonnelWorkspaceEndpoints
{
    /// <summary>
    /// Must run at startup with PersonnelWorkspaceService registered for injection, since every
    /// handler takes it as a parameter.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/personnel-workspace", (string program, int? year, int? month, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.List(program, year, month, ct)));
        app.MapGet("/api/personnel-workspace/annual/preview", (int year, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.AnnualPreview(year, ct)));
        app.MapPost("/api/personnel-workspace/annual/calculate", (PersonnelAnnualLeaveCommand input, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.CalculateAnnual(input, ct)));
        // When program is missing from the query, Daily gets "7-4-3". The token goes before
        // program in this call, unlike the other service calls.
        app.MapGet("/api/personnel-workspace/daily", (DateOnly date, string? program, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.Daily(date, ct, program ?? "7-4-3")));
        app.MapGet("/api/personnel-workspace/constants/defaults", (int year, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.ConstantDefaults(year, ct)));
        // The flag is nullable, so both a missing value and image=false pass false; only
        // image=true passes true.
        app.MapGet("/api/personnel-workspace/leaves/{id:int}/attachment", (int id, bool? image, PersonnelWorkspaceService service, CancellationToken ct) => Result(async () => await service.LeaveAttachment(id, image == true, ct)));
        app.MapPost("/api/personnel-workspace/daily/transfer", (PersonnelDailyTransfer input, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.TransferDay(input, ct)));
        app.MapGet("/api/personnel-workspace/workplaces/{id:int}/documents", (int id, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.WorkplaceDocuments(id, ct)));
        app.MapGet("/api/personnel-workspace/workplaces/{id:int}/documents/{document:int}", (int id, int document, PersonnelWorkspaceService service, CancellationToken ct) => Result(async () => await service.WorkplaceDownload(id, document, ct)));
        // This route and the delete route below share one input shape and one service method; the
        // boolean picks save (false) or delete (true).
        app.MapPost("/api/personnel-workspace/workplaces/documents", (PersonnelDocumentSave input, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.SaveWorkplaceDocument(input, false, ct)));
        app.MapPost("/api/personnel-workspace/workplaces/documents/delete", (PersonnelDocumentSave input, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.SaveWorkplaceDocument(input, true, ct)));
        app.MapGet("/api/personnel-workspace/lookup", (string program, string field, string? search, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.Lookup(program, field, search, ct)));
        // The int constraint lets only numeric segments reach Open, so a request like /lookup is
        // not bound here as an id.
        app.MapGet("/api/personnel-workspace/{id:int}", (string program, int id, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.Open(program, id, ct)));
        app.MapPost("/api/personnel-workspace", (string program, PersonnelWorkspaceSave input, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.Save(program, input, ct)));
        app.MapPost("/api/personnel-workspace/delete", (string program, PersonnelWorkspaceCommand input, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.Delete(program, input, ct)));
        app.MapPost("/api/personnel-workspace/approval", (string program, PersonnelLeaveApproval input, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.Approve(program, input, ct)));
        // Only the Scope property of the posted command is forwarded; other fields of the input
        // are not passed on.
        app.MapPost("/api/personnel-workspace/standards", (string program, int? year, PersonnelWorkspaceCommand input, PersonnelWorkspaceService service, CancellationToken ct) => Result(() => service.Standards(program, input.Scope, year, ct)));
    }

    /// <summary>
    /// Any exception type not caught below passes on to the caller unchanged.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // The IResult check lets a service method return a finished response, such as a file
        // download, which is sent as is. Any other value is written as JSON with the
        // ErpDecimalJson.Api settings. ArgumentException, including its subtypes, becomes 400. A
        // rule error uses its own status. SQL errors show only the error number.
        try { var value = await action(); return value as IResult ?? Results.Json(value, ErpDecimalJson.Api); }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(detail: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Personel işlemi için yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (SqlException ex) { return Results.Problem(detail: $"Web App · Personel işlemi tamamlanamadı (SQL {ex.Number}).", statusCode: StatusCodes.Status409Conflict); }
    }
}

/// <summary>
/// Version plus two lists of rows, Items and Existing. Each row maps string keys to nullable
/// values.
/// </summary>
internal sealed record PersonnelAnnualSnapshot(string Version, List<Dictionary<string, object?>> Items, List<Dictionary<string, object?>> Existing);
