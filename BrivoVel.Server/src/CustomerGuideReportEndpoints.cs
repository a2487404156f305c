/*
 * Turns calls to the two customer-guide report endpoints into HTTP results. Each handler passes
 * its service call to Result, which returns 200 with the call's object on success. The exception
 * types it knows become problem responses with fixed status codes, and any other exception goes on
 * up the pipeline.
 */
namespace BrivoVel.Server;

internal static class CustomerGuideReportEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-guide-reports/options", async (
            string? mode, int customerId, CustomerGuideReportService s,
            CancellationToken ct) => await Result(() => s.Options(mode, customerId, ct)));
        // Read returns Task<CustomerGuideReportResult>, so the async lambda awaits it and hands
        // back its value to fit the Func<Task<object>> that Result expects. Options already
        // returns Task<object> and is passed straight through.
        app.MapPost("/api/customer-guide-reports/read", async (
            BrivoVel.Application.CustomerGuideReportFilter f,
            CustomerGuideReportService s, CancellationToken ct) =>
            await Result(async () => await s.Read(f, ct)));
    }
    /// <summary>
    /// The catch blocks map ArgumentException to 400, CardRuleException to its own Status, access
    /// denial to 403, missing company selection to 409 and SQL errors to 503.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (ArgumentException e) { return Results.Problem(title: e.Message, statusCode: 400); }
        catch (BrivoVel.Application.CardRuleException e)
        { return Results.Problem(title: e.Message, statusCode: e.Status); }
        catch (ErpAccessDeniedException)
        { return Results.Problem(title: "Cari raporuna, tutarlara veya seçilen cariye erişim yetkiniz yok.", statusCode: 403); }
        catch (CompanySelectionRequiredException)
        { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Microsoft.Data.SqlClient.SqlException)
        { return Results.Problem(title: "Cari raporu okunamadı. ERP bağlantısı, şema ve rapor bölme alanlarını kontrol edin.", statusCode: 503); }
    }
}
