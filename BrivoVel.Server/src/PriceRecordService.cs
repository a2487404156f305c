/*
 * Serves the price-record HTTP API. Each endpoint calls one PriceRecordService method through
 * Result, which turns known exceptions into HTTP status codes. Every service method first runs
 * Access, which checks the ERP setup, company and permissions and builds a PriceRecordContext. It
 * then opens its own company connection and hands the context to ErpNumbering or a
 * PriceRecordStore. The system connection opened inside Access is disposed before the operation's
 * connection is opened.
 */
using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class PriceRecordService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Checks run in order and stop at the first throw: ERP setup, company use, then sale/purchase
    /// permission for non-admin users. The program from PriceRecordRules is passed to
    /// CustomersAsync.
    /// </summary>
    private async Task<PriceRecordContext> Access(int type, CancellationToken ct)
    {
        var program = PriceRecordRules.Program(type);
        // Missing ERP settings or the Platform:ForceDemo flag end the request with a 409 before
        // any menu or database work.
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo")) throw new CardRuleException("Fiyat kayıtları için ERP bağlantısı gereklidir.", 409);
        // The menu is loaded here, before its active user, company number and connection factories
        // are read.
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici;
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        // Admins skip the permission lookup; for other users, MaterialPriceRules.Authorize decides
        // from the type and the two permission flags.
        if (!user.Admin)
        {
            var permissions = await SqlMaterialPriceStore.Permissions(system, user.Id, settings.CommandTimeoutSeconds, ct);
            MaterialPriceRules.Authorize(type, permissions.Sale, permissions.Purchase);
        }
        // Single throws unless exactly one Kullanicilar row matches the user id; a null AktifBolum
        // becomes an empty department.
        var personnel = (await SqlRowReader.Read(system, null, "SELECT AktifBolum FROM dbo.Kullanicilar WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", user.Id))).Single();
        return new PriceRecordContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, Convert.ToString(personnel["AktifBolum"]) ?? "", access);
    }
    internal async Task<object> Numbers(int type, CancellationToken ct)
    {
        var context = await Access(type, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // The scope passes 1 and 100 + type, so type 2 gives 102; the final false argument is
        // passed unchanged.
        return new
        {
            items = await ErpNumbering.Read(connection, null, new ErpNumberScope(context.Company, context.UserId, context.Department, 1, 100 + type), ct, false)
        };
    }
    internal async Task<object> List(int type, CancellationToken ct)
    {
        var context = await Access(type, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new PriceRecordStore(connection, settings, context).List(type, ct);
    }
    internal async Task<object> Variants(int type, int material, CancellationToken ct)
    {
        var context = await Access(type, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Only type goes through Access; material reaches the store as given.
        return await new PriceRecordStore(connection, settings, context).Variants(material, ct);
    }
    internal async Task<object> Save(int type, PriceRecordSave input, CancellationToken ct)
    {
        var context = await Access(type, ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        return await new PriceRecordStore(connection, settings, context).Save(type, input, ct);
    }
}

internal static class PriceRecordEndpoints
{
    internal static void Map(WebApplication app)
    {
        // The route constraints admit only integer type and material segments, so other paths
        // never reach these handlers.
        app.MapGet("/api/price-records/{type:int}/numbers", async (int type, PriceRecordService service, CancellationToken ct) => await Result(() => service.Numbers(type, ct)));
        app.MapGet("/api/price-records/{type:int}", async (int type, PriceRecordService service, CancellationToken ct) => await Result(() => service.List(type, ct)));
        app.MapGet("/api/price-records/{type:int}/variants/{material:int}", async (int type, int material, PriceRecordService service, CancellationToken ct) => await Result(() => service.Variants(type, material, ct)));
        app.MapPost("/api/price-records/{type:int}", async (int type, PriceRecordSave input, PriceRecordService service, CancellationToken ct) => await Result(() => service.Save(type, input, ct)));
    }

    /// <summary>
    /// Success returns 200 with the object. CardRuleException keeps its own status,
    /// ArgumentException gives 400, access denial 403, a missing company 409, and SqlException 503
    /// with its error number. Any other exception propagates.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch (CardRuleException rule) { return Results.Problem(statusCode: rule.Status, detail: rule.Message); }
        catch (ArgumentException rule) { return Results.BadRequest(new { message = rule.Message }); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Bu fiyat kayıtları için yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503, detail: $"Fiyat işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı; listeyi yenileyin."); }
    }
}
