/*
 * Serves the CRM finance form over HTTP. Endpoints in CrmEndpoints call CrmFinanceService, which
 * checks rights through CrmAccess, opens a company connection from FormMenu and hands reads and
 * writes to CrmFinanceStore, filtered by the active user's customer scope. CrmAccess decides demo
 * mode, builds a user:company scope token that the client sends back on writes, and combines read
 * and operation permissions. Exceptions raised along this path are turned into problem responses
 * with matching status codes by CrmEndpoints.Result.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed class CrmAccess(
    FormMenu menu,
    ErpIdentityService identities,
    ErpDatabaseSettings settings,
    Microsoft.Extensions.Configuration.IConfiguration configuration)
{
    /// <summary>
    /// Demo mode applies when no ERP database is configured or when the Platform:ForceDemo setting
    /// is true; in it no write passes Write.
    /// </summary>
    internal bool Demo =>
        !settings.Configured ||
        configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The token ties a form to the user and company it was opened under; for example, user 7 in
    /// company 3 gives "7:3:crm", and Write rejects any other value.
    /// </summary>
    internal string Scope => Demo
        ? "demo:crm"
        : $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:crm";

    internal async Task<bool> Allowed(
        string code,
        string operation,
        CancellationToken ct)
    {
        // Only these four operation names are accepted; anything else becomes a 400 through
        // Result, before any demo or database check.
        if (operation is not ("Oku" or "Ekle" or "Duzenle" or "Cikar"))
            throw new ArgumentException("Yetki türü geçersiz.");
        // Demo grants reading only, without loading the menu.
        if (Demo) return operation == "Oku";
        await menu.YukleAsync(ct);
        return await identities.CustomerPermission(menu.AktifKullanici, operation, ct, code);
    }

    internal async Task Demand(string code, string operation, CancellationToken ct)
    {
        // Every operation also requires read permission, so a user allowed Duzenle but not Oku is
        // still denied.
        if (!await Allowed(code, "Oku", ct) ||
            !await Allowed(code, operation, ct))
            throw new ErpAccessDeniedException();
    }

    internal async Task Write(
        string code,
        string operation,
        string scope,
        CancellationToken ct)
    {
        await Demand(code, operation, ct);
        // Demo is refused here, even though Demand passes for Oku in demo mode.
        if (Demo) throw new ErpAccessDeniedException();
        // A different token means the user or company changed since the form loaded; this answers
        // 409 instead of writing under another session.
        if (scope != Scope)
            throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.", 409, null);
    }

    internal async Task<CustomerAccess> Customers(CancellationToken ct) =>
        await menu.CariYetkileriniYukleAsync(ct);

    /// <summary>
    /// Unlike Customers, this loads the menu first and asks the identity service for the active
    /// user's scope in the selected company.
    /// </summary>
    internal async Task<CustomerAccess> ScopedCustomers(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        return await identities.CustomerScopeAsync(menu.AktifKullanici, menu.SirketNo, ct);
    }

    internal static bool CanReadCustomer(
        IReadOnlyDictionary<string, object?> customer,
        CustomerAccess access)
    {
        string Text(string k) => Convert.ToString(customer.GetValueOrDefault(k)) ?? "";
        // An empty YetkiKodu or BolumKodu places no limit on that dimension, and a missing Turu
        // counts as type 0. For example, with restricted access and Codes {A}, a customer with
        // YetkiKodu B is refused even when its department is listed.
        return access.Unrestricted || (
            (Text("YetkiKodu") == "" || access.Codes.Contains(Text("YetkiKodu"))) &&
            (Text("BolumKodu") == "" || access.Departments.Contains(Text("BolumKodu"))) &&
            !access.HiddenTypes.Contains(
                Convert.ToInt16(customer.GetValueOrDefault("Turu") ?? (short)0)));
    }

    internal async Task<CustomerAccess> FreshCustomers(
        string code,
        string operation,
        CancellationToken ct)
    {
        if (operation is not ("Oku" or "Ekle" or "Duzenle" or "Cikar"))
            throw new ArgumentException("Yetki türü geçersiz.");
        if (Demo) throw new ErpAccessDeniedException();
        await menu.YukleAsync(ct);
        // Re-reads the user from the identity service instead of relying on the menu's cached
        // user; an unknown id is denied.
        var actor = await identities.FindAsync(menu.AktifKullanici.Id, ct)
            ?? throw new ErpAccessDeniedException();
        // Company access, read permission and the requested operation are all rechecked against
        // the reloaded user before the scope is returned.
        if (!await identities.CanUseCompanyAsync(actor, menu.SirketNo, ct) ||
            !await identities.CustomerPermission(actor, "Oku", ct, code) ||
            !await identities.CustomerPermission(actor, operation, ct, code))
            throw new ErpAccessDeniedException();
        return await identities.CustomerScopeAsync(actor, menu.SirketNo, ct);
    }
}

internal static class CrmCustomerScope
{
    /// <summary>
    /// Same rule as CrmAccess.CanReadCustomer: unrestricted access passes; otherwise the code and
    /// department must be listed when set, and the type must not be hidden.
    /// </summary>
    internal static bool Allows(
        IReadOnlyDictionary<string, object?> customer,
        CustomerAccess access)
    {
        string Text(string key) => Convert.ToString(customer.GetValueOrDefault(key)) ?? "";
        return access.Unrestricted || (
            (Text("YetkiKodu") == "" || access.Codes.Contains(Text("YetkiKodu"))) &&
            (Text("BolumKodu") == "" || access.Departments.Contains(Text("BolumKodu"))) &&
            !access.HiddenTypes.Contains(
                Convert.ToInt16(customer.GetValueOrDefault("Turu") ?? (short)0)));
    }
}

internal sealed class CrmFinanceService(
    FormMenu menu,
    CrmAccess access,
    ErpDatabaseSettings settings,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment)
{
    private const string Code = "26-2-3";

    /// <summary>
    /// Each store is bound to the open connection, the selected company number, the configured
    /// command timeout and the caller's customer scope.
    /// </summary>
    private CrmFinanceStore Store(SqlConnection c, CustomerAccess scope)
        => new(c, menu.SirketNo, settings.CommandTimeoutSeconds, scope);

    internal async Task<object> List(CancellationToken ct)
    {
        await access.Demand(Code, "Oku", ct);
        // The catalog file must hold exactly one entry with this form's code, or Single throws.
        // Clone keeps the element usable after the document is disposed.
        var path = Path.Combine(environment.ContentRootPath, "Configuration", "crm-catalog.json");
        using var doc = System.Text.Json.JsonDocument.Parse(await File.ReadAllTextAsync(path, ct));
        var mode = doc.RootElement.GetProperty("catalog").EnumerateArray()
            .Single(m => m.GetProperty("code").GetString() == Code).Clone();
        var rows = new List<Dictionary<string, object?>>();
        // In demo mode no connection is opened and rows stays empty, while the mode and permission
        // flags are still returned.
        if (!access.Demo)
        {
            var scope = await access.Customers(ct);
            await using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            rows = await Store(c, scope).List(ct);
        }
        return new
        {
            mode,
            rows,
            demo = access.Demo,
            scope = access.Scope,
            permission = new
            {
                create = await access.Allowed(Code, "Ekle", ct),
                update = await access.Allowed(Code, "Duzenle", ct),
                delete = await access.Allowed(Code, "Cikar", ct),
            },
            message = access.Demo ? "Örnek ortam · Gerçek ERP kaydı oluşturulmaz." : "",
        };
    }

    internal async Task<object> Card(int id, CancellationToken ct)
    {
        // Id 0 opens a blank card, so it needs create rather than read permission.
        await access.Demand(Code, id == 0 ? "Ekle" : "Oku", ct);
        if (access.Demo) throw new ErpAccessDeniedException();
        var scope = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return new
        {
            card = await Store(c, scope).Card(id, ct),
            scope = access.Scope,
            loadout = !await access.Allowed(Code, id == 0 ? "Ekle" : "Duzenle", ct),
            permission = new
            {
                create = await access.Allowed(Code, "Ekle", ct),
                update = await access.Allowed(Code, "Duzenle", ct),
                delete = await access.Allowed(Code, "Cikar", ct),
            },
        };
    }

    internal async Task<object> Save(CrmSave input, CancellationToken ct)
    {
        // Rights and the scope token are checked before any connection is opened; the user's id
        // and display name go to the store together with the data.
        await access.Write(Code, input.Id == 0 ? "Ekle" : "Duzenle", input.Scope, ct);
        var scope = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var id = await Store(c, scope).Save(
            input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { id };
    }

    internal async Task<object> Delete(CrmCommand input, CancellationToken ct)
    {
        // Deleting needs Cikar, read permission and a current scope token.
        await access.Write(Code, "Cikar", input.Scope, ct);
        var scope = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, scope).Delete(
            input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ct);
        return new { saved = true };
    }

    internal async Task<object> Message(
        int parent, string operation, CrmMessage input, CancellationToken ct)
    {
        // The "delete" operation needs Cikar; any other operation needs Ekle for a new message (Id
        // 0) and Duzenle for an existing one.
        await access.Write(
            Code,
            operation == "delete" ? "Cikar" :
                input.Id == 0 ? "Ekle" : "Duzenle",
            input.Scope,
            ct);
        var scope = await access.Customers(ct);
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Store(c, scope).Message(
            parent, input, operation, menu.AktifKullanici.Id,
            menu.AktifKullanici.DisplayName, ct);
        return new { saved = true };
    }
}

internal static class CrmEndpoints
{
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
    {
        app.MapGet("/api/crm/finance", async (CrmFinanceService s, CancellationToken ct) =>
            await Result(() => s.List(ct)));
        app.MapGet("/api/crm/finance/{id:int}", async (
            int id, CrmFinanceService s, CancellationToken ct) =>
            await Result(() => s.Card(id, ct)));
        app.MapPost("/api/crm/finance", async (
            CrmSave input, CrmFinanceService s, CancellationToken ct) =>
            await Result(() => s.Save(input, ct)));
        app.MapPost("/api/crm/finance/delete", async (
            CrmCommand input, CrmFinanceService s, CancellationToken ct) =>
            await Result(() => s.Delete(input, ct)));
        // The operation segment is free text; Message treats only "delete" specially.
        app.MapPost("/api/crm/finance/{parent:int}/messages/{operation}", async (
            int parent, string operation, CrmMessage input,
            CrmFinanceService s, CancellationToken ct) =>
            await Result(() => s.Message(parent, operation, input, ct)));
    }

    /// <summary>
    /// Known exceptions become problem responses: CardRuleException keeps its own status, invalid
    /// arguments give 400, denied access 403, a missing company 409, and SQL errors 503 with the
    /// error number. Other exceptions are not caught here.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(
        Func<Task<object>> work)
    {
        try
        {
            return Microsoft.AspNetCore.Http.Results.Ok(await work());
        }
        catch (CardRuleException ex)
        {
        return Microsoft.AspNetCore.Http.Results.Problem(
            detail: ex.Message, statusCode: ex.Status);
        }
        catch (ArgumentException ex)
        {
        return Microsoft.AspNetCore.Http.Results.Problem(
            detail: ex.Message, statusCode: 400);
        }
        catch (ErpAccessDeniedException)
        {
        return Microsoft.AspNetCore.Http.Results.Problem(
            detail: "CRM kaydı veya işlem yetkisi bulunmuyor.",
            statusCode: 403);
        }
        catch (CompanySelectionRequiredException)
        {
        return Microsoft.AspNetCore.Http.Results.Problem(
            detail: "Önce şirket seçin.", statusCode: 409);
        }
        catch (SqlException ex)
        {
        return Microsoft.AspNetCore.Http.Results.Problem(
            detail: $"CRM işlemi tamamlanamadı (SQL {ex.Number}). Kayıt işlemi geri alındı.",
            statusCode: 503);
        }
    }
}
