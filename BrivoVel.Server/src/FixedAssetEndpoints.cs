// Demirbaşlar veri uçları.

using System.Globalization;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Registers the fixed-asset HTTP routes on the web application. Nearly every route binds its
/// arguments from the path, query or JSON body and passes them to a FixedAssetService method, with
/// the call wrapped in Result. Result serializes whatever object the service returns as JSON and
/// maps known exception types to problem responses with fixed status codes. Preview, save, undo and
/// report routes often share one service method and differ only in the boolean flags they pass. The
/// card-calculation route is the one exception: it parses and computes inline and answers with an
/// MVPResult envelope of its own.
/// </summary>
internal static class FixedAssetEndpoints
{
    internal static void Map(WebApplication app)
    {
        // Ortak muhasebe fişi/belge planı.
        app.MapGet("/api/fixed-assets/{kind}/{id:int}/shared-posting",
            (string kind, int id, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.SharedPosting(kind, id, null, ct)));
        app.MapPost("/api/fixed-assets/{kind}/{id:int}/shared-posting",
            (string kind, int id, FixedAssetSharedPostingInput input, FixedAssetService s,
                CancellationToken ct) =>
                Result(() => s.SharedPosting(kind, id, input, ct)));

        // Pivot kaydedilmiş görünümleri.
        app.MapGet("/api/fixed-assets/pivot/layouts",
            (FixedAssetService s, CancellationToken ct) => Result(() => s.PivotLayouts(ct)));
        app.MapPost("/api/fixed-assets/pivot/layouts",
            (PivotLayoutSave input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.SavePivot(input, ct)));
        app.MapPost("/api/fixed-assets/pivot/layouts/delete",
            (PivotLayoutDelete input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.DeletePivot(input, ct)));

        // Preview and save both call PostDocument and differ only in the boolean (false here, true
        // for save), while mark goes to a separate MarkDocument call.
        app.MapPost("/api/fixed-assets/documents/posting/preview",
            (FixedAssetPostingCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.PostDocument(input, false, ct)));
        app.MapPost("/api/fixed-assets/documents/posting/save",
            (FixedAssetPostingCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.PostDocument(input, true, ct)));
        app.MapPost("/api/fixed-assets/documents/posting/mark",
            (FixedAssetPostingCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.MarkDocument(input, ct)));

        // program is a non-nullable string, so minimal APIs treat it as a required query
        // parameter, while an absent copy flag becomes false.
        app.MapGet("/api/fixed-assets/documents/{id:int}",
            (int id, string program, bool? copy, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.OpenDocument(program, id, copy ?? false, ct)));
        app.MapPost("/api/fixed-assets/documents", (FixedAssetDocumentSave input,
            FixedAssetService s, CancellationToken ct) => Result(() => s.SaveDocument(input, ct)));
        app.MapPost("/api/fixed-assets/documents/next-number",
            (FixedAssetNextNumber input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.NextDocumentNumber(input, ct)));
        app.MapPost("/api/fixed-assets/documents/date",
            (FixedAssetDocumentDateInput input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.DocumentDate(input, ct)));
        app.MapPost("/api/fixed-assets/documents/customer",
            (FixedAssetCustomerInput input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Customer(input, ct)));
        app.MapPost("/api/fixed-assets/documents/currency",
            (FixedAssetCurrencyInput input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Currency(input, ct)));
        // Calculation takes the same FixedAssetDocumentSave body as the save route above but calls
        // CalculateDocument instead of SaveDocument.
        app.MapPost("/api/fixed-assets/documents/calculate",
            (FixedAssetDocumentSave input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.CalculateDocument(input, ct)));
        app.MapPost("/api/fixed-assets/documents/delete",
            (FixedAssetDocumentDelete input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.DeleteDocument(input, ct)));
        // person is a required integer query parameter; a missing or non-numeric value fails
        // binding before the service is reached.
        app.MapGet("/api/fixed-assets/custody",
            (int person, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.CustodyRows(person, ct)));
        app.MapPost("/api/fixed-assets/custody",
            (FixedAssetCustodyInput input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Custody(input, ct)));
        // All three query strings are non-nullable and therefore required, including search.
        app.MapGet("/api/fixed-assets/lookup",
            (string field, string search, string program, FixedAssetService s,
                CancellationToken ct) => Result(() => s.Lookup(field, search, program, ct)));
        app.MapPost("/api/fixed-assets/life", (FixedAssetLifeBatch input, FixedAssetService s,
            CancellationToken ct) => Result(() => s.LifeSave(input, ct)));
        app.MapPost("/api/fixed-assets/life/delete",
            (FixedAssetCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.LifeDelete(input, ct)));
        // Only the Scope property of the posted command is passed on to LifeSeed.
        app.MapPost("/api/fixed-assets/life/standards",
            (FixedAssetCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.LifeSeed(input.Scope, ct)));
        app.MapPost("/api/fixed-assets/card-calculation", (CardCalculation input) =>
        {
            try
            {
                // Declares both inputs as decimal fields so ErpFieldValues.Parse can convert the
                // raw request strings before the arithmetic below.
                var fields = new ErpField[]
                {
                    new("value", "Değer", "", "decimal", null, false),
                    new("quantity", "Miktar", "", "decimal", null, false),
                };
                // A missing Quantity is replaced with "1", so a basis request without a quantity
                // returns the value unchanged, e.g. value "250.5" gives "250.5".
                var values = ErpFieldValues.Parse(fields, new Dictionary<string, string>
                {
                    ["value"] = input.Value,
                    ["quantity"] = input.Quantity ?? "1",
                });
                var value = Convert.ToDecimal(values["value"]);
                // Operation picks the formula; quantity is used only by basis, e.g. value 1200 and
                // quantity 3 give 3600, and any other operation name throws and is answered as 400
                // below.
                decimal? result = input.Operation switch
                {
                    "life" => FixedAssetCalculations.LifeFromRate(value),
                    "rate" => FixedAssetCalculations.RateFromLife(value),
                    "basis" => value * Convert.ToDecimal(values["quantity"]),
                    _ => throw new ArgumentException("Hesaplama işlemi geçersiz."),
                };
                // Invariant culture keeps a dot as the decimal separator whatever the server
                // culture is, and a null result is returned as a successful null payload.
                return Results.Ok(MVPResult.Ok(result?.ToString(CultureInfo.InvariantCulture)));
            }
            catch (ArgumentException exception)
            {
                // Unlike Result, this route reports errors inside an MVPResult.Fail envelope with
                // a 400 status rather than as problem details.
                return Results.BadRequest(MVPResult.Fail(exception.Message));
            }
            catch (OverflowException)
            {
                // A product too large for decimal, such as a huge value times a huge quantity,
                // throws OverflowException and is reported here as 400.
                return Results.BadRequest(
                    MVPResult.Fail("Hesaplama sayısal aralığı aşıyor."));
            }
        });

        // Every filter is optional: a missing asset becomes 0 and includeReturned becomes false
        // before List is called.
        app.MapGet("/api/fixed-assets", (string? program, DateTime? to, int? asset,
            bool? includeReturned, FixedAssetService s, CancellationToken ct) =>
            Result(() => s.List(program, to, asset ?? 0, includeReturned ?? false, ct)));
        app.MapGet("/api/fixed-assets/cards/{id:int}",
            (int id, bool? copy, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.OpenCard(id, copy ?? false, ct)));
        app.MapPost("/api/fixed-assets/cards", (FixedAssetSave input, FixedAssetService s,
            CancellationToken ct) => Result(() => s.SaveCard(input, ct)));
        // Delete and copy share FeatureCommand and differ only in the flag (false for delete, true
        // for copy).
        app.MapPost("/api/fixed-assets/cards/features/delete",
            (FixedAssetFeatureCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.FeatureCommand(input, false, ct)));
        app.MapPost("/api/fixed-assets/cards/features/copy",
            (FixedAssetFeatureCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.FeatureCommand(input, true, ct)));
        app.MapPost("/api/fixed-assets/cards/next-number",
            (FixedAssetCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.NextCardNumber(input, ct)));
        app.MapPost("/api/fixed-assets/cards/delete",
            (FixedAssetCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.DeleteCard(input, ct)));
        // Only the preview route reads an undo query flag, so an undo can be previewed without
        // saving; save always passes undo as false, and the undo route saves with undo as true.
        app.MapPost("/api/fixed-assets/depreciation/preview",
            (FixedAssetPeriod input, bool? undo, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Depreciation(input, false, undo ?? false, ct)));
        app.MapPost("/api/fixed-assets/depreciation/save",
            (FixedAssetPeriod input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Depreciation(input, true, false, ct)));
        app.MapPost("/api/fixed-assets/depreciation/undo",
            (FixedAssetPeriod input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Depreciation(input, true, true, ct)));
        app.MapPost("/api/fixed-assets/revaluation/delete",
            (FixedAssetCommand input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.DeleteRevaluation(input, ct)));
        // Revaluation takes save and report flags: preview passes false, false; save passes true,
        // false; and the inflation report passes false, true, so the report never saves.
        app.MapPost("/api/fixed-assets/revaluation/preview",
            (FixedAssetRevaluation input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Revaluation(input, false, false, ct)));
        app.MapPost("/api/fixed-assets/revaluation/save",
            (FixedAssetRevaluation input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Revaluation(input, true, false, ct)));
        app.MapPost("/api/fixed-assets/inflation-report",
            (FixedAssetRevaluation input, FixedAssetService s, CancellationToken ct) =>
                Result(() => s.Revaluation(input, false, true, ct)));
    }

    /// <summary>
    /// The action is invoked inside the try block, so exceptions thrown both before and after its
    /// first await are caught by the handlers below; exception types not listed here propagate out
    /// of Result.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            // ErpDecimalJson.Api supplies the serializer options for every service result returned
            // through these routes.
            return Results.Json(await action(), ErpDecimalJson.Api);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(statusCode: StatusCodes.Status403Forbidden,
                detail: "Demirbaş işlemi için yetkiniz bulunmuyor.");
        }
        catch (CompanySelectionRequiredException)
        {
            // A missing company selection is reported as a 409 conflict rather than as a
            // validation error.
            return Results.Problem(statusCode: StatusCodes.Status409Conflict,
                detail: "Önce şirket seçin.");
        }
        catch (CardRuleException exception)
        {
            // CardRuleException carries its own status code, which is passed through together with
            // its message.
            return Results.Problem(statusCode: exception.Status, detail: exception.Message);
        }
        catch (ArgumentException exception)
        {
            // This clause also catches subclasses such as ArgumentNullException and
            // ArgumentOutOfRangeException, and returns their message to the client as a 400.
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest,
                detail: exception.Message);
        }
        catch (OverflowException)
        {
            return Results.Problem(statusCode: StatusCodes.Status400BadRequest,
                detail: "Sayısal değer ERP aralığını aşıyor. İşlem geri alındı.");
        }
        catch (Microsoft.Data.SqlClient.SqlException exception)
        {
            // SQL failures are recorded through WebAppAudit before a generic 409 is returned, so
            // the exception message itself is not sent to the client.
            WebAppAudit.RecordFailure(exception);
            return Results.Problem(statusCode: StatusCodes.Status409Conflict,
                detail: "Demirbaş işlemi tamamlanamadı. Kaydı yenileyip sonucu kontrol edin; sorun sürerse desteğe başvurun.");
        }
    }

    /// <summary>
    /// Bound from the card-calculation JSON body; Value and Quantity arrive as strings and are
    /// parsed by ErpFieldValues, and a null Quantity defaults to "1".
    /// </summary>
    internal sealed record CardCalculation(string Operation, string Value, string? Quantity);
}
