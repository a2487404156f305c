/*
 * Maps the user-management HTTP routes onto UserManagementService, each routed through Result.
 * Success returns 200 with the service's object, and known failures become problem responses.
 * Route ids are constrained to integers. code and page are non-nullable query parameters, so a
 * request that lacks them fails binding before the service runs.
 */
using System.Text.Json;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal static class UserManagementEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/users", (UserManagementService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/users/{id:int}", (int id, UserManagementService s, CancellationToken ct) => Result(() => s.Open(id, ct)));
        app.MapGet("/api/users/company-options", (string code, UserManagementService s, CancellationToken ct) => Result(() => s.CompanyOptions(code, ct)));
        app.MapPost("/api/users/save", (UserSave input, UserManagementService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/users/delete", (UserDelete input, UserManagementService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        app.MapGet("/api/users/{id:int}/permission-source", (int id, UserManagementService s, CancellationToken ct) => Result(() => s.PermissionSource(id, ct)));
        app.MapPost("/api/users/permission-paste", (UserPermissionPaste input, UserManagementService s, CancellationToken ct) => Result(() => s.PastePermissions(input, ct)));
        app.MapGet("/api/users/{id:int}/history", (int id, int page, UserManagementService s, CancellationToken ct) => Result(() => s.History(id, page, ct)));
    }

    /// <summary>
    /// Catch clauses are tried in order, so the filtered clause at the end sees only exceptions
    /// that no earlier clause matched. Exceptions outside all these types propagate unhandled.
    /// CardRuleException supplies its own status code instead of a fixed one.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException e) { return Results.Problem(statusCode: e.Status, detail: e.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Kullanıcı yönetimi için admin yetkisi gerekir."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (Microsoft.Data.SqlClient.SqlException e) { WebAppAudit.RecordFailure(e); return Results.Problem(statusCode: 409, detail: $"Kullanıcı işlemi tamamlanamadı (SQL {e.Number}). Şema ve bağlantıları kontrol edin; kayıt işlemi geri alındı."); }
        catch (Exception e) when (e is System.Reflection.TargetInvocationException or FileNotFoundException or TypeLoadException or FileLoadException) { return Results.Problem(statusCode: 503, detail: "ERP parola bileşeni veya kullanıcı alan kataloğu yüklenemedi."); }
    }
}

/// <summary>
/// Default is kept as a raw JsonElement so a field's default can be any JSON kind, whatever Kind
/// says.
/// </summary>
internal sealed record UserField(string Key, string Label, string Kind, string Tab, JsonElement Default);
