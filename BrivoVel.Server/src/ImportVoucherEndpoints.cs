/*
 * Exposes the import-voucher HTTP API: each route binds route values and body, delegates to
 * ImportVoucherService, and runs through one wrapper that turns known exceptions into status
 * codes. Download routes return the service's own IResult through FileResult, which reuses the
 * same mapping so a failed download gets the same error responses as any other call.
 */
using System.IO.Compression;
using System.Security.Claims;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal static class ImportVoucherEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/import-vouchers", (ImportVoucherService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/import-vouchers/customers", (string? search, ImportVoucherService s, CancellationToken ct) => Result(() => s.Customers(search, ct)));
        app.MapGet("/api/import-vouchers/{id:int}", (int id, ImportVoucherService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapPost("/api/import-vouchers", (ExportVoucherWrite input, ImportVoucherService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/import-vouchers/{id:int}/command/{action}", (int id, string action, ExportVoucherCommand input, ImportVoucherService s, CancellationToken ct) => Result(() => s.Command(id, action, input, ct)));
        app.MapGet("/api/import-vouchers/{id:int}/related/{kind}", (int id, string kind, ImportVoucherService s, CancellationToken ct) => Result(() => s.Related(id, kind, ct)));
        // The whole-voucher download passes document number 0 with the flag set, while the
        // per-document route below passes the route's document number with the flag cleared.
        app.MapGet("/api/import-vouchers/{id:int}/rtf", (int id, ImportVoucherService s, CancellationToken ct) => FileResult(() => s.Download(id, 0, true, ct)));
        app.MapGet("/api/import-vouchers/{id:int}/documents/{doc:int}", (int id, int doc, ImportVoucherService s, CancellationToken ct) => FileResult(() => s.Download(id, doc, false, ct)));
        // The handler reads the raw HttpRequest itself, and antiforgery validation is switched off
        // for this route only.
        app.MapPost("/api/import-vouchers/{id:int}/documents", (int id, HttpRequest request, ImportVoucherService s, CancellationToken ct) => Result(() => s.Upload(id, request, ct))).DisableAntiforgery();
        app.MapPost("/api/import-vouchers/{id:int}/documents/{doc:int}/delete", (int id, int doc, ExportVoucherCommand input, ImportVoucherService s, CancellationToken ct) => Result(() => s.DeleteDocument(id, doc, input, ct)));
    }
    /// <summary>
    /// Only the listed exception types are mapped, and any other exception, including cancellation,
    /// propagates out of the handler. ArgumentException and its subclasses become 400 with the
    /// message under hata, CardRuleException keeps its own status, and SqlException becomes 503
    /// with its error number.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object?>> action)
    { try { return Results.Ok(await action()); } catch (ArgumentException ex) { return Results.BadRequest(new { hata = ex.Message }); } catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); } catch (ErpAccessDeniedException) { return Results.Problem(title: "İthalat işlemi için yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); } catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); } catch (SqlException ex) { return Results.Problem(title: $"İthalat işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı.", statusCode: StatusCodes.Status503ServiceUnavailable); } }
    /// <summary>
    /// The action's IResult is captured in a local while Result runs the lambda. If the action
    /// succeeds, the captured file is returned. If it throws, file stays null and the error result
    /// that Result produced is returned instead.
    /// </summary>
    private static async Task<IResult> FileResult(Func<Task<IResult>> action) { IResult? file = null; return await Result(async () => { file = await action(); return new { }; }) is var other && file is not null ? file : other; }
}
