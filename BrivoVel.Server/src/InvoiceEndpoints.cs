/*
 * Registers the HTTP routes for the invoice and dispatch editors, invoice lists, electronic views
 * and partial-dispatch billing on a WebApplication. Each handler binds route, query and body
 * values along with injected services, then forwards to one service or reader method. The call
 * goes through Result, which returns the value as 200 JSON, or through a custom renderer for HTML
 * or PDF, and turns known exceptions into status-coded problem replies. Many read routes set
 * Cache-Control: no-store first so browsers and proxies keep no copy of the response. Map also
 * calls MapOrderAppend, so one call registers every route here.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Static route table with no state of its own. All work is done by the injected services that
/// ASP.NET resolves for each request.
/// </summary>
internal static class InvoiceEndpoints
{
    /// <summary>
    /// Adds every route to the app's endpoint table in one pass. Calling it twice would register
    /// each pattern twice.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // Both currency-rate routes call DocumentCurrencyRate with the same arguments except the
        // boolean. It is false here and true on the dispatch-editor route below, and that flag is
        // the only thing separating the two.
        app.MapGet("/api/invoice-editor/{kind}/currency-rate", async (string kind, int currency, DateTime date, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.DocumentCurrencyRate(kind, currency, date, false, ct)));
        app.MapGet("/api/dispatch-editor/{kind}/currency-rate", async (string kind, int currency, DateTime date, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.DocumentCurrencyRate(kind, currency, date, true, ct)));
        // The :int constraint means a non-numeric id does not match this route at all, so the
        // request never reaches the handler. The many services are injected only to be passed
        // straight through to editor.Flow, which builds its result from all of them.
        app.MapGet("/api/invoices/{kind}/{id:int}/flow", async (string kind, int id, HttpResponse response, InvoiceEditorService editor, OrderReadStore orders, SqlDispatchReader dispatches, QuoteContractService quotes, AccountingVoucherService accounting, CashService cash, CashSourceRules cashRules, BankService bank, CancellationToken ct) =>
        {
            // The header is set before Result runs, so error replies from Flow carry it too.
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.Flow(kind, id, orders, dispatches, quotes, accounting, cash, cashRules, bank, ct));
        });
        app.MapGet("/api/invoices/{kind}/project-candidates", async (string kind, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.ProjectCandidates(kind, ct));
        });
        app.MapGet("/api/invoices/{kind}/{id:int}/transfer-companies", async (string kind, int id, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.InvoiceTransferCompanies(kind, id, ct));
        });
        // Preview and commit share TransferInvoice and differ only in the boolean: false on this
        // route, true on the /transfer route below.
        app.MapPost("/api/invoices/{kind}/{id:int}/transfer-preview", async (string kind, int id, InvoiceCompanyTransfer input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.TransferInvoice(kind, id, input, false, ct)));
        app.MapPost("/api/invoices/{kind}/{id:int}/transfer", async (string kind, int id, InvoiceCompanyTransfer input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.TransferInvoice(kind, id, input, true, ct)));
        app.MapGet("/api/invoices/{kind}/{id:int}/intac", async (string kind, int id, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // The GET form passes null for the command, while the POST form below passes the
            // posted ExportIntacCommand into the same method.
            return await Result(() => editor.InvoiceIntac(kind, id, null, ct));
        });
        app.MapPost("/api/invoices/{kind}/{id:int}/intac", async (string kind, int id, ExportIntacCommand input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.InvoiceIntac(kind, id, input, ct)));
        app.MapGet("/api/invoices/{kind}/context-candidates", async (string kind, string action, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.ContextCandidates(kind, action, ct));
        });
        app.MapGet("/api/invoices/{kind}/{id:int}/dbs-context", async (string kind, int id, bool? deleting, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // A missing deleting query value becomes false.
            return await Result(() => editor.DbsContext(kind, id, deleting ?? false, ct));
        });
        // A missing dispatch flag defaults to false.
        app.MapGet("/api/invoice-editor/{kind}/mixed-package/{id:int}", async (string kind, int id, bool? dispatch, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.MixedPackage(kind, id, dispatch ?? false, ct)));
        // The pending-order routes are kept in a separate method but are registered as part of the
        // same pass.
        MapOrderAppend(app);
        app.MapPost("/api/invoice-editor/line-command", async (InvoiceLineCommandInput input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.LineCommand(input, ct)));
        app.MapGet("/api/invoice-editor/{kind}/special/{target}/{material:int}", async (string kind, string target, int material, string search, InvoiceEditorService service, CancellationToken ct) => await Result(() => service.SpecialLineLookup(kind, target, material, search, ct)));
        // Same lookup as the invoice-editor route above, with an extra trailing true argument that
        // only the dispatch-editor path supplies.
        app.MapGet("/api/dispatch-editor/{kind}/special/{target}/{material:int}", async (string kind, string target, int material, string search, InvoiceEditorService service, CancellationToken ct) => await Result(() => service.SpecialLineLookup(kind, target, material, search, ct, true)));
        app.MapGet("/api/invoice-editor/{kind}/trade/{target}", async (string kind, string target, string search, InvoiceEditorService service, CancellationToken ct) => await Result(() => service.TradeLookup(kind, target, search, ct)));
        app.MapGet("/api/invoice-editor/{kind}/line-command-context", async (string kind, int materialId, string action, HttpResponse response, InvoiceEditorService editor, OrderEditorService orders, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // The order editor service is passed as the last argument, after the cancellation
            // token.
            return await Result(() => editor.LineCommandContext(kind, materialId, action, ct, orders));
        });
        app.MapPost("/api/invoices/{kind}/accounting-print-selection", async (string kind, InvoiceAccountingPrintInput input, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
            await Result<InvoiceAccountingPrintSelection>(async () =>
            {
                response.Headers.CacheControl = "no-store";
                // Only the InvoiceIds list from the posted body is forwarded. The rest of the
                // input is not used here.
                return await editor.AccountingPrintSelection(kind, input.InvoiceIds, ct);
            }));
        app.MapGet("/api/screens/invoices/{kind}", (string kind) =>
        {
            // Synchronous route that does not use Result. Only ArgumentException is turned into a
            // 400, and any other exception from InvoiceScreen.Get is left unhandled here.
            try { return Results.Ok(InvoiceScreen.Get(kind)); }
            catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        });
        app.MapGet("/api/invoices/{kind}/{id:int}/electronic-view", async (string kind, int id, HttpResponse response, SqlInvoiceReader reader, CancellationToken ct) =>
            await Result(async () =>
            {
                // The XML is read before any headers are set, so if the read throws, the error
                // reply has neither no-store nor the CSP header.
                var xml = await reader.ElectronicXml(kind, id, ct);
                response.Headers.CacheControl = "no-store";
                // The policy blocks scripts and every external resource, allows only inline styles
                // and data: images, lets only the same origin frame the page, and sandboxes it.
                // This applies to the HTML built from invoice XML.
                response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
                return IncomingInvoiceViewer.Render(xml);
            }, html => Results.Content(html, "text/html; charset=utf-8")));
        app.MapGet("/api/invoices/{kind}/{id:int}/electronic-view/pdf", async (string kind, int id, HttpResponse response, SqlInvoiceReader reader, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // Results.File with a download name makes the browser save the file. For example, id
            // 42 is served as e-belge-42.pdf.
            return await Result(() => reader.ElectronicPdf(kind, id, ct), bytes => Results.File(bytes, "application/pdf", $"e-belge-{id}.pdf"));
        });
        app.MapGet("/api/partial-dispatch/customers", async (string search, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.PartialDispatchCustomers(search, ct)));
        // The customer id and both dates are plain non-nullable parameters, so each must be
        // present in the query string.
        app.MapGet("/api/partial-dispatch", async (int customerId, DateTime start, DateTime end, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.PartialDispatchList(customerId, start, end, ct));
        });
        app.MapPost("/api/partial-dispatch/bill", async (PartialDispatchInput input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.BillPartialDispatch(input, ct)));
        app.MapGet("/api/invoices/{kind}/{id:int}/copy", async (string kind, int id, int? targetType, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // targetType is forwarded as nullable, so an absent value stays null instead of being
            // replaced with a default.
            return await Result(() => editor.PrepareCopy(kind, id, ct, targetType));
        });
        app.MapGet("/api/invoices/{kind}/{id:int}/context-preview", async (string kind, int id, string action, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.ContextPreview(kind, id, action, ct));
        });
        // An action equal to "electronic-check" (exact, case-sensitive match) goes to
        // CheckElectronicInvoices together with the taxpayer-label member of
        // ETransformationService. Every other action goes to ContextCommand.
        app.MapPost("/api/invoices/{kind}/context-command", async (string kind, InvoiceContextCommand input, InvoiceEditorService editor, ETransformationService electronic, CancellationToken ct) => await Result(() => input.Action == "electronic-check" ? editor.CheckElectronicInvoices(kind, input, electronic.InvoiceTaxpayerLabels, ct) : editor.ContextCommand(kind, input, ct)));
        app.MapGet("/api/invoices/{kind}/{id:int}/delete-preview", async (string kind, int id, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.DeletePreview(kind, id, ct));
        });
        // Deletion and cancellation each come as a GET preview route plus a POST route that acts.
        // The POST takes its own input body and does not depend on the preview having been called.
        app.MapPost("/api/invoices/{kind}/{id:int}/delete", async (string kind, int id, InvoiceDeleteInput input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.DeleteInvoice(kind, id, input, ct)));
        app.MapGet("/api/invoices/{kind}/{id:int}/cancellation", async (string kind, int id, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.CancellationPreview(kind, id, ct));
        });
        app.MapPost("/api/invoices/{kind}/{id:int}/cancellation", async (string kind, int id, InvoiceCancellationInput input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.CancelInvoice(kind, id, input, ct)));
        app.MapGet("/api/invoices/{kind}/{id:int}/state", async (string kind, int id, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.ListState(kind, id, ct));
        });
        app.MapPost("/api/invoices/{kind}/{id:int}/state", async (string kind, int id, InvoiceListStateInput input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.SetListState(kind, id, input, ct)));
        // Uses the same input type as the list-state POST above but calls a separate setter.
        app.MapPost("/api/invoices/{kind}/{id:int}/printed-state", async (string kind, int id, InvoiceListStateInput input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.SetPrintedState(kind, id, input, ct)));
        app.MapGet("/api/invoices/{kind}/{id:int}/accounting-voucher", async (string kind, int id, HttpResponse response, InvoiceEditorService editor, AccountingVoucherService accounting, CancellationToken ct) =>
            await Result(async () =>
            {
                response.Headers.CacheControl = "no-store";
                // The voucher id must be resolved first, because Open needs it.
                var voucher = await editor.RelatedAccountingVoucher(kind, id, ct);
                // Opens the voucher in inspect mode without copying. The value Open returns is
                // discarded, and the client receives only the id.
                await accounting.Open(voucher, inspect: true, copy: false, ct);
                return new { voucherId = voucher };
            }));
        app.MapGet("/api/invoice-editor/{kind}/permissions", async (string kind, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.Permissions(kind, ct)));
        // When automatic is omitted it defaults to true, unlike the boolean flags on the other
        // routes, which default to false.
        app.MapGet("/api/invoice-editor/{kind}/customer-header", async (string kind, int customerId, bool? automatic, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.CustomerHeader(kind, customerId, automatic ?? true, ct)));
        // Fixes kind to "purchases" and passes an extra trailing "12-2-1" argument to
        // CustomerHeader. The client supplies only the customer and the flag.
        app.MapGet("/api/incoming-invoices/asset-customer-header", async (int customerId, bool? automatic, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.CustomerHeader("purchases", customerId, automatic ?? true, ct, "12-2-1")));
        // A missing dispatchId is sent as 0.
        app.MapGet("/api/invoice-editor/{kind}/dispatches", async (string kind, int invoiceId, int? dispatchId, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.DispatchCandidates(kind, invoiceId, ct, dispatchId ?? 0)));
        app.MapGet("/api/invoice-editor/{kind}/open", async (string kind, int id, int type, bool? inspect, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.Open(kind, id, type, ct, inspect ?? false)));
        // Missing carrier and driver ids are both sent as 0.
        app.MapGet("/api/invoice-editor/{kind}/transport", async (string kind, int? carrierId, int? driverId, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.TransportLookups(kind, carrierId ?? 0, driverId ?? 0, ct)));
        app.MapGet("/api/invoice-editor/{kind}/lots", async (string kind, int type, int materialId, string search, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.Lots(kind, type, materialId, search, ct)));
        app.MapGet("/api/invoice-editor/{kind}/materials", async (string kind, string search, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.Materials(kind, search, ct)));
        // The number and date are optional and go last, after the cancellation token, in the order
        // CustomerHeader's sibling NumberContext expects.
        app.MapGet("/api/invoice-editor/{kind}/numbering", async (string kind, int type, int customerId, string department, string number, DateTime? date, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.NumberContext(kind, type, customerId, department, ct, number, date)));
        // A missing invoiceId is sent as 0.
        app.MapGet("/api/invoice-editor/{kind}/electronic-options", async (string kind, int? invoiceId, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.ElectronicOptions(kind, ct, invoiceId ?? 0)));
        app.MapGet("/api/invoice-editor/{kind}/price", async (string kind, int materialId, int customerId, DateTime date, int sequence, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.Price(kind, materialId, customerId, date, sequence, ct)));
        app.MapGet("/api/invoice-editor/{kind}/customers", async (string kind, string search, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.Customers(kind, search, ct)));
        // Calculate and Save take the same InvoiceEditInput body. Calculate returns computed
        // values, while Save goes through its own service call.
        app.MapPost("/api/invoice-editor/calculate", async (InvoiceEditInput input, InvoiceEditorService editor, CancellationToken ct) =>
            await Result(() => editor.Calculate(input, ct)));
        app.MapPost("/api/invoice-editor/save", async (InvoiceEditInput input, InvoiceEditorService editor, CancellationToken ct) =>
            await Result(() => editor.Save(input, ct)));

        // [AsParameters] fills the InvoiceRequest properties from the query string, so list
        // filters arrive without a request body.
        app.MapGet("/api/invoices/{kind}", async (string kind, [AsParameters] InvoiceRequest request, SqlInvoiceReader reader, CancellationToken ct) =>
            await Result(() => reader.Read(kind, request, ct)));

        app.MapGet("/api/invoices/{kind}/{id:int}/details", async (string kind, int id, SqlInvoiceReader reader, CancellationToken ct) =>
            await Result(() => reader.Details(kind, id, ct)));

        // The page defaults to 1 when it is omitted, and search may be null.
        app.MapGet("/api/invoices/{kind}/{id:int}/record-info", async (string kind, int id, int? page, string? search, SqlInvoiceReader reader, CancellationToken ct) =>
            await Result(() => reader.RecordInfo(kind, id, page ?? 1, search, ct)));

        app.MapGet("/api/invoices/{kind}/{id:int}/record-info/{logId:int}", async (string kind, int id, int logId, SqlInvoiceReader reader, HttpResponse response, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => reader.RecordDetail(kind, id, logId, ct));
        });

        app.MapGet("/api/invoices/{kind}/{id:int}/record-info/{logId:int}/html", async (string kind, int id, int logId, SqlInvoiceReader reader, HttpResponse response, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // The archived HTML gets the same no-script sandbox policy as the electronic view.
            response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
            return await Result(() => reader.RecordDetail(kind, id, logId, ct), data =>
                Results.Content(data.Html ?? "Bu işlem için önceki kayıt HTML arşivi bulunmuyor.", "text/html; charset=utf-8"));
        });
    }

    /// <summary>
    /// Registers the routes that list pending orders and check a chosen set of orders before they
    /// are appended to an invoice.
    /// </summary>
    internal static void MapOrderAppend(WebApplication app)
    {
        // The InvoiceOrderQuery properties are bound from the query string.
        app.MapGet("/api/invoice-editor/{kind}/pending-orders", async (string kind, [AsParameters] InvoiceOrderQuery query, HttpResponse response, InvoiceEditorService editor, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => editor.PendingOrderSources(kind, query, ct));
        });
        // The selection is sent as a POST body and checked by ValidateOrderSelection, and the
        // result is returned as JSON.
        app.MapPost("/api/invoice-editor/{kind}/order-selection", async (string kind, InvoiceOrderSelection input, InvoiceEditorService editor, CancellationToken ct) => await Result(() => editor.ValidateOrderSelection(kind, input, ct)));
    }

    /// <summary>
    /// Runs the read delegate and shapes the outcome. When render is null the value becomes a 200
    /// JSON reply, and otherwise render chooses the result type, such as HTML content or a file.
    /// Exceptions not listed below, including cancellation, are not caught and leave this method.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> read, Func<T, IResult>? render = null)
    {
        try
        {
            var value = await read();
            // For example, the PDF route passes a renderer, so its byte array becomes a file
            // download rather than a JSON array.
            return render is null ? Results.Ok(value) : render(value);
        }
        catch (ArgumentException ex) { return Results.BadRequest(new { message = ex.Message }); }
        catch (CardRuleException ex) { return Results.Problem(title: ex.Message, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Fatura veya işlem için yetkiniz bulunmuyor.", statusCode: StatusCodes.Status403Forbidden); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: StatusCodes.Status409Conflict); }
        catch (SqlException ex) { WebAppAudit.RecordFailure(ex); return Results.Problem(title: ex.Number == -2 ? "Fatura işlemi için veritabanından zamanında yanıt alınamadı. Lütfen tekrar deneyin." : "Fatura işlemi veritabanı hatası nedeniyle tamamlanamadı. Lütfen tekrar deneyin.", statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
}
