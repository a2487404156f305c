/*
 * Builds a daily cash-flow projection by collecting dated inflow and outflow entries from many ERP
 * tables, converting foreign-currency amounts with the latest buying rates, and passing them to
 * DailyCashFlowRules.Calculate along with today's date and a bank balance. Report and Detail each
 * open a company connection and run all reads inside one serializable transaction, so every query
 * sees the same data, then commit. Read gathers entries into one shared list through the local Add
 * helper, which enforces a 250,000-entry cap. Each query asks for at most 250,001 rows, so a
 * result that is over the limit still trips the cap instead of being silently cut short.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class DailyCashFlowStore(FormMenu menu,ErpDatabaseSettings settings){private FormMenu formMenu=menu;private ErpDatabaseSettings databaseSettings=settings;
 internal async Task<object>Report(DailyCashFlowFilter f,CustomerAccess access,CancellationToken ct){using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct)as SqlTransaction;var result=await Read(c,tx!,databaseSettings.CommandTimeoutSeconds,formMenu.SirketNo,f,access,ct);await tx!.CommitAsync(ct);return result;}
 /// <summary>
 /// Detail covers a single day by using the same date as start and end. It reads through
 /// DailyCashFlowDetailReader rather than Read.
 /// </summary>
 internal async Task<object>Detail(DateOnly date,CustomerAccess access,CancellationToken ct){using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct)as SqlTransaction;var result=await DailyCashFlowDetailReader.Read(c,tx!,databaseSettings.CommandTimeoutSeconds,formMenu.SirketNo,new DailyCashFlowFilter(date,date,true),access,ct);await tx!.CommitAsync(ct);return result;}
 internal static async Task<object>Read(SqlConnection c,SqlTransaction tx,int timeout,string company,DailyCashFlowFilter f,CustomerAccess access,CancellationToken ct){DailyCashFlowRules.Validate(f);var reader=new FinancialReportQuery(c,tx,timeout,company,access,ct,("@from",f.From.ToDateTime(TimeOnly.MinValue).AddDays(-3)),("@until",f.To.ToDateTime(TimeOnly.MinValue).AddDays(1).AddMilliseconds(-1)));
 // Only the newest row per currency is kept. A null AlisKuru stays null so that Rate can decide
 // whether to fall back or throw.
 var today=(DateTime)(await reader.Read("SELECT CONVERT(date,GETDATE()) today"))[0]["today"];var rates=(await reader.Read("SELECT DovizTuru,AlisKuru FROM (SELECT DovizTuru,AlisKuru,ROW_NUMBER() OVER(PARTITION BY DovizTuru ORDER BY Tarih DESC) rn FROM DovizKurlari) latest WHERE rn=1")).ToDictionary(r=>Num(r,"DovizTuru"),r=>r.GetValueOrDefault("AlisKuru")is null?(decimal?)null:Deci(r,"AlisKuru"));
 // Tur 1 rows become "-in" entries and Tur 2 rows become "-out" entries, and rows with a null
 // Tutar are dropped. Outgoing checks need status 1, while outgoing notes accept status 0 or 1. A
 // note counts only its unpaid part: Tutar 1000 with ParcaliTahsilati 400 gives 600.
 var entries=new List<CashFlowEntry>();foreach(var(table,prefix)in new[]{("Cekler","check"),("Senetler","note")}){var rows=await reader.Read($"SELECT TOP(250001) Tur,Vade,Tutar{(prefix=="note"?",ParcaliTahsilati":"")} FROM {table} WHERE Vade>=@from AND Vade<=@until AND ((Tur=1 AND Durumu IN(0,3)) OR (Tur=2 AND Durumu IN({(prefix=="check"?"1":"0,1")})))");foreach(var type in new[]{1,2})Add(prefix+(type==1?"-in":"-out"),rows.Where(r=>Num(r,"Tur")==type&&r.GetValueOrDefault("Tutar")!=null),"Vade",r=>Deci(r,"Tutar")-(prefix=="note"?Deci(r,"ParcaliTahsilati"):0));}
 var posRows=await reader.Read("SELECT TOP(250001) h.BlokeCozulmeZamani,h.Tutar FROM BankaHareketleri h JOIN VisaPoslar p ON p.PosId=h.VisaPosId WHERE p.Aktif=1 AND (h.VisaPosCozuldu<>1 OR h.VisaPosCozuldu IS NULL) AND h.BlokeCozulmeZamani>=@from AND h.BlokeCozulmeZamani<=@until");Add("pos",posRows,"BlokeCozulmeZamani",r=>Deci(r,"Tutar"));
 var other=await reader.Read("SELECT TOP(250001) Tarih,Alacak,Odeme FROM DigerOdemeVeAlacaklar WHERE Tarih>=@from AND Tarih<=@until");Add("other-in",other,"Tarih",r=>Deci(r,"Alacak"));Add("other-out",other,"Tarih",r=>Deci(r,"Odeme"));
 // Each row carries the customer's whole Borc minus Alacak balance. Rows with Borc > 0 feed
 // invoice-in and rows with Alacak > 0 feed invoice-out, so a row with both values lands in both
 // channels.
 var invoices=await reader.Read("SELECT TOP(250001) h.CariId,h.Borc,h.Alacak,h.OdemePlanlananTarih,h.AcikTutar,h.Tutar,(SELECT SUM(b.Borc-b.Alacak) FROM CariHareketleri b WHERE b.CariId=h.CariId) Balance FROM CariHareketleri h WHERE h.OdemePlanlandi=1 AND (h.AcikTutar IS NULL OR h.AcikTutar>0) AND h.Turu<>92 AND h.OdemePlanlananTarih>=@from AND h.OdemePlanlananTarih<=@until AND NOT EXISTS(SELECT 1 FROM Belgeler b WHERE b.BelgeId=h.HareketBelgeId AND b.Odendi=1)");foreach(var receipt in new[]{true,false})Add(receipt?"invoice-in":"invoice-out",invoices.Where(r=>Deci(r,receipt?"Borc":"Alacak")>0),"OdemePlanlananTarih",r=>DailyCashFlowRules.Planned(r.GetValueOrDefault("AcikTutar")as decimal?,r.GetValueOrDefault("Tutar")as decimal?,Deci(r,"Balance"),receipt));
 // Fallback is enabled here, so a currency with no stored rate converts at 1.
 var dbs=await reader.Read("SELECT TOP(250001) VadeTarihi,DovizTutar,DovizTuru,Turu FROM BankaDbsKayitlari WHERE (Kapandi<>1 OR Kapandi IS NULL) AND DovizTutar>0 AND VadeTarihi>=@from AND VadeTarihi<=@until");foreach(var type in new[]{1,2})Add(type==1?"dbs-in":"dbs-out",dbs.Where(r=>Num(r,"Turu")==type),"VadeTarihi",r=>Deci(r,"DovizTutar")*Rate(Num(r,"DovizTuru"),true));
 // Loans use Rate without fallback, so a missing or non-positive rate aborts the whole report with
 // 409.
 var loans=await reader.Read("SELECT TOP(250001) h.Vade,h.TaksitTutari,k.DovizTuru FROM KrediOdemePlani h JOIN Kredi k ON k.Id=h.KrediId WHERE h.Vade>=@from AND h.Vade<=@until");Add("loan",loans,"Vade",r=>Deci(r,"TaksitTutari")*Rate(Num(r,"DovizTuru")));
 // The unpaid remainder is floored at zero: installment 500 with 700 paid gives 0. A missing
 // currency defaults to 1, which Rate treats as 1:1.
 var letters=await reader.Read("SELECT TOP(250001) h.Vade,h.TaksitTutari,h.OdenenTutar,COALESCE(h.DovizTuru,a.DovizTuru,1) currency FROM AkreditifOdemePlani h JOIN Akreditifler a ON a.Id=h.AkreditifId WHERE a.Durumu IN(1,2) AND h.TaksitTutari>0 AND h.Vade>=@from AND h.Vade<=@until");Add("letter-credit",letters,"Vade",r=>Math.Max(0,Deci(r,"TaksitTutari")-Deci(r,"OdenenTutar"))*Rate(Num(r,"currency"),true));
 var cards=(await reader.Read("SELECT TOP(250001) Id,HesapKesimGunu,OdemeHesapKesimGunSayisi FROM KrediKartlari")).Select(r=>new CashFlowCard(Num(r,"Id"),Num(r,"HesapKesimGunu"),Num(r,"OdemeHesapKesimGunSayisi"))).ToArray();
 // Charges have no date filter and are dropped only when Vade is not a DateTime. Scheduling is
 // left to CashFlowRules.CardPayments.
 var card=(await reader.Read("SELECT TOP(250001) KrediKartId,Vade,Tutar FROM KrediKartHarcamaDetay WHERE (Odendi<>1 OR Odendi IS NULL)")).Where(r=>r.GetValueOrDefault("Vade")is DateTime).Select(r=>new CashFlowCharge(Num(r,"KrediKartId"),(DateTime)r["Vade"],Deci(r,"Tutar"))).ToArray();
 // These entries bypass Add, so the cap is checked again before Calculate runs.
 entries.AddRange(CashFlowRules.CardPayments(today,cards,card,true));
 var plans=await reader.Read("SELECT TOP(250001) d.Vade,d.Tutar FROM PlanliOdemeDetayi d JOIN PlanliOdemeFisi h ON h.Id=d.PlanliOdemeFisId WHERE d.Vade>=@from AND d.Vade<=@until");Add("payment-plan",plans,"Vade",r=>Deci(r,"Tutar"));
 // Only active accounts with HesapTuru 0 count toward the balance. Each Turu group contributes the
 // first item of BankRules.Balance.
 var balance=(await reader.Read("SELECT SUM(h.Borc) Borc,SUM(h.Alacak) Alacak,SUM(h.Komisyon) Komisyon,h.Turu FROM BankaHareketleri h JOIN BankaHesaplari b ON b.ID=h.BankaId WHERE b.HesapTuru=0 AND b.Aktif=1 GROUP BY h.Turu")).Sum(r=>BankRules.Balance(Deci(r,"Borc"),Deci(r,"Alacak"),Deci(r,"Komisyon"),Num(r,"Turu"),0,0,1).Item1);if(entries.Count>250000)throw new CardRuleException("Nakit akış hareket sınırı aşıldı; kısmi rapor üretilmedi.",409);return new{Days=DailyCashFlowRules.Calculate(f,new DailyCashFlowSnapshot(today,balance,entries)),generatedAt=DateOnly.FromDateTime(today),filter=f,currencyCode="TRY"};
 // Currency codes of 1 or less convert at rate 1. Fallback covers only a missing rate: a stored
 // rate of zero or below still throws, even when fallback is true.
 decimal Rate(int currency,bool fallback=false){if(currency<=1)return 1;var value=rates.GetValueOrDefault(currency);return value is null&&fallback?1:(value is null or<=0?throw new CardRuleException("Nakit akış kaydının son alış kuru bulunamadı veya geçersiz; kısmi rapor üretilmedi.",409):value.Value);}
 // Rows whose date field is not a DateTime are skipped. The cap is checked after every insert, so
 // the report fails on the 250,001st entry rather than returning partial data.
 void Add(string channel,IEnumerable<Dictionary<string,object?>> items,string field,Func<Dictionary<string,object?>,decimal> amount){foreach(var r in items)if(r.GetValueOrDefault(field)is DateTime due){entries.Add(new CashFlowEntry(channel,due,amount(r)));if(entries.Count>250000)throw new CardRuleException("Nakit akış hareket sınırı aşıldı; kısmi rapor üretilmedi.",409);}}}
 /// <summary>
 /// Missing keys and null values read as 0.
 /// </summary>
 internal static decimal Deci(Dictionary<string,object?>r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0);internal static int Num(Dictionary<string,object?>r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
}
