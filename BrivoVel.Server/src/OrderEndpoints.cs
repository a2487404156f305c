/*
 * Maps the order HTTP API onto an ASP.NET Core minimal-API application, covering list and detail
 * reads, the order editor, lot planning, print state, conversion, workflows, location and
 * automatic linking. Most handlers take OrderEditorService, OrderReadStore or InvoiceEditorService
 * from dependency injection, pass the route, query and body values to one service call, and return
 * the outcome through the shared Result helper. Result turns a returned value into a 200 JSON
 * answer and known exception types into 400, 403, 409 or 503 problem responses, so those handlers
 * hold no error logic of their own. Map also calls the pre-shipment control and batch conversion
 * mappers, so one call at startup installs every route here.
 */
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

/// <summary>
/// Holds only route registration; parameters typed as services are resolved by minimal APIs, while
/// the rest bind from the route, query string or JSON body.
/// </summary>
internal static class OrderEndpoints {
    /// <summary>
    /// Endpoint routing ranks literal segments above parameters, so requests such as .../location
    /// or .../print-state reach their own handlers and not the broader {action} routes.
    /// Registration order here does not decide which route matches.
    /// </summary>
    internal static void Map(WebApplication app) {
    app.MapGet("/api/order-auto-link/options", async (HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        // no-store keeps browsers and proxies from reusing an answer that depends on current data.
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.AutoLinkOptions(ct));
    });
    app.MapPost("/api/order-auto-link/preview", async (OrderAutoLinkInput input, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        // Preview and execute call the same AutoLink method and differ only in the boolean, false
        // here and true on execute. Both write their output with the decimal-exact JSON options.
        return await Result(() => service.AutoLink(input, false, ct), exactDecimals: true);
    });
    app.MapPost("/api/order-auto-link/execute", async (OrderAutoLinkInput input, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.AutoLink(input, true, ct), exactDecimals: true);
    });
    app.MapGet("/api/pending-orders-console/map-options", async (HttpContext http, OrderReadStore store, IErpEditionLicense edition, WebMapFrameHost frames, CancellationToken ct) => {
        http.Response.Headers.CacheControl = "no-store";
        // The frame is passed as a lambda, so frames.ForRequest runs only if PendingMapOptions
        // invokes it, and it reads the request through the captured HttpContext.
        return await Result(() => store.PendingMapOptions(edition, () => frames.ForRequest(http.Request), ct));
    });
    // from, to and shipping are optional query values; any that are absent are passed to the store
    // as null.
    app.MapGet("/api/pending-orders-console", async (DateOnly? from, DateOnly? to, string? shipping, HttpResponse response, OrderReadStore store, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => store.PendingConsole(ct, from, to, shipping), exactDecimals: true);
    });
    // Returns the service's result directly instead of going through Result, so only these three
    // exception types are mapped here; any other exception reaches the host's error handling.
    app.MapGet("/api/order-editor/{kind}/{order:int}/attachment/{file:int}", async (string kind, int order, int file, OrderEditorService service, CancellationToken ct) => {
        try { return await service.Attachment(kind, order, file, ct); }
        catch (ArgumentException error) { return Results.BadRequest(new MessageAnswer<string>(error.Message)); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Bu sipariş dokümanı için yetkiniz bulunmuyor."); }
        catch (CardRuleException error) { return Results.Problem(statusCode: error.Status, detail: error.Message); }
    });
    // A missing order query value becomes 0 before reaching the service, as with the other
    // optional ids in these lookup routes.
    app.MapGet("/api/order-editor/{kind}/material-selection/{target}", (string kind, string target, string? search, int? order, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.MaterialSelection(kind, target, search, order ?? 0, ct)));
    app.MapPost("/api/orders/maintenance", (OrderMaintenanceInput input, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.Maintenance(input, ct)));
    // Both optional values, order and id, fall back to 0 when the query omits them.
    app.MapGet("/api/order-editor/{kind}/trade/{target}", (string kind, string target, string? search, int? order, int? id, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.TradeLookup(kind, target, search, order ?? 0, id ?? 0, ct)));
    app.MapGet("/api/order-editor/{kind}/special/{target}/{material:int}", (string kind, string target, int material, string? search, int? order, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.SpecialLineLookup(kind, target, material, search, order ?? 0, ct)));
    // Screen definitions come from a static call with no service or cancellation token, so an
    // ArgumentException is the only failure this handler maps, to 400.
    app.MapGet("/api/screens/orders/{kind}", (string kind) => {
        try { return Results.Ok(OrderScreen.Get(kind)); }
        catch (ArgumentException error) { return Results.BadRequest(new MessageAnswer<string>(error.Message)); }
    });
    // [AsParameters] binds each property of OrderRequest from the request, so paging and filter
    // values need no separate handler parameters.
    app.MapGet("/api/orders/{kind}", async (string kind, [AsParameters] OrderRequest request, HttpResponse response, OrderReadStore store, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => store.Read(kind, request, ct));
    });
    app.MapGet("/api/orders/{kind}/{id:int}/details", async (string kind, int id, HttpResponse response, OrderReadStore store, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => store.Details(kind, id, ct));
    });
    // customerId is non-nullable, so a request without it fails binding before this handler runs;
    // automatic becomes true when omitted.
    app.MapGet("/api/order-editor/{kind}/customer-header", async (string kind, int customerId, bool? automatic, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.CustomerHeader(kind, customerId, automatic ?? true, ct));
    });
    app.MapGet("/api/order-editor/{kind}/new", async (string kind, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.Open(kind, ct));
    });
    app.MapGet("/api/order-editor/{kind}/lookup/{target}", async (string kind, string target, string? search, int? orderId, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.Lookup(kind, target, search, ct, orderId ?? 0));
    });
    // customerId and date are both required query values, while orderId falls back to 0.
    app.MapGet("/api/order-editor/{kind}/materials/{id:int}", async (string kind, int id, int customerId, DateTime date, int? orderId, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.Material(kind, id, customerId, date, ct, orderId ?? 0));
    });
    app.MapGet("/api/order-editor/{kind}/numbers", async (string kind, string department, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.Numbers(kind, department, ct));
    });
    // Calculate and Command receive the whole draft or command as a JSON body and set no
    // Cache-Control header, unlike the GET reads around them.
    app.MapPost("/api/order-editor/calculate", (OrderDraft input, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.Calculate(input, ct)));
    app.MapPost("/api/order-editor/command", (OrderCommandInput input, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.Command(input, ct)));
    // The GET and POST lot routes share LotPlanning: GET passes null in place of a body, and the
    // POST route below passes the posted OrderLotInput.
    app.MapGet("/api/order-editor/{kind}/{orderId:int}/lots/{lineId:int}", async (string kind, int orderId, int lineId, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.LotPlanning(kind, orderId, lineId, null, ct));
    });
    app.MapPost("/api/order-editor/{kind}/{orderId:int}/lots/{lineId:int}", (string kind, int orderId, int lineId, OrderLotInput input, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.LotPlanning(kind, orderId, lineId, input, ct)));
    app.MapGet("/api/order-editor/{kind}/command-context/{materialId:int}/{action}", async (string kind, int materialId, string action, int? orderId, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.CommandContext(kind, materialId, action, orderId ?? 0, ct));
    });
    app.MapPost("/api/order-editor/{kind}/{id:int}/metadata", (string kind, int id, OrderMetadataInput input, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.Metadata(kind, id, input, ct)));
    app.MapGet("/api/order-editor/{kind}/currency-rate", async (string kind, int currency, DateTime date, int? orderId, OrderEditorService service, CancellationToken ct) =>
        await Result(() => service.CurrencyRate(kind, currency, date, orderId ?? 0, ct)));
    app.MapPost("/api/order-editor/save", (OrderSaveInput input, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.Save(input, ct)));
    app.MapGet("/api/order-editor/{kind}/references", async (string kind, int? orderId, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.References(kind, ct, orderId ?? 0));
    });
    // operation takes any third segment after the id. The attachment and lots routes have more
    // segments, so they never compete with this one. mobileApproval is false when omitted.
    app.MapGet("/api/order-editor/{kind}/{id:int}/{operation}", async (string kind, int id, string operation, bool? mobileApproval, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.Existing(kind, id, operation, ct, mobileApproval ?? false));
    });
    // Print state is read and written on the same path and differs only by HTTP method.
    app.MapGet("/api/orders/{kind}/{id:int}/print-state", async (string kind, int id, OrderEditorService service, CancellationToken ct) =>
        await Result(() => service.PrintState(kind, id, ct)));
    app.MapPost("/api/orders/{kind}/{id:int}/print-state", async (string kind, int id, OrderPrintStateInput input, OrderEditorService service, CancellationToken ct) =>
        await Result(() => service.SetPrintState(kind, id, input, ct)));
    // Follows the same null-input pattern as the lot routes: GET calls ListCommand with null, and
    // POST calls it with the body.
    app.MapGet("/api/orders/{kind}/{id:int}/commands/{action}", async (string kind, int id, string action, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.ListCommand(kind, id, action, null, ct));
    });
    app.MapPost("/api/orders/{kind}/{id:int}/commands/{action}", async (string kind, int id, string action, OrderListCommandInput input, OrderEditorService service, CancellationToken ct) =>
        await Result(() => service.ListCommand(kind, id, action, input, ct)));
    // page becomes 1 when omitted; search is passed on unchanged, including null.
    app.MapGet("/api/orders/{kind}/{id:int}/record-info", async (string kind, int id, int? page, string? search, HttpResponse response, OrderReadStore store, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => store.RecordInfo(kind, id, page ?? 1, search, ct));
    });
    app.MapGet("/api/orders/{kind}/{id:int}/record-info/{logId:int}", async (string kind, int id, int logId, HttpResponse response, OrderReadStore store, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => store.RecordDetail(kind, id, logId, ct));
    });
    // Serves the archived HTML of one record-info entry as a page of its own, the only handler
    // here that answers with text/html instead of JSON.
    app.MapGet("/api/orders/{kind}/{id:int}/record-info/{logId:int}/html", async (string kind, int id, int logId, HttpResponse response, OrderReadStore store, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        // The Content-Security-Policy blocks every script and external load and allows only inline
        // styles and data: images. It lets only same-origin pages frame the document and applies
        // sandbox restrictions to it.
        response.Headers.ContentSecurityPolicy = "default-src 'none'; style-src 'unsafe-inline'; img-src data:; frame-ancestors 'self'; sandbox";
        try {
            // RecordDetail is awaited directly, outside Result, so only ErpAccessDeniedException
            // is mapped; ArgumentException, SqlException and the rest reach the host.
            var row = await store.RecordDetail(kind, id, logId, ct);
            // When the entry has no stored HTML, a fixed message is served so the body is never
            // empty.
            return Results.Content(row.Html ?? "Önceki kayıt arşivi bulunmuyor.", "text/html; charset=utf-8");
        } catch (ErpAccessDeniedException) { return Results.Forbid(); }
    });
    // Both helpers register their routes during Map, so a single Map call covers them as well.
    MapPreShipmentControl(app);
    MapBatchConversion(app);
    // The conversion routes take InvoiceEditorService alongside the order service and pass it into
    // the order service's call as an argument.
    app.MapGet("/api/orders/{kind}/{id:int}/conversion/{target}", async (string kind, int id, string target, HttpResponse response, OrderEditorService orders, InvoiceEditorService documents, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => orders.ConversionDraft(kind, id, target, documents, ct));
    });
    app.MapPost("/api/orders/{kind}/convert", (string kind, OrderConversionInput input, OrderEditorService orders, InvoiceEditorService documents, CancellationToken ct) =>
        Result(() => orders.ApplyConversion(kind, input, documents, ct)));
    app.MapGet("/api/orders/{kind}/{id:int}/workflows/{action}", async (string kind, int id, string action, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.Workflow(kind, id, action, null, ct));
    });
    app.MapPost("/api/orders/{kind}/{id:int}/workflows/{action}", async (string kind, int id, string action, OrderWorkflowInput input, OrderEditorService service, CancellationToken ct) =>
        await Result(() => service.Workflow(kind, id, action, input, ct)));
    app.MapGet("/api/orders/{kind}/{id:int}/invoices", async (string kind, int id, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.LinkedInvoices(kind, id, ct));
    });
    // Builds a combined answer from the point returned by Location and the browser map key.
    // enabled and frame both depend on key.Length, so when the key has no characters, enabled is
    // false, frame is blank and ForRequest is never called.
    app.MapGet("/api/orders/{kind}/{id:int}/location", async (string kind, int id, HttpContext http, OrderEditorService service, IErpEditionLicense edition, WebMapFrameHost frames, CancellationToken ct) => {
        http.Response.Headers.CacheControl = "no-store";
        // The async lambda keeps both awaits inside Result's try, so an exception from either call
        // gets the same mapping.
        return await Result(async () => {
            // Location with null input is the read path; the POST route below passes the posted
            // body to the same method.
            object point = await service.Location(kind, id, null, edition, ct);
            var key = await service.BrowserMapKey(ct);
            return new { point, enabled = key.Length > 0, key, frame = key.Length > 0 ? frames.ForRequest(http.Request) : "" };
        });
    });
    app.MapPost("/api/orders/{kind}/{id:int}/location", (string kind, int id, OrderLocationInput input, OrderEditorService service, IErpEditionLicense edition, CancellationToken ct) =>
        Result(() => service.Location(kind, id, input, edition, ct)));
    app.MapGet("/api/orders/{kind}/permissions", async (string kind, OrderEditorService service, CancellationToken ct) =>
        await Result(() => service.Permissions(kind, ct)));
    // The preview route adds a literal segment after {action}, so it answers GET only; the
    // matching POST below applies the action.
    app.MapGet("/api/orders/{kind}/{id:int}/{action}/preview", async (string kind, int id, string action, HttpResponse response, OrderEditorService service, CancellationToken ct) => {
        response.Headers.CacheControl = "no-store";
        return await Result(() => service.ActionPreview(kind, id, action, ct));
    });
    // {action} receives any third segment not taken by a literal route of the same shape, such as
    // location, print-state or pre-shipment-control.
    app.MapPost("/api/orders/{kind}/{id:int}/{action}", (string kind, int id, string action, OrderActionInput input, OrderEditorService service, CancellationToken ct) =>
        Result(() => service.ApplyAction(kind, id, action, input, ct)));
    }

    /// <summary>
    /// Both batch routes fix "sales" in the path, so they take no kind parameter and never reach
    /// the {kind} routes, which have different segment shapes.
    /// </summary>
    internal static void MapBatchConversion(WebApplication app) {
        app.MapPost("/api/orders/sales/batch-conversion/preview", async (
            OrderBatchPreviewInput input,
            HttpResponse response,
            OrderEditorService orders,
            InvoiceEditorService documents,
            CancellationToken ct) => {
            response.Headers.CacheControl = "no-store";
            // Preview writes its output through the decimal-exact serializer. The save route below
            // passes false and so answers through Results.Ok with the app's configured JSON
            // options.
            return await Result(() => orders.BatchConversionPreview(input, documents, ct), exactDecimals: true);
        });
        app.MapPost("/api/orders/sales/batch-conversion/save", async (
            OrderBatchSaveInput input,
            HttpResponse response,
            OrderEditorService orders,
            InvoiceEditorService documents,
            CancellationToken ct) => {
            response.Headers.CacheControl = "no-store";
            return await Result(() => orders.SaveBatchConversion(input, documents, ct), exactDecimals: false);
        });
    }

    /// <summary>
    /// Registers one POST route whose result goes through Result with default JSON output.
    /// </summary>
    internal static void MapPreShipmentControl(WebApplication app) {
        app.MapPost("/api/orders/{kind}/{id:int}/pre-shipment-control", async (
            string kind,
            int id,
            OrderPreShipmentControlInput input,
            HttpResponse response,
            OrderEditorService orders,
            CancellationToken ct) => {
            response.Headers.CacheControl = "no-store";
            return await Result(() => orders.PreShipmentControl(kind, id, input, ct), exactDecimals: false);
        });
    }

    /// <summary>
    /// Runs a deferred service call and turns its outcome into an IResult. The catch clauses
    /// compile in this order only because none of the later exception types derives from an earlier
    /// one. ArgumentException and its subclasses give 400 with the exception message,
    /// CardRuleException uses its own Status, and SqlException gives 503 exposing only its error
    /// number. Any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> read, bool exactDecimals = false) {
        try {
            // read is invoked inside the try, so an exception thrown synchronously by the service
            // call and one surfacing from its awaited task are both caught.
            var value = await read();
            // With exactDecimals, Results.Json writes the value using the ErpDecimalJson.Api
            // serializer options; otherwise Results.Ok uses the application's default JSON
            // settings.
            return exactDecimals ? Results.Json(value, ErpDecimalJson.Api) : Results.Ok(value);
        }
        catch (ArgumentException error) { return Results.BadRequest(new MessageAnswer<string>(error.Message)); }
        catch (OverflowException) {
            // An arithmetic OverflowException is reported as a 400 with a fixed message, so the
            // exception text is never sent to the client.
            return Results.Problem(
                statusCode: StatusCodes.Status400BadRequest,
                detail: "Sipariş hesaplaması ERP sayısal aralığını aşıyor. Kısmi sonuç üretilmedi.");
        }
        catch (CardRuleException error) { return Results.Problem(statusCode: error.Status, detail: error.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Sipariş veya şirket kapsamı için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException error) { return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: $"Sipariş işlemi tamamlanamadı (SQL {error.Number})."); }
    }
}
