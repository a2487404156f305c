/*
 * Registers the customer contact HTTP routes and sends each to a CustomerContactService method
 * through Result. Directory routes work on contacts without a customer id, while the others take
 * customerId from the query string or request body. Result turns whatever object the service
 * returns into a 200 response and translates known exceptions into status codes with Turkish
 * messages. Any exception it does not list is left to propagate to the host.
 */
namespace BrivoVel.Server;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal static class CustomerContactEndpoints
{
    internal static void Map(WebApplication app)
    {
        // GET parameters such as customerId and id bind from the query string; POST inputs bind
        // from the JSON body.
        app.MapGet("/api/customer-contacts/directory", async (CustomerContactService s, CancellationToken ct) => await Result(() => s.Directory(ct)));
        app.MapGet("/api/customer-contacts/directory/{id:int}", async (int id, CustomerContactService s, CancellationToken ct) => await Result(() => s.DirectoryOpen(id, ct)));
        app.MapPost("/api/customer-contacts/directory/switchboard", async (ContactSwitchboardRequest input, CustomerContactService s, CancellationToken ct) => await Result(() => s.Switchboard(input, ct)));
        app.MapPost("/api/customer-contacts/directory/save", async (ContactSave input, CustomerContactService s, CancellationToken ct) => await Result(() => s.DirectorySave(input, ct)));
        app.MapPost("/api/customer-contacts/directory/delete", async (ContactUnlink input, CustomerContactService s, CancellationToken ct) => await Result(() => s.DirectoryDelete(input, ct)));
        app.MapGet("/api/customer-contacts/unlink-preview", async (int customerId, int id, CustomerContactService s, CancellationToken ct) => await Result(() => s.UnlinkPreview(customerId, id, ct)));
        app.MapGet("/api/customer-contacts", async (int customerId, CustomerContactService s, CancellationToken ct) => await Result(() => s.List(customerId, ct)));
        app.MapGet("/api/customer-contacts/open", async (int customerId, int id, CustomerContactService s, CancellationToken ct) => await Result(() => s.Open(customerId, id, ct)));
        app.MapGet("/api/customer-contacts/parent-version", async (int customerId, CustomerContactService s, CancellationToken ct) => await Result(() => s.ParentVersion(customerId, ct)));
        app.MapPost("/api/customer-contacts/save", async (ContactSave input, CustomerContactService s, CancellationToken ct) => await Result(() => s.Save(input, ct)));
        app.MapPost("/api/customer-contacts/unlink", async (ContactUnlink input, CustomerContactService s, CancellationToken ct) => await Result(() => s.Unlink(input, ct)));
    }

    /// <summary>
    /// Catch order matters: the filtered SqlException clause must come before the general one, or
    /// error numbers 207/208 (SQL Server invalid column or object name) would be reported as 503
    /// instead of 409. CardRuleException keeps its own Status, so a rule thrown with 409 becomes a
    /// 409 response. Its body is a plain {error} JSON object, while every other mapped case uses
    /// problem details.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> work)
    {
        try { return Results.Ok(await work()); }
        catch (CardRuleException ex) { return Results.Json(new { error = ex.Message }, statusCode: ex.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem("Cari veya iletişim rehberi işlemi için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
        catch (SqlException ex) when (ex.Number is 207 or 208) { return Results.Problem("Veritabanı güncelleme çalıştırınız.", statusCode: 409); }
        catch (SqlException ex) { return Results.Problem($"Kişi bilgileri işlenemedi (SQL {ex.Number}); işlem tamamlanmadı.", statusCode: 503); }
        catch (ArgumentException) { return Results.Problem("Kişi bilgileri veya numara şablonu geçersiz.", statusCode: 400); }
    }
}
