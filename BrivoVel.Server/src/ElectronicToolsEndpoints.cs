/*
 * Exposes the electronic document tools over HTTP. Each route is a thin lambda that takes route
 * values, the query or body, and injected services, then hands off to one ElectronicToolsService
 * method. Every handler goes through Result: it awaits the service call, returns it as is if it is
 * already an IResult, wraps anything else in 200 OK, and turns known exception types into status
 * codes with Turkish messages. Payment, file and view routes set Cache-Control to no-store before
 * calling the service.
 */
using Microsoft.AspNetCore.Http.HttpResults;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class ElectronicToolsEndpoints
{
    internal static void Map(WebApplication app)
    {
        // AsParameters fills ElectronicToolsQuery's properties from the query string rather than
        // expecting a body.
        app.MapGet("/api/electronic-tools/{kind}", (string kind, [AsParameters] ElectronicToolsQuery query, ElectronicToolsService service, CancellationToken ct) => Result(() => service.Read(kind, query, ct)));
        app.MapPost("/api/electronic-tools/{kind}/save", (string kind, ElectronicToolSave input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.Save(kind, input, ct)));
        app.MapPost("/api/electronic-tools/{kind}/delete", (string kind, ElectronicToolDelete input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.Delete(kind, input, ct)));
        // The header is set inside the action, so it is in place before the service runs.
        app.MapGet("/api/electronic-tools/{kind}/payment", (string kind, HttpResponse response, ElectronicToolsService service, CancellationToken ct) => Result<object>(async () => { response.Headers.CacheControl = "no-store"; return await service.Payment(kind, ct); }));
        // These fixed segments are "credits", "test", "references" and "producer-outgoing". If a
        // request ever matched both a fixed route and a {kind} route, ASP.NET Core routing would
        // prefer the fixed segment.
        app.MapPost("/api/electronic-tools/credits/query", (ElectronicToolsService service, CancellationToken ct) => Result(() => service.Credits(ct)));
        app.MapPost("/api/electronic-tools/test/list", (ElectronicTestInput input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.TestList(input, ct)));
        app.MapPost("/api/electronic-tools/test/taxpayer", (ElectronicTaxpayerInput input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.TestTaxpayer(input, ct)));
        app.MapGet("/api/electronic-tools/references/customers", (string? search, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ReferenceCustomers(search, ct)));
        app.MapPost("/api/electronic-tools/{kind}/preview", (string kind, ReceiptInput input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ReceiptPreview(kind, input, ct)));
        app.MapPost("/api/electronic-tools/{kind}/send", (string kind, ReceiptInput input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ReceiptSend(kind, input, ct)));
        app.MapPost("/api/electronic-tools/{kind}/reconcile", (string kind, ReceiptInput input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ReceiptReconcile(kind, input, ct)));
        app.MapPost("/api/electronic-tools/{kind}/marker", (string kind, ReceiptMarker input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ReceiptMark(kind, input, ct)));
        // The file name comes from the route id, so id 42 downloads as e-belge-42.pdf.
        app.MapGet("/api/electronic-tools/{kind}/output/{id:int}/pdf", (string kind, int id, HttpResponse response, ElectronicToolsService service, CancellationToken ct) => Result<IResult>(async () => { response.Headers.CacheControl = "no-store"; var pdf = await service.ReceiptPdf(kind, id, ct); return Results.File(pdf, "application/pdf", $"e-belge-{id}.pdf"); }));
        // This works like the PDF route above but uses ReceiptMatbu and names the file
        // matbu-{id}.pdf.
        app.MapGet("/api/electronic-tools/{kind}/output/{id:int}/matbu", (string kind, int id, HttpResponse response, ElectronicToolsService service, CancellationToken ct) => Result<IResult>(async () => { response.Headers.CacheControl = "no-store"; var pdf = await service.ReceiptMatbu(kind, id, ct); return Results.File(pdf, "application/pdf", $"matbu-{id}.pdf"); }));
        app.MapPost("/api/electronic-tools/{kind}/designer", (string kind, ReceiptInput input, ElectronicToolsService service, WebReportDesignerHost host, CancellationToken ct) => Result(() => service.ReceiptDesigner(kind, input, host, ct)));
        app.MapPost("/api/electronic-tools/{kind}/designer-save", (string kind, OutgoingDesignerSaveInput input, ElectronicToolsService service, WebReportDesignerHost host, CancellationToken ct) => Result(() => service.SaveReceiptDesigner(kind, input, host, ct)));
        // The int constraint means only numeric segments match here. So
        // /api/electronic-tools/x/payment goes to the payment route, not this one.
        app.MapGet("/api/electronic-tools/{kind}/{id:int}", (string kind, int id, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ArchiveRecord(kind, id, ct)));
        app.MapPost("/api/electronic-tools/{kind}/refresh", (string kind, ReceiptInput input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ArchiveRefresh(kind, input, ct)));
        app.MapPost("/api/electronic-tools/{kind}/files", (string kind, ReceiptFileInput input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ArchiveFiles(kind, input, ct)));
        app.MapPost("/api/electronic-tools/{kind}/state", (string kind, ReceiptState input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ArchiveState(kind, input, ct)));
        app.MapPost("/api/electronic-tools/producer-outgoing/cancel", (ReceiptCancel input, ElectronicToolsService service, CancellationToken ct) => Result(() => service.ArchiveCancel(input, ct)));
        // The mail transport is injected and passed through, so the service sends mail through
        // whatever IReportMailTransport is registered.
        app.MapPost("/api/electronic-tools/{kind}/mail", (string kind, SentMailInput input, ElectronicToolsService service, IReportMailTransport mail, CancellationToken ct) => Result(() => service.ArchiveMail(kind, input, mail, ct)));
        app.MapGet("/api/electronic-tools/{kind}/{id:int}/view", (string kind, int id, HttpResponse response, ElectronicToolsService service, CancellationToken ct) => Result<IResult>(async () =>
        {
            response.Headers.CacheControl = "no-store";
            // The archived document is served as HTML. This policy allows no scripts, only inline
            // styles and data: images, framing by the same origin only, and applies a sandbox.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            var html = await service.ArchiveView(kind, id, ct);
            return Results.Content(html, "text/html; charset=utf-8");
        }));
        app.MapGet("/api/electronic-tools/{kind}/{id:int}/file/{format}", (string kind, int id, string format, HttpResponse response, ElectronicToolsService service, CancellationToken ct) => Result<IResult>(async () =>
        {
            response.Headers.CacheControl = "no-store";
            var downloaded = await service.ArchiveFile(kind, id, format, ct);
            // Item1 of the service's result is the file content. Any format other than "pdf" is
            // labelled application/xml, but still uses the format as the extension, so "xml" for
            // id 7 gives e-belge-7.xml.
            return Results.File(downloaded.Item1, format == "pdf" ? "application/pdf" : "application/xml", $"e-belge-{id}.{format}");
        }));
    }

    /// <summary>
    /// T lets lambdas return either a plain value or an IResult through one path. Exceptions not
    /// caught below propagate out of the handler unchanged.
    /// </summary>
    internal static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        // A value that is not an IResult, including null, becomes a 200 OK response.
        try { var value = await action(); return value as IResult ?? Results.Ok(value); }
        catch (ArgumentException ex) { return Results.BadRequest(new ApiMessage<string>(ex.Message)); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Bu işlem veya şirket/kayıt için yetkiniz yok."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(statusCode: 503, detail: $"E-Dönüşüm işlemi tamamlanamadı (SQL {ex.Number}). ERP şirket şemasını kontrol edin."); }
        catch (System.Xml.XmlException) { return Results.Problem(statusCode: 409, detail: "E-belge XML dosyası geçersiz."); }
        catch (InvalidDataException) { return Results.Problem(statusCode: 409, detail: "E-belge arşivi geçersiz."); }
    }
}
