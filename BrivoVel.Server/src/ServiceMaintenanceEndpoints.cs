/*
 * Exposes the service-maintenance HTTP API as minimal-API routes that each hand their route
 * values, query values or JSON body to one method of ServiceMaintenanceService. Every handler is
 * wrapped by Result, which turns the service's returned object into a JSON response and turns the
 * known exception types into problem responses with fixed status codes. The mode route value is
 * passed through unchanged, so the service decides what each mode means. Most reads go through a
 * single Read method, selected by a view name such as "card", "editor", "related", "lookup" or
 * "corrections".
 */
using BrivoVel.Application;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Mvc;
namespace BrivoVel.Server;
/// <summary>
/// MobileUsers is the only optional member and is null unless a caller supplies it.
/// </summary>
sealed record ServiceMaintenanceContext(
    string Company,
    int UserId,
    string UserName,
    string Scope,
    CustomerAccess Materials,
    CustomerAccess Customers,
    string Department,
    IReadOnlyDictionary<int, string>? MobileUsers = null);
internal static class ServiceMaintenanceEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Returns the listing for the given mode, with no id or filter applied.
        app.MapGet("/api/service-maintenance/{mode}", async (
            string mode, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.List(mode, ct)));
        // The int constraint means a non-numeric segment such as "editor" is not matched here and
        // falls to the literal editor route. Read takes mode, view, id, field, search and parent
        // in that order; this route leaves field and search empty and parent at 0.
        app.MapGet("/api/service-maintenance/{mode}/{id:int}", async (
            string mode, int id, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Read(mode, "card", id, "", "", 0, ct)));
        // The editor view is not tied to a record, so the id is passed as 0.
        app.MapGet("/api/service-maintenance/{mode}/editor", async (
            string mode, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Read(mode, "editor", 0, "", "", 0, ct)));
        app.MapGet("/api/service-maintenance/{mode}/{id:int}/related", async (
            string mode, int id, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Read(mode, "related", id, "", "", 0, ct)));
        // The mode is fixed to "serial". Literal segments outrank route parameters, so this route
        // wins over the mode-based routes for serial paths.
        app.MapGet("/api/service-maintenance/serial/{id:int}/movements", async (
            int id, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Read("serial", "movements", id, "", "", 0, ct)));
        // The search and parent values come from the query string. A missing search becomes an
        // empty string and a missing parent becomes 0 before reaching Read.
        app.MapGet("/api/service-maintenance/{mode}/lookup/{field}", async (
            string mode, string field, string? search,
            int? parent, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Read(mode, "lookup", 0, field,
                search ?? "", parent ?? 0, ct)));
        // The save payload is bound from the JSON request body.
        app.MapPost("/api/service-maintenance/{mode}/save", async (
            string mode, ServiceMaintenanceSave input,
            ServiceMaintenanceService s, CancellationToken ct) =>
            await Result(() => s.Save(mode, input, ct)));
        app.MapPost("/api/service-maintenance/{mode}/command", async (
            string mode, ServiceMaintenanceCommand input,
            ServiceMaintenanceService s, CancellationToken ct) =>
            await Result(() => s.Command(mode, input, ct)));
        app.MapPost("/api/service-maintenance/{mode}/bill", async (
            string mode, ServiceMaintenanceBill input,
            ServiceMaintenanceService s, CancellationToken ct) =>
            await Result(() => s.Bill(mode, input, ct)));
        app.MapGet("/api/service-maintenance/{mode}/corrections/{id:int}", async (
            string mode, int id, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Read(mode, "corrections", id,
                "", "", 0, ct)));
        // Uses the same input type as the bill route but calls BillingPreview instead of Bill.
        app.MapPost("/api/service-maintenance/{mode}/bill-preview", async (
            string mode, ServiceMaintenanceBill input,
            ServiceMaintenanceService s, CancellationToken ct) =>
            await Result(() => s.BillingPreview(mode, input, ct)));
        // Only the electric mode has an issue route.
        app.MapPost("/api/service-maintenance/electric/issue", async (
            ServiceMaintenanceIssue input, ServiceMaintenanceService s,
            CancellationToken ct) =>
            await Result(() => s.Issue(input, ct)));
        // The three file routes share Assets. A null file id with a null input lists the files, a
        // file id selects one file, and a non-null input uploads one.
        app.MapGet("/api/service-maintenance/{mode}/{id:int}/files/{kind}", async (
            string mode, int id, string kind, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Assets(mode, id, kind, null, null, ct)));
        app.MapGet("/api/service-maintenance/{mode}/{id:int}/files/{kind}/{file:int}", async (
            string mode, int id, string kind, int file, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Assets(mode, id, kind, file, null, ct)));
        app.MapPost("/api/service-maintenance/{mode}/{id:int}/files/{kind}", async (
            string mode, int id, string kind, ServiceMaintenanceAsset input,
            ServiceMaintenanceService s, CancellationToken ct) =>
            await Result(() => s.Assets(mode, id, kind, null, input, ct)));
        // GET passes a null input so Options reads the options, and POST passes the body so
        // Options saves it.
        app.MapGet("/api/service-maintenance/serial/{id:int}/options", async (
            int id, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Options(id, null, ct)));
        app.MapPost("/api/service-maintenance/serial/{id:int}/options", async (
            int id, ServiceMaintenanceOptionsSave input, ServiceMaintenanceService s,
            CancellationToken ct) => await Result(() => s.Options(id, input, ct)));
    }
    /// <summary>
    /// A value that is already an IResult, such as a file result, is returned as is; any other
    /// value is serialized with ErpDecimalJson.Api. Exception types that are not caught here
    /// propagate to the host.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { var v = await action(); return v as IResult ?? Results.Json(v, ErpDecimalJson.Api); }
        catch (CardRuleException ex)
        { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ArgumentException ex)
        { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (OverflowException)
        { return Results.Problem(statusCode: 400, detail: "Sayısal değer ERP aralığını aşıyor."); }
        catch (ErpAccessDeniedException)
        { return Results.Problem(statusCode: 403, detail: "Servis-Bakım işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException)
        { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex)
        {
            // Only the SQL error number is placed in the response detail, not the exception
            // message.
            return Results.Problem(
                statusCode: 503,
                detail: $"Web App · Servis-Bakım işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı.");
        }
    }
}
