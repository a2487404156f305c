// Giden belge/e-fatura uçları
using Microsoft.AspNetCore.Mvc;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>/api/outgoing-invoices uçları; belge türü rotadan gelir.</summary>
internal static class OutgoingInvoiceEndpoints
{
    /// <summary>
    /// Runs one service call and turns its outcome into an HTTP result, so every route below shares
    /// the same error mapping; only the exception types caught here are translated, and any other
    /// exception propagates out of the handler.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try
        {
            T value = await action();
            // A value that is already an IResult, such as a file result, is returned unchanged;
            // anything else is wrapped in a 200 response with the value serialized as the body.
            return value as IResult ?? Results.Ok(value);
        }
        catch (ArgumentException e)
        {
            // Argument errors, including the size check in the attachment upload, become 400 with
            // the message under the "hata" key.
            return Results.BadRequest(new { hata = e.Message });
        }
        catch (CardRuleException e)
        {
            // The status code comes from the exception itself, so the service decides which code
            // each rule violation gets.
            return Results.Problem(title: e.Message, statusCode: e.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: "E-belge, şirket, bölüm veya tutar görüntüleme yetkiniz bulunmuyor.", statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
            // 409 tells the client that a company has to be selected before this call can succeed.
            return Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (Microsoft.Data.SqlClient.SqlException e)
        {
            // The SQL error number goes into the title, and the failure is reported as 503.
            return Results.Problem(title: $"E-belge işlemi tamamlanamadı (SQL {e.Number}).", statusCode: StatusCodes.Status503ServiceUnavailable);
        }
    }

    /// <summary>
    /// Registers every route under /api/outgoing-invoices; the {kind} route value is passed to the
    /// service unchanged, and routes with {id:int} do not match a non-integer id.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // [AsParameters] fills the request object's properties from the query string and route
        // instead of the body.
        app.MapGet("/api/outgoing-invoices/{kind}", (string kind, [AsParameters] OutgoingInvoiceRequest request, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Read(kind, request, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/preview", (string kind, OutgoingDocumentInput input, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Preview(kind, input, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/output", (string kind, OutgoingOutputInput input, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Output(kind, input, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/output-complete", (string kind, OutgoingOutputCompleteInput input, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.CompleteOutput(kind, input, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/send", (string kind, OutgoingSendInput input, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Send(kind, input, ct)));
        // Nullable query flags count as true only when given as true, so a missing asset or remote
        // flag means false.
        app.MapGet("/api/outgoing-invoices/{kind}/{id:int}/status", (string kind, int id, bool? asset, bool? remote, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Status(kind, id, asset == true, remote == true, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/reconcile", (string kind, OutgoingReconcileInput input, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Reconcile(kind, input, ct)));
        app.MapGet("/api/outgoing-invoices/{kind}/layout", (string kind, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Layout(kind, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/designer", (string kind, OutgoingDesignerOpenInput input, OutgoingInvoiceService service, WebReportDesignerHost host, CancellationToken ct) =>
            Result(() => service.OpenDesigner(kind, input, host, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/designer-save", (string kind, OutgoingDesignerSaveInput input, OutgoingInvoiceService service, WebReportDesignerHost host, CancellationToken ct) =>
            Result(() => service.SaveDesigner(kind, input, host, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/layout", (string kind, OutgoingLayoutInput input, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.SaveLayout(kind, input, ct)));
        app.MapPost("/api/outgoing-invoices/{kind}/layout-preview", (string kind, OutgoingLayoutPreviewInput input, OutgoingInvoiceService service, CancellationToken ct) =>
            Result<IResult>(async () =>
            {
                byte[] pdf = await service.PreviewLayout(kind, input, ct);
                return Results.File(pdf, "application/pdf");
            }));
        app.MapGet("/api/outgoing-invoices/{kind}/{id:int}/verify-signature", (string kind, int id, bool? asset, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.VerifySignature(kind, id, asset == true, ct)));
        app.MapGet("/api/outgoing-invoices/{kind}/{id:int}/signed-xml", (string kind, int id, bool? asset, OutgoingInvoiceService service, CancellationToken ct) =>
            Result<IResult>(async () =>
            {
                byte[] xml = await service.SignedXml(kind, id, asset == true, ct);
                return Results.File(xml, "application/xml", $"imzali-ubl-{id}.xml");
            }));
        app.MapPost("/api/outgoing-invoices/{kind}/print-files", (string kind, bool? matbu, OutgoingDocumentInput input, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                byte[][] pdfs = await service.PrintFiles(kind, input, ct, matbu == true);
                // Each PDF byte array becomes a base64 string in the "pdfs" JSON array, in the
                // order the service returned them.
                return new { pdfs = pdfs.Select(Convert.ToBase64String) };
            }));
        // The body is read as raw bytes instead of through form binding, and its content type is
        // not checked here.
        app.MapPost("/api/outgoing-invoices/{kind}/attachment", (string kind, HttpRequest request, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                using MemoryStream stream = new();
                // The body is copied in chunks of up to 8192 bytes so the size limit is checked
                // before the whole upload is buffered.
                byte[] buffer = new byte[8192];
                int read;
                while ((read = await request.Body.ReadAsync(buffer, ct)) > 0)
                {
                    // The check runs before each write, so the stream never holds more than
                    // 20,000,000 bytes; for example, 19,995,000 bytes already stored plus an
                    // 8192-byte read gives 20,003,192, which throws and becomes a 400.
                    if (stream.Length + read > 20_000_000)
                    {
                        throw new ArgumentException("PDF en fazla 20 MB olabilir.");
                    }
                    await stream.WriteAsync(buffer.AsMemory(0, read), ct);
                }
                return await service.UploadAttachment(kind, stream.ToArray(), ct);
            }));
        app.MapGet("/api/outgoing-invoices/{kind}/{id:int}/review", (string kind, int id, bool? asset, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(() => service.Review(kind, asset == true, id, ct)));
        app.MapGet("/api/outgoing-invoices/{kind}/{id:int}/xml", (string kind, int id, bool? asset, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                byte[] xml = await service.Xml(kind, asset == true, id, ct);
                // The file name depends on the asset flag; for example, id 42 with asset=true
                // downloads as kayitli-ubl-demirbas-42.xml.
                return Results.File(xml, "application/xml", $"kayitli-ubl-{(asset == true ? "demirbas" : "fatura")}-{id}.xml");
            }));
        app.MapGet("/api/outgoing-invoices/{kind}/{id:int}/view", (string kind, int id, bool? asset, HttpResponse response, OutgoingInvoiceService service, CancellationToken ct) =>
            Result(async () =>
            {
                byte[] xml = await service.Xml(kind, asset == true, id, ct);
                // The header is set on the response before the HTML is returned. It blocks scripts
                // and outside resources, allows only inline styles and data: images, lets only the
                // same origin frame the page, and sandboxes it.
                response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
                return Results.Content(IncomingInvoiceViewer.Render(xml, false), "text/html; charset=utf-8");
            }));
    }
}
