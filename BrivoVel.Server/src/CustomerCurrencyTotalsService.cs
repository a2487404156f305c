/*
 * Builds a per-customer, per-currency totals report from ERP movement records and exposes it over
 * two HTTP endpoints. The endpoint helper turns the service's results and exceptions into HTTP
 * responses. The service checks demo mode and the user's permissions, then hands the filter and
 * access scope to the store. The store reads currency rates and grouped movement sums inside one
 * serializable transaction, caps the row count, and expands each customer's currency buckets into
 * output rows through CustomerCurrencyTotalsRules.Build.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed class CustomerCurrencyTotalsService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, CustomerCurrencyTotalsStore store)
{
    /// <summary>
    /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is
    /// true; every real-data path checks it first.
    /// </summary>
    private bool Demo => !settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    private async Task<CustomerAccess> Access(CancellationToken ct)
    {
        // The menu must be loaded before AktifKullanici and SirketNo are read.
        await menu.YukleAsync(ct); var user=menu.AktifKullanici; var access=await identities.CustomersAsync(user,menu.SirketNo,ct,"4-2-24");
        using var c=menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var u=await SqlRowReader.Read(c,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden FROM dbo.Kullanicilar WHERE ID=@user",settings.CommandTimeoutSeconds,ct,("@user",user.Id));
        // Denies access unless exactly one user row matches; a non-admin whose hidden flag is true
        // is also denied, while admins pass regardless of the flag.
        if(u.Count!=1||!user.Admin&&u[0].GetValueOrDefault("hidden") is true) throw new ErpAccessDeniedException();
        // Scopes with more than 500 codes or departments are rejected with 403 rather than
        // expanded into the query.
        if(access.Codes.Count>500||access.Departments.Count>500) throw new CardRuleException("Yetki kapsamı sınırı aşıldı.",403);
        return access;
    }
    internal async Task<object> Options(CancellationToken ct)
    {
        // In demo mode the permission check is skipped and all three permission flags come back
        // false.
        if(!Demo) await Access(ct); var today=DateTime.Today;
        // The date range runs from the first day of the year five years back to the last day of
        // the current year.
        return new{demoMode=Demo,minDate=new DateTime(today.Year-5,1,1),maxDate=new DateTime(today.Year,12,31),belgeGizleme=!Demo&&await menu.FiiliGercekBelgeYapisiAsync(ct),digerBelgeOkuma=!Demo&&await identities.CanReadCustomerMovementsAsync(menu.AktifKullanici,ct),hareketListesiOkuma=!Demo&&await identities.CustomerPermission(menu.AktifKullanici,"Oku",ct,"13-2-2")};
    }
    internal async Task<object> Report(CustomerCurrencyTotalsFilter f,CancellationToken ct)
    {
        CustomerCurrencyTotalsRules.Validate(f); if(Demo) throw new CardRuleException("Örnek ortamda gerçek cari döviz toplamları üretilmez.",409);
        // When the company has no real document structure, the hidden-document filter is forced to
        // "all", so a client's normal/hidden choice is ignored.
        var access=await Access(ct); var bill=await menu.FiiliGercekBelgeYapisiAsync(ct); if(!bill) f=f with{Hidden="all"};
        return await store.Report(f,access,ct);
    }
}
internal static class CustomerCurrencyTotalsEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-currency-totals/options",(CustomerCurrencyTotalsService s,CancellationToken ct)=>Result(()=>s.Options(ct)));
        app.MapPost("/api/customer-currency-totals/report",(CustomerCurrencyTotalsFilter input,CustomerCurrencyTotalsService s,CancellationToken ct)=>Result(()=>s.Report(input,ct)));
    }
    /// <summary>
    /// Catches are tried in order, and any other exception type propagates unchanged; a
    /// SqlException reports its error number and states that no partial report was produced.
    /// </summary>
    private static async Task<IResult> Result(Func<Task<object>> action)
    {
        try{return Results.Ok(await action());}
        catch(ArgumentException x){return Results.BadRequest(new{message=x.Message});}
        catch(CardRuleException x){return Results.Problem(statusCode:x.Status,detail:x.Message);}
        catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,detail:"Cari döviz toplamları veya tutarsal alanlar için yetkiniz bulunmuyor.");}
        catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}
        catch(SqlException x){return Results.Problem(statusCode:503,detail:$"Cari döviz toplamları okunamadı (SQL {x.Number}). Kısmi rapor üretilmedi.");}
    }
}
internal sealed class CustomerCurrencyTotalsStore(FormMenu menu,ErpDatabaseSettings settings)
{
    internal async Task<object> Report(CustomerCurrencyTotalsFilter f,CustomerAccess access,CancellationToken ct)
    {
        // All reads share one serializable transaction so rates and movement sums come from one
        // consistent state; an exception disposes it without commit.
        using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // A currency with KurDovizTuru=1 or DovizTuru<=1 gets rate 1. Otherwise today's rate wins;
        // since day 0 is a Monday, remainder 5 is Saturday and accepts only yesterday's rate,
        // remainder 6 is Sunday and accepts only the rate from two days back, and other days
        // accept the newest rate within 30 days, ties broken by ID. No match yields 0.
        var cur=await SqlRowReader.Read(c,tx,"""
SELECT d.DovizTuru id,d.[MerkezBankasıKodu] code,
 CASE WHEN d.KurDovizTuru=1 OR d.DovizTuru<=1 THEN CONVERT(decimal(28,10),1) ELSE COALESCE(k.SatisKuru,0) END rate
FROM dbo.Dovizturleri d OUTER APPLY(
 SELECT TOP(1) r.SatisKuru FROM dbo.DovizKurlari r
 WHERE r.SirketKodu=@company AND r.DovizTuru=d.DovizTuru
  AND (r.Tarih=@today OR (CASE DATEDIFF(day,'19000101',@today)%7 WHEN 5 THEN CASE WHEN r.Tarih=DATEADD(day,-1,@today) THEN 1 ELSE 0 END
   WHEN 6 THEN CASE WHEN r.Tarih=DATEADD(day,-2,@today) THEN 1 ELSE 0 END
   ELSE CASE WHEN r.Tarih>=DATEADD(day,-30,@today) THEN 1 ELSE 0 END END)=1)
 ORDER BY CASE WHEN r.Tarih=@today THEN 0 ELSE 1 END,r.Tarih DESC,r.ID
) k
""",settings.CommandTimeoutSeconds,ct,("@company",menu.SirketNo),("@today",DateTime.Today));
        // A null central-bank code falls back to "TRY".
        var definitions=cur.Select(r=>new CustomerCurrencyDefinition(Convert.ToInt32(r["id"]),Convert.ToString(r["code"])??"TRY",Convert.ToDecimal(r["rate"]))).ToArray();
        using var q=new SqlCommand{Connection=c,Transaction=tx,CommandTimeout=settings.CommandTimeoutSeconds};
        // The department fragment is built on a throwaway command, then its SQL and parameters are
        // renamed from @dept to @movementDept and copied into q; unrestricted access passes null
        // departments.
        var car=MaterialService.Scope(q,access,"CAR"); string dep; using(var d=new SqlCommand()){dep=CustomerFinancialReader.DepartmentScope(d,access.Unrestricted?null:access.Departments).Replace("@dept","@movementDept");foreach(SqlParameter p in d.Parameters)q.Parameters.AddWithValue(p.ParameterName.Replace("@dept","@movementDept"),p.Value);}
        // Hidden customer types are sent as a JSON array and excluded through OPENJSON.
        if(!access.Unrestricted&&access.HiddenTypes.Count>0){q.Parameters.AddWithValue("@types",JsonSerializer.Serialize(access.HiddenTypes));car+=" AND CAR.Turu NOT IN(SELECT CONVERT(smallint,value) FROM OPENJSON(@types))";}
        // The end date is widened to the last second of that day, so movements stamped at any time
        // on the To date are included.
        q.Parameters.AddWithValue("@company",menu.SirketNo);q.Parameters.AddWithValue("@from",f.From);q.Parameters.AddWithValue("@until",f.To.AddDays(1).AddSeconds(-1));
        // Rows with Alacak>0 count as credit and all others as debit, so foreignBalance adds
        // debits and subtracts credits. Hidden "normal" and "hidden" also keep rows with a NULL
        // flag; other values add no filter. TOP(50001) fetches one row past the limit so an
        // overflow can be detected.
        q.CommandText=$"""
WITH amounts AS (
 SELECT h.CariId,h.DovizTuru,SUM(h.Borc) debit,SUM(h.Alacak) credit,SUM(h.Borc-h.Alacak) balance,
  SUM(CASE WHEN h.Alacak>0 THEN 0 ELSE h.DovizTutar END) foreignDebit,
  SUM(CASE WHEN h.Alacak>0 THEN h.DovizTutar ELSE 0 END) foreignCredit,
  SUM(CASE WHEN h.Alacak>0 THEN -h.DovizTutar ELSE h.DovizTutar END) foreignBalance
 FROM dbo.CariHareketleri h WHERE h.SirketKodu=@company AND h.GirisCikisKodu<>0 AND h.Tarih>=@from AND h.Tarih<=@until
  {dep} {(f.Hidden=="normal"?"AND (h.GizliBelge IS NULL OR h.GizliBelge=0)":f.Hidden=="hidden"?"AND (h.GizliBelge IS NULL OR h.GizliBelge=1)":"")}
 GROUP BY h.CariId,h.DovizTuru
)
SELECT TOP(50001) CAR.CariId,CAR.Kodu CariKodu,CAR.Adi CariAdi,CAR.VergiNo,CAR.TckNo,CAR.VergiDaire,CAR.Adres,CAR.Tel1 Telefon,CAR.CepTel CepTelefon,CAR.Ozelkod1,
 p.Kodu PlasiyerKodu,p.Adi PlasiyerAdi,LTRIM(RTRIM(CAR.MuhasebeKodu)) MuhasbeKodu,m.Adi MuhasebeHesapAdi,CAR.GrupKodu CariGrupKodu,g.Adi CariGrupAdi,
 a.DovizTuru,a.debit,a.credit,a.balance,a.foreignDebit,a.foreignCredit,a.foreignBalance
FROM dbo.Cariler CAR JOIN amounts a ON a.CariId=CAR.CariId
OUTER APPLY(SELECT TOP(1) Kodu,Adi FROM dbo.Plasiyer WHERE PlasiyerId=CAR.PlasiyerId AND SirketKodu=@company) p
OUTER APPLY(SELECT TOP(1) Adi FROM dbo.MuhasebeHesapPlani WHERE Kod=LTRIM(RTRIM(CAR.MuhasebeKodu)) AND SirketKodu=@company) m
OUTER APPLY(SELECT TOP(1) Adi FROM dbo.CariGruplari WHERE GrupKodu=CAR.GrupKodu AND SirketKodu=@company) g
WHERE CAR.SirketKodu=@company AND (CAR.PotansiyelMusteri IS NULL OR CAR.PotansiyelMusteri=0) AND ({car})
 {(f.Status=="active"?"AND CAR.Aktif=1":f.Status=="inactive"?"AND CAR.Aktif=0":"")}
ORDER BY CAR.Kodu,CAR.CariId,a.DovizTuru
""";
        var raw=new List<Dictionary<string,object?>>();using(var reader=await q.ExecuteReaderAsync(ct)){while(await reader.ReadAsync(ct)){var row=new Dictionary<string,object?>();for(int i=0;i<reader.FieldCount;i++)row[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);raw.Add(row);}}
        // A 50,001st row means the result would be truncated, so the whole report is refused.
        if(raw.Count>50000) throw new CardRuleException("Rapor 50.000 cari/döviz grubu sınırını aşıyor. Tarih aralığını daraltın; kısmi rapor üretilmedi.",409);
        var items=new List<Dictionary<string,object?>>();
        // Rows arrive ordered by code, customer and currency, and GroupBy keeps first-appearance
        // order, so customers stay in code order.
        foreach(var group in raw.GroupBy(r=>Convert.ToInt32(r["CariId"])))
        {
            var buckets=group.Select(r=>new CustomerCurrencyBucket(r["DovizTuru"] is null?null:Convert.ToInt32(r["DovizTuru"]),Dec(r,"debit"),Dec(r,"credit"),Dec(r,"balance"),Dec(r,"foreignDebit"),Dec(r,"foreignCredit"),Dec(r,"foreignBalance"))).ToArray();
            // Build may yield any number of rows per customer; the counter makes ids such as
            // "17:0", "17:1" for customer 17.
            int row=0;foreach(var out0 in CustomerCurrencyTotalsRules.Build(buckets,definitions,f.HideTry))
            {
                // Customer columns come from the group's first row, with the raw amount columns
                // dropped.
                var d=group.First().Where(p=>p.Key is not("DovizTuru" or"debit" or"credit" or"balance" or"foreignDebit" or"foreignCredit" or"foreignBalance")).ToDictionary(p=>p.Key,p=>p.Value);
                d["id"]=$"{group.Key}:{row++}";d["DovizTuru"]=out0.CurrencyId.ToString();d["MerkezBankasiKodu"]=out0.Code;
                d["ToplamDovizBorc"]=out0.ForeignDebit;d["ToplamDovizAlacak"]=out0.ForeignCredit;d["DovizBorcBakiye"]=out0.ForeignDebitBalance;d["DovizAlacakBakiye"]=out0.ForeignCreditBalance;
                d["TryBorc"]=out0.Debit;d["TryAlacak"]=out0.Credit;d["TryBorcBakiye"]=out0.DebitBalance;d["TryAlacakBakiye"]=out0.CreditBalance;
                d["GuncelDovizKuru"]=out0.Rate;d["GuncelDovizTLKarsiligi"]=out0.CurrentTry;items.Add(d);
            }
        }
        // Commits only after every row is built.
        await tx.CommitAsync(ct); return new{items,filters=f,asOf=DateTime.Today,exchangeNote="Güncel satış kuru: ERP’nin 30 günlük arama ve hafta sonu kuralı. Kur bulunamazsa 0 gösterilir."};
    }
    /// <summary>
    /// NULL sums become 0.
    /// </summary>
    internal static decimal Dec(Dictionary<string,object?> r,string k)=>r[k] is null?0m:Convert.ToDecimal(r[k]);
}
