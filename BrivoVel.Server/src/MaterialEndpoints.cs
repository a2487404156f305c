/*
 * Registers the material HTTP API on an ASP.NET Core minimal-API application. Each route handler
 * takes its services from dependency injection, fills defaults for query values that are absent,
 * and calls a single service method. Every handler body goes through Result, which awaits the call
 * and wraps the value in a 200 response, or passes a ready IResult through when raw is set, and
 * maps known exception types to status codes. Map also registers the voucher, count and option-set
 * routes on the same application during the same call.
 */
using Microsoft.AspNetCore.Mvc;

namespace BrivoVel.Server;

/// <summary>
/// Has no fields: every handler receives its services and cancellation token per request, so
/// nothing is shared between requests here.
/// </summary>
internal static class MaterialEndpoints
{
    /// <summary>
    /// Routes with {id:int} match only integer segments, so literal paths such as
    /// /api/materials/tree, /draft, /numbers and /update are never captured by
    /// /api/materials/{id:int}; endpoint routing picks by template, not by the order of these
    /// calls.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        // Voucher routes are added to the same application before the material routes; they share
        // only the app instance.
        MaterialVoucherEndpoints.Map(app);
        // barcode is a non-nullable query parameter, so minimal-API binding rejects a request that
        // omits it with 400 before the handler body runs.
        app.MapGet("/api/material-barcode-guide", async ([FromQuery] string barcode, MaterialService s, HttpResponse response, CancellationToken ct) =>
        {
            // The header is written to the response before Result runs, so it stays on whatever
            // result comes back, including the problem responses produced for caught exceptions.
            response.Headers.CacheControl = "no-store";
            return await Result(() => s.BarcodeGuide(barcode, ct));
        });
        // Package routes: the GET without id returns the definition, the GET with id opens one
        // package, and the POST saves a package taken from the JSON body.
        app.MapGet("/api/material-packages", async (MaterialService s, CancellationToken ct) => await Result(() => s.PackageDefinition(ct)));
        app.MapGet("/api/material-packages/{id:int}", async (int id, MaterialService s, CancellationToken ct) => await Result(() => s.PackageOpen(id, ct)));
        app.MapPost("/api/material-packages", async (MaterialPackageSave input, MaterialService s, CancellationToken ct) => await Result(() => s.PackageSave(input, ct)));
        app.MapGet("/api/material-quick-create", async (MaterialService s, CancellationToken ct) => await Result(() => s.QuickCreateDefinition(ct)));
        // The lookup takes paging, sorting and a raw filters string; absent values become page 1,
        // pageSize 100 and ascending order, while search, sort and filters pass through as null.
        app.MapGet("/api/material-quick-create/lookup", async (
            [FromQuery] string? search, [FromQuery] int? page, [FromQuery] int? pageSize,
            [FromQuery] string? sort, [FromQuery] bool? descending, [FromQuery] string? filters,
            MaterialService s, CancellationToken ct) =>
            await Result(() => s.QuickCreateLookup(search, page ?? 1, pageSize ?? 100, sort, descending ?? false, filters, ct)));
        // Loads one source record by its integer id, which the source of a quick-create save can
        // be based on.
        app.MapGet("/api/material-quick-create/source/{id:int}", async (int id, MaterialService s, CancellationToken ct) => await Result(() => s.QuickCreateSource(id, ct)));
        app.MapPost("/api/material-quick-create/save", async (BrivoVel.Application.MaterialQuickSave input, MaterialService s, CancellationToken ct) => await Result(() => s.QuickCreateSave(input, ct)));
        // The GET and POST for warehouse batch parameters share one template and are told apart
        // only by the HTTP method.
        app.MapGet("/api/material-warehouse-batch/{material:int}", async (int material, MaterialService s, CancellationToken ct)
            => await Result(() => s.WarehouseParameters(material, ct)));
        app.MapPost("/api/material-warehouse-batch/{material:int}", async (int material, BrivoVel.Application.MaterialWarehouseParameterSave input, MaterialService s, CancellationToken ct)
            => await Result(() => s.SaveWarehouseParameters(material, input, ct)));
        // Count routes are registered here, between the warehouse and option-set routes, on the
        // same app.
        MaterialCountEndpoints.Map(app);
        // Option-set routes are grouped under their own prefix in MapOptionSets.
        MapOptionSets(app);
        // Variant definitions use a different service type from MaterialService, resolved
        // separately per request.
        app.MapGet("/api/material-variant-definitions", async (MaterialVariantDefinitionService s, CancellationToken ct)
            => await Result(() => s.List(ct)));
        app.MapGet("/api/material-variant-definitions/{id:int}", async (int id, MaterialVariantDefinitionService s, CancellationToken ct)
            => await Result(() => s.Open(id, ct)));
        app.MapPost("/api/material-variant-definitions", async (MaterialVariantDefinitionSave input, MaterialVariantDefinitionService s, CancellationToken ct)
            => await Result(() => s.Save(input, ct)));
        // Deletion is a POST with a body rather than an HTTP DELETE, so the delete input travels
        // as JSON.
        app.MapPost("/api/material-variant-definitions/delete", async (MaterialVariantDefinitionDelete input, MaterialVariantDefinitionService s, CancellationToken ct)
            => await Result(() => s.Delete(input, ct)));
        // Quick prices split into four steps on separate routes: the GET definition, a POST list
        // driven by an options body, a POST calculation and a POST save.
        app.MapGet("/api/quick-prices", async (MaterialService s, CancellationToken ct) => await Result(() => s.QuickPrices(ct)));
        app.MapPost("/api/quick-prices/list", async (BrivoVel.Application.QuickPriceOptions input, MaterialService s, CancellationToken ct) => await Result(() => s.QuickPriceList(input, ct)));
        app.MapPost("/api/quick-prices/calculate", async (QuickPriceCalculation input, MaterialService s, CancellationToken ct) => await Result(() => s.CalculateQuickPrices(input, ct)));
        app.MapPost("/api/quick-prices/save", async (QuickPriceSave input, MaterialService s, CancellationToken ct) => await Result(() => s.SaveQuickPrices(input, ct)));
        // Unlike the quick-price list, the fixed-price list is a GET with no parameters;
        // calculation and save are still separate POSTs.
        app.MapGet("/api/fixed-prices", async (MaterialService s, CancellationToken ct) => await Result(() => s.FixedPrices(ct)));
        app.MapGet("/api/fixed-prices/list", async (MaterialService s, CancellationToken ct) => await Result(() => s.FixedPriceList(ct)));
        app.MapPost("/api/fixed-prices/calculate", async (FixedPriceCalculation input, MaterialService s, CancellationToken ct) => await Result(() => s.CalculateFixedPrices(input, ct)));
        app.MapPost("/api/fixed-prices/save", async (FixedPriceSave input, MaterialService s, CancellationToken ct) => await Result(() => s.SaveFixedPrices(input, ct)));
        // Bulk editing follows the same definition, list and save sequence as the price screens.
        app.MapGet("/api/material-bulk/definition", async (MaterialService s, CancellationToken ct) => await Result(() => s.BulkDefinition(ct)));
        app.MapGet("/api/material-bulk/list", async (MaterialService s, CancellationToken ct) => await Result(() => s.BulkList(ct)));
        app.MapPost("/api/material-bulk/save", async (BrivoVel.Application.MaterialBulkSave input, MaterialService s, CancellationToken ct) => await Result(() => s.SaveBulk(input, ct)));

        // {kind} has no route constraint, so any segment reaches the classification service; an
        // ArgumentException it raises becomes a 400 through Result.
        app.MapGet("/api/material-classifications/{kind}", async (string kind, MaterialClassificationService s, CancellationToken ct)
            => await Result(() => s.List(kind, ct)));
        app.MapPost("/api/material-classifications/{kind}", async (string kind, MaterialClassificationSave input, MaterialClassificationService s, CancellationToken ct)
            => await Result(() => s.Save(kind, input, ct)));
        // The lambda is async so the batch result can be awaited and then wrapped; the JSON body
        // becomes an object with a single ids property instead of the bare value.
        app.MapPost("/api/material-classifications/{kind}/batch", async (string kind, MaterialClassificationBatch input, MaterialClassificationService s, CancellationToken ct)
            => await Result(async () => new { ids = await s.SaveBatch(kind, input, ct) }));
        app.MapPost("/api/material-classifications/{kind}/delete", async (string kind, MaterialClassificationDelete input, MaterialClassificationService s, CancellationToken ct)
            => await Result(() => s.Delete(kind, input, ct)));

        // services defaults to false when the query omits it; the same default is used by the
        // list, tree, draft and numbers routes.
        app.MapGet("/api/materials/definition", async ([FromQuery] bool? services, MaterialService s, CancellationToken ct)
            => await Result(() => s.Definition(ct, services ?? false)));
        app.MapGet("/api/material-gallery/definition", async (MaterialService s, CancellationToken ct)
            => await Result(() => s.GalleryDefinition(ct)));
        // The gallery defaults to page 1, 36 items per page and status "active"; the category,
        // subcategory and classId filters are passed on as null when absent.
        app.MapGet("/api/material-gallery", async (
            [FromQuery] int? page, [FromQuery] int? pageSize, [FromQuery] string? search,
            [FromQuery] string? status, [FromQuery] string? category, [FromQuery] string? subcategory,
            [FromQuery] int? classId, MaterialService s, CancellationToken ct)
            => await Result(() => s.Gallery(page ?? 1, pageSize ?? 36, search, status ?? "active", category, subcategory, classId, ct)));
        // Shares Tree with /api/materials/tree, but passes services as false and true as the
        // fourth argument, where that route passes the services flag and leaves the fourth
        // argument unset.
        app.MapGet("/api/material-gallery/tree", async ([FromQuery] string? status, MaterialService s, CancellationToken ct)
            => await Result(() => s.Tree(status ?? "active", ct, false, true)));
        // Result is called with T = IResult and raw true, so the File or NoContent result is
        // returned as is instead of being wrapped in Ok.
        app.MapGet("/api/material-gallery/{id:int}/picture", async (int id, HttpResponse response, MaterialService s, CancellationToken ct) =>
            await Result<IResult>(async () =>
            {
                // Set inside the action, before the picture is fetched, so the header is on the
                // response whether the answer is a file or a 204.
                response.Headers.CacheControl = "no-store";
                // A null from GalleryPicture yields 204 No Content; otherwise the bytes are sent
                // with the content type the service returns.
                return await s.GalleryPicture(id, ct) is { } image
                    ? Microsoft.AspNetCore.Http.Results.File(image.Bytes, image.Content)
                    : Microsoft.AspNetCore.Http.Results.NoContent();
            }, raw: true));
        // Serial movements and serial totals share SerialReport: this route passes false with the
        // optional serialId (0 when absent) and no warehouse.
        app.MapGet("/api/materials/{id:int}/serial-movements", async (int id, [FromQuery] int? serialId, MaterialService s, MaterialMovementCatalog catalog, CancellationToken ct)
            => await Result(() => s.SerialReport(id, false, serialId ?? 0, null, catalog, ct)));
        // Totals pass true, a serial id of 0 and the optional warehouse filter from the query.
        app.MapGet("/api/materials/{id:int}/serial-totals", async (int id, [FromQuery] string? warehouse, MaterialService s, MaterialMovementCatalog catalog, CancellationToken ct)
            => await Result(() => s.SerialReport(id, true, 0, warehouse, catalog, ct)));
        // The preview and the POST that changes status are separate calls, so a client can show
        // the preview before it submits MaterialStatusChange.
        app.MapGet("/api/materials/{id:int}/status-preview", async (int id, MaterialService s, CancellationToken ct)
            => await Result(() => s.StatusPreview(id, ct)));
        // mode is an unconstrained string segment and year stays null when it is not supplied.
        app.MapGet("/api/materials/{id:int}/context-status/{mode}", async (int id, string mode, [FromQuery] int? year, MaterialService s, CancellationToken ct)
            => await Result(() => s.Snapshot(id, mode, year, ct)));
        app.MapPost("/api/materials/{id:int}/status", async (int id, MaterialStatusChange input, MaterialService s, CancellationToken ct)
            => await Result(() => s.SetStatus(id, input, ct)));
        // Defaults are page 1, pageSize 50, ascending order and status "active"; type and classId
        // stay null when absent. The cancellation token is passed in the middle of the argument
        // list, ahead of classId and services.
        app.MapGet("/api/materials", async (
            [FromQuery] int? page, [FromQuery] int? pageSize, [FromQuery] string? search, [FromQuery] string? sort,
            [FromQuery] bool? descending, [FromQuery] string? filters, [FromQuery] string? status, [FromQuery] int? type,
            [FromQuery(Name = "classId")] int? classId, [FromQuery] bool? services, MaterialService s, CancellationToken ct)
            => await Result(() => s.List(
                page ?? 1, pageSize ?? 50, search, sort, descending ?? false, filters, status ?? "active", type, ct, classId,
                services ?? false)));
        app.MapGet("/api/materials/tree", async ([FromQuery] string? status, [FromQuery] bool? services, MaterialService s, CancellationToken ct)
            => await Result(() => s.Tree(status ?? "active", ct, services ?? false)));
        // This Create overload takes a source id (0 when absent) and the services flag; the POST
        // /create below calls the overload that takes a MaterialCreate body.
        app.MapGet("/api/materials/draft", async ([FromQuery] bool? services, [FromQuery] int? sourceId, MaterialService s, CancellationToken ct)
            => await Result(() => s.Create(sourceId ?? 0, services ?? false, ct)));
        // department becomes an empty string rather than null when the query omits it.
        app.MapGet("/api/materials/numbers", async ([FromQuery] bool? services, [FromQuery] string? department, MaterialService s, CancellationToken ct)
            => await Result(() => s.CreationNumbers(services ?? false, department ?? "", ct)));
        app.MapPost("/api/materials/create", async (MaterialCreate input, MaterialService s, CancellationToken ct)
            => await Result(() => s.Create(input, ct)));
        // The query values are collected into one MaterialMovementRequest. Defaults: page 1,
        // pageSize 50, sort "Tarih" ascending, visibility "all" and customerId 0; from and to stay
        // null when absent, and a value that is not a valid date fails binding with 400.
        app.MapGet("/api/materials/{id:int}/movements", async (
            int id, [FromQuery] int? page, [FromQuery] int? pageSize, [FromQuery] string? sort, [FromQuery] bool? descending,
            [FromQuery] string? search, [FromQuery] string? filters, [FromQuery] string? warehouse,
            [FromQuery] string? visibility, [FromQuery] DateOnly? from, [FromQuery] DateOnly? to, [FromQuery] int? customerId,
            MaterialService s, MaterialMovementCatalog catalog, CancellationToken ct)
            => await Result(() => s.Movements(new MaterialMovementRequest(
                id, page ?? 1, pageSize ?? 50, sort ?? "Tarih", descending ?? false,
                search, filters, warehouse, visibility ?? "all", from, to, customerId ?? 0), catalog, ct)));
        // Both code and direction are required query strings; the route has no material id and
        // looks up the neighbor by code.
        app.MapGet("/api/materials/movement-neighbor", async ([FromQuery] string code, [FromQuery] string direction, MaterialService s, CancellationToken ct)
            => await Result(() => s.MovementNeighbor(code, direction, ct)));
        // interest stays null when not given and recalculate defaults to false; date and warehouse
        // pass through as optional values.
        app.MapGet("/api/materials/{id:int}/fifo", async (int id, [FromQuery] DateOnly? date, [FromQuery] string? warehouse,
            [FromQuery] decimal? interest, [FromQuery] bool? recalculate, MaterialService s, CancellationToken ct)
            => await Result(() => s.Fifo(id, date, warehouse, interest, recalculate ?? false, ct)));
        // Same raw file-or-204 pattern as the gallery picture, except that no Cache-Control header
        // is set here.
        app.MapGet("/api/materials/{id:int}/picture", async (int id, MaterialService s, CancellationToken ct) =>
            await Result<IResult>(async () => await s.Picture(id, ct) is { } image
                ? Microsoft.AspNetCore.Http.Results.File(image.Bytes, image.Content)
                : Microsoft.AspNetCore.Http.Results.NoContent(), raw: true));
        // search becomes an empty string when absent, while type and parentId are passed on as
        // nullable values.
        app.MapGet("/api/materials/{id:int}/lookup/{field}", async (int id, string field, [FromQuery] string? search, [FromQuery] int? parentId,
            [FromQuery] int? type, MaterialService s, CancellationToken ct) =>
            await Result(() => s.Options(id, field, search ?? "", type, parentId, ct)));
        // Record info is paged (page 1 by default) and, like its detail route below, is marked
        // no-store before the service is called.
        app.MapGet("/api/materials/{id:int}/record-info", async (int id, [FromQuery] int? page, [FromQuery] string? search, MaterialService s,
            HttpResponse response, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => s.RecordInfo(id, page ?? 1, search, ct));
        });
        app.MapGet("/api/materials/{id:int}/record-info/{logId:int}", async (int id, int logId, MaterialService s, HttpResponse response, CancellationToken ct) =>
        {
            response.Headers.CacheControl = "no-store";
            return await Result(() => s.RecordDetail(id, logId, ct));
        });
        // Returns one material by id; the integer constraint keeps the literal sub-paths above
        // from reaching this handler.
        app.MapGet("/api/materials/{id:int}", async (int id, MaterialService s, CancellationToken ct)
            => await Result(() => s.Get(id, ct)));
        // activeOnly defaults to true here, the only boolean query flag in this file whose default
        // is true.
        app.MapGet("/api/materials/{id:int}/related/{kind}", async (
            int id, string kind, [FromQuery] int? page, [FromQuery] bool? activeOnly, MaterialService s, CancellationToken ct)
            => await Result(() => s.Related(id, kind, page ?? 1, ct, activeOnly ?? true)));
        // For related records, edit context, field choices and save each have their own route
        // under the same {kind} segment.
        app.MapGet("/api/materials/{id:int}/related/{kind}/edit", async (int id, string kind, MaterialService s, CancellationToken ct)
            => await Result(() => s.RelatedContext(id, kind, ct)));
        app.MapGet("/api/materials/{id:int}/related/{kind}/choices/{field}", async (int id, string kind, string field, [FromQuery] string? search, MaterialService s, CancellationToken ct)
            => await Result(() => s.RelatedChoices(id, kind, field, search ?? "", ct)));
        app.MapPost("/api/materials/{id:int}/related/{kind}", async (int id, string kind, MaterialRelatedSave input, MaterialService s, CancellationToken ct)
            => await Result(() => s.SaveRelated(id, kind, input, ct)));
        // The update route carries no id in its path; the material being updated is identified by
        // the MaterialUpdate body.
        app.MapPost("/api/materials/update", async (MaterialUpdate input, MaterialService s, CancellationToken ct)
            => await Result(() => s.Update(input, ct)));
        // Barcode save and generate accept the same MaterialBarcodeSave body and differ only by
        // route and service method.
        app.MapGet("/api/materials/{id:int}/barcodes/edit", async (int id, MaterialService s, CancellationToken ct)
            => await Result(() => s.BarcodeContext(id, ct)));
        app.MapPost("/api/materials/{id:int}/barcodes", async (int id, MaterialBarcodeSave input, MaterialService s, CancellationToken ct)
            => await Result(() => s.SaveBarcode(id, input, ct)));
        app.MapPost("/api/materials/{id:int}/barcodes/generate", async (int id, MaterialBarcodeSave input, MaterialService s, CancellationToken ct)
            => await Result(() => s.GenerateBarcode(id, input, ct)));
        // Loads the price edit context; saving goes through POST /api/materials/{id}/prices
        // further down.
        app.MapGet("/api/materials/{id:int}/prices/edit", async (int id, MaterialService s, CancellationToken ct)
            => await Result(() => s.PriceContext(id, ct)));
        app.MapGet("/api/materials/{id:int}/variants/edit", async (int id, MaterialService s, CancellationToken ct)
            => await Result(() => s.VariantContext(id, ct)));
        app.MapPost("/api/materials/{id:int}/variants", async (int id, MaterialVariantSave input, MaterialService s, CancellationToken ct)
            => await Result(() => s.MaterialVariantSave(id, input, ct)));
        // Every central-image route gets IMaterialCentralImageClient from the container and passes
        // it to the service, which performs the remote calls.
        app.MapGet("/api/materials/central-images/{mode}", async (
            string mode,
            MaterialService s,
            IMaterialCentralImageClient client,
            CancellationToken ct) => await Result(() => s.BulkCentralImages(mode, client, ct)));
        // A download for one material is handled by the bulk download method, taking the material
        // id and the input body.
        app.MapPost("/api/materials/{id:int}/central-images/download", async (
            int id,
            MaterialCentralImageInput input,
            MaterialService s,
            IMaterialCentralImageClient client,
            CancellationToken ct) => await Result(() => s.BulkCentralImageDownload(id, input, client, ct)));
        // The plural /central-images/upload route and the singular /central-image/upload route
        // call the same CentralImageUpload; this one passes true as the final argument and the
        // singular one passes false.
        app.MapPost("/api/materials/{id:int}/central-images/upload", async (
            int id,
            MaterialCentralImageInput input,
            MaterialService s,
            IMaterialCentralImageClient client,
            CancellationToken ct) => await Result(() => s.CentralImageUpload(id, input, client, ct, true)));
        app.MapGet("/api/materials/{id:int}/central-image", async (int id, MaterialService s, IMaterialCentralImageClient client, CancellationToken ct)
            => await Result(() => s.CentralImageContext(id, client, ct)));
        // barcodeId is a required query integer, so a preview without it is rejected with 400
        // during binding.
        app.MapGet("/api/materials/{id:int}/central-image/preview", async (int id, [FromQuery] int barcodeId,
            MaterialService s, IMaterialCentralImageClient client, CancellationToken ct)
            => await Result(() => s.CentralImagePreview(id, barcodeId, client, ct)));
        app.MapPost("/api/materials/{id:int}/central-image/apply", async (
            int id,
            MaterialCentralImageInput input,
            MaterialService s,
            IMaterialCentralImageClient client,
            CancellationToken ct) => await Result(() => s.CentralImageApply(id, input, client, ct)));
        // Same service method as the plural upload route, with false as the final argument.
        app.MapPost("/api/materials/{id:int}/central-image/upload", async (
            int id,
            MaterialCentralImageInput input,
            MaterialService s,
            IMaterialCentralImageClient client,
            CancellationToken ct) => await Result(() => s.CentralImageUpload(id, input, client, ct, false)));
        // Files are grouped by an unconstrained {kind}; the POST passes null as the final SaveFile
        // argument.
        app.MapGet("/api/materials/{id:int}/files/{kind}", async (int id, string kind, MaterialService s, CancellationToken ct)
            => await Result(() => s.Files(id, kind, ct)));
        app.MapPost("/api/materials/{id:int}/files/{kind}", async (int id, string kind, MaterialFileSave input, MaterialService s, CancellationToken ct)
            => await Result(() => s.SaveFile(id, kind, input, ct, null)));
        app.MapGet("/api/materials/{id:int}/files/{kind}/{file:int}", async (int id, string kind, int file, [FromQuery] int? slot, [FromQuery] bool? download,
            MaterialService s, CancellationToken ct)
            => await Result<IResult>(async () =>
            {
                // slot defaults to 1 when the query omits it.
                var item = await s.FileContent(id, kind, file, slot ?? 1, ct);
                // Passing a file name makes the file result send an attachment
                // Content-Disposition, so documents, or any kind with download=true, are offered
                // as downloads, and everything else is returned without a name for inline display.
                return kind == "documents" || download == true
                    ? Microsoft.AspNetCore.Http.Results.File(item.Bytes, item.Content, item.FileName)
                    : Microsoft.AspNetCore.Http.Results.File(item.Bytes, item.Content);
            }, raw: true));
        app.MapPost("/api/materials/{id:int}/prices", async (int id, MaterialPriceSave input, MaterialService s, CancellationToken ct)
            => await Result(() => s.SavePrice(id, input, ct)));
        // The delete preview and the delete itself both get MaterialDeleteRules from the
        // container, so both calls go through the same rules object.
        app.MapGet("/api/materials/{id:int}/delete-preview", async (int id, MaterialService s, MaterialDeleteRules rules, CancellationToken ct)
            => await Result(() => s.DeletePreview(id, rules, ct)));
        app.MapPost("/api/materials/delete", async (MaterialDelete input, MaterialService s, MaterialDeleteRules rules, CancellationToken ct)
            => await Result(() => s.Delete(input, rules, ct)));
    }

    /// <summary>
    /// Under the group prefix, the constraints decide which ids reach a handler: group ids must be
    /// at least 1, the feature editor also accepts feature 0, and delete routes need a feature and
    /// detail of at least 1; ids that fail a constraint match no route here.
    /// </summary>
    private static void MapOptionSets(WebApplication app)
    {
        var group = app.MapGroup("/api/material-option-sets");
        group.MapGet("", async (MaterialOptionSetService service, CancellationToken ct) => await Result(() => service.List(ct)));
        group.MapGet("/{group:int:min(1)}", async (int group, MaterialOptionSetService service, CancellationToken ct)
            => await Result(() => service.Group(group, ct)));
        group.MapGet("/{group:int:min(1)}/features/{feature:int:min(0)}", async (int group, int feature, MaterialOptionSetService service, CancellationToken ct)
            => await Result(() => service.Editor(group, feature, ct)));
        // Saving a group posts to the group root with no id in the path; features are saved under
        // their group's id.
        group.MapPost("", async (MaterialOptionGroupInput input, MaterialOptionSetService service, CancellationToken ct) => await Result(() => service.SaveGroup(input, ct)));
        group.MapPost("/{group:int:min(1)}/features", async (int group, MaterialOptionFeatureInput input, MaterialOptionSetService service, CancellationToken ct)
            => await Result(() => service.SaveFeature(group, input, ct)));
        group.MapPost("/{group:int:min(1)}/copy", async (int group, MaterialOptionVersion input, MaterialOptionSetService service, CancellationToken ct)
            => await Result(() => service.CopyGroup(group, input, ct)));
        // One Delete method serves three levels, and zeros fill the levels the route does not
        // address: /5/delete calls Delete(5, 0, 0, …) and /5/features/2/delete calls Delete(5, 2,
        // 0, …).
        group.MapPost("/{group:int:min(1)}/delete", async (int group, MaterialOptionVersion input, MaterialOptionSetService service, CancellationToken ct)
            => await Result(() => service.Delete(group, 0, 0, input, ct)));
        group.MapPost("/{group:int:min(1)}/features/{feature:int:min(1)}/delete", async (int group, int feature, MaterialOptionVersion input, MaterialOptionSetService service, CancellationToken ct)
            => await Result(() => service.Delete(group, feature, 0, input, ct)));
        group.MapPost("/{group:int:min(1)}/features/{feature:int:min(1)}/details/{detail:int:min(1)}/delete", async (int group, int feature, int detail, MaterialOptionVersion input, MaterialOptionSetService service, CancellationToken ct)
            => await Result(() => service.Delete(group, feature, detail, input, ct)));
    }

    /// <summary>
    /// T is inferred from the action: for most routes it is the service's return type, and raw
    /// routes pass IResult explicitly. A value is returned unwrapped only when raw is true and it
    /// is an IResult; every other value goes out as 200 OK.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action, bool raw = false)
    {
        try
        {
            // Only the exception types below are handled; any other exception, including
            // cancellation, leaves Result and reaches the host pipeline.
            var value = await action();
            return raw && value is IResult result
                ? result
                : Microsoft.AspNetCore.Http.Results.Ok(value);
        }
        catch (BrivoVel.Application.CardRuleException exception)
        {
            // The rule exception supplies both the status code and the problem title, so the
            // service decides the HTTP status.
            return Microsoft.AspNetCore.Http.Results.Problem(title: exception.Message, statusCode: exception.Status);
        }
        catch (ArgumentException exception)
        {
            // Argument errors, including derived types such as ArgumentNullException, become 400
            // with a JSON body holding only the message.
            return Microsoft.AspNetCore.Http.Results.BadRequest(new
            {
                message = exception.Message
            });
        }
        catch (ErpAccessDeniedException)
        {
            // Access denial maps to 403 with a fixed title; nothing from the exception is sent.
            return Microsoft.AspNetCore.Http.Results.Problem(title: "Malzeme veya işlem için yetkiniz bulunmuyor.", statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
            // A missing company selection maps to 409 with a fixed title.
            return Microsoft.AspNetCore.Http.Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (Microsoft.Data.SqlClient.SqlException exception)
        {
            // SQL failures become 503 with the SQL error number in the title, so the response
            // shows the error number but not the exception message.
            return Microsoft.AspNetCore.Http.Results.Problem(title: $"Malzeme işlemi tamamlanamadı (SQL {exception.Number}).", statusCode: 503);
        }
    }
}
