/*
 * Maps the dekont HTTP API onto DekontService. Each route binds route, query or body values plus
 * the service and a cancellation token, then hands a deferred service call to Result. Result
 * awaits that call, wraps its value in a 200 response, and turns known exception types into 400,
 * 403, 409, 503 or rule-defined problem responses. The record-info routes also forbid caching, and
 * the HTML route returns archived markup directly under a restrictive content security policy.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DekontEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/dekont", async (DekontService s, CancellationToken ct) => await Result(() => s.List(ct)));
        app.MapGet("/api/dekont/{id:int}/record-info", async (int id, int? page, string? search, HttpResponse response, DekontService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // A missing page query value defaults to 1, while search is passed on unchanged and
            // may be null.
            return await Result(() => s.RecordInfo(id, page ?? 1, search, ct));
        });
        app.MapGet("/api/dekont/{id:int}/record-info/{logId:int}", async (int id, int logId, HttpResponse response, DekontService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // The async wrapper lets RecordDetail's typed result be returned as the object that
            // Result expects.
            return await Result(async () => await s.RecordDetail(id, logId, ct));
        });
        app.MapGet("/api/dekont/{id:int}/record-info/{logId:int}/html", async (int id, int logId, HttpResponse response, DekontService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // Blocks scripts and all external loads, allows only inline styles and data-URI
            // images, lets only same-origin pages frame the response, and applies a sandbox.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            // Set inside the callback only after RecordDetail succeeds, so it stays null whenever
            // an exception is thrown.
            IResult? content = null;
            var result = await Result(async () =>
            {
                var detail = await s.RecordDetail(id, logId, ct);
                // A fixed message is served as the page when the record has no archived HTML.
                content = Results.Content(detail.Html ?? "Önceki kayıt HTML arşivi bulunmuyor.", "text/html; charset=utf-8");
                return detail;
            });
            // On success this returns the raw HTML instead of the JSON 200 that Result built; on
            // failure it returns Result's error response.
            return content ?? result;
        });

        // Both flags count as true only when explicitly sent as true; a missing value becomes
        // false.
        app.MapGet("/api/dekont/editor/{id:int}", async (int id, bool? inspect, bool? copy, DekontService s, CancellationToken ct) => await Result(() => s.Open(id, inspect == true, copy == true, ct)));
        app.MapGet("/api/dekont/catalog", async (DekontService s, CancellationToken ct) => await Result(() => s.Catalog(ct)));
        app.MapGet("/api/dekont/accounts/{kind:int}", async (int kind, string? search, DekontService s, CancellationToken ct) =>
            await Result(() => s.Accounts(kind, search ?? "", ct)));
        app.MapGet("/api/dekont/numbers", async (string? department, DekontService s, CancellationToken ct) => await Result(() => s.Numbers(department, ct)));

        app.MapPost("/api/dekont/calculate", async (List<DekontAmount> input, DekontService s, CancellationToken ct) => await Result(() => s.Calculate(input, ct)));
        app.MapPost("/api/dekont/opposite", async (DekontService.OppositeRequest input, DekontService s, CancellationToken ct) => await Result(() => s.Opposite(input, ct)));
        app.MapPost("/api/dekont", async (DekontSave input, DekontService s, CancellationToken ct) => await Result(() => s.Save(input, ct)));
        app.MapGet("/api/dekont/delete-preview/{id:int}", async (int id, DekontService s, CancellationToken ct) =>
            await Result(() => s.DeletePreview(id, ct)));
        app.MapPost("/api/dekont/delete", async (DekontCommand input, DekontService s, CancellationToken ct) => await Result(() => s.Delete(input, ct)));
        app.MapPost("/api/dekont/flags", async (DekontFlag input, DekontService s, CancellationToken ct) => await Result(() => s.SetFlag(input, ct)));
        // GET passes null input and POST passes the request body, so one service method serves
        // both routes.
        app.MapGet("/api/dekont/{id:int}/posting", async (int id, DekontService s, CancellationToken ct) => await Result(() => s.PostAccounting(id, null, ct)));
        app.MapPost("/api/dekont/{id:int}/posting", async (int id, FinancePostingSave input, DekontService s, CancellationToken ct) => await Result(() => s.PostAccounting(id, input, ct)));
        app.MapPost("/api/dekont/remove-accounting", async (DekontCommand input, DekontService s, CancellationToken ct) => await Result(() => s.RemoveAccounting(input, ct)));
        app.MapGet("/api/dekont/remove-accounting-preview/{id:int}", async (int id, DekontService s, CancellationToken ct) =>
            await Result(() => s.RemoveAccountingPreview(id, ct)));
    }

    /// <summary>
    /// Exceptions are matched in the order listed. ArgumentException also catches its subclasses,
    /// and any exception not listed propagates to the host. SQL failures expose only the error
    /// number.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            var data = await action();
            return Results.Ok(data);
        }
        catch (ArgumentException ex) { return Results.BadRequest(new { error = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Dekont veya işlem için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(title: $"Dekont işlenemedi (SQL {ex.Number}).", statusCode: 503); }
        catch (OverflowException) { return Results.BadRequest(new { error = "Dekont tutarı hesaplama sınırını aşıyor." }); }
    }
}
