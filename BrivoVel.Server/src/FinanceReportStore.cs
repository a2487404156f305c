/*
 * Builds two finance reports inside one serializable transaction per call. The first reports cash,
 * bank, cheque and note positions revalued at chosen rates. The second reports collection
 * performance over account movements. ReadStatus pulls rows through FinancialReportQuery, attaches
 * balances, rates and converted amounts, and totals each group; Status wraps that result for
 * output. Performance resolves the currency, validates dates, loads movements and salespeople, and
 * passes them to CollectionPerformance.Calculate. Exact turns results into plain values, with
 * decimals as invariant strings so that no precision is lost on serialization.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Text.Json;
using BrivoVel.Application;
using static BrivoVel.Application.CollectionPerformance;

namespace BrivoVel.Server;

sealed class FinanceReportStore(SqlConnection connection,PaymentPlanningContext context,int timeout,bool canHidden=true)
{static int I(Dictionary<string,object>r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);
static decimal N(Dictionary<string,object>r,string k)=>Convert.ToDecimal(r.GetValueOrDefault(k)??0);
static string S(Dictionary<string,object>r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
/// <summary>
/// Case order matters: dictionaries are enumerable, so IDictionary is tested before IEnumerable,
/// and strings are excluded from the enumerable case. Types from the BrivoVel.Application namespace
/// become property-name dictionaries. Any other value passes through unchanged.
/// </summary>
internal static object? Exact(object? value)=>value switch
{null or DBNull=>null,decimal d=>d.ToString(System.Globalization.CultureInfo.InvariantCulture),
DataTable t=>t.Rows.Cast<DataRow>().Select(r=>t.Columns.Cast<DataColumn>().ToDictionary(c=>c.ColumnName,c=>Exact(r[c]))).ToArray(),
System.Collections.IDictionary d=>d.Keys.Cast<object>().ToDictionary(k=>Convert.ToString(k)!,k=>Exact(d[k])),
System.Collections.IEnumerable all when value is not string=>all.Cast<object>().Select(Exact).ToArray(),
_ when value.GetType().Namespace=="BrivoVel.Application"=>value.GetType().GetProperties().ToDictionary(p=>p.Name,p=>Exact(p.GetValue(value))),
_=>value};
internal async Task<object?> Status(FinanceStatusFilter? filter,CancellationToken ct)
{var data=await ReadStatus(filter,ct);return new{Today=data.Today,Rates=Exact(data.Rates),Filter=data.Filter,Tables=Exact(data.Tables),Totals=Exact(data.Totals),Scope=context.Scope};}
internal async Task<FinanceStatusData>ReadStatus(FinanceStatusFilter? filter,CancellationToken ct)
{using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
var query=new FinancialReportQuery(connection,tx,timeout,context.Company,context.Access,ct,("@canHidden",canHidden));
// Today comes from the database server clock, not the application clock.
var today=(DateTime)(await SqlRowReader.Read(connection,tx,"SELECT CONVERT(date,GETDATE()) Today",timeout,ct))[0]["Today"]!;
var defaults=new Dictionary<int,decimal>();foreach(var dt in new[]{2,3,4,5})
defaults[dt]=(await ErpCurrencyRateReader.Read(connection,tx,context.Company,dt,today,true,3,timeout,ct)).Value;
// With no filter, the rates for currency types 2 to 5 default to the rates read for today.
filter??=new(defaults[2],defaults[3],defaults[4],defaults[5]);
var rates=new Dictionary<int,decimal>{[1]=1,[2]=filter.Usd,[3]=filter.Eur,[4]=filter.Sar,[5]=filter.Gbp};
// Zero rates are accepted; only negative ones are rejected.
if(rates.Values.Any(r=>r<0))throw new ArgumentException("Döviz kurları negatif olamaz.");
// Tutar is the foreign amount when DovizTuru is above 1, otherwise the local amount. The condition
// is spliced into the SQL text, so callers pass only fixed strings.
Task<List<Dictionary<string,object?>>> ChequesAndNotes(string table,string condition)=>
query.Read($"SELECT k.Id,k.No,k.Vade,k.BorcluAdi,k.DovizTuru,k.Tutar TRYTutar,k.DovizTutari,d.MerkezBankasıKodu DovizCinsi,CASE WHEN k.DovizTuru>1 THEN k.DovizTutari ELSE k.Tutar END Tutar FROM {table} k LEFT JOIN Dovizturleri d ON d.DovizTuru=k.DovizTuru WHERE {condition} AND (@canHidden=1 OR ISNULL(k.GizliBelge,0)=0) ORDER BY k.Vade,k.Id");
var cash=await query.Read("SELECT k.ID,k.KasaKodu,k.Adi,k.DovizTuru,d.MerkezBankasıKodu DovizCinsi,COALESCE((SELECT SUM(COALESCE(h.Borc,0)-COALESCE(h.Alacak,0)) FROM KasaFisleri h WHERE h.KasaId=k.ID AND (@canHidden=1 OR ISNULL(h.GizliBelge,0)=0)),0) Bakiye FROM KasaKartlari k LEFT JOIN Dovizturleri d ON d.DovizTuru=k.DovizTuru ORDER BY k.KasaKodu");
var banks=await query.Read("SELECT k.ID,k.HesapKodu,k.HesapAdi,k.HesapTuru,k.DovizTuru,d.MerkezBankasıKodu DovizCinsi FROM BankaHesaplari k LEFT JOIN Dovizturleri d ON d.DovizTuru=k.DovizTuru ORDER BY k.HesapKodu");
var movements=await query.Read("SELECT h.BankaId,h.Borc,h.Alacak,h.Komisyon,h.Turu,h.DovizTuru,h.DovizTutar,h.DovizKuru FROM BankaHareketleri h WHERE (@canHidden=1 OR ISNULL(h.GizliBelge,0)=0) ORDER BY h.ID");
// Movements are grouped per bank account. Accounts without movements get the total of an empty
// list further down.
var totals=movements.Select(h=>new BankBalanceMovement(I(h,"BankaId"),N(h,"Borc"),N(h,"Alacak"),N(h,"Komisyon"),I(h,"Turu"),I(h,"DovizTuru"),N(h,"DovizTutar"),N(h,"DovizKuru"))).GroupBy(h=>h.AccountId).ToDictionary(g=>g.Key,g=>BankBalanceReports.Total(g));
foreach(var b in banks){var total=totals.GetValueOrDefault(I(b,"ID"))??BankBalanceReports.Total([]);
b["BakiyeTL"]=total.Local;b["Bakiye"]=I(b,"DovizTuru")>1?total.Foreign:total.Local;
b["VadeliBakiye"]=I(b,"HesapTuru")==7?total.Local:0m;
// HesapTuru 0 to 5 indexes BankRules.AccountTypes, 7 gets a fixed label, and any other value gets
// an empty name.
b["TurAdi"]=I(b,"HesapTuru") is >=0 and <6?BankRules.AccountTypes[I(b,"HesapTuru")]:I(b,"HesapTuru")==7?"Vadeli Hesap":"";}
// Bank accounts are split by balance sign, so an account with a zero balance appears in neither
// group.
var groups=new Dictionary<string,List<Dictionary<string,object?>>>{["Kasalar"]=cash,["Bankalar"]=banks.Where(b=>N(b,"Bakiye")>0).ToList(),
["MusteriCekleri"]=await ChequesAndNotes("Cekler","k.Tur=1 AND k.Durumu IN(0,2,3)"),["MusteriSenetleri"]=await ChequesAndNotes("Senetler","k.Durumu IN(0,2,3)"),
["BorcCekleri"]=await ChequesAndNotes("Cekler","k.Tur=2 AND k.Durumu IN(0,1,2,3)"),["BankaBorclari"]=banks.Where(b=>N(b,"Bakiye")<0).ToList()};
// A currency type of 0 or below falls back to 1, whose rate is 1. A rate missing from the
// dictionary is read once and cached for later rows. For example, a cash row with type 0 and
// Bakiye 250 gets Kur 1 and GuncelTryTutar 250.
var sums=new Dictionary<string,decimal>();foreach(var(key,rows)in groups){decimal sum=0;foreach(var r in rows){var dt=Math.Max(1,I(r,"DovizTuru"));
if(!rates.TryGetValue(dt,out var scale))rates[dt]=scale=(await ErpCurrencyRateReader.Read(connection,tx,context.Company,dt,today,true,5,timeout,ct)).Value;
r["Kur"]=scale;r["GuncelTryTutar"]=scale*N(r,key is "Kasalar" or "Bankalar" or "BankaBorclari"?"Bakiye":"Tutar");sum+=N(r,"GuncelTryTutar");}
// Bank debt rows carry negative balances, so their sum is negated. A −1000 balance at rate 1 is
// stored as 1000.
sums[key]=key=="BankaBorclari"?-sum:sum;}await tx.CommitAsync(ct);return new(today,filter,rates,groups,sums);}

internal async Task<object?> Performance(TahsilatKonsolFiltre filter,CancellationToken ct)
{filter.SirketKodu=context.Company;using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
var query=new FinancialReportQuery(connection,tx,timeout,context.Company,context.Access,ct);
var currencies=await query.Read("SELECT DovizTuru,MerkezBankasıKodu,Aciklama FROM Dovizturleri");var cur=currencies.SingleOrDefault(r=>I(r,"DovizTuru")==filter.DovizTuru)??throw new ArgumentException("Döviz türü seçin.");
var code=S(cur,"MerkezBankasıKodu").Trim();var desc=S(cur,"Aciklama").Trim();
// The currency counts as local when its code or description matches a lira form, or when it is
// type 1 with an empty code.
filter.YerelPara=code.ToUpperInvariant() is "TRY" or "TL" or "TRL"||desc.Equals("TRY",StringComparison.OrdinalIgnoreCase)||desc.Equals("TL",StringComparison.OrdinalIgnoreCase)||desc.Contains("Türk Lirası",StringComparison.CurrentCultureIgnoreCase)||filter.DovizTuru==1&&code=="";
filter.ParaBirimi=code==""?desc:code;filter.Simge=filter.YerelPara?"₺":filter.ParaBirimi;
// Years before 1753 fall outside the SQL Server datetime range, so such dates are rejected before
// any query runs.
if(filter.Baslangic.Year<1753||filter.Bitis.Year>=9999||filter.TahsilatBaslangic.Year<1753||filter.TahsilatBitis.Year>=9999)
throw new ArgumentException("Borç ve tahsilat tarihlerini kontrol edin.");
// The result is discarded. Running the calculation on empty input first lets errors it raises for
// the filter surface before the movement query.
_=Calculate(filter,[],new(),DateTime.Today);
var source=await query.Read(@"
SELECT
    h.ID,
    h.CariId,
    h.Tarih,
    h.Vade,
    CAST(ISNULL(h.Borc, 0) AS decimal(18, 5)) AS Borc,
    CAST(ISNULL(h.Alacak, 0) AS decimal(18, 5)) AS Alacak,
    CAST(ISNULL(h.DovizTutar, 0) AS decimal(18, 5)) AS DovizTutar,
    CAST(ISNULL(h.DovizTuru, 0) AS int) AS DovizTuru,
    CAST(ISNULL(h.PlasiyerId, 0) AS int) AS HareketPlasiyerId,
    CAST(ISNULL(c.PlasiyerId, 0) AS int) AS CariPlasiyerId,
    CAST(ISNULL(h.OdemePlanlandi, 0) AS int) AS OdemePlanlandi,
    ISNULL(c.Kodu, '') AS CariKodu,
    ISNULL(c.Adi, '') AS CariAdi,
    ISNULL(c.GrupKodu, '') AS GrupKodu,
    CAST(ISNULL(c.KullanimTuru, -1) AS int) AS KullanimTuru,
    CAST(ISNULL(c.SektorKodu, -1) AS int) AS SektorKodu
FROM CariHareketleri h
INNER JOIN Cariler c  ON c.CariId = h.CariId
WHERE h.SirketKodu = @company
  AND h.CariId IS NOT NULL
  AND ISNULL(h.GizliBelge, 0) = 0
  AND ISNULL(h.GirisCikisKodu, 0) <> 0
  AND (ISNULL(h.Borc, 0) <> 0 OR ISNULL(h.Alacak, 0) <> 0)
ORDER BY h.CariId, h.Tarih, h.ID");
var people=await query.Read("SELECT PlasiyerId,Adi FROM Plasiyer");
// Each row is converted to TahsilatKonsolHamSatir by a JSON round trip. When a salesperson id
// appears more than once, the first name is used.
var rows=source.Select(r=>JsonSerializer.Deserialize<TahsilatKonsolHamSatir>(JsonSerializer.Serialize(r))!).ToList();var today=(DateTime)(await SqlRowReader.Read(connection,tx,"SELECT CONVERT(date,GETDATE()) Today",timeout,ct))[0]["Today"]!;var result=CollectionPerformance.Calculate(filter,rows,people.GroupBy(r=>I(r,"PlasiyerId")).ToDictionary(g=>g.Key,g=>S(g.First(),"Adi").Trim()),today);
// The cast holds only if Exact produced a property dictionary, that is, only if the result type is
// in the BrivoVel.Application namespace.
var data=(Dictionary<string,object?>)Exact(result)!;
// A zero due amount yields 0 instead of a division by zero.
data["Gerceklesme"]=(result.VadesiGelen==0?0:result.Eslesen/result.VadesiGelen*100).ToString(System.Globalization.CultureInfo.InvariantCulture);
data["BuguneGerceklesme"]=(result.VadesiGelenBugune==0?0:result.EslesenBugune/result.VadesiGelenBugune*100).ToString(System.Globalization.CultureInfo.InvariantCulture);
await tx.CommitAsync(ct);return new{Data=data,Scope=context.Scope,Filter=filter};}}
