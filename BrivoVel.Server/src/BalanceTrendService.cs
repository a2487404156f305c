/*
 * Serves two endpoints for a balance-sheet trend. Options returns defaults for the form, and
 * Report returns one balance point per requested date. Report reads a single balance snapshot for
 * the last date inside a serializable transaction. For each date it loads currency rates through
 * the same store and transaction, recomputes the balance with OnMuhasebeBilancoServisi.Hesapla and
 * builds a point that also receives the previous point. Result turns known exceptions into problem
 * responses, so a failure never returns a partial series.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.PreAccounting;
namespace BrivoVel.Server;
sealed class BalanceTrendService(FormMenu menu,ErpDatabaseSettings settings,PreAccountingBalanceService balance)
{
    /// <summary>
    /// The scope joins user id, company id and company number, so each user and company pairing
    /// gets its own key.
    /// </summary>
    string Scope => $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:balance-trend";
    internal async Task<object> Options(CancellationToken ct)
    {
        var (_,generalAccess)=await balance.Access(ct,"4-3-35");
        var now=TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow,TimeZoneInfo.FindSystemTimeZoneById("Europe/Istanbul"));
        // Subtracting one day from the first of the current Istanbul month gives the last day of
        // the previous month. In January this rolls back to December of the prior year.
        var end=new DateOnly(now.Year,now.Month,1).AddDays(-1);
        return new{Scope,Company=menu.AktifSirket.Name,DefaultEndYear=end.Year,DefaultEndMonth=end.Month,CanIncludeGeneral=generalAccess,BelgeBagliligi=await menu.FiiliGercekBelgeYapisiAsync(ct)};
    }
    internal async Task<object> Report(BalanceTrendRequest input,CancellationToken ct)
    {
        DateOnly[] dates=BalanceTrendRules.Dates(input); var(access,generalAccess)=await balance.Access(ct,"4-3-35");
        // A Hidden value of 2 needs general access; otherwise Result turns the exception into a
        // 403.
        if(input.Hidden==2 && !generalAccess) throw new ErpAccessDeniedException();
        // Serializable isolation keeps the snapshot and every later rate read consistent.
        // Deadlocks and lock timeouts (1205, 1222) reach Result as a 409.
        using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var tr=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // The snapshot is read once, for the last date; dates must therefore be non-empty, and the
        // same snapshot is reused for every date in the loop.
        var store=new PreAccountingBalanceStore(c,menu.SirketNo,access,settings.CommandTimeoutSeconds,generalAccess); var snapshot=await store.Read(new(dates[^1],input.Hidden,input.Stock,input.FixedAssets,false,0,0,0,0),ct,tr);
        // Each currency contributes its rate currency (or its own code if none) plus its own code.
        // Codes 2 to 5 are always added, codes of 1 or below are dropped and duplicates are
        // removed, so rates[2] to rates[5] always exist below.
        var currencies=snapshot.Dovizturleri.SelectMany(d=>new int[]{d.KurDovizTuru??d.DovizTuru,d.DovizTuru}).Concat(new int[]{2,3,4,5}).Where(i=>i>1).Distinct().ToArray();
        var points=new List<BalanceTrendPoint>();
        foreach(DateOnly date in dates)
        {
            ct.ThrowIfCancellationRequested();
            var rates=new Dictionary<int,decimal>(); foreach(int code in currencies)rates[code]=await store.Rate(code,date,tr,ct);
            // The snapshot is mutated in place, so Hesapla sees only the current date's rates.
            snapshot.Rates=rates;
            OnMuhasebeBilancoSonuc result=OnMuhasebeBilancoServisi.Hesapla(snapshot,date.ToDateTime(TimeOnly.MinValue),new(){UsdKur= PreAccountingBalanceRules.InitialQuote(rates[2]), EurKur= PreAccountingBalanceRules.InitialQuote(rates[3]), SarKur= PreAccountingBalanceRules.InitialQuote(rates[4]), GbpKur= PreAccountingBalanceRules.InitialQuote(rates[5])},input.Hidden,new(){StoklarDahil=input.Stock,DemirbasDahil=input.FixedAssets});
            // For the first date, LastOrDefault yields null, so the point has no predecessor.
            points.Add(BalanceTrendRules.Point(date,result,points.LastOrDefault(),BalanceTrendRules.SourceWarnings(snapshot,input,date)));
        }
        // The commit happens only after every date succeeds; any exception disposes the
        // transaction uncommitted.
        await tr.CommitAsync(ct); return new{Scope,Company=menu.AktifSirket.Name,input,points};
    }
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/balance-trend/options",async(BalanceTrendService s,CancellationToken ct)=>await Result(()=>s.Options(ct)));
        app.MapPost("/api/balance-trend/report",async(BalanceTrendRequest r,BalanceTrendService s,CancellationToken ct)=>await Result(()=>s.Report(r,ct)));
    }
    static async Task<IResult> Result(Func<Task<object>> action)
    {
        // The filtered SqlException catch must stay above the general one, or lock conflicts would
        // be reported as 503.
        try{return Results.Json(await action(),ErpDecimalJson.Api);}
        catch(ErpAccessDeniedException){return Results.Problem(title:"Bilanço değişimi veya seçilen belge kapsamı için yetkiniz bulunmuyor.",statusCode:StatusCodes.Status403Forbidden);}
        catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:StatusCodes.Status409Conflict);}
        catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}
        catch(ArgumentException e){return Results.Problem(title:e.Message,statusCode:StatusCodes.Status400BadRequest);}
        catch(OverflowException){return Results.Problem(title:"Bilanço değişimi hesaplama aralığını aşıyor. Kısmi seri gösterilmedi.",statusCode:StatusCodes.Status400BadRequest);}
        catch(KeyNotFoundException){return Results.Problem(title:"Bilanço hareketindeki bir döviz tanımı veya kur kaynağı eksik. Kısmi seri gösterilmedi; döviz tanımlarını kontrol edin.",statusCode:StatusCodes.Status409Conflict);}
        catch(SqlException e) when(e.Number is 1205 or 1222){return Results.Problem(title:"Kayıtlar eşzamanlı değişiyor. Yeniden hesaplayın.",statusCode:StatusCodes.Status409Conflict);}
        catch(SqlException){return Results.Problem(title:"Bilanço değişimi okunamadı. ERP şemasını kontrol edin; kısmi seri gösterilmedi.",statusCode:StatusCodes.Status503ServiceUnavailable);}
    }
}
