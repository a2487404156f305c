/*
 * Reads company-scoped credit-card data from SQL Server as lists of column-name dictionaries,
 * drops rows the caller's access rules reject, and adds computed balance and statement-period
 * fields. Every query binds @company from the shared BankContext, either through Rows or through
 * TotalStatement's local Query helper. Cards, Details and Payments query and then filter with
 * Visible. Statements and WithCarryRows are static post-processors that expect rows already shaped
 * by Details. TotalStatement runs all its reads inside one serializable transaction and passes the
 * filtered lines to CompanyCreditCardStatement.Rows.
 */
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>Company-scoped credit-card SQL.</summary>
internal sealed class CompanyCreditCardReadStore
{
 /// <summary>
 /// canHidden decides whether rows with GizliBelge set to true survive Visible, and whether
 /// TotalStatement accepts the "hidden" visibility mode.
 /// </summary>
 SqlConnection connection; BankContext context; int timeout; bool canHidden;
 public CompanyCreditCardReadStore(SqlConnection connection,BankContext context,int timeout,bool canHidden=true){this.connection=connection;this.context=context;this.timeout=timeout;this.canHidden=canHidden;}
 internal Task<List<Dictionary<string,object?>>> Rows(string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(connection,null,sql,timeout,ct,args.Prepend(("@company",context.Company)).ToArray());
 /// <summary>
 /// A missing key or a null value becomes 0 or false before conversion.
 /// </summary>
 internal static decimal N(Dictionary<string,object?> row,string field)=>Convert.ToDecimal(row.GetValueOrDefault(field)??0);internal static int I(Dictionary<string,object?> row,string field)=>Convert.ToInt32(row.GetValueOrDefault(field)??0);internal static bool B(Dictionary<string,object?> row,string field)=>Convert.ToBoolean(row.GetValueOrDefault(field)??false);
 /// <summary>
 /// A blank or missing authority code passes; any other code must be in Codes unless access is
 /// unrestricted.
 /// </summary>
 bool Code(object? value) => context.Access.Unrestricted || string.IsNullOrEmpty(Convert.ToString(value)) || context.Access.Codes.Contains(Convert.ToString(value)!);
 internal bool Visible(Dictionary<string,object?> row)
 {
  // This check runs before the Unrestricted shortcut, so an unrestricted caller still loses rows
  // with GizliBelge true when canHidden is false.
  if(row.GetValueOrDefault("GizliBelge") is bool hidden && hidden && !canHidden)return false;
  // The Department and CustomerType checks apply only when the query selected those columns; the
  // three authority codes pass when their columns are absent, because a missing value counts as
  // blank.
  return context.Access.Unrestricted || (Code(row.GetValueOrDefault("YetkiKodu")) && Code(row.GetValueOrDefault("BankAuthority")) && Code(row.GetValueOrDefault("CustomerAuthority")) && (!row.ContainsKey("Department") || context.Access.Departments.Contains(Convert.ToString(row["Department"])!)) && (!row.ContainsKey("CustomerType") || !context.Access.HiddenTypes.Contains(Convert.ToInt16(row["CustomerType"]??0))));
 }
 /// <summary>
 /// Loads the visible cards, then attaches spend and payment totals, debt, remaining limit, the
 /// current closing date and the unpaid amount due by that closing.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Cards(CancellationToken ct)
 {var cards=await Rows("SELECT k.*,b.YetkiKodu BankAuthority,b.HesapKodu BankCode,b.HesapAdi BankName\r\nFROM dbo.KrediKartlari k\r\nLEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=k.SirketKodu\r\nWHERE k.SirketKodu=@company ORDER BY k.Id",ct);cards=cards.Where(Visible).ToList();
  // Totals are computed for every card of the company, including cards Visible removed; they are
  // matched to the remaining cards by Id below.
  var totals=await Rows("SELECT k.Id,\r\n  (SELECT SUM(d.Tutar) FROM dbo.KrediKartHarcamaDetay d WHERE d.KrediKartId=k.Id) HarcamaToplami,\r\n  (SELECT SUM(h.Tutar) FROM dbo.BankaHareketleri h WHERE h.SirketKodu=@company AND h.KrediKartiId=k.Id AND h.Turu=13) OdemeToplami\r\nFROM dbo.KrediKartlari k WHERE k.SirketKodu=@company",ct);
  var rows=await Rows("SELECT d.KrediKartId,d.Vade,d.Tutar,d.Odendi FROM dbo.KrediKartHarcamaDetay d\r\nJOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId AND k.SirketKodu=@company",ct);
  foreach(var card in cards){
   // Single needs exactly one totals row per card Id; both queries filter on the same company, so
   // each visible card has one.
   int id=I(card,"Id");var total=totals.Single(r=>I(r,"Id")==id);var closing=CompanyCreditCardRules.DirectoryClosing(DateTime.Today,I(card,"HesapKesimGunu"));
   // Borc must be written before KalanLimit reads it. Example: Limit 10000, HarcamaToplami 3000
   // and OdemeToplami 1000 give Borc 2000 and KalanLimit 8000.
   card["HarcamaToplami"]=N(total,"HarcamaToplami");card["OdemeToplami"]=N(total,"OdemeToplami");card["Borc"]=N(total,"HarcamaToplami")-N(total,"OdemeToplami");card["KalanLimit"]=N(card,"Limit")-N(card,"Borc");card["HesapKesimTarihi"]=closing;
   // Sums unpaid detail amounts whose Vade is on or before the closing; a detail with no DateTime
   // Vade is left out.
   card["ExtreTutari"]=rows.Where(d=>I(d,"KrediKartId")==id&&!B(d,"Odendi")&&d["Vade"] is DateTime vade&&vade<=closing).Sum(d=>N(d,"Tutar"));}
  return cards;
 }
 /// <summary>
 /// A cardId of 0 returns the details of all cards.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Details(int cardId,CancellationToken ct)
 {var rows=await Rows("SELECT d.*,f.No,f.CariId,f.CariFisId,f.BolumKodu Department,f.TaksitSayisi,f.ErtelemeSayisi,\r\n  f.BankaHareketId,f.MuhasebeFisId,f.Muhasebelesti,f.GizliBelge,f.Onaylandi FisOnaylandi,f.Tarih FisTarih,\r\n  k.KartAdi,k.KartSon4No,k.YetkiKodu,k.HesapKesimGunu,k.OdemeHesapKesimGunSayisi,\r\n  c.Adi CariAdi,c.YetkiKodu CustomerAuthority,c.Turu CustomerType,b.YetkiKodu BankAuthority,\r\n  p.Kodu ProjeKodu,p.Adi ProjeAdi\r\nFROM dbo.KrediKartHarcamaDetay d\r\nJOIN dbo.KrediKartHarcama f ON f.HarcamaId=d.HarcamaId AND f.SirketKodu=@company\r\nJOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId AND k.SirketKodu=@company\r\nLEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=@company\r\nLEFT JOIN dbo.ProjeKodlari p ON p.Id=d.ProjeId AND p.SirketKodu=@company\r\nWHERE (@card=0 OR d.KrediKartId=@card) ORDER BY d.Vade,d.ID",ct,("@card",cardId));rows=rows.Where(Visible).ToList();
  // A null Vade is placed in today's period. AylikExtreSira is year*100+month of the closing, so
  // year Y and month 3 give Y*100+3 and sort in calendar order. BekleyenTutar is 0 for paid rows,
  // and OdemeDurum stays empty when Odendi is not a bool.
  foreach(var row in rows){var p=CompanyCreditCardRules.Period(Convert.ToDateTime(row["Vade"]??DateTime.Today),I(row,"HesapKesimGunu"),I(row,"OdemeHesapKesimGunSayisi"));row["AylikExtre"]=p.Month;row["HesapKesimDonemi"]=p.Description;row["HesapKesimBitis"]=p.Closing;row["OncekiKesim"]=p.PreviousClosing;row["AylikExtreSira"]=p.Closing.Year*100+p.Closing.Month;row["DonemSira"]=p.Closing.Ticks;row["SatirTuru"]="Hareket";row["SiraNo"]=1;row["IslemSayisi"]=1;row["OdemeTarihi"]=p.PaymentDate;row["OdemeDurum"]=row.GetValueOrDefault("Odendi") is bool paid?(paid?"Ödendi":"Bekliyor"):"";row["OnayDurum"]=B(row,"Onaylandi")?"Onaylı":"Onay Bekliyor";row["BekleyenTutar"]=B(row,"Odendi")?0:N(row,"Tutar");}
  return rows;
 }
 /// <summary>
 /// Uses the same Turu=13 filter as the payment totals in Cards; a cardId of 0 returns the rows of
 /// all cards.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Payments(int cardId,CancellationToken ct){var rows=await Rows("SELECT h.ID,h.Tarih,h.No,h.Tutar,h.KrediKartiId,h.Aciklama,h.BankaFisId,h.KasaId,h.HareketModul,h.HareketBelgeId,\r\n  h.BolumKodu Department,k.KartAdi,k.KartSon4No,k.YetkiKodu,b.YetkiKodu BankAuthority\r\nFROM dbo.BankaHareketleri h JOIN dbo.KrediKartlari k ON k.Id=h.KrediKartiId AND k.SirketKodu=@company\r\nLEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=@company\r\nWHERE h.SirketKodu=@company AND h.Turu=13 AND (@card=0 OR k.Id=@card) ORDER BY h.Tarih,h.ID",ct,("@card",cardId));return rows.Where(Visible).ToList();}
 /// <summary>
 /// Groups by card and then by closing date in ascending order, carrying each month's pending sum
 /// forward. Example: pending 500 in the first month and 200 in the next gives DevirBorc 500 and
 /// KalanBorc 700 for the second month. The result is sorted newest closing first, across all
 /// cards.
 /// </summary>
 internal static List<Dictionary<string,object?>> Statements(IEnumerable<Dictionary<string,object?>> details)
 {var list=new List<Dictionary<string,object?>>();
  foreach(var card in details.GroupBy(d=>I(d,"KrediKartId"))){decimal carried=0;
   foreach(var month in card.GroupBy(d=>Convert.ToDateTime(d["HesapKesimBitis"])).OrderBy(g=>g.Key)){var first=month.First();var debt=month.Sum(d=>N(d,"BekleyenTutar"));
    list.Add(new Dictionary<string,object?>{["KrediKartId"]=card.Key,["KartAdi"]=first["KartAdi"],["KartSon4No"]=first["KartSon4No"],["AylikExtre"]=first["AylikExtre"],["HesapKesimDonemi"]=first["HesapKesimDonemi"],["HesapKesimBitis"]=month.Key,["OdemeTarihi"]=first["OdemeTarihi"],["IslemSayisi"]=month.Count(),["ToplamHarcama"]=month.Sum(d=>N(d,"Tutar")),["ToplamOdeme"]=month.Sum(d=>N(d,"OdenenTutar")),["DevirBorc"]=carried,["KalanBorc"]=carried+debt});carried+=debt;}}
  return list.OrderByDescending(r=>r["HesapKesimBitis"]).ToList();}
 /// <summary>
 /// Returns the input rows plus, for each card, one "Devir" row in the period that contains today,
 /// holding the pending sum of all earlier periods.
 /// </summary>
 internal static List<Dictionary<string,object?>> WithCarryRows(List<Dictionary<string,object?>> rows,DateTime today)
 {var list=new List<Dictionary<string,object?>>(rows);int virtualId=-1;
  // The current period's closing is computed from today, using the settings of the card's first
  // row.
  foreach(var card in rows.GroupBy(r=>I(r,"KrediKartId"))){var first=card.First();var period=CompanyCreditCardRules.Period(today,I(first,"HesapKesimGunu"),I(first,"OdemeHesapKesimGunSayisi")).Closing;decimal carried=0;
   // A carry row is added only when the earlier sum is positive and the card has rows in the
   // current period. Synthetic IDs count down from -1, and SiraNo 0 sorts the row ahead of the
   // real rows, which have SiraNo 1.
   foreach(var month in card.GroupBy(r=>Convert.ToDateTime(r["HesapKesimBitis"])).OrderBy(g=>g.Key)){if(carried>0&&month.Key==period){var row=month.First();var synthetic=new Dictionary<string,object?>();foreach(var name in new[]{"KrediKartId","KartAdi","KartSon4No","AylikExtre","AylikExtreSira","HesapKesimDonemi","HesapKesimBitis","OncekiKesim","OdemeTarihi","DonemSira"})synthetic[name]=row.GetValueOrDefault(name);synthetic["ID"]=virtualId--;synthetic["Aciklama"]="Önceki Dönemden Devir Borcu";synthetic["Tutar"]=carried;synthetic["BekleyenTutar"]=carried;synthetic["SatirTuru"]="Devir";synthetic["SiraNo"]=0;synthetic["IslemSayisi"]=0;synthetic["Odendi"]=false;synthetic["OdemeDurum"]="Devir";synthetic["OdenenTutar"]=0m;synthetic["Vade"]=row["OncekiKesim"];list.Add(synthetic);}carried+=month.Sum(r=>N(r,"BekleyenTutar"));}
  }
  // Within a period, rows sort by SiraNo and then by Vade; a null Vade sorts last through
  // MaxValue.
  return list.OrderByDescending(r=>Convert.ToDateTime(r["HesapKesimBitis"])).ThenBy(r=>I(r,"SiraNo")).ThenBy(r=>Convert.ToDateTime(r["Vade"]??DateTime.MaxValue)).ToList();
 }
 internal async Task<List<Dictionary<string,object?>>> TotalStatement(int id,DateTime from,DateTime to,string visibility,bool actual,string companyName,string companyTitle,CancellationToken ct)
 {if(id<=0||visibility is not("all" or "normal" or "hidden"))throw new ArgumentException("Kart ve görünüm seçimi geçersiz.");
  // The serializable transaction keeps the card check, the link check and the detail and payment
  // reads consistent with one another. The result is committed only after it is built, and an
  // exception leaves the transaction uncommitted when it is disposed.
  if(visibility=="hidden"&&!canHidden)throw new ErpAccessDeniedException();await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // Every query gets both @company and @card.
  Task<List<Dictionary<string,object?>>> Query(string sql)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,new[]{("@company",(object?)context.Company),("@card",(object?)id)});
  var cards=await Query("SELECT k.*,b.YetkiKodu BankAuthority FROM dbo.KrediKartlari k LEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=k.SirketKodu WHERE k.Id=@card AND k.SirketKodu=@company");
  var card=cards.SingleOrDefault();if(card is null||!Visible(card))throw new ErpAccessDeniedException();
  // Looks for a detail with no matching header for the same expense, card and company; finding
  // even one aborts with status 409.
  var unverified=await Query("SELECT TOP(1) d.ID FROM dbo.KrediKartHarcamaDetay d LEFT JOIN dbo.KrediKartHarcama f ON f.HarcamaId=d.HarcamaId AND f.KrediKartId=d.KrediKartId AND f.SirketKodu=@company WHERE d.KrediKartId=@card AND f.HarcamaId IS NULL");
  if(unverified.Count>0)throw new CardRuleException("Kartın fiş bağlantısı doğrulanamayan hareketleri var; eksik mali ekstre üretilmedi.",409);
  // TOP(50001) is one more row than the limit, so the check below detects an overflow without
  // reading every row.
  var details=await Query("SELECT TOP(50001) d.*,f.No,f.Tarih HeaderDate,f.Aciklama HeaderDescription,f.GizliBelge,f.BolumKodu Department,\r\n  c.YetkiKodu CustomerAuthority,c.Turu CustomerType,p.Adi ProjeAdi\r\nFROM dbo.KrediKartHarcamaDetay d JOIN dbo.KrediKartHarcama f ON f.HarcamaId=d.HarcamaId AND f.KrediKartId=d.KrediKartId AND f.SirketKodu=@company\r\nLEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company\r\nLEFT JOIN dbo.ProjeKodlari p ON p.Id=COALESCE(d.ProjeId,f.ProjeId) AND p.SirketKodu=@company\r\nWHERE d.KrediKartId=@card ORDER BY d.ID");
  var payments=await Query("SELECT TOP(50001) h.*,h.BolumKodu Department,b.YetkiKodu BankAuthority,p.Adi ProjeAdi\r\nFROM dbo.BankaHareketleri h JOIN dbo.KrediKartlari k ON k.Id=h.KrediKartiId AND k.SirketKodu=@company\r\nLEFT JOIN dbo.BankaHesaplari b ON b.ID=h.BankaId AND b.SirketKodu=@company\r\nLEFT JOIN dbo.ProjeKodlari p ON p.Id=h.ProjeId AND p.SirketKodu=@company\r\nWHERE h.SirketKodu=@company AND h.KrediKartiId=@card AND h.Turu=13 AND COALESCE(h.Borc,0)>0 AND (COALESCE(k.BankaHesapId,0)=0 OR h.BankaId=k.BankaHesapId) ORDER BY h.ID");
  if(details.Count>50000||payments.Count>50000)throw new CardRuleException("Toplam ekstre kayıt sınırını aşıyor; kısmi mali rapor üretilmedi.",409);
  // "normal" keeps rows whose GizliBelge is not true, so null counts as normal. "hidden" with
  // actual keeps every row whose GizliBelge is not false; without actual it keeps only rows where
  // it is true. Expense lines pass 0 as the last argument and payment lines pass 1.
  var lines=details.Where(r=>Visible(r)&&(visibility=="all"||(visibility=="normal"&&!(r["GizliBelge"] is true))||(visibility=="hidden"&&(actual?!(r["GizliBelge"] is false):r["GizliBelge"] is true)))).Select(r=>new CompanyCardStatementLine(D(r,"Vade","Tarih","HeaderDate"),D(r,"Tarih","HeaderDate","Vade"),S(r,"No"),"Harcama",string.IsNullOrWhiteSpace(S(r,"Aciklama"))?S(r,"HeaderDescription"):S(r,"Aciklama"),N(r,"Tutar"),0,I(r,"TaksitNo"),S(r,"ProjeAdi"),0)).Concat(payments.Where(r=>Visible(r)&&(visibility=="all"||(visibility=="normal"&&!(r["GizliBelge"] is true))||(visibility=="hidden"&&(actual?!(r["GizliBelge"] is false):r["GizliBelge"] is true)))).Select(r=>new CompanyCardStatementLine(D(r,"Tarih"),D(r,"Tarih"),S(r,"No"),"Ödeme",S(r,"Aciklama"),0,N(r,"Borc")>0?N(r,"Borc"):N(r,"Tutar"),0,S(r,"ProjeAdi"),1)));
  // Card and company values are passed as header fields for the statement rows.
  var result=CompanyCreditCardStatement.Rows(from,to,lines,new Dictionary<string,object?>{["KartAdi"]=S(card,"KartAdi"),["KartSon4No"]=S(card,"KartSon4No"),["Limit"]=N(card,"Limit"),["HesapKesimGunu"]=I(card,"HesapKesimGunu"),["SirketAdi"]=companyName,["SirketUnvani"]=companyTitle});
  await tx.CommitAsync(ct);return result;
 }
 /// <summary>
 /// Column names and type names describing the rows that TotalStatement returns.
 /// </summary>
 internal static readonly ReportDataColumn[] StatementColumns={new("Vade","dateTime"),new("Tarih","dateTime"),new("No","string"),new("Turu","string"),new("Aciklama","string"),new("Harcama","decimal"),new("Odeme","decimal"),new("Bakiye","decimal"),new("TaksitNo","int"),new("ProjeAdi","string"),new("KartAdi","string"),new("KartSon4No","string"),new("Limit","decimal"),new("HesapKesimGunu","int"),new("SirketAdi","string"),new("SirketUnvani","string")};
 /// <summary>
 /// A missing key or a null value gives an empty string.
 /// </summary>
 static string S(Dictionary<string,object?>r,string k)=>Convert.ToString(r.GetValueOrDefault(k))??"";
 /// <summary>
 /// Returns the first DateTime found among the named fields, trying them in order, and today when
 /// none is found.
 /// </summary>
 static DateTime D(Dictionary<string,object?>r,params string[] names){foreach(var n in names)if(r.GetValueOrDefault(n) is DateTime d)return d;return DateTime.Today;}
}
