/*
 * Exposes the incoming e-invoice operations as minimal API routes under /api/incoming-invoices,
 * and each route hands its bound input and the request's cancellation token to
 * IncomingInvoiceService or InvoiceEditorService. Every handler runs through Result, which awaits
 * the service call and returns a value that is already an IResult (file, HTML) as it is. Any other
 * value it wraps in a 200 OK, and the listed exception types become 400, 403, 409, 503 or a
 * rule-chosen status. Map registers all routes on the given application and is meant to be called
 * during startup.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class IncomingInvoiceEndpoints
{
    internal static void Map(WebApplication app)
    {
        // AsParameters binds the properties of IncomingInvoiceRequest individually, from the query
        // string for simple types, instead of reading one JSON body.
        app.MapGet("/api/incoming-invoices", ([AsParameters] IncomingInvoiceRequest request, IncomingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Read(request, ct)));
        app.MapGet("/api/incoming-invoices/users", (IncomingInvoiceService service, CancellationToken ct) => Result(() => service.AssignmentUsers(ct)));
        app.MapGet("/api/incoming-invoices/transfer-companies", (IncomingInvoiceService service, CancellationToken ct) => Result(() => service.TransferCompanies(ct)));
        app.MapPost("/api/incoming-invoices/transfer", (IncomingTransferInput input, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.Transfer(input, ct)));
        // The {id:int} constraint keeps literal segments such as "users" or "asset-materials" from
        // being taken as an id, and non-numeric ids get no match here.
        app.MapGet("/api/incoming-invoices/{id:int}/record", (int id, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.Record(id, ct)));
        app.MapGet("/api/incoming-invoices/{id:int}/supplier-draft", (int id, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.SupplierDraft(id, ct)));
        // Both flags are optional query values; a missing or false value passes false, and only an
        // explicit true turns on import or asset loading.
        app.MapGet("/api/incoming-invoices/{id:int}", (int id, bool? import, bool? assets, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.Detail(id, ct, import == true, assets == true)));
        app.MapPost("/api/incoming-invoices/prepare", (IncomingPrepareInput input, InvoiceEditorService editor, CancellationToken ct) => Result(() => editor.PrepareIncoming(input, ct)));
        app.MapPost("/api/incoming-invoices/create-materials", (IncomingMaterialCreateInput input, InvoiceEditorService editor, CancellationToken ct) => Result(() => editor.CreateIncomingMaterials(input, ct)));
        app.MapPost("/api/incoming-invoices/batch-preview", (IncomingBatchInput input, InvoiceEditorService editor, CancellationToken ct) => Result(() => editor.PreviewIncomingBatch(input, ct)));
        app.MapPost("/api/incoming-invoices/batch-save", (IncomingBatchInput input, InvoiceEditorService editor, CancellationToken ct) => Result(() => editor.SaveIncomingBatch(input, ct)));
        app.MapPost("/api/incoming-invoices/financial-summary", (IncomingMetadataInput input, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.RefreshFinancialSummary(input, ct)));
        app.MapPost("/api/incoming-invoices/return-analysis", (IncomingReturnInput input, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.ReturnAnalysis(input, ct)));
        app.MapPost("/api/incoming-invoices/return-analysis/save", (IncomingReturnInput input, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.SaveReturnAnalysis(input, ct)));
        // The search query value is optional and reaches AssetMaterials as null when absent.
        app.MapGet("/api/incoming-invoices/asset-materials", (string? search, InvoiceEditorService editor, CancellationToken ct) => Result(() => editor.AssetMaterials(search, ct)));
        app.MapPost("/api/incoming-invoices/save-asset", (InvoiceEditInput input, InvoiceEditorService editor, CancellationToken ct) => Result(() => editor.SaveAssetIncoming(input, ct)));
        app.MapPost("/api/incoming-invoices/state", (IncomingStateInput input, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.SetState(input, ct)));
        app.MapPost("/api/incoming-invoices/download", (IncomingFileInput input, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.Download(input, ct)));
        // Because Results.File is already an IResult, Result returns it unchanged instead of
        // wrapping the byte array in a JSON Ok response.
        app.MapPost("/api/incoming-invoices/bundle", (IncomingBundleInput input, IncomingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                var bytes = await service.Bundle(input, ct);
                return Results.File(bytes, "application/zip", "gelen-efaturalar.zip");
            }));
        app.MapPost("/api/incoming-invoices/synchronize", (IncomingSyncInput input, IncomingInvoiceService service, CancellationToken ct) => Result(() => service.Synchronize(input, ct)));
        app.MapPost("/api/incoming-invoices/respond", (IncomingResponseInput input, IncomingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Respond(input, ct)));
        app.MapGet("/api/incoming-invoices/{id:int}/response-status", (int id, IncomingInvoiceService service, CancellationToken ct) =>
            Result(() => service.ResponseStatus(id, ct)));
        app.MapPost("/api/incoming-invoices/reconcile-response", (IncomingReconcileInput input, IncomingInvoiceService service, CancellationToken ct) =>
            Result(() => service.ReconcileResponse(input, ct)));
        app.MapGet("/api/incoming-invoices/{id:int}/response-operation", (int id, IncomingInvoiceService service, CancellationToken ct) =>
            Result(() => service.ResponseOperation(id, ct)));
        app.MapGet("/api/incoming-invoices/{id:int}/pdf", (int id, bool? standard, IncomingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                // As with the view and detail routes, only standard=true is passed on as true.
                var bytes = await service.Pdf(id, ct, standard == true);
                return Results.File(bytes, "application/pdf", $"gelen-efatura-{id}.pdf");
            }));
        app.MapPost("/api/incoming-invoices/import", (HttpRequest request, IncomingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                // The whole body is buffered in memory because Import takes a byte array, not a
                // stream.
                using var stream = new MemoryStream();
                var buffer = new byte[8192];
                int read;
                while ((read = await request.Body.ReadAsync(buffer, ct)) > 0)
                {
                    // The size is checked before writing, so at most 20,000,000 bytes are ever
                    // held; for example 19,995,000 buffered plus a 8,192-byte read gives
                    // 20,003,192 and throws, which Result turns into a 400 with this message.
                    if (stream.Length + read > 20_000_000) throw new ArgumentException("XML/ZIP dosyası 20 MB sınırını aşıyor.");
                    await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                return await service.Import(stream.ToArray(), ct);
            }));
        app.MapGet("/api/incoming-invoices/{id:int}/view", (int id, bool? standard, HttpResponse response, IncomingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                // Only the HTML half of the returned pair is used.
                var (_, html) = await service.View(id, ct, standard == true);
                // Headers are set on the live response before the content result runs, so they are
                // sent with the HTML.
                response.Headers.CacheControl = "no-store";
                // The policy blocks scripts and all outside resources and allows only inline
                // styles and data: images. It also sandboxes the page and lets only same-origin
                // pages frame it.
                response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
                return Results.Content(html, "text/html; charset=utf-8");
            }));
        app.MapGet("/api/incoming-invoices/{id:int}/xml", (int id, IncomingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                var bytes = await service.RawXml(id, ct);
                return Results.File(bytes, "application/xml", $"gelen-efatura-{id}.xml");
            }));
    }

    /// <summary>
    /// Exceptions are matched in order, so any ArgumentException subtype becomes a 400; exceptions
    /// of other types are not caught here and propagate.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        // The as-cast yields null both for plain values and for a null result, so either goes into
        // Results.Ok.
        try { var result = await action(); return result as IResult ?? Results.Ok(result); }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Gelen e-fatura veya alım faturası işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503, detail: $"Gelen e-fatura işlemi tamamlanamadı (SQL {ex.Number})."); }
    }
}
