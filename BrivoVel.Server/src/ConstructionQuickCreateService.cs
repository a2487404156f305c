/*
 * Serves three endpoints for quick card creation in construction: a form definition, a preview of
 * pasted or edited rows, and a save. Context rebuilds the caller's access on every use. It rejects
 * demo mode, unknown users, a company the user may not use, a missing "Oku" permission on
 * "14-5-6", and a default department outside the scope. Definition hands out a scope string
 * "User:Company:CompanyId" that Preview and Save must send back unchanged. Save also gives the
 * store a callback that rebuilds the context and fails if the department or scope has changed
 * since the request began. Result turns known exceptions into problem responses.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Globalization;
namespace BrivoVel.Server;
/// <summary>
/// Text and Rows are exclusive: Text is raw clipboard content, Rows an already parsed and edited
/// table.
/// </summary>
internal sealed record ConstructionQuickPreview(string Scope, string? Text = null, ConstructionQuickRow[]? Rows = null, bool VatIncluded = false);
internal sealed class ConstructionQuickCreateService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration)
{
    /// <summary>
    /// Demo mode holds when database settings are missing or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    private async Task<ConstructionQuickCreateContext> Context(CancellationToken ct, string? scope = null)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda daire kartı oluşturulamaz.", 409);
        await menu.YukleAsync(ct); var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        var actor = await identities.FindAsync(user.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct) || !await identities.CustomerPermission(actor, "Oku", ct, "14-5-6")) throw new ErpAccessDeniedException();
        var access = await identities.CustomerScopeAsync(actor, menu.SirketNo, ct);
        var context = new ConstructionQuickCreateContext(menu.SirketNo, menu.AktifSirket.Id, actor.Id, actor.DisplayName, actor.DefaultDepartmentCode ?? string.Empty, access);
        // A user without a default department gets an empty code, which passes only under
        // unrestricted scope or when the empty code is listed.
        if (!access.Unrestricted && !access.Departments.Contains(context.Department)) throw new ErpAccessDeniedException();
        // For User 7, Company 1, CompanyId 3 the expected scope is "7:1:3". Any other text, such
        // as after switching company, gives 409.
        if (scope is not null && scope != $"{context.User}:{context.Company}:{context.CompanyId}") throw new CardRuleException("Kullanıcı veya şirket oturumu değişti. Formu yeniden açın.", 409);
        return context;
    }
    /// <summary>
    /// In demo mode no context is built, so the scope is empty. Otherwise the context checks run
    /// and may throw.
    /// </summary>
    internal async Task<object> Definition(CancellationToken ct) => Demo
        ? new { title = "Hızlı Malzeme (Daire) Kart Açma", formName = "FormInsaatHizliMalzemeKartAcma", requestScope = string.Empty, demo = true }
        : new { title = "Hızlı Malzeme (Daire) Kart Açma", formName = "FormInsaatHizliMalzemeKartAcma", requestScope = await Context(ct) is var context ? $"{context.User}:{context.Company}:{context.CompanyId}" : string.Empty, demo = false };
    internal async Task<object> Preview(ConstructionQuickPreview input, CancellationToken ct)
    {
        var context = await Context(ct, input.Scope);
        if (input.Text is not null && input.Rows is not null) throw new ArgumentException("Pano metni veya düzenlenen tabloyu gönderin.");
        // Line breaks are normalized before parsing: "a\rb\nc" becomes "a\nb\nc" and then
        // "a\r\nb\r\nc", so every row ends in CRLF.
        var rows = input.Text is null ? input.Rows ?? throw new ArgumentException("Önce panodan tabloyu alın.") :
            ConstructionQuickCreateRules.Clipboard(input.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\n", "\r\n"));
        // Each request opens its own company connection, disposed when the method returns.
        await using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // priceEditor gives each row's parsed price as invariant-culture text, in row order.
        return new { preview = await new ConstructionQuickCreateStore(connection, context, settings.CommandTimeoutSeconds).Prepare(rows, input.VatIncluded, ct), rows, priceEditor = rows.Select(row => ConstructionQuickCreateRules.PastedPrice(row.Price).ToString(CultureInfo.InvariantCulture)) };
    }
    internal async Task<object> Save(ConstructionQuickCreateInput input, CancellationToken ct)
    {
        var context = await Context(ct, input.Scope);
        await using var connection = menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        return await new ConstructionQuickCreateStore(connection, context, settings.CommandTimeoutSeconds).Save(input, async token =>
        {
            var current = await Context(token, input.Scope);
            // Departments are compared as ordinally sorted sequences, so order does not matter but
            // a duplicate or missing code does.
            if (current.Department != context.Department || current.Access.Unrestricted != context.Access.Unrestricted ||
                !current.Access.Departments.Order(StringComparer.Ordinal).SequenceEqual(context.Access.Departments.Order(StringComparer.Ordinal)))
                throw new CardRuleException("Daire aktarımı sırasında kullanıcı kapsamı değişti. İşlem geri alındı.", 409);
        }, ct);
    }
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/sectoral/construction/quick-create", (ConstructionQuickCreateService service, CancellationToken ct) => Result(() => service.Definition(ct)));
        app.MapPost("/api/sectoral/construction/quick-create/preview", (ConstructionQuickPreview input, ConstructionQuickCreateService service, CancellationToken ct) => Result(() => service.Preview(input, ct)));
        // All three routes go through Result, so their error replies share the same mapping.
        app.MapPost("/api/sectoral/construction/quick-create", (ConstructionQuickCreateInput input, ConstructionQuickCreateService service, CancellationToken ct) => Result(() => service.Save(input, ct)));
    }
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        // ArgumentException also catches its subclasses, such as ArgumentNullException, as 400.
        // Overflow and division by zero from price arithmetic also give 400. SQL errors give 503
        // with the SQL error number, and any other exception propagates unchanged.
        try { return Results.Json(await action(), ErpDecimalJson.Api); }
        catch (ErpAccessDeniedException) { return Results.Problem(statusCode: 403, detail: "Daire oluşturma veya bağlı projeye erişim yetkiniz bulunmuyor."); }
        catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
        catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
        catch (ArgumentException ex) { return Results.Problem(statusCode: 400, detail: ex.Message); }
        catch (OverflowException) { return Results.Problem(statusCode: 400, detail: "Daire veya fiyat değeri ERP kayıt sınırını aşıyor."); }
        catch (DivideByZeroException) { return Results.Problem(statusCode: 400, detail: "KDV dahil fiyat hesaplanamadı. Taşınmaz tipinin KDV oranını kontrol edin."); }
        catch (SqlException ex) { return Results.Problem(statusCode: 503, detail: "Web App · Daire aktarımının sonucu doğrulanamadı (SQL " + ex.Number + "). Kartları yeniden denetleyin."); }
    }
}
