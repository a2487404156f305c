/*
 * Exposes the Excel engine's HTTP routes under /api/excel-engine and forwards each one to
 * ExcelEngineService. Every route's work is wrapped in Handle, which turns known exceptions into
 * status-coded error responses. Routes that return data go through Run, which serializes the
 * result as JSON. The runtime routes also receive WebReportDesignerHost, so a workbook opened with
 * /reports/open can later be saved, proxied and closed by its Guid.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server;

namespace BrivoVel.Server;

static class ExcelEngineEndpoints
{
    internal static void Map(WebApplication app)
    {
        var api = app.MapGroup("/api/excel-engine");

        api.MapGet("/functions", (ExcelEngineService service, CancellationToken ct) => Run(() => service.ListFunctions(ct)));

        api.MapGet("/functions/{id:int}", (int id, ExcelEngineService service, CancellationToken ct) => Run(() => service.Function(id, ct)));

        api.MapPost("/functions", (ExcelFunctionChange input, ExcelEngineService service, CancellationToken ct) => Run(() => service.Change(input, false, ct)));

        // Deletion uses the same Change call as create and update; only the boolean flag passed as
        // true differs.
        api.MapPost("/functions/delete", (ExcelFunctionChange input, ExcelEngineService service, CancellationToken ct) => Run(() => service.Change(input, true, ct)));

        api.MapPost("/functions/preview", (ExcelFunctionPreview input, ExcelEngineService service, CancellationToken ct) => Run(() => service.Preview(input, ct)));

        api.MapPost("/functions/import", (ExcelFunctionImport input, ExcelEngineService service, CancellationToken ct) => Run(() => service.Import(input, ct)));

        // Export returns a file rather than JSON, so it skips Run but still gets Handle's error
        // mapping.
        api.MapGet("/functions/export", (ExcelEngineService service, CancellationToken ct) => Handle(async () =>
        {
            var bytes = await service.Export(ct);
            return Results.File(bytes, "application/xml", "ExcelFonksiyonlari.xml");
        }));

        api.MapGet("/reports", (ExcelEngineService service, CancellationToken ct) =>
            Run(() => service.ListReports(ct)));

        api.MapGet("/reports/legacy", (ExcelEngineService service, CancellationToken ct) =>
            Run(() => service.LegacyReports(ct)));

        api.MapPost("/reports/command", (ExcelLibraryCommand input, ExcelEngineService service, CancellationToken ct) =>
            Run(async () => await service.ChangeLibrary(input, ct)));

        api.MapPost("/reports/import", (HttpRequest request, ExcelEngineService service, CancellationToken ct) =>
            Run(async () => await service.ImportWorkbook(request, ct)));

        api.MapPost("/reports/import-folder", (ExcelLegacyFolderImport input, ExcelEngineService service, CancellationToken ct) =>
            Run(() => service.ImportLegacyFolder(input, ct)));

        // A missing or false tables query value both become false; only an explicit true is passed
        // on as true.
        api.MapGet("/reports/{id:int}/file", (int id, bool? tables, ExcelEngineService service, CancellationToken ct) =>
            Handle(() => service.LibraryFile(id, tables == true, ct)));

        api.MapGet("/reports/{id:int}/tables", (int id, int? table, ExcelEngineService service, CancellationToken ct) =>
            Run(() => service.PreviewSavedTables(id, table, ct)));

        api.MapPost("/reports/open", (ExcelReportOpen input, ExcelEngineService service, WebReportDesignerHost host, CancellationToken ct) =>
            Run(() => service.OpenWorkbook(input, host, ct)));

        api.MapPost("/runtime/{id:guid}/save", (Guid id, ExcelLibrarySave input, ExcelEngineService service, WebReportDesignerHost host, CancellationToken ct) =>
            Run(async () => await service.SaveWorkbook(id, input, host, ct)));

        api.MapPost("/runtime/{id:guid}/close", (Guid id, ExcelEngineService service, WebReportDesignerHost host, CancellationToken ct) => Handle(async () =>
        {
            // The scope check runs first, so a request it rejects fails before Close is reached.
            await service.WorkbookScope(id, host, ct);
            // Close runs through WithLayoutSaveLock for the same id.
            return await host.WithLayoutSaveLock(id, () =>
            {
                host.Close(id);
                return Task.FromResult(Results.NoContent());
            }, ct);
        }));

        // The catch-all {**resource} captures the rest of the path, including slashes, and may be
        // empty.
        api.MapMethods("/runtime/{id:guid}/{**resource}", ["GET", "POST"], (Guid id, string resource, HttpContext context, ExcelEngineService service, WebReportDesignerHost host, CancellationToken ct) =>
            {
                // ProxyWorkbook writes the response itself, so Results.Empty adds nothing to it.
                async Task<IResult> proxy() { await service.ProxyWorkbook(id, resource, context, host, ct); return Results.Empty; }
                var get = HttpMethods.IsGet(context.Request.Method);
                // Only a GET of the root resource or ExcelEngine.aspx gets an HTML error page; any
                // other request gets problem JSON. For example, a POST or a GET of a script file
                // that fails with 403 gets JSON.
                return Handle(proxy, get && resource is null or "" or "ExcelEngine.aspx" ? context.Response : null);
            });
    }

    /// <summary>
    /// Results are serialized with the ErpDecimalJson.Api options, not the default JSON settings.
    /// </summary>
    static Task<IResult> Run(Func<Task<object>> run) => Handle(async () => Results.Json(await run(), ErpDecimalJson.Api));

    /// <summary>
    /// Exceptions not caught below propagate. ArgumentException also catches its subclasses and
    /// maps them to 400.
    /// </summary>
    static async Task<IResult> Handle(Func<Task<IResult>> run, HttpResponse? frame = null)
    {
        try { return await run(); }
        catch (ErpAccessDeniedException) { return Problem(403, "Excel işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Problem(409, "Önce şirket seçin."); }
        catch (CardRuleException exception) { return Problem(exception.Status, exception.Message); }
        catch (ArgumentException exception) { return Problem(400, exception.Message); }
        catch (System.Xml.XmlException) { return Problem(400, "Excel fonksiyon XML biçimi geçersiz."); }
        catch (SqlException exception)
        {
            // The failure is recorded, but the client sees only the SQL error number, not the
            // message.
            WebAppAudit.RecordFailure(exception);
            return Problem(409, $"Excel ERP işlemi tamamlanamadı (SQL {exception.Number}).");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            WebAppAudit.RecordFailure(exception);
            return Problem(409, "Excel rapor dosyasına erişilemedi. Kataloğu yenileyin veya dosya izinlerini kontrol edin.");
        }

        IResult Problem(int status, string title)
        {
            // With no frame response, a standard problem-details result is returned.
            if (frame is null) return Results.Problem(statusCode: status, title: title);
            // The error page can only be embedded by the same origin and may load nothing.
            // no-store keeps it out of caches.
            frame.Headers.ContentSecurityPolicy = "default-src 'none'; frame-ancestors 'self'";
            frame.Headers.CacheControl = "no-store";
            // Titles can come from exception messages, so they are HTML-encoded before being
            // placed in markup.
            var content = System.Net.WebUtility.HtmlEncode(title);
            return Results.Content("<!doctype html><html lang='tr'><meta charset='utf-8'><title>Çalışma Tablosu</title><main><p role='alert'>" + content + "</p></main></html>", "text/html; charset=utf-8", statusCode: status);
        }
    }
}
