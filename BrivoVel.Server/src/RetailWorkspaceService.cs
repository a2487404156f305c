/*
 * Serves the retail parameter and day-end screens over HTTP. Each endpoint resolves the active
 * user and company, checks company access and program permissions, then opens a company connection
 * and hands the work to RetailWorkspaceStore. Open returns rows, currencies and per-action flags.
 * The write endpoints compare the scope string the client got from Open with one rebuilt now, and
 * reject the call when the user, company or screen differs. In demo mode Open returns an empty
 * payload and writes are refused, while Result turns the known exceptions into JSON responses with
 * status codes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record RetailWorkspaceContext(string Company, int CompanyId, int UserId, string UserName, string Kind, bool Admin)
{
    /// <summary>
    /// For user 5, company id 2, company "A" and kind "parameters" this gives "5:2:A:parameters",
    /// so a scope obtained on the dayends screen never matches a parameters write.
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}:{Company}:{Kind}";
}
internal sealed record RetailWorkspaceChange(string Scope, int Id, string? Version, Dictionary<string, string?> Values);
internal sealed record RetailDayEndAction(string Scope, int Id, string Version, string Action);
internal sealed class RetailWorkspaceService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Demo mode holds when the database is not configured or Platform:ForceDemo is set to true.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Any kind other than the two screens throws ArgumentException, before any other check runs.
    /// </summary>
    private static string Program(string kind) => kind switch { "parameters" => "10-1-4", "dayends" => "10-2-11", _ => throw new ArgumentException("Perakende ekranı geçersiz.") };
    private async Task<RetailWorkspaceContext> Access(string kind, string operation, CancellationToken ct)
    {
        var program = Program(kind);
        if (Demo) throw new CardRuleException("Örnek ortamda perakende kayıt işlemleri kapalıdır.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        // Read permission is always required; a different operation needs its own permission as
        // well, so an edit needs both Oku and Duzenle.
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct) || !await identities.CustomerPermission(user, "Oku", ct, program) || (operation != "Oku" && !await identities.CustomerPermission(user, operation, ct, program))) throw new ErpAccessDeniedException();
        return new(menu.SirketNo, menu.AktifSirket!.Id, user.Id, user.DisplayName, kind, user.Admin);
    }
    internal async Task<object> Open(string kind, CancellationToken ct)
    {
        // Program runs before the demo check, so an unknown kind fails even in demo mode.
        var program = Program(kind);
        // The demo scope "demo" cannot equal a real Scope, and all action flags are false here.
        if (Demo) return new { scope = "demo", rows = Array.Empty<object>(), currencies = Array.Empty<object>(), fields = RetailParameterRules.Fields, permission = true, denetim = new { ekle = false, degistir = false, sil = false, admin = false } };
        var context = await Access(kind, "Oku", ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Currencies are loaded only for the parameters screen; day-ends get an empty list.
        var currencies = kind == "parameters" ? await SqlRowReader.Read(connection, null, "SELECT ID,MerkezBankasıKodu,DovizTuru,Aciklama FROM dbo.Dovizturleri ORDER BY DovizTuru", settings.CommandTimeoutSeconds, ct) : [];
        var store = new RetailWorkspaceStore(connection, context, settings.CommandTimeoutSeconds);
        var rows = await store.Read(null, ct);
        // Adding and removing apply only to parameters, while editing is checked on both screens
        // because DayEnd requires Duzenle.
        var ekle = kind == "parameters" && await identities.CustomerPermission(menu.AktifKullanici!, "Ekle", ct, program);
        var degistir = await identities.CustomerPermission(menu.AktifKullanici!, "Duzenle", ct, program);
        var sil = kind == "parameters" && await identities.CustomerPermission(menu.AktifKullanici!, "Cikar", ct, program);
        return new { scope = context.Scope, rows, currencies, fields = RetailParameterRules.Fields, permission = false, denetim = new { ekle, degistir, sil, admin = context.Admin } };
    }
    internal async Task<object> Save(RetailWorkspaceChange input, CancellationToken ct)
    {
        // An Id of 0 marks a new record and needs Ekle; any other Id needs Duzenle.
        var context = await Access("parameters", input.Id == 0 ? "Ekle" : "Duzenle", ct);
        // The scope check follows the permission checks and comes before any connection is opened.
        Scope(context, input.Scope);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return new { id = await new RetailWorkspaceStore(connection, context, settings.CommandTimeoutSeconds).Save(input, ct) };
    }
    internal async Task<object> Delete(RetailPosDelete input, CancellationToken ct)
    {
        var context = await Access("parameters", "Cikar", ct);
        Scope(context, input.Scope);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await new RetailWorkspaceStore(connection, context, settings.CommandTimeoutSeconds).Delete(input, ct);
        return new { ok = true };
    }
    internal async Task<object> DayEnd(RetailDayEndAction input, CancellationToken ct)
    {
        var context = await Access("dayends", "Duzenle", ct);
        Scope(context, input.Scope);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await new RetailWorkspaceStore(connection, context, settings.CommandTimeoutSeconds).DayEnd(input, ct);
        return new { done = true };
    }
    private static void Scope(RetailWorkspaceContext context, string scope) { if (context.Scope != scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409); }
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/retail/{kind}", (string kind, RetailWorkspaceService service, CancellationToken ct) => Result(() => service.Open(kind, ct)));
        app.MapPost("/api/retail/parameters/save", (RetailWorkspaceChange input, RetailWorkspaceService service, CancellationToken ct) => Result(() => service.Save(input, ct)));
        app.MapPost("/api/retail/parameters/delete", (RetailPosDelete input, RetailWorkspaceService service, CancellationToken ct) => Result(() => service.Delete(input, ct)));
        app.MapPost("/api/retail/dayends/action", (RetailDayEndAction input, RetailWorkspaceService service, CancellationToken ct) => Result(() => service.DayEnd(input, ct)));
    }
    /// <summary>
    /// Only CardRuleExceptions with status 409 become 409 responses; other statuses and other
    /// exceptions propagate, and cancellation becomes 499.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action) { try { return Results.Ok(new { ok = true, result = await action() }); } catch (ErpAccessDeniedException e) { return Results.Json(new { ok = false, message = e.Message }, statusCode: 403); } catch (CardRuleException e) when (e.Status == 409) { return Results.Json(new { ok = false, message = e.Message }, statusCode: 409); } catch (OperationCanceledException) { return Results.StatusCode(499); } }
}
