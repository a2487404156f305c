/*
 * Exposes the material-voucher HTTP API by mapping each route to one call on
 * `MaterialVoucherEditorService`, or on `MaterialService` for the list and open routes. Every
 * handler funnels its service call through the shared `Result` helper, which awaits it and answers
 * with JSON, or with a custom rendering for the PDF print. `Result` also turns the known exception
 * types into HTTP error codes. Optional query values are swapped for fixed defaults before the
 * service sees them.
 */
using BrivoVel.Application;
using Microsoft.AspNetCore.Http;

namespace BrivoVel.Server;

/// <summary>
/// Stateless holder of the route table; the only shared piece is the private `Result` helper.
/// </summary>
internal static class MaterialVoucherEndpoints
{
    /// <summary>
    /// Minimal-API binding takes service and host parameters from dependency injection, and binds
    /// the `CancellationToken` to request abortion. Because `Result` takes a
    /// `Func&lt;Task&lt;object&gt;&gt;`, every called service method must return
    /// `Task&lt;object&gt;`.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/material-vouchers/definition", (HttpResponse response, MaterialVoucherEditorService s, CancellationToken ct) =>
        {
            // The header is set on the response before `Result` runs, so both success and error
            // replies carry `no-store`.
            response.Headers.CacheControl = "no-store";
            return Result(() => s.Definition(ct));
        });
        // `id` and `type` are required ints, so a missing or non-numeric value fails binding
        // before the lambda runs. The nullable flags count only when explicitly true, so absent or
        // false both become false.
        app.MapGet("/api/material-vouchers/editor", (int id, int type, bool? inspect, bool? copy, HttpResponse response, MaterialVoucherEditorService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => s.Open(id, type, inspect == true, copy == true, ct));
        });
        // `department` is a non-nullable string and therefore required in the query.
        app.MapGet("/api/material-vouchers/numbers", (int type, string department, bool? electronic, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Numbers(type, department, electronic == true, ct)));
        // Absent values become neutral defaults: for example, `/lookup/x?search=ab` calls
        // `Lookup("x", "ab", 0, 0)`.
        app.MapGet("/api/material-vouchers/lookup/{kind}", (string kind, string? search, int? materialId, int? warehouseId, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Lookup(kind, search ?? "", materialId ?? 0, warehouseId ?? 0, ct)));
        app.MapGet("/api/material-vouchers/material/{id:int}", (int id, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Material(id, ct)));
        // The extra `{kind}` segment keeps this route apart from the plain material route above.
        app.MapGet("/api/material-vouchers/material/{id:int}/{kind}", (int id, string kind, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Selections(id, kind, ct)));
        app.MapPost("/api/material-vouchers/save", (MaterialVoucherEdit input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/material-vouchers/calculate", (MaterialVoucherEdit input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Calculate(input, ct)));
        app.MapPost("/api/material-vouchers/price-line", (MaterialVoucherPriceRequest input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.LinePrice(input, ct)));
        app.MapPost("/api/material-vouchers/change-unit", (MaterialVoucherUnitRequest input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.ChangeUnit(input, ct)));
        app.MapPost("/api/material-vouchers/import-price-line", (MaterialVoucherPriceRequest input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.ImportLinePrice(input, ct)));
        // Paging and sort defaults are page 1, size 50, sort "Tarih", ascending. The trailing
        // positional arguments are fixed, so `?materialId=7&kind=k` yields `(7, 1, 50, "Tarih",
        // false, null, null, null, "all", null, null, 0)`.
        app.MapGet("/api/material-vouchers/price-history",
            (int materialId, string kind, int? page, int? pageSize, string? sort, bool? descending, string? search, string? filters,
             MaterialVoucherEditorService s, CancellationToken ct) =>
                Result(() => s.PriceHistory(kind,
                    new MaterialMovementRequest(materialId, page ?? 1, pageSize ?? 50, sort ?? "Tarih", descending == true,
                        search, filters, null, "all", null, null, 0), ct)));
        app.MapPost("/api/material-vouchers/price-history/select", (MaterialVoucherHistorySelection input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.ChooseHistory(input, ct)));
        app.MapPost("/api/material-vouchers/stock-detail", (MaterialVoucherStockRequest input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.StockDetail(input, ct)));
        app.MapPost("/api/material-vouchers/stocks", (MaterialVoucherStocksRequest input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Stocks(input, ct)));
        // GET and POST share one service method; GET passes a null command, while POST passes the
        // bound body.
        app.MapGet("/api/material-vouchers/price-history/{kind}/{id:int}/consignment", (string kind, int id, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.HistoryConsignment(kind, id, null, ct)));
        app.MapPost("/api/material-vouchers/price-history/{kind}/{id:int}/consignment", (string kind, int id, MaterialConsignmentCommand input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.HistoryConsignment(kind, id, input, ct)));
        // Preview and apply send the same request body and differ only in the boolean handed to
        // `BulkCost`.
        app.MapPost("/api/material-vouchers/costing/preview", (MaterialVoucherCostingRequest input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.BulkCost(input, false, ct)));
        app.MapPost("/api/material-vouchers/costing/apply", (MaterialVoucherCostingRequest input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.BulkCost(input, true, ct)));
        app.MapGet("/api/material-vouchers/barcode", (string value, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Barcode(value, ct)));
        // Every parameter here is required; `date` must parse as a `DateTime` from the query
        // string.
        app.MapGet("/api/material-vouchers/stock", (int materialId, DateTime date, int warehouseId, int targetWarehouseId, int documentId, int type, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Stock(materialId, date, warehouseId, targetWarehouseId, documentId, type, ct)));
        // Only the page defaults, to 1; `search` reaches the service as null when absent.
        app.MapGet("/api/material-vouchers/{id:int}/record-info", (int id, int? page, string? search, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.History(id, page ?? 1, search, ct)));
        app.MapGet("/api/material-vouchers/{id:int}/record-info/{log:int}", (int id, int log, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.HistoryDetail(id, log, ct)));
        app.MapGet("/api/material-vouchers/location-materials", (string? search, int warehouseId, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.LocationMaterials(search ?? "", warehouseId, ct)));
        app.MapGet("/api/material-vouchers/packages", (string? search, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Packages(search ?? "", ct)));
        app.MapGet("/api/material-vouchers/import/{id:int}", (int id, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.ImportLines(id, ct)));
        app.MapGet("/api/material-vouchers/import-price", (int materialId, int sequence, DateTime date, int warehouseId, bool? fifo, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.ImportPrice(materialId, sequence, date, warehouseId, fifo == true, ct)));
        app.MapGet("/api/material-vouchers/price", (int materialId, int sequence, DateTime date, int warehouseId, string kind, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Price(materialId, sequence, date, warehouseId, kind, ct)));
        app.MapPost("/api/material-vouchers/{id:int}/delete", (int id, MaterialVoucherCommand input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Delete(id, input, ct)));
        // The `{action}` segment is passed through as-is, so deciding which actions are valid
        // rests with `Command`.
        app.MapPost("/api/material-vouchers/{id:int}/commands/{action}", (int id, string action, MaterialVoucherCommand input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Command(id, action, input, ct)));
        app.MapPost("/api/material-vouchers/{id:int}/print", (int id, HttpResponse response, MaterialVoucherEditorService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            // The render callback replaces the default JSON reply and relies on `Print` returning
            // a `MaterialVoucherPdf` boxed as object.
            return Result(() => s.Print(id, ct), data =>
            {
                var pdf = (MaterialVoucherPdf)data;
                // The version header is written before the file result so it travels with the PDF
                // download.
                response.Headers["X-Quantum-Record-Version"] = pdf.Version;
                return Results.File(pdf.Content, "application/pdf", "Malzeme-Fisi.pdf");
            });
        });
        app.MapPost("/api/material-vouchers/{id:int}/record-print", (int id, MaterialVoucherCommand input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.RecordPrint(id, input, ct)));
        // Each GET/POST pair here calls the same method: GET passes a null command, POST passes
        // the body.
        app.MapGet("/api/material-vouchers/{id:int}/unpost", (int id, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Unpost(id, null, ct)));
        app.MapPost("/api/material-vouchers/{id:int}/unpost", (int id, MaterialVoucherCommand input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.Unpost(id, input, ct)));
        app.MapGet("/api/material-vouchers/{id:int}/post-accounting", (int id, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.PostAccounting(id, null, ct, false)));
        app.MapPost("/api/material-vouchers/{id:int}/post-accounting", (int id, MaterialVoucherCommand input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.PostAccounting(id, input, ct, false)));
        // The final `true` selects the batch variant of posting, against `false` on the two routes
        // above.
        app.MapGet("/api/material-vouchers/{id:int}/post-accounting/batch", (int id, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.PostAccounting(id, null, ct, true)));
        app.MapPost("/api/material-vouchers/{id:int}/post-accounting/batch", (int id, MaterialVoucherCommand input, MaterialVoucherEditorService s, CancellationToken ct) => Result(() => s.PostAccounting(id, input, ct, true)));
        // The designer host is resolved from dependency injection alongside the service and
        // forwarded unchanged.
        app.MapPost("/api/material-vouchers/{id:int}/designer", (int id, MaterialVoucherEditorService s, WebReportDesignerHost host, CancellationToken ct) => Result(() => s.OpenDesigner(id, host, ct)));
        // The list defaults to page 1, size 50, sort "Id", ascending and type 0 when those query
        // values are missing.
        app.MapGet("/api/material-vouchers", (int? page, int? pageSize, string? sort, bool? descending, string? search, string? filters, int? type, HttpResponse response, MaterialService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => s.Vouchers(new MaterialVoucherQuery(page ?? 1, pageSize ?? 50, sort ?? "Id",
                descending == true, search, filters, type ?? 0), ct));
        });
        // The `int` constraint keeps literal segments such as "numbers" or "barcode" out of this
        // route; literal routes also take precedence in ASP.NET Core routing.
        app.MapGet("/api/material-vouchers/{id:int}", (int id, HttpResponse response, MaterialService s, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return Result(() => s.VoucherOpen(id, ct));
        });
    }
    /// <summary>
    /// The service call is deferred as a delegate so that both synchronous throws and faulted tasks
    /// surface inside the `try` below.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action, Func<object, IResult>? render = null)
    {
        // Recognized failures map to statuses: `ArgumentException` gives 400 with its message,
        // `CardRuleException` gives its own `Status`, access denial gives 403, a missing company
        // selection gives 409, and SQL errors give 503 with the SQL error number. Any other
        // exception propagates to the ASP.NET Core pipeline.
        try
        {
            var data = await action();
            // Without a renderer the data is serialized as a 200 JSON body.
            return render is null ? Results.Ok(data) : render(data);
        }
        catch (ArgumentException e) { return Results.BadRequest(new { error = e.Message }); }
        catch (CardRuleException e) { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Malzeme fişi veya şirket kapsamı için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException e) { return Results.Problem(title: $"Malzeme fişi işlemi tamamlanamadı (SQL {e.Number}).", statusCode: 503); }
    }
}
