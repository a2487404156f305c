/*
 * Exposes the quote and contract HTTP API by mapping each route to one QuoteContractService
 * method, with some conversion routes also getting an invoice or order editor service injected.
 * Map is the single entry point: it registers the editor, invoice-conversion, rapid-entry and
 * order-conversion groups, then the older quote-contracts routes. Nearly every handler turns
 * missing optional query values into defaults such as 0, "" or false and runs the service call
 * through Result. Result gives one JSON format and one exception-to-status mapping to all those
 * routes. The attachment route is the one exception: it returns the service's own result and
 * handles errors itself.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

static class QuoteContractEndpoints
{
    internal static void Map(WebApplication app)
    {
        MapEditor(app);
        MapInvoiceConversion(app);
        MapRapidEntry(app);
        MapOrderConversion(app);
        // documentMode is passed through as null when it is absent, not replaced with a default.
        app.MapGet("/api/quote-guides/{kind}", async (string kind, string? documentMode, QuoteContractService s, CancellationToken ct) => await Result(() => s.Guide(kind, ct, documentMode)));
        app.MapGet("/api/quote-contracts", async (QuoteContractService s, CancellationToken ct) => await Result(() => s.List(ct)));
        app.MapGet("/api/quote-contracts/editor/{id:int}", async (int id, bool? inspect, QuoteContractService s, CancellationToken ct) => await Result(() => s.Open(id, inspect ?? false, ct)));
        app.MapGet("/api/quote-contracts/material/{id:int}", async (int id, int? quote, QuoteContractService s, CancellationToken ct) => await Result(() => s.Material(id, quote ?? 0, ct)));
        app.MapGet("/api/quote-contracts/customers", async (string? search, int? quote, QuoteContractService s, CancellationToken ct) => await Result(() => s.Customers(search ?? "", quote ?? 0, ct)));
        app.MapGet("/api/quote-contracts/numbers", async (string? department, QuoteContractService s, CancellationToken ct) => await Result(() => s.Numbers(department, ct)));
        // currency and date are non-nullable, so minimal API binding rejects a request that omits
        // either with 400 before the service runs; only quote is optional.
        app.MapGet("/api/quote-contracts/rate", async (int currency, DateTime date, int? quote, QuoteContractService s, CancellationToken ct) => await Result(() => s.Rate(currency, date, quote ?? 0, ct)));
        // calculate and save share Execute; the boolean selects saving (true) over calculating
        // only (false), so both routes accept the same input shape.
        app.MapPost("/api/quote-contracts/calculate", async (QuoteContractInput input, QuoteContractService s, CancellationToken ct) => await Result(() => s.Execute(input, false, ct)));
        app.MapPost("/api/quote-contracts/save", async (QuoteContractInput input, QuoteContractService s, CancellationToken ct) => await Result(() => s.Execute(input, true, ct)));
    }

    /// <summary>
    /// Every successful value is serialized with the ErpDecimalJson.Api options, so all routes that
    /// use this helper share one decimal format. Known exceptions become responses:
    /// CardRuleException uses its own status and adds its Warnings under "warnings";
    /// ArgumentException becomes 400 with an error field; access denied becomes 403; a missing
    /// company selection becomes 409. A SqlException becomes 503 with the SQL error number in the
    /// title. Any other exception is not caught here and propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { var value = await action(); return Results.Json(value, ErpDecimalJson.Api); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status, extensions: new Dictionary<string,object?>{["warnings"]=e.Warnings}); }
        catch (ArgumentException e) { return Results.BadRequest(new{error=e.Message}); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Verilen teklif, mali alanları veya bağlı kayıtları için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException ex) { return Results.Problem(title: $"Teklif işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı; kaydı kontrol edin.", statusCode: 503); }
    }

    private static void MapEditor(WebApplication app)
    {
        // The {operation} segment takes any text, but routing ranks literal segments above
        // parameters. Paths such as /5/invoice or /5/location therefore reach their own routes
        // defined below, not this one.
        app.MapGet("/api/quote-editor/{kind}/{id:int}/{operation}", async (string kind, int id, string operation, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorOpen(kind, id, operation, ct)));
        app.MapGet("/api/quote-editor/{kind}/lookup/{target}", async (string kind, string target, int? quote, string? search, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorLookup(kind, quote ?? 0, target, search ?? "", ct)));
        // date is required. Customer, unit and variant fall back to 0, and the unit and variant
        // values are passed after the cancellation token.
        app.MapGet("/api/quote-editor/{kind}/material/{material:int}", async (string kind, int material, int? quote, int? customer, int? unit, int? variant, DateTime date, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorMaterial(kind, quote ?? 0, material, customer ?? 0, date, ct, unit ?? 0, variant ?? 0)));
        app.MapGet("/api/quote-editor/{kind}/numbers", async (string kind, string? department, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorNumbers(kind, department, ct)));
        app.MapGet("/api/quote-editor/{kind}/rate", async (string kind, int? quote, int currency, DateTime date, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorRate(kind, quote ?? 0, currency, date, ct)));
        // This carries more context than lookup: material and customer ids default to 0 when
        // absent and are passed along with the search text.
        app.MapGet("/api/quote-editor/{kind}/selection/{target}", async (string kind, string target, int? quote, string? search, int? material, int? customer, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorSelection(kind, quote ?? 0, target, search ?? "", material ?? 0, customer ?? 0, ct)));
        app.MapGet("/api/quote-editor/{kind}/barcode", async (string kind, int? quote, string value, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorBarcode(kind, quote ?? 0, value, ct)));
        app.MapGet("/api/quote-editor/{kind}/customer/{customer:int}", async (string kind, int customer, int? quote, bool? inspect, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorCustomer(kind, quote ?? 0, customer, inspect ?? false, ct)));
        app.MapPost("/api/quote-editor/calculate", async (QuoteEditorInput input, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorExecute(input, false, ct)));
        app.MapPost("/api/quote-editor/save", async (QuoteEditorInput input, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorExecute(input, true, ct)));
        app.MapPost("/api/quote-editor/command", async (QuoteEditorCommand input, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorCommand(input, ct)));
        app.MapGet("/api/quote-editor/{kind}/context/{material:int}/{action}", async (string kind, int material, string action, int? quote, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorCommandRead(kind, quote ?? 0, material, action, ct)));
        app.MapGet("/api/quote-editor/{kind}/templates", async (string kind, int? quote, string? search, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorTemplates(kind, quote ?? 0, search ?? "", ct)));
        app.MapGet("/api/quote-editor/{kind}/template/{template:int}", async (string kind, int template, int? quote, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorTemplateLines(kind, quote ?? 0, template, ct)));
        app.MapPost("/api/quote-editor/template", async (QuoteTemplateInput input, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorSaveTemplate(input, ct)));
        // The preview GET and the delete POST below call the same EditorDelete. The preview passes
        // null where the POST passes the request body.
        app.MapGet("/api/quote-editor/{kind}/{id:int}/delete-preview", async (string kind, int id, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorDelete(kind, id, null, ct)));
        app.MapGet("/api/quote-editor/{kind}/{id:int}/location", async (string kind, int id, HttpContext context, IErpEditionLicense edition, WebMapFrameHost frames, QuoteContractService s, CancellationToken ct)
            => await Result(() =>
            {
                // The edition check runs inside the Result delegate, so its CardRuleException
                // becomes a 403 problem response like any other rule failure.
                if (!edition.Professional()) throw new CardRuleException("Harita özellikleri Professional sürüm gerektirir.", 403);
                // The frame factory is passed as a delegate, so frames.ForRequest is called only
                // if and when EditorLocation invokes it.
                return s.EditorLocation(kind, id, null, "", ct, () => frames.ForRequest(context.Request));
            }));
        app.MapPost("/api/quote-editor/{kind}/{id:int}/location", async (string kind, int id, QuoteLocationInput input, IErpEditionLicense edition, QuoteContractService s, CancellationToken ct)
            => await Result(() =>
            {
                if (!edition.Professional()) throw new CardRuleException("Harita özellikleri Professional sürüm gerektirir.", 403);
                // The write variant sends the posted input and no frame factory, so it relies on
                // the method's default for that argument.
                return s.EditorLocation(kind, id, input, "", ct);
            }));
        app.MapPost("/api/quote-editor/{kind}/{id:int}/status/{status:int}", async (string kind, int id, int status, QuoteRecordAction input, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorStatus(kind, id, status, input, ct)));
        app.MapPost("/api/quote-editor/{kind}/{id:int}/delete", async (string kind, int id, QuoteRecordAction input, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorDelete(kind, id, input, ct)));
        // no-store is set on the response before the service runs. The list view defaults to page
        // 1 and passes log 0 to mean no single entry is selected.
        app.MapGet("/api/quote-editor/{kind}/{id:int}/record-info", async (string kind, int id, int? page, string? search, HttpResponse response, QuoteContractService s, CancellationToken ct)
            => { response.Headers.CacheControl = "no-store"; return await Result(() => s.EditorHistory(kind, id, page ?? 1, search, 0, ct)); });
        // Fetching one log entry reuses EditorHistory with page 1, no search and the log id from
        // the route.
        app.MapGet("/api/quote-editor/{kind}/{id:int}/record-info/{log:int}", async (string kind, int id, int log, HttpResponse response, QuoteContractService s, CancellationToken ct)
            => { response.Headers.CacheControl = "no-store"; return await Result(() => s.EditorHistory(kind, id, 1, null, log, ct)); });
        // This route bypasses Result because EditorAttachment already produces the response. Only
        // two exception types are handled here. Access denied becomes Forbid, a challenge through
        // the authentication scheme, instead of a problem body. SqlException, ArgumentException
        // and others propagate unhandled.
        app.MapGet("/api/quote-editor/{kind}/{id:int}/attachment/{file:int}", async (string kind, int id, int file, QuoteContractService s, CancellationToken ct) =>
        {
            try { return await s.EditorAttachment(kind, id, file, ct); }
            catch (ErpAccessDeniedException) { return Results.Forbid(); }
            catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        });
    }

    private static void MapInvoiceConversion(WebApplication app)
    {
        // The GET builds a conversion draft from quote id, and the POST applies a submitted
        // conversion. Both receive InvoiceEditorService from DI and pass it into the quote
        // service, which creates the invoice through it.
        app.MapGet("/api/quote-editor/{kind}/{id:int}/invoice", async (string kind, int id, QuoteContractService service, InvoiceEditorService documents, CancellationToken ct)
            => await Result(() => service.InvoiceConversionDraft(kind, id, documents, ct)));
        app.MapPost("/api/quote-editor/{kind}/convert/invoice", async (string kind, QuoteInvoiceConversionInput input, QuoteContractService service, InvoiceEditorService documents, CancellationToken ct)
            => await Result(() => service.ApplyInvoiceConversion(kind, input, documents, ct)));
    }

    private static void MapOrderConversion(WebApplication app)
    {
        // These mirror the invoice routes but go through OrderEditorService. The draft comes from
        // the quote id, and the convert POST takes kind from the route and the rest from the body.
        app.MapGet("/api/quote-editor/{kind}/{id:int}/order", async (string kind, int id, QuoteContractService service, OrderEditorService orders, CancellationToken ct)
            => await Result(() => service.OrderConversionDraft(kind, id, orders, ct)));
        app.MapPost("/api/quote-editor/{kind}/convert/order", async (string kind, QuoteOrderConversionInput input, QuoteContractService service, OrderEditorService orders, CancellationToken ct)
            => await Result(() => service.ApplyOrderConversion(kind, input, orders, ct)));
    }

    private static void MapRapidEntry(WebApplication app)
    {
        // Every filter is optional, and an absent value becomes an empty string, so the service
        // never receives null for category, subcategory, warehouse or search.
        app.MapGet("/api/quote-editor/{kind}/rapid-materials", async (string kind, int? quote, string? search, string? category, string? subcategory, string? warehouse, QuoteContractService s, CancellationToken ct)
            => await Result(() => s.EditorRapidMaterials(kind, quote ?? 0, search ?? "", category ?? "", subcategory ?? "", warehouse ?? "", ct)));
    }
}
