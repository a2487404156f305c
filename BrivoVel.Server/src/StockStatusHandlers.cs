/*
 * Serves the stock status and stock serial reports over HTTP. Each endpoint wraps a
 * StockStatusService call in Result, which turns known exceptions into HTTP error responses. The
 * service loads the menu, checks permissions and scope limits in Access, reads company and user
 * settings, and then delegates the data work to StockStatusStore. In demo mode Options answers
 * without touching the database and Report refuses.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class StockStatusService(
    FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,
    IConfiguration config,StockStatusStore store)
{
    /// <summary>
    /// Demo mode applies when the database is not configured or when Platform:ForceDemo is true.
    /// </summary>
    private bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");

    /// <summary>
    /// The program code selects the customer scope: "1-3-15" for serial, "1-3-4" by default.
    /// RateSales is true only when SatisFaturalariKurTipi is 0, and a null counts as 1. HidePrices
    /// applies only to non-admins whose flag is true. Interest is read from AylikValorFaizOrani
    /// only for programs 1-3-14 and 1-3-16 and is 0 otherwise.
    /// </summary>
    internal async Task<(CustomerAccess Access,bool RateSales,bool HidePrices,decimal Interest)>
        Access(CancellationToken ct,string program="1-3-4")
    {
        // The menu is loaded before its user and company are read below.
        await menu.YukleAsync(ct);
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,program);
        // Read permission on "1-1-1" is required on top of the scope lookup.
        if(!await identities.CustomerPermission(menu.AktifKullanici,"Oku",ct,"1-1-1"))
            throw new ErpAccessDeniedException();
        if(access.Codes.Count>500
            ||access.Departments.Count>500)
            throw new CardRuleException("Stok raporu yetki kapsamı sınırını aşıyor.",409);
        await using var c=menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var rows=await SqlRowReader.Read(c,null,
            "SELECT "+(program is "1-3-14" or "1-3-16"?"s.AylikValorFaizOrani":"CAST(0 AS decimal)")+" Interest,s.SatisFaturalariKurTipi,u.DigerYetkiFiyatTutarsalAlanlarKapali "+
            "FROM dbo.Sirketler s CROSS JOIN dbo.Kullanicilar u WHERE s.ID=@company AND u.ID=@user",
            settings.CommandTimeoutSeconds,ct,("@company",menu.AktifSirket.Id),("@user",menu.AktifKullanici.Id));
        // The CROSS JOIN yields exactly one row only when both the company and the user exist. Any
        // other count is treated as denied access.
        if(rows.Count!=1)throw new ErpAccessDeniedException();
        return(access,Convert.ToInt32(rows[0]["SatisFaturalariKurTipi"]??1)==0,
            !menu.AktifKullanici.Admin&&rows[0]["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool h&&h,
            Convert.ToDecimal(rows[0]["Interest"]??0));
    }
    /// <summary>
    /// Serial reports use StockSerialRules.Fields. When hidePrices is set, Monetary fields are
    /// dropped. Numeric columns are 145 wide, "Malzeme Adi" is 250 and all others are 160.
    /// </summary>
    private static object[] Columns(bool hidePrices,bool serial=false)=>(serial
        ?BrivoVel.Application.StockSerialRules.Fields
        :BrivoVel.Application.StockStatusRules.Fields)
        .Where(f=>!hidePrices||!BrivoVel.Application.StockStatusRules.Monetary.Contains(f))
        .Select(f=>(object)new{key=f,label=f,type=BrivoVel.Application.StockStatusRules.Numeric.Contains(f)?"number":"text",width=BrivoVel.Application.StockStatusRules.Numeric.Contains(f)?145:f=="Malzeme Adi"?250:160,sortable=true,filterable=true}).ToArray();
    /// <summary>
    /// The demo branch shows price columns, empty filter lists and a range from January 1 of the
    /// current year to today.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct,bool serial=false)
    {
        if(Demo)return new
        {
            columns=Columns(false,serial),
            warehouses=Array.Empty<object>(),
            categories=Array.Empty<object>(),
            _from=new DateOnly(DateTime.Today.Year,1,1),
            until=DateOnly.FromDateTime(DateTime.Today),
            employeeLocked=true,
            note="Örnek ortamda stok raporu verisi üretilmez."
        };
        var c=await Access(ct,serial?"1-3-15":"1-3-4"); return new
        {
            columns=Columns(c.HidePrices,serial),
            filters=await store.Options(c.Access,ct),
            excel=false,
            note="Rapor salt okunurdur. ERP reel malzeme kartı güncellemesi uygulanmaz."
        };
    }
    internal async Task<object> Report(StockStatusFilter filter,CancellationToken ct,bool serial=false)
    {
        // Validation runs before the demo check, so an invalid filter gets a 400 even in demo
        // mode.
        StockStatusRules.Validate(filter);
        if(Demo)throw new CardRuleException("Örnek ortamda gerçek stok raporu üretilemez.",409);
        var context=await Access(ct,serial?"1-3-15":"1-3-4"); bool negativeLot=await menu.FiiliGercekBelgeYapisiAsync(ct);
        var rows=serial
            ?await store.Serial(filter,context.Access,context.RateSales,negativeLot,context.HidePrices,ct)
            :await store.Report(filter,context.Access,context.RateSales,negativeLot,context.HidePrices,ct);
        return new{rows,totalProducts=rows.Count,filter=filter,excel=false,
            calculatedAt=DateTime.Now,
            note=serial
                ?"Seri bakiyesi kaynak ERP gibi tarihten ve belge görünümünden bağımsızdır; pozitif bakiyeli seri 1 adet gösterilir. Malzeme ve seri satırları birlikte toplandığında çift sayım oluşabilir."
                :"Rapor salt okunurdur. FIFO, tek ambar seçiminde seçili ambardan; birden çok ambar seçiminde ERP kaynağı gibi tüm yetkili ambarlardan hesaplanır. Eksik/sıfır döviz kuru karşılığı kaynak davranışıyla sıfırdır."};
    }
}

internal static class StockStatusEndpoints
{
    /// <summary>
    /// The serial and status routes share the service and differ only in the serial flag.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/stock-serial/options",(StockStatusService s,CancellationToken ct)=>Result(()=>s.Options(ct,true)));
        app.MapPost("/api/stock-serial",(StockStatusFilter input,StockStatusService s,CancellationToken ct)=>Result(()=>s.Report(input,ct,true)));
        app.MapGet("/api/stock-status/options",(StockStatusService s,CancellationToken ct)=>Result(()=>s.Options(ct)));
        app.MapPost("/api/stock-status",(StockStatusFilter input,StockStatusService s,CancellationToken ct)=>Result(()=>s.Report(input,ct)));
    }
    /// <summary>
    /// ArgumentException maps to 400, CardRuleException to its own status, and SqlException to 503
    /// with the SQL error number. Exceptions of other types are not caught here.
    /// </summary>
    private static async Task<IResult> Result<T>(Func<Task<T>> action)
    {
        try{return Results.Ok(await action());}
        catch(ArgumentException e){return Results.BadRequest(new{error=e.Message});}
        catch(CardRuleException e){return Results.Problem(detail:e.Message,statusCode:e.Status);}
        catch(ErpAccessDeniedException){return Results.Problem(detail:"Stok raporu, malzeme veya şirket için yetkiniz bulunmuyor.",statusCode:403);}
        catch(CompanySelectionRequiredException){return Results.Problem(detail:"Önce şirket seçin.",statusCode:409);}
        catch(SqlException e){return Results.Problem(detail:$"Stok raporu okunamadı (SQL {e.Number}). ERP şemasını kontrol edin; kısmi rapor üretilmedi.",statusCode:503);}
    }
}
