/*
 * Serves the property type API: each route registered in Map calls one service method through
 * Result, which writes the returned object as JSON, passes file results through unchanged and
 * turns known exceptions into problem responses. Every service method first demands read
 * permission, then checks anything extra the operation needs before calling a PropertyTypeStore.
 * Demo mode grants read access only and gives empty or refused data. Write-type calls must echo
 * the current scope string, and a creation session keyed by that scope decides whether follow-up
 * changes need add or edit permission.
 */
using System.Security.Claims;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class PropertyTypeService
{
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings settings;
    private readonly IConfiguration config;
    private readonly IHttpContextAccessor accessor;
    public PropertyTypeService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration config, IHttpContextAccessor accessor)
    { this.menu = menu; this.identities = identities; this.settings = settings; this.config = config; this.accessor = accessor; }

    /// <summary>
    /// Demo is on when the database settings are not configured, or when Platform:ForceDemo is true
    /// even though they are.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins user id, company id and company number, so user 7 in company 3 with number 12 gives
    /// "7:3:12".
    /// </summary>
    private string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
    /// <summary>
    /// A fresh store and creation session are built on every access, bound to whatever menu state
    /// and scope hold at that moment.
    /// </summary>
    private PropertyTypeStore Store => new(menu, settings);
    private ErpCreationSession Creation => new(accessor, "property-type", Scope);
    /// <summary>
    /// In demo only "Oku" passes. Otherwise the menu is loaded first, then the user needs both
    /// access to the company number and the operation right under "14-5-2".
    /// </summary>
    private async Task<bool> Permission(string operation, CancellationToken ct)
    {
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct);
        return await identities.CanUseCompanyAsync(menu.AktifKullanici, menu.SirketNo, ct)
            && await identities.CustomerPermission(menu.AktifKullanici, operation, ct, "14-5-2");
    }
    private async Task Demand(string operation, CancellationToken ct) { if (!await Permission(operation, ct)) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Demo always fails here, so every call that checks scope is refused in demo. A scope sent by
    /// a client for another user or company selection is refused too.
    /// </summary>
    private void CheckScope(string scope) { if (Demo || scope != Scope) throw new ErpAccessDeniedException(); }

    internal async Task<object> List(CancellationToken ct)
    {
        await Demand("Oku", ct);
        // The three flags each call Permission again. In demo all three are false, since only
        // "Oku" passes there.
        return new { demo = Demo, scope = Demo ? "demo" : Scope, records = Demo ? Array.Empty<object>() : await Store.List(ct),
            can = new { add = await Permission("Ekle", ct), edit = await Permission("Duzenle", ct), delete = await Permission("Cikar", ct) },
            statusCards = new { BrivoVel.Application.PropertyTypeCards.Types, BrivoVel.Application.PropertyTypeCards.Homes, BrivoVel.Application.PropertyTypeCards.Rooms } };
    }
    internal async Task<object> Card(int id, CancellationToken ct)
    { await Demand("Oku", ct); if (Demo) throw new CardRuleException("Örnek taşınmaz kaydı bulunmuyor.", StatusCodes.Status404NotFound); return await Store.Card(id, ct); }
    /// <summary>
    /// Id 0 needs "Ekle" and returns a new token for the saved id. Id 15 with a matching token also
    /// needs only "Ekle" and echoes that token; Id 15 without a match needs "Duzenle".
    /// </summary>
    internal async Task<object> Save(PropertyTypeWrite input, CancellationToken ct)
    { await Demand("Oku", ct); CheckScope(input.Scope); await Demand(input.Id > 0 && !Creation.Matches(input.Id, input.CreationToken) ? "Duzenle" : "Ekle", ct); var (id, message) = await Store.Save(input, ct); return new { id, message, creationToken = input.Id == 0 ? Creation.Create(id) : input.CreationToken }; }
    internal async Task<object> Delete(PropertyTypeCommand input, CancellationToken ct)
    { await Demand("Oku", ct); await Demand("Cikar", ct); CheckScope(input.Scope); return await Store.Delete(input, ct); }
    internal async Task<object> Files(int id, CancellationToken ct)
    { await Demand("Oku", ct); if (Demo) throw new ErpAccessDeniedException(); return await Store.FileMetadata(id, ct); }
    /// <summary>
    /// In image mode the type comes from the bytes. If one is recognised, no file name is given;
    /// otherwise the data goes out as octet-stream under its stored name.
    /// </summary>
    internal async Task<object> File(int id, int file, bool image, CancellationToken ct)
    { await Demand("Oku", ct); if (Demo) throw new ErpAccessDeniedException(); var (bytes, name) = await Store.File(id, file, image, ct); var mime = image ? ErpCardAttachments.ImageMime(bytes) : "application/octet-stream"; return Results.File(bytes, mime, image && mime != "application/octet-stream" ? null : name, enableRangeProcessing: true); }
    /// <summary>
    /// Same rule as Save: a matching creation token for this id needs "Ekle", anything else needs
    /// "Duzenle".
    /// </summary>
    internal async Task<object> FileChange(int id, ProjectFileCommand input, CancellationToken ct)
    { await Demand("Oku", ct); CheckScope(input.Scope); await Demand(Creation.Matches(id, input.CreationToken) ? "Ekle" : "Duzenle", ct); return await Store.FileChange(id, input, ct); }
    /// <summary>
    /// Needs only read permission and a matching scope before Creation.Close gets the id and token.
    /// </summary>
    internal async Task<object> Close(PropertyTypeCommand input, CancellationToken ct)
    { await Demand("Oku", ct); CheckScope(input.Scope); Creation.Close(input.Id, input.CreationToken); return new { ok = true }; }

    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/property-types", async (PropertyTypeService service, CancellationToken ct) => await Result(() => service.List(ct)));
        app.MapGet("/api/property-types/{id:int}", async (int id, PropertyTypeService service, CancellationToken ct) => await Result(() => service.Card(id, ct)));
        app.MapPost("/api/property-types/save", async (PropertyTypeWrite input, PropertyTypeService service, CancellationToken ct) => await Result(() => service.Save(input, ct)));
        app.MapPost("/api/property-types/close", async (PropertyTypeCommand input, PropertyTypeService service, CancellationToken ct) => await Result(() => service.Close(input, ct)));
        app.MapPost("/api/property-types/delete", async (PropertyTypeCommand input, PropertyTypeService service, CancellationToken ct) => await Result(() => service.Delete(input, ct)));
        app.MapGet("/api/property-types/{id:int}/files", async (int id, PropertyTypeService service, CancellationToken ct) => await Result(() => service.Files(id, ct)));
        app.MapGet("/api/property-types/{id:int}/files/{file:int}", async (int id, int file, bool image, PropertyTypeService service, CancellationToken ct) => await Result(() => service.File(id, file, image, ct)));
        app.MapPost("/api/property-types/{id:int}/files", async (int id, ProjectFileCommand input, PropertyTypeService service, CancellationToken ct) => await Result(() => service.FileChange(id, input, ct)));
    }

    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // An IResult such as a file is returned as is, and other objects are written with the
        // ErpDecimalJson.Api options. Catches run in order: rule errors keep their own status,
        // denial gives 403, a missing company gives 409, bad input values give 400, and SQL errors
        // give 503 with the error number. Any other exception is not caught here.
        try { var o = await action(); return o as IResult ?? Results.Json(o, ErpDecimalJson.Api); }
        catch (CardRuleException error) { return Results.Problem(statusCode: error.Status, detail: error.Message); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: StatusCodes.Status403Forbidden, detail: "Taşınmaz işlemi için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: StatusCodes.Status409Conflict, detail: "Önce şirket seçin."); }
        catch (Exception error) when (error is ArgumentException or FormatException or InvalidOperationException or OverflowException or System.Text.Json.JsonException) { return Results.Problem(statusCode: StatusCodes.Status400BadRequest, detail: "Taşınmaz alanlarının değerlerini kontrol edin."); }
        catch (Microsoft.Data.SqlClient.SqlException error) { return Results.Problem(statusCode: StatusCodes.Status503ServiceUnavailable, detail: $"Web App · Taşınmaz işlemi tamamlanamadı (SQL {error.Number}). İşlem geri alındı.", type: null); }
    }
}
