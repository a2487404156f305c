/*
 * Exposes two HTTP routes over posted source records and hands each to the service's Execute. The
 * GET form runs an operation chosen by query string, defaulting to "edit", with no command body.
 * The POST form takes the id and operation from its body, so despite the "remove" path it can run
 * any operation Execute accepts. Both go through Result, which turns known failures into HTTP
 * responses.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;

internal static class PostedRecordEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/posted-records/{kind}/{id:int}", (string kind, int id, string? operation, PostedRecordService service, CancellationToken ct)
            => Result(() => service.Execute(kind, id, operation ?? "edit", null, ct)));
        app.MapPost("/api/posted-records/{kind}/remove", (string kind, PostedRecordCommand input, PostedRecordService service, CancellationToken ct)
            => Result(() => service.Execute(kind, input.Id, input.Operation, input, ct)));
    }
    /// <summary>
    /// Known failures map to HTTP statuses: a validation error gives 400, a rule error gives its
    /// own status, denied access gives 403, and a missing company selection gives 409. SQL Server
    /// error 1205, a deadlock victim, gives 409 with a retry hint. Any other SqlException gives 503
    /// carrying its number, and other exception types are not caught here.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException error) { return Results.BadRequest(new { error = error.Message }); }
        catch (CardRuleException error) { return Results.Problem(title: error.Message, statusCode: error.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Kaynak kayıt veya muhasebe silme işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (SqlException error) when (error.Number == 1205) { return Results.Problem(title: "Eşzamanlı işlem çakıştı. İşlem geri alındı; ekranı yenileyip tekrar deneyin.", statusCode: 409); }
        catch (SqlException error) { return Results.Problem(title: $"Muhasebe kaldırma işlemi gerçekleştirilemedi (SQL {error.Number}).", statusCode: 503); }
    }
}
