/*
 * Exposes the order-import HTTP API under /api/order-imports by mapping each route to one
 * OrderImportService call. Most handlers go through Result, which serializes the returned object
 * with the Wire options and turns known exception types into problem responses. The print, image
 * and file-download routes instead return bytes and catch their own exceptions. Route families
 * shared by several modes are registered in loops, with the mode string passed to the service; for
 * RS modes, UseRs first stores the mode on the injected service. A group filter marks every
 * response as not cacheable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Net.Http.Headers;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;

namespace BrivoVel.Server;

internal static class OrderImportEndpoints
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading. The added converter
    /// replaces the default handling of decimal, so every decimal in a Result response is written
    /// as a JSON string.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(JsonSerializerDefaults.Web)
    {
        Converters = { new ExactDecimalConverter() }
    };

    /// <summary>
    /// Reads a decimal from either a JSON string or a JSON number, and always writes a string.
    /// Decimal formatting keeps scale, so 12.50m is sent as "12.50" and not as 12.5.
    /// </summary>
    private sealed class ExactDecimalConverter : JsonConverter<decimal>
    {
        /// <summary>
        /// Parsing uses the invariant culture, so "1.5" reads as 1.5 whatever the server culture
        /// is. decimal.Parse's default style also accepts a comma group separator, so "1,500" reads
        /// as 1500. Malformed text throws FormatException, and a value outside the decimal range
        /// throws OverflowException.
        /// </summary>
        public override decimal Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.String
                ? decimal.Parse(reader.GetString()!, System.Globalization.CultureInfo.InvariantCulture)
                : reader.GetDecimal();

        /// <summary>
        /// Invariant formatting keeps '.' as the decimal separator on any server culture.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// ASP.NET Core routing ranks literal segments above parameter segments regardless of
    /// registration order. That is why the fixed routes below win over the generic /{mode}/... and
    /// /{id}/{action} routes that share their shape.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        var group = app.MapGroup("/api/order-imports");
        // The header is set before the handler runs. Problem responses from Result therefore also
        // carry no-store.
        group.AddEndpointFilter(async (context, next) =>
        {
            context.HttpContext.Response.Headers.CacheControl = "no-store";
            return await next(context);
        });
        // start and end are non-nullable and bound from the query string, so a request that omits
        // either is rejected during binding before the service is called. The trailing
        // "lantek-tracking" is the mode argument; the /lantek list route calls the same method
        // with "lantek".
        group.MapGet("/lantek-tracking", (DateTime start, DateTime end, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekTrackingList(start, end, ct, "lantek-tracking")));
        group.MapGet("/lantek-tracking/{id:int}", (int id, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekTrackingDetails(id, ct)));
        group.MapPost("/lantek-tracking/assign-company", (RsAssignment input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekAssign(input, ct, "lantek-tracking")));
        // action is free text and is passed to the service unchecked, so any validation of it
        // happens in LantekTrackingAction.
        group.MapPost("/lantek-tracking/{id:int}/{action}", (int id, string action, LantekTrackingCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekTrackingAction(id, action, input, ct)));
        group.MapGet("/rsproduction/{id:int}/stages", (int id, OrderImportService service, CancellationToken ct) =>
            Result(() => service.RsProductionDetails(id, ct)));
        group.MapPost("/rsproduction/{id:int}/stages/{action}", (int id, string action, RsProductionCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.RsProductionAction(id, action, input, ct)));
        // The foreach variable is fresh on each iteration, so each lambda captures its own
        // depotMode. The same seven routes are registered once for "lantek-depot" and once for
        // "lantek-layouts".
        foreach (var depotMode in new[] { "lantek-depot", "lantek-layouts" })
        {
            // Doubled braces in the interpolated string produce the literal route parameter
            // {material:int}.
            group.MapGet($"/{depotMode}/price/{{material:int}}", (int material, OrderImportService service, CancellationToken ct) =>
                Result(() => service.LantekLayoutPrice(material, ct, depotMode)));
            // calculate and layout both call LantekLayoutCalculate and differ only in the boolean,
            // false here and true for layout. allocate and complete share LantekAllocate in the
            // same way.
            group.MapPost($"/{depotMode}/{{id:int}}/calculate", (int id, LantekLayoutCommand input, OrderImportService service, CancellationToken ct) =>
                Result(() => service.LantekLayoutCalculate(id, input, false, ct, depotMode)));
            group.MapPost($"/{depotMode}/{{id:int}}/allocate", (int id, LantekDepotCommand input, OrderImportService service, CancellationToken ct) =>
                Result(() => service.LantekAllocate(id, input, false, ct, depotMode)));
            group.MapPost($"/{depotMode}/{{id:int}}/complete", (int id, LantekDepotCommand input, OrderImportService service, CancellationToken ct) =>
                Result(() => service.LantekAllocate(id, input, true, ct, depotMode)));
            group.MapPost($"/{depotMode}/{{id:int}}/layout", (int id, LantekLayoutCommand input, OrderImportService service, CancellationToken ct) =>
                Result(() => service.LantekLayoutCalculate(id, input, true, ct, depotMode)));
            // Handled outside Result because the response is a PDF file and not JSON. Only the two
            // exception types below are mapped; any other exception, including SqlException,
            // propagates out of the handler.
            group.MapGet($"/{depotMode}/{{id:int}}/print", async (int id, OrderImportService service, CancellationToken ct) =>
            {
                try
                {
                    var voucher = await service.LantekDepotPrint(id, ct, depotMode);
                    return Results.File(voucher.Content, "application/pdf");
                }
                catch (ErpAccessDeniedException)
                {
                    // Results.Forbid defers to the authentication handler's forbid behaviour,
                    // whereas Result answers the same exception with a 403 problem body.
                    return Results.Forbid();
                }
                catch (CardRuleException exception)
                {
                    return Results.Problem(statusCode: exception.Status, detail: exception.Message);
                }
            });
            // When hideDelivered is left out of the query, it defaults to true.
            group.MapGet($"/{depotMode}", (bool? hideDelivered, OrderImportService service, CancellationToken ct) =>
                Result(() => service.LantekDepotList(hideDelivered ?? true, ct, depotMode)));
            group.MapGet($"/{depotMode}/{{id:int}}", (int id, OrderImportService service, CancellationToken ct) =>
                Result(() => service.LantekDepotDetails(id, ct, depotMode)));
            // Catch-all for any other action word. POST /lantek-depot/7/allocate still reaches
            // LantekAllocate because the literal segment ranks higher, while POST
            // /lantek-depot/7/anything-else arrives here with action set to that word.
            group.MapPost($"/{depotMode}/{{id:int}}/{{action}}", (int id, string action, LantekDepotCommand input, OrderImportService service, CancellationToken ct) =>
                Result(() => service.LantekDepotAction(id, action, input, ct, depotMode)));
        }

        // POST /vp/execute matches this literal-prefixed route rather than the generic
        // /{mode}/execute, so the "vp" and "pansis" modes never reach Preview or Execute.
        foreach (var invoiceMode in new[] { "vp", "pansis" })
        {
            // materialId and warehouseId are required non-nullable query ints, while search may be
            // omitted and arrives as null.
            group.MapGet($"/{invoiceMode}/references/{{target}}", (string target, int materialId, int warehouseId, string? search, OrderImportService service, CancellationToken ct) =>
                Result(() => service.FileInvoiceReferences(invoiceMode, target, materialId, warehouseId, search, ct)));
            group.MapPost($"/{invoiceMode}/preview", (FileInvoiceCommand input, OrderImportService service, CancellationToken ct) =>
                Result(() => service.FileInvoicePreview(invoiceMode, input, ct)));
            group.MapPost($"/{invoiceMode}/execute", (FileInvoiceCommand input, OrderImportService service, CancellationToken ct) =>
                Result(() => service.FileInvoiceExecute(invoiceMode, input, ct)));
        }

        group.MapGet("/lantek", (DateTime start, DateTime end, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekTrackingList(start, end, ct, "lantek")));
        // The content type comes from the service rather than being fixed. IOException is mapped
        // here to a 409 with its own image-specific message, which differs from the message Result
        // uses.
        group.MapGet("/lantek/{id:int}/image", async (int id, OrderImportService service, CancellationToken ct) =>
        {
            try
            {
                var image = await service.LantekImage(id, ct);
                return Results.File(image.Content, image.ContentType);
            }
            catch (ErpAccessDeniedException)
            {
                return Results.Forbid();
            }
            catch (CardRuleException exception)
            {
                return Results.Problem(statusCode: exception.Status, detail: exception.Message);
            }
            catch (IOException)
            {
                return Results.Problem(statusCode: 409, detail: "ERP iş resmi okunamadı.");
            }
        });
        // GET and POST on /lantek/settings take these literal routes. POST is therefore not
        // handled by the generic /{mode}/settings route, which would otherwise bind mode as
        // "lantek".
        group.MapGet("/lantek/settings", (OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekSettings(ct, "lantek")));
        group.MapPost("/lantek/settings", (LantekSettingsCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekSaveSettings(input, ct, "lantek")));
        group.MapPost("/lantek/test-connection", (OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekTestConnection(ct, "lantek")));
        group.MapPost("/lantek/sync", (LantekSyncCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekSync(input, ct)));
        group.MapPost("/lantek/assign-company", (RsAssignment input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekAssign(input, ct, "lantek")));
        group.MapPost("/lantek/actions/{action}", (string action, LantekBatchCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekBatch(action, input, ct)));
        group.MapPost("/lantek/{id:int}/calculate", (int id, LantekCalculationCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.LantekCalculate(id, input, ct)));

        // Aktarım havuzu yönetimi.
        group.MapGet("/pool", (int type, OrderImportService service, CancellationToken ct) =>
            Result(() => service.PoolList(type, ct)));
        // The :int constraint means a non-numeric segment such as /pool/context does not match
        // here. It falls through to /{mode}/context with mode "pool".
        group.MapGet("/pool/{id:int}", (int id, OrderImportService service, CancellationToken ct) =>
            Result(() => service.PoolDetails(id, ct)));
        // execute and delete share PoolExecute; the boolean is true only for delete.
        group.MapPost("/pool/execute", (ImportPoolCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.PoolExecute(input, false, ct)));
        group.MapPost("/pool/delete", (ImportPoolCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.PoolExecute(input, true, ct)));

        // Modlar aynı endpoint şablonunu paylaşır.
        group.MapGet("/{mode}/context", (string mode, OrderImportService service, CancellationToken ct) =>
            Result(() => service.Context(mode, ct)));
        // search is optional. mode and target are passed through as text, so an unknown mode is
        // left to the service to reject, typically via an ArgumentException that Result turns into
        // a 400.
        group.MapGet("/{mode}/lookup/{target}", (string mode, string target, string? search, OrderImportService service, CancellationToken ct) =>
            Result(() => service.Lookup(mode, target, search, ct)));
        group.MapPost("/{mode}/preview", (string mode, OrderImportCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.Preview(mode, input, ct)));
        group.MapPost("/{mode}/execute", (string mode, OrderImportCommand input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.Execute(mode, input, ct)));
        group.MapPost("/{mode}/settings", (string mode, OrderImportSettingsSave input, OrderImportService service, CancellationToken ct) =>
            Result(() => service.SaveSettings(mode, input, ct)));
        // RS modları aynı liste/işlem/dosya sözleşmesini paylaşır; RsMode servisteki kaynağı seçer.
        foreach (var rsMode in new[] { "rs", "rs5", "rsproduction" })
        {
            // When hideClosed is left out of the query, it defaults to true.
            group.MapGet($"/{rsMode}", (DateTime start, DateTime end, bool? hideClosed, OrderImportService service, CancellationToken ct) =>
                Result(() => UseRs(service, rsMode).RsList(start, end, hideClosed ?? true, ct)));
            group.MapPost($"/{rsMode}/assign-company", (RsAssignment input, OrderImportService service, CancellationToken ct) =>
                Result(() => UseRs(service, rsMode).RsAssign(input, ct)));
            group.MapGet($"/{rsMode}/{{id:int}}", (int id, OrderImportService service, CancellationToken ct) =>
                Result(() => UseRs(service, rsMode).RsDetails(id, ct)));
            group.MapPost($"/{rsMode}/{{id:int}}/{{action}}", (int id, string action, RsCommand input, OrderImportService service, CancellationToken ct) =>
                Result(() => UseRs(service, rsMode).RsAction(id, action, input, ct)));
            // POST /rs/5/files reaches RsUpload rather than RsAction because the literal "files"
            // outranks the {action} parameter in the route above.
            group.MapPost($"/{rsMode}/{{id:int}}/files", (int id, RsFileInput input, OrderImportService service, CancellationToken ct) =>
                Result(() => UseRs(service, rsMode).RsUpload(id, input, ct)));
            group.MapPost($"/{rsMode}/{{id:int}}/files/{{file:int}}/delete", (int id, int file, RsFileDelete input, OrderImportService service, CancellationToken ct) =>
                Result(() => UseRs(service, rsMode).RsDeleteFile(id, file, input, ct)));
            // Downloads are returned as octet-stream with the service-supplied file name, which
            // sets the attachment disposition. As with print, exceptions other than the two caught
            // here are not mapped.
            group.MapGet($"/{rsMode}/{{id:int}}/files/{{file:int}}", async (int id, int file, OrderImportService service, CancellationToken ct) =>
            {
                try
                {
                    var content = await UseRs(service, rsMode).RsDownload(id, file, ct);
                    return Results.File(content.Content, "application/octet-stream", content.FileName);
                }
                catch (ErpAccessDeniedException)
                {
                    return Results.Forbid();
                }
                catch (CardRuleException exception)
                {
                    return Results.Problem(statusCode: exception.Status, detail: exception.Message);
                }
            });
        }
    }

    /// <summary>
    /// Writes the mode onto the same instance the handler received and returns it. The following
    /// Rs* call then reads RsMode from that instance, so the assignment must happen before the
    /// call.
    /// </summary>
    private static OrderImportService UseRs(OrderImportService service, string mode)
    {
        service.RsMode = mode;
        return service;
    }

    /// <summary>
    /// The action is awaited inside the try, so exceptions thrown asynchronously by the service are
    /// also caught. ArgumentException includes its subclasses, such as ArgumentNullException, and
    /// these become a 400. Exception types not listed, such as FormatException or
    /// OperationCanceledException, propagate unchanged.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Json(await action(), Wire);
        }
        catch (ArgumentException exception)
        {
            return Results.Problem(statusCode: 400, detail: exception.Message);
        }
        catch (CardRuleException exception)
        {
            return Results.Problem(statusCode: exception.Status, detail: exception.Message);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(statusCode: 403, detail: "Aktarım veya şirket kapsamı için yetkiniz bulunmuyor.");
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(statusCode: 409, detail: "Önce şirket seçin.");
        }
        catch (SqlException exception) when (WebDatabaseErrors.MissingSchema(exception))
        {
            // This filtered clause must stay above the general SqlException clause. If the order
            // were swapped, the general clause would catch these errors first and the
            // schema-specific message would never be returned.
            return Results.Problem(statusCode: 503, detail: "Veritabanı güncelleme çalıştırınız.");
        }
        catch (SqlException)
        {
            return Results.Problem(statusCode: 503, detail: "Aktarım veritabanı işlemi tamamlanamadı. SQL değişiklikleri geri alındı.");
        }
        catch (System.Xml.XmlException)
        {
            return Results.Problem(statusCode: 400, detail: "XML dosyası geçersiz.");
        }
        catch (IOException)
        {
            return Results.Problem(statusCode: 409, detail: "Mevcut ERP dosyasına erişilemiyor; dosya yolunu ve kullanım durumunu kontrol edin.");
        }
        catch (OverflowException)
        {
            // Raised, for example, by the decimal converter or by service arithmetic exceeding the
            // range of the target numeric type.
            return Results.Problem(statusCode: 400, detail: "Aktarım değeri desteklenen sayısal aralığı aşıyor.");
        }
    }
}
