/*
 * Exposes the material product analysis service over HTTP. The options, lookup and prepare routes
 * return JSON, and prepare hands back a token that the output route then exchanges for a PDF or
 * XLSX file. Every handler runs through Result, which passes an IResult through unchanged and
 * wraps any other value in 200 OK. Result also turns the known exception types into status codes.
 */
namespace BrivoVel.Server;

using BrivoVel.Application;
using BrivoVel.Application.ProductAnalysis;

internal static class MaterialProductAnalysisEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/material-product-analysis/options", (MaterialProductAnalysisService s, CancellationToken ct) => Result(() => s.Options(ct)));
        // A null search is turned into an empty string before it reaches the lookup.
        app.MapGet("/api/material-product-analysis/materials", (string search, MaterialProductAnalysisService s, CancellationToken ct) => Result(() => s.Lookup(search ?? "", ct)));
        app.MapPost("/api/material-product-analysis", (MaterialProductAnalysisFilter f, MaterialProductAnalysisService s, CancellationToken ct) => Result(() => s.Prepare(f, ct)));
        app.MapPost("/api/material-product-analysis/output", (MaterialProductAnalysisOutput input, MaterialProductAnalysisService s, CancellationToken ct) => Result(async () =>
        {
            var bytes = await s.Output(input, ct);
            // The bytes are produced first, and the renderer rejects any format other than pdf or
            // xlsx, so only "xlsx" reaches the spreadsheet content type here; the format also
            // becomes the file extension.
            return Results.File(bytes, input.Format == "pdf" ? "application/pdf" : "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", $"Malzeme Detaylı Ürün Analiz.{input.Format}");
        }));
    }

    //Return a sanitized actionable outcome instead of a stack trace.
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // ArgumentException maps to 400 with its message and CardRuleException uses its own
        // status. Access denial maps to 403, a missing company to 409, and SQL errors to 503
        // carrying only the error number. Any other exception propagates.
        try { var value = await action(); return value is IResult result ? result : Results.Ok(value); }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(detail: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(detail: "Ürün analizi, malzeme veya tutarsal alanlar için yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(detail: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Results.Problem(detail: $"Ürün analizi okunamadı (SQL {e.Number}). Kısmi rapor oluşturulmadı.", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
