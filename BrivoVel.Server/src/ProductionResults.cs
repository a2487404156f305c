/*
 * Runs a production endpoint action and turns its outcome into an HTTP result. A value that is
 * already an IResult is returned unchanged, and any other value, including null, is written as
 * JSON with the ErpDecimalJson.Api options. Known exception types become problem responses with
 * fixed status codes.
 */
using BrivoVel.Application;
namespace BrivoVel.Server;

internal static class ProductionResults
{
    internal static async Task<IResult> Run(Func<Task<object?>> action)
    {
        try
        { var value = await action(); return value as IResult ?? Results.Json(value, ErpDecimalJson.Api); }
        catch (CardRuleException x) { return Results.Problem(statusCode: x.Status, detail: x.Message); }
        catch (ArgumentException x) { return Results.Problem(statusCode: 400, detail: x.Message); }
        catch (Exception x) when (x is FormatException or OverflowException or System.Text.Json.JsonException)
        { return Results.Problem(statusCode: 400, detail: "Üretim alanlarının değerlerini kontrol edin."); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Üretim işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException x) { return Results.Problem(statusCode: 503, detail: $"Web App · Üretim işlemi tamamlanamadı (SQL {x.Number}). İşlem geri alındı."); }
    }
}
