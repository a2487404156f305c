/*
 * Exposes sent e-document operations (keyed by a `kind` route segment) and national unit
 * maintenance as minimal API routes, each forwarding to an injected service. Every handler runs
 * its service call through `Result`. `Result` awaits the call and returns any `IResult` unchanged.
 * Other values are wrapped in 200 OK. A fixed set of exception types becomes status responses. Any
 * other exception passes out of `Result` unhandled.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class SentElectronicEndpoints
{
    /// <summary>
    /// Registers every route on the given app, so it has to run while the app is being configured,
    /// before requests are served.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // Query-string values are bound into `SentInvoiceRequest` through `AsParameters`, and
        // `kind` goes to the service exactly as given.
        app.MapGet("/api/sent-electronic/{kind}", (string kind, [AsParameters] SentInvoiceRequest input, SentElectronicInvoiceService service, CancellationToken ct) =>
            Result(() => service.Read(kind, input, ct)));
        // The `int` constraint means a non-numeric id does not match this route at all, so it
        // never reaches the service.
        app.MapGet("/api/sent-electronic/{kind}/{id:int}", (string kind, int id, SentElectronicInvoiceService service, CancellationToken ct) =>
            Result(() => service.Record(kind, id, ct)));
        // The editor service is resolved here and handed to the sent-invoice service rather than
        // being injected into it.
        app.MapGet("/api/sent-electronic/{kind}/{id:int}/linked-cancellation", (string kind, int id, SentElectronicInvoiceService service, InvoiceEditorService editor, CancellationToken ct) =>
            Result(() => service.LinkedCancellation(kind, id, editor, ct)));
        app.MapPost("/api/sent-electronic/{kind}/state", (string kind, SentInvoiceState input, SentElectronicInvoiceService service, CancellationToken ct) =>
            Result(() => service.State(kind, input, ct)));
        app.MapPost("/api/sent-electronic/{kind}/refresh", (string kind, SentRefreshInput input, SentElectronicInvoiceService service, CancellationToken ct) =>
            Result(() => service.Refresh(kind, input, ct)));
        // File preparation takes the same `SentRefreshInput` body as refresh.
        app.MapPost("/api/sent-electronic/{kind}/prepare-file",
            (string kind, SentRefreshInput input, SentElectronicInvoiceService service, CancellationToken ct) => Result(() => service.EnsureFile(kind, input, ct)));
        // A literal `archive` segment with no `kind` parameter, so cancellation is offered only
        // for archive documents.
        app.MapPost("/api/sent-electronic/archive/cancel", (SentCancelInput input, SentElectronicInvoiceService service, CancellationToken ct) =>
            Result(() => service.CancelArchive(input, ct)));
        app.MapPost("/api/sent-electronic/{kind}/mail", (string kind, SentMailInput input, SentElectronicInvoiceService service, IReportMailTransport mail, CancellationToken ct) =>
            Result(() => service.SendMail(kind, input, mail, ct)));
        // The headers are set inside the `Result` lambda, and the returned `Results.Content` is an
        // `IResult`, so `Result` passes it through unwrapped.
        app.MapGet("/api/sent-electronic/{kind}/{id:int}/view", async (string kind, int id, HttpResponse response, SentElectronicInvoiceService service, CancellationToken ct) => await Result(async () =>
        {
            response.Headers.CacheControl = "no-store";
            // Allows no scripts or outside resources, only inline styles and data: images, and
            // framing only by the same origin, with the document sandboxed.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            return Results.Content(await service.View(kind, id, ct), "text/html; charset=utf-8");
        }));
        app.MapGet("/api/sent-electronic/{kind}/{id:int}/file/{format}", async (string kind, int id, string format, HttpResponse response, SentElectronicInvoiceService service, CancellationToken ct) => await Result(async () =>
        {
            // The format is checked before any service call, and the `ArgumentException` becomes a
            // 400 in `Result`.
            if (format is not ("xml" or "pdf" or "response")) throw new ArgumentException("Dosya türü geçersiz.");
            response.Headers.CacheControl = "no-store";
            // Both "xml" and "response" read XML, and the bool selects the response file; for
            // example, format "response" calls `Xml(kind, id, true)`.
            var bytes = format == "pdf" ? await service.Pdf(kind, id, ct) : await service.Xml(kind, id, format == "response", ct);
            // The file name follows the format; for example, id 42 gives "e-belge-42.pdf" for pdf
            // and "e-belge-42.xml" for both xml and response.
            return Results.File(bytes, format == "pdf" ? "application/pdf" : "application/xml", $"e-belge-{id}.{(format == "pdf" ? "pdf" : "xml")}");
        }));
        app.MapGet("/api/national-units", (NationalUnitService s, CancellationToken ct) => Result(() => s.List(ct)));
        // A single unit is wrapped in a one-element batch, so single and batch saves share one
        // `Save` path.
        app.MapPost("/api/national-units", (NationalUnitInput input, NationalUnitService s, CancellationToken ct) => Result(() => s.Save(new NationalUnitBatch([input]), ct)));
        app.MapPost("/api/national-units/batch", (NationalUnitBatch input, NationalUnitService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/national-units/delete", (MaterialClassificationDelete input, NationalUnitService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        app.MapPost("/api/national-units/import", (NationalUnitService s, CancellationToken ct) => Result(() => s.Import(ct)));
    }

    /// <summary>
    /// Catch order matters: `ArgumentException` and its subclasses give 400. Rule, access,
    /// company-selection, XML, format and SQL failures give Problem responses with fixed status
    /// codes. SQL failures include only the error number in the title.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try
        {
            var value = await action();
            // `as IResult` lets handlers return ready-made results, such as content or file
            // responses, without a second wrap in `Ok`.
            return value as IResult ?? Results.Ok(value);
        }
        catch (ArgumentException ex) { return Results.BadRequest(new ApiMessage(ex.Message)); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "E-belge, birim veya şirket yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (System.Xml.XmlException) { return Results.Problem(title: "UBL dosyası geçersiz.", statusCode: 409); }
        catch (FormatException) { return Results.Problem(title: "Entegratör dosya yanıtı geçersiz.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(title: $"E-belge/birim işlemi tamamlanamadı (SQL {ex.Number}).", statusCode: 503); }
    }
}
