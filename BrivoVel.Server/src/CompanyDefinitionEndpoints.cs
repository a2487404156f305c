/*
 * Exposes HTTP routes to list, open, save, preview the deletion of, and delete company
 * definitions, each handing its work to the injected CompanyDefinitionService. Every handler goes
 * through Result, which wraps the service's returned object in a 200 response and turns recognised
 * exceptions into problem responses with a Turkish title and a chosen status code.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class CompanyDefinitionEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/company-definitions", async (CompanyDefinitionService s, CancellationToken ct) =>
            await Result(() => s.List(ct)));
        app.MapGet("/api/company-definitions/{id:int}", async (int id, CompanyDefinitionService s, CancellationToken ct) =>
            await Result(() => s.Open(id, ct)));
        app.MapPost("/api/company-definitions/save", async (CompanyDefinitionSave input, CompanyDefinitionService s, CancellationToken ct) =>
            await Result(() => s.Save(input, ct)));
        app.MapGet("/api/company-definitions/{id:int}/delete-preview", async (int id, CompanyDefinitionService s, CancellationToken ct) =>
            await Result(() => s.DeletePreview(id, ct)));
        app.MapPost("/api/company-definitions/delete", async (CompanyDefinitionDelete input, CompanyDefinitionService s, CancellationToken ct) =>
            await Result(() => s.Delete(input, ct)));
    }

    /// <summary>
    /// The action is run inside the try so that exceptions thrown by the service call are caught;
    /// exception types not listed below propagate to the framework unchanged.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try
        {
            return Results.Ok(await action());
        }
        catch (CardRuleException ex)
        {
            // The status code comes from the exception itself, so business-rule failures can pick
            // their own HTTP code.
            return Results.Problem(title: ex.Message, statusCode: ex.Status);
        }
        catch (ErpAccessDeniedException)
        {
            return Results.Problem(title: "Şirket yönetimi için admin yetkisi gerekir.", statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
            return Results.Problem(title: "Önce şirket seçin.", statusCode: 409);
        }
        catch (ArgumentException ex)
        {
            return Results.Problem(title: ex.Message, statusCode: 400);
        }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            // SQL error 4060 (database cannot be opened) and 207/208 (invalid column or object
            // name, answered by asking for a database update) get fixed messages; any other number
            // is embedded in a generic text, and all of them return 409.
            var message = ex.Number switch
            {
                4060 => "Şirket veritabanı açılamadı (SQL 4060). Veritabanı adını, çevrimiçi durumunu ve SQL erişim yetkisini kontrol edin.",
                207 or 208 => "Veritabanı güncelleme çalıştırınız.",
                _ => $"Şirket işlemi tamamlanamadı (SQL {ex.Number}). Bağlantı ve SQL izinlerini kontrol edin."
            };
            return Results.Problem(title: message, statusCode: 409);
        }
    }
}
