/*
 * Maps the data-transfer HTTP routes onto DataTransferService calls and sends each call through
 * Result, which turns a returned value or a known exception into an HTTP response. Success values
 * become 200 OK unless the service already returned an IResult. Argument, rule, access,
 * company-selection and SQL failures become problem responses with their own status codes.
 */
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Newtonsoft.Json;
using System.IO.Compression;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DataTransferEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/data-transfer/companies", async (DataTransferService s, CancellationToken ct) => await Result(() => s.Companies(ct)));
        app.MapPost("/api/data-transfer/companies", async (TransferCompanyCommand input, DataTransferService s, CancellationToken ct) => await Result(() => s.SaveCompanies(input, ct)));
        // The raw HttpRequest is passed through so the service reads the uploaded body itself
        // instead of relying on model binding.
        app.MapPost("/api/data-transfer/workbook", async (HttpRequest request, DataTransferService s, CancellationToken ct) => await Result(() => s.ReadWorkbook(request, ct)));
        // Preview and execute share the command type and differ only in the boolean handed to
        // Excel.
        app.MapPost("/api/data-transfer/excel/preview", async (DataTransferExcelCommand input, DataTransferService s, CancellationToken ct) => await Result(() => s.Excel(input, false, ct)));
        app.MapPost("/api/data-transfer/excel/execute", async (DataTransferExcelCommand input, DataTransferService s, CancellationToken ct) => await Result(() => s.Excel(input, true, ct)));
        app.MapGet("/api/data-transfer/context/{code}", async (string code, DataTransferService s, CancellationToken ct) => await Result(() => s.Context(code, ct)));
        app.MapPost("/api/data-transfer/xml/export", async (DataTransferXmlExportCommand input, DataTransferService s, CancellationToken ct) => await Result(() => s.ExportXml(input, ct)));
    }

    /// <summary>
    /// Result awaits the action and maps a fixed set of exception types to problem responses; any
    /// other exception propagates to the host unchanged.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            object result = await action();
            // A service may return its own IResult, such as a file; that is passed through
            // untouched rather than wrapped in Ok.
            return result as IResult ?? Results.Ok(result);
        }
        catch (ArgumentException exception)
        {
            return Results.Problem(title: exception.Message, statusCode: 400);
        }
        catch (BrivoVel.Application.CardRuleException exception)
        {
            // The status comes from the exception, so rule failures can pick their own code, for
            // example 409.
            return Results.Problem(title: exception.Message, statusCode: exception.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: "Veri aktarım işlemi için yetkiniz bulunmuyor.", statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (SqlException)
        {
            // Every SqlException gets the same 503 message saying changes were rolled back; the
            // underlying SQL error text is not exposed.
            return Results.Problem(title: "ERP veri aktarım işlemi tamamlanamadı. Kayıt değişiklikleri geri alındı.", statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }
}
