using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
namespace BrivoVel.Server;

internal static class TodoEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/todo/{id:int}", (int id, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            Run(app, () => new TodoService(menu, settings).Read(id, ct), menu)).RequireAuthorization();

        app.MapGet("/api/todo/lookups/{kind}", (string kind, string? search, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            Run(app, () => new TodoService(menu, settings).Lookup(kind, search, ct), menu)).RequireAuthorization();

        app.MapPost("/api/todo/{operation}", (string operation, TodoCommand input, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            Run(app, () => new TodoService(menu, settings).Write(operation, input, ct), menu)).RequireAuthorization();
    }

    /// <summary>
    /// Access denied maps to 403, a missing company selection to 409, and card-rule failures to
    /// their own message and status. SQL errors are logged with error number, user and company,
    /// then return 503. Any other exception is not caught here.
    /// </summary>
    private static async Task<IResult> Run(WebApplication app, Func<Task<object>> action, FormMenu menu)
    {
        try { return Results.Ok(await action()); }
        catch (ErpAccessDeniedException) { return Results.Problem("Bu görev için işlem yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem("Önce şirket seçin.", statusCode: 409); }
        catch (BrivoVel.Application.CardRuleException ex) { return Results.Problem(ex.Message, statusCode: ex.Status); }
        catch (Microsoft.Data.SqlClient.SqlException ex)
        {
            app.Logger.LogWarning("Web App · Todo SQL failure {Number}; User {UserId}; Company {Company}", ex.Number, menu.AktifKullanici?.Id, menu.SirketNo);
            // SQL Server error 208 means an invalid object name, so a missing table gets its own
            // message; every other number gets a generic retry message.
            return Results.Problem(ex.Number == 208 ? "Görev veya anımsatıcı tablosu hazır değil. Sistem yöneticinize başvurun." : "Görev işlemi tamamlanamadı. Veriler değiştirilmedi; yeniden deneyin.", statusCode: 503);
        }
    }
}
internal sealed class TodoService
{
    private FormMenu menu; private ErpDatabaseSettings settings;
    public TodoService(FormMenu menu, ErpDatabaseSettings settings) { this.menu = menu; this.settings = settings; }
    internal async Task<TodoActor> Actor(CancellationToken ct)
    {
        // YukleAsync must finish before AktifKullanici is read; the null-forgiving operator relies
        // on it being set by then.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici!;
        object? raw;
        using (var connection = menu.SistemBaglantisiOlustur())
        {
            await connection.OpenAsync(ct);
            using var cmd = new Microsoft.Data.SqlClient.SqlCommand("SELECT DepartmanId FROM dbo.Kullanicilar WHERE ID=@id", connection) { CommandTimeout = settings.CommandTimeoutSeconds };
            cmd.Parameters.AddWithValue("@id", user.Id);
            // A missing user row yields null and a NULL column yields DBNull; both become a null
            // Department below.
            raw = await cmd.ExecuteScalarAsync(ct);
        }
        // This connection is never opened; it is created only to read its Database name and is
        // disposed when the method returns.
        using var userBusinessConnection = menu.SirketBaglantisiOlustur();
        // Scope joins the user id and the active company id, so user 7 in company 3 gives "7:3".
        return new(user.Id, user.DisplayName, user.Admin, raw is null or DBNull ? null : Convert.ToInt32(raw), menu.SirketNo, $"{user.Id}:{menu.AktifSirket.Id}", userBusinessConnection.Database);
    }
    internal async Task<object> Read(int id, CancellationToken ct) => await new TodoStore(settings).Read(await Actor(ct), id, ct);
    internal async Task<object> Lookup(string kind, string? search, CancellationToken ct) => await new TodoStore(settings).Lookup(await Actor(ct), kind, search, ct);
    internal async Task<object> Write(string operation, TodoCommand input, CancellationToken ct) => await new TodoStore(settings).Write(await Actor(ct), operation, input, ct);
}
internal sealed record TodoActor(int Id, string Name, bool Admin, int? Department, string Company, string Scope, string BusinessDatabase);
internal sealed record TodoCommand(int Id, string Scope, string Version, string? Title = null, string? Detail = null, int? UserId = null, int? DepartmentId = null, DateTime? Reminder = null, string? Action = null);
