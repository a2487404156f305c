/*
 * Serves project records over HTTP. ProjectEndpoints sends each route to a ProjectService method
 * and wraps the call in Result, which turns returned values and known exceptions into responses.
 * Each service method first checks permission through Permission. That call loads the menu,
 * verifies company access and refreshes the department list before a new ProjectStore does the
 * work. In demo mode only reading is granted. Writes must echo a scope string that matches the
 * current user and company session.
 */
using BrivoVel.Application;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
namespace BrivoVel.Server;

internal sealed class ProjectService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config)
{
    private readonly FormMenu menu = menu;
    private readonly ErpIdentityService identities = identities;
    private readonly ErpDatabaseSettings settings = settings;
    private readonly Microsoft.Extensions.Configuration.IConfiguration config = config;
    /// <summary>
    /// Permission fills this list. Every Demand runs before Store is used, so each new ProjectStore
    /// receives the departments from the latest check.
    /// </summary>
    private IReadOnlyList<string> departments = Array.Empty<string>();

    /// <summary>
    /// GetValue&lt;bool&gt; yields false when the key is missing, so demo mode then depends only on
    /// whether the settings are configured.
    /// </summary>
    private bool Demo => !settings.Configured || Microsoft.Extensions.Configuration.ConfigurationBinder.GetValue<bool>(config, "Platform:ForceDemo");
    /// <summary>
    /// For example, user 5, company 2 and company number 3 give "5:2:3". List hands this to the
    /// client, and write commands must send it back unchanged.
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
    /// <summary>
    /// A new store is built on every access, so a method that touches Store twice uses two
    /// instances.
    /// </summary>
    private ProjectStore Store => new(menu, settings, departments);

    /// <summary>
    /// In demo mode only "Oku" is granted and nothing is loaded. Otherwise, missing company access
    /// throws directly, while a missing operation right returns false. The department refresh and
    /// the permission lookup use the same code string.
    /// </summary>
    private async Task<bool> Permission(string operation, CancellationToken ct)
    {
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct);
        if (!await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct))
            throw new ErpAccessDeniedException();
        departments = (await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, "21-1-001")).Departments;
        return await identities.CustomerPermission(menu.AktifKullanici, operation, ct, "21-1-001");
    }

    /// <summary>
    /// Result maps the thrown ErpAccessDeniedException to 403.
    /// </summary>
    private async Task Demand(string operation, CancellationToken ct)
    {
        if (!await Permission(operation, ct))
            throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Rejects with 409 if the session changed since the client loaded it. For example, the client
    /// was given "5:2:3" but the active company is now 4.
    /// </summary>
    private void CheckScope(string scope)
    {
        if (Demo)
            throw new CardRuleException("Örnek ortamda kayıt kapalıdır.", 409);
        if (scope != Scope)
            throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Yeniden açın.", 409);
    }

    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("Oku", ct);
        var document = Demo ? null : await Store.Company(ct);
        // In demo mode, document is null, both lists are empty and scope is "demo", so the client
        // can render without a database.
        var rows = Demo ? [] : await Store.List(ct);
        // This local list comes from the store and hides the field of the same name in this
        // method.
        var departments = Demo ? [] : await Store.Departments(ct);
        return new
        {
            document,
            rows,
            departments,
            scope = Demo ? "demo" : Scope,
            demo = Demo,
            rights = new
            {
                read = await Permission("Oku", ct),
                write = await Permission("Duzenle", ct),
                detail = await Permission("Ekle", ct),
                delete = await Permission("Cikar", ct)
            }
        };
    }

    internal async Task<object> Card(int id, CancellationToken ct)
    {
        await Demand("Oku", ct);
        return Demo ? throw new CardRuleException("Örnek proje kaydı bulunmuyor.", 404) : await Store.Card(id, ct);
    }

    internal async Task<object> Save(ProjectWrite input, CancellationToken ct)
    {
        // Permissions are checked before CheckScope, so a user without rights gets 403 rather than
        // a 409 scope error.
        await Demand("Oku", ct);
        // An Id above zero means an existing project needing "Duzenle". Zero or less means a new
        // one needing "Ekle".
        await Demand(input.Id > 0 ? "Duzenle" : "Ekle", ct);
        CheckScope(input.Scope);
        // Stage rows need "Ekle", plus "Duzenle" if any already exist. For example, a new project
        // with stage Id 7 demands Oku, Ekle, Ekle, Duzenle.
        if (input.Stages is { Length: > 0 })
        {
            await Demand("Ekle", ct);
            if (input.Stages.Any(static s => s.Id > 0))
                await Demand("Duzenle", ct);
        }
        return new { id = await Store.Save(input, ct) };
    }

    internal async Task<object> Delete(ProjectCommand input, CancellationToken ct)
    {
        await Demand("Oku", ct);
        await Demand("Cikar", ct);
        CheckScope(input.Scope);
        return await Store.Delete(input, ct);
    }

    internal async Task<object> Console(int id, CancellationToken ct)
    {
        await Demand("Oku", ct);
        return Demo ? throw new CardRuleException("Konsol gerçek şirket bağlantısı gerektirir.", 409) : await Store.Console(id, ct);
    }

    internal async Task<object> Files(int id, CancellationToken ct)
    {
        await Demand("Oku", ct);
        return await Store.Files(id, ct);
    }

    internal async Task<object> Details(int id, CancellationToken ct)
    {
        await Demand("Oku", ct);
        return await Store.Details(id, ct);
    }

    internal async Task<object> DeleteStage(int id, ProjectCommand input, CancellationToken ct)
    {
        await Demand("Oku", ct);
        await Demand("Cikar", ct);
        CheckScope(input.Scope);
        return await Store.DeleteStage(id, input.Id, input.Version, ct);
    }

    internal async Task<object> File(int id, int file, bool image, CancellationToken ct)
    {
        await Demand("Oku", ct);
        var document = await Store.File(id, file, image, ct);
        // Item1 holds the bytes and Item2 the file name. Non-image requests always get the generic
        // binary type.
        var media = image ? ErpCardAttachments.ImageMime(document.Item1) : "application/octet-stream";
        // A recognised image is sent without a download name, while anything else carries Item2 as
        // its download name. Range processing lets clients fetch partial content.
        return Results.File(document.Item1, media, image && media != "application/octet-stream" ? null : document.Item2, enableRangeProcessing: true);
    }

    internal async Task<object> FileChange(int id, ProjectFileCommand input, CancellationToken ct)
    {
        await Demand("Oku", ct);
        await Demand("Duzenle", ct);
        CheckScope(input.Scope);
        // Only these five actions pass. Any other text is rejected with 400 before the store is
        // reached.
        if (input.Action is not "image-add" and not "image-delete" and not "image-main" and not "document-add" and not "document-delete")
            throw new CardRuleException("Dosya komutu geçersiz.", 400);
        return await Store.FileChange(id, input.FileId, input.Action, input.Description, input.Group, input.Name, input.Mime, input.Bytes, input.Version, ct);
    }
}
/// <summary>
/// FileChange passes the optional fields to the store unchanged for every action. CreationToken is
/// not among them.
/// </summary>
internal sealed record ProjectFileCommand(int FileId, string Action, string Version, string Scope, string? Description = null, string? Group = null, string? Name = null, string? Mime = null, byte[]? Bytes = null, string? CreationToken = null);
internal static class ProjectEndpoints
{
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/projects", (ProjectService s, CancellationToken ct) => Result(() => s.List(ct)));
        app.MapGet("/api/projects/{id:int}", (int id, ProjectService s, CancellationToken ct) => Result(() => s.Card(id, ct)));
        app.MapPost("/api/projects/save", (ProjectWrite input, ProjectService s, CancellationToken ct) => Result(() => s.Save(input, ct)));
        app.MapPost("/api/projects/delete", (ProjectCommand input, ProjectService s, CancellationToken ct) => Result(() => s.Delete(input, ct)));
        app.MapGet("/api/projects/{id:int}/console", (int id, ProjectService s, CancellationToken ct) => Result(() => s.Console(id, ct)));
        app.MapGet("/api/projects/{id:int}/details", (int id, ProjectService s, CancellationToken ct) => Result(() => s.Details(id, ct)));
        app.MapGet("/api/projects/{id:int}/files", (int id, ProjectService s, CancellationToken ct) => Result(() => s.Files(id, ct)));
        // The image flag is not in the route, so it binds from the query string.
        app.MapGet("/api/projects/{id:int}/files/{file:int}", (int id, int file, bool image, ProjectService s, CancellationToken ct) => Result(() => s.File(id, file, image, ct)));
        app.MapPost("/api/projects/{id:int}/files", (int id, ProjectFileCommand input, ProjectService s, CancellationToken ct) => Result(() => s.FileChange(id, input, ct)));
        app.MapPost("/api/projects/{id:int}/stages/delete", (int id, ProjectCommand input, ProjectService s, CancellationToken ct) => Result(() => s.DeleteStage(id, input, ct)));
    }
    /// <summary>
    /// Values that are already an IResult, such as the file response from File, are returned as
    /// they are. Other values are wrapped in a 200 response.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { var value = await action(); return value as IResult ?? Results.Ok(value); }
        catch (CardRuleException error) { return Results.Problem(title: error.Message, statusCode: error.Status); }
        catch (ErpAccessDeniedException) { return Results.Problem(title: "Proje işlemi veya bölüm için yetkiniz bulunmuyor.", statusCode: 403); }
        catch (CompanySelectionRequiredException) { return Results.Problem(title: "Önce şirket seçin.", statusCode: 409); }
        catch (Exception error) when (error is ArgumentException or FormatException or InvalidOperationException or JsonException) { return Results.Problem(title: "Proje alanlarının değerlerini kontrol edin.", statusCode: 400); }
        catch (SqlException error) { return Results.Problem(title: $"Proje işlemi tamamlanamadı (SQL {error.Number}). İşlem geri alındı.", statusCode: 503); }
    }
}
