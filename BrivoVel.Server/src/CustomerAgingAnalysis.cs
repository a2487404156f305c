/*
 * Serves the customer aging analysis through four HTTP endpoints. Each endpoint calls the service
 * through Result, which turns known exceptions into 400, 403, 409 or 503 responses. The service
 * decides demo mode from the database settings and the configuration. Outside demo mode it checks
 * the caller's rights with Access, then hands the returned access scope to
 * CustomerAgingAnalysisStore along with the request.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;

/// <summary>
/// A request may leave out Automatic and Sort; they then default to true and "date".
/// </summary>
internal sealed record CustomerAgingDetailFilter
    (int CustomerId, bool Automatic = true, string Sort = "date");

internal sealed class CustomerAgingAnalysisService
{
    private FormMenu menu; private ErpIdentityService identities; private ErpDatabaseSettings settings;
    private IConfiguration configuration; private CustomerAgingAnalysisStore store;
    public CustomerAgingAnalysisService(
        FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,
        IConfiguration configuration, CustomerAgingAnalysisStore store)
    {
        this.menu=menu; this.identities=identities; this.settings=settings;
        this.configuration=configuration; this.store=store;
    }
    /// <summary>
    /// Demo is true when the ERP database is not configured or when Platform:ForceDemo is set, and
    /// it is read again on each use.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// Loads the menu state, resolves the user's customer scope, then reads the user row again from
    /// the system database.
    /// </summary>
    internal async Task<CustomerAccess> Access(CancellationToken ct)
    {
        await menu.YukleAsync(ct);
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"4-3-13");
        using var system=menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var user=await SqlRowReader.Read(system,null,
            "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@user",
            settings.CommandTimeoutSeconds,ct,("@user",menu.AktifKullanici.Id));
        // Access is denied unless exactly one user row comes back. For a non-admin it is also
        // denied when the flag holds a boxed true; a null flag lets the user through.
        if(user.Count!=1 || (!menu.AktifKullanici.Admin && user[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true))
            throw new ErpAccessDeniedException();
        // A scope with more than 500 codes or more than 500 departments is refused with status
        // 409.
        if(access.Codes.Count>500 || access.Departments.Count>500)
            throw new BrivoVel.Application.CardRuleException("Yaşlandırma analizi yetki kapsamı sınırını aşıyor.",409);
        return access;
    }
    /// <summary>
    /// In demo mode the static lists come back with no rights check. Otherwise Access runs only for
    /// its checks, and its result is dropped.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct) 
    { if(!Demo) await Access(ct); return new{demo=Demo,detailScope=Demo?null:await store.Options(ct),
        salesTypes=BrivoVel.Application.CustomerCardFields.All.Single(f=>f.Key=="KullanimTuru").Options,
        sectors=BrivoVel.Application.CustomerSectorOptions.All,
        note=Demo?"Örnek ortamda gerçek yaşlandırma raporu üretilmez.":"ERP kaynaklı beş yaşlandırma modu. FIFO yalnız görüntüleme hesabıdır."}; }
    internal async Task<object> Report(BrivoVel.Application.CustomerAgingAnalysisFilter f,CancellationToken ct)
    {
        // Validation runs before the demo check, so a malformed filter is rejected even in demo
        // mode.
        BrivoVel.Application.CustomerAgingAnalysisRules.Validate(f);
        if(Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda gerçek yaşlandırma analizi üretilemez.",409);
        return await store.Report(f,await Access(ct),ct);
    }
    internal async Task<object> Customers(string search,CancellationToken ct)
    {
        // A null search counts as length 0 and is passed on as an empty string. A 101-character
        // search ends as a 400 response through Result.
        if((search?.Length??0)>100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // In demo mode an empty list comes back without any rights check.
        return Demo?new{items=Array.Empty<object>()}:await store.Customers(search??"",await Access(ct),ct);
    }
    internal async Task<object> Detail(CustomerAgingDetailFilter f,CancellationToken ct)
    {
        if(Demo) throw new BrivoVel.Application.CardRuleException("Örnek ortamda gerçek yaşlandırma detayı üretilemez.",409);
        return await store.Detail(f.CustomerId,f.Automatic,f.Sort,await Access(ct),ct);
    }
}

internal static class CustomerAgingAnalysisEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-aging/options",
            async (CustomerAgingAnalysisService service,CancellationToken ct)
            => await Result(()=>service.Options(ct)));
        app.MapGet("/api/customer-aging/customers",
            async (string? search,CustomerAgingAnalysisService service,CancellationToken ct)
            => await Result(()=>service.Customers(search,ct)));
        app.MapPost("/api/customer-aging/report",
            async (BrivoVel.Application.CustomerAgingAnalysisFilter input,
                CustomerAgingAnalysisService service,CancellationToken ct)
            => await Result(()=>service.Report(input,ct)));
        app.MapPost("/api/customer-aging/detail",
            async (CustomerAgingDetailFilter input,CustomerAgingAnalysisService service,CancellationToken ct)
            => await Result(()=>service.Detail(input,ct)));
    }
    /// <summary>
    /// ArgumentException and its subclasses map to 400, and rule errors keep their own status.
    /// Access denial maps to 403, a missing company selection to 409, and any SQL error to 503 with
    /// its error number. All other exceptions propagate.
    /// </summary>
    internal static async Task<IResult> Result(Func<Task<object>> action)
    {
        try { return Results.Ok(await action()); }
        catch(ArgumentException a){return Results.BadRequest(new{error=a.Message});}
        catch(BrivoVel.Application.CardRuleException a){return Results.Problem(title:a.Message,statusCode:a.Status);}
        catch(ErpAccessDeniedException){return Results.Problem(title:"Cari yaşlandırma analizi veya tutarsal alanlar için yetkiniz bulunmuyor.",statusCode:403);}
        catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
        catch(SqlException e){return Results.Problem(title:"Yaşlandırma analizi okunamadı (SQL "+e.Number+"). Kısmi rapor üretilmedi.",statusCode:503);}
    }
}
