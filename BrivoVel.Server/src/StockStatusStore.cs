/*
 * Builds stock status, aging, serial and opening stock reports for one company from the ERP
 * database, along with the filter options a report form starts from. Every report runs through
 * ReportCore. ReportCore opens a serializable transaction and fills a session temp table with the
 * in-scope material ids. It then reads cards, movements and, outside aging, reservations, list
 * prices and currency rates against that table, and passes each material to a rules class. Each
 * size limit is checked by fetching one row more than it allows, so an oversized report throws
 * instead of returning partial data.
 */
using BrivoVel.Application; using System.Data.Common; using System.Text.Json; using System.Xml.Linq; using ExcelDataReader; using Microsoft.AspNetCore.Authentication; using Microsoft.AspNetCore.Authentication.Cookies; using Microsoft.AspNetCore.DataProtection; using Microsoft.AspNetCore.DataProtection.KeyManagement; using Microsoft.AspNetCore.WebUtilities; using Microsoft.AspNetCore.Http.Features; using Microsoft.Data.SqlClient; using Microsoft.Extensions.Caching.Memory; using System.Collections.Concurrent; using System.Net; using System.Net.Mail; using System.Text.RegularExpressions; using System.Security.Cryptography; using System.Security.Cryptography.Xml; using System.Security.Claims; using System.Net.Http.Headers;
namespace BrivoVel.Server;
/// <summary>
/// Keeps the menu, which supplies the company connection and company code, and the database
/// settings, which supply the command timeout used on every query.
/// </summary>
internal sealed class StockStatusStore(FormMenu menu,ErpDatabaseSettings settings)
{
 private FormMenu formMenu=menu;private ErpDatabaseSettings databaseSettings=settings;
 /// <summary>
 /// Returns an anonymous object with the company's warehouses, the categories visible to this
 /// access, a default date range, the actual-document flag from the menu, and expenses set to
 /// false.
 /// </summary>
 internal async Task<object> Options(CustomerAccess access,CancellationToken ct){using SqlConnection c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  var warehouses=await SqlRowReader.Read(c,null,"SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",databaseSettings.CommandTimeoutSeconds,ct,("@company",formMenu.SirketNo));
  using var q=new SqlCommand{Connection=c,CommandTimeout=databaseSettings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",formMenu.SirketNo);
  // A material with no category is listed under the empty code, and its name comes from the first
  // matching category row. Scope is called while the text is being built, so any parameters it
  // adds are already on q when the query runs.
  q.CommandText="SELECT DISTINCT COALESCE(m.Kategorikodu,N'') code,(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND "+MaterialService.Scope(q,access,"m")+" ORDER BY code";
  // The parameters are reset to just @company before the next query is built, because the next
  // query calls Scope and MovementScope again on the same command.
  var categories=await Read(q,ct);q.Parameters.Clear();q.Parameters.AddWithValue("@company",formMenu.SirketNo);
  q.CommandText="SELECT MIN(h.Tarih) FROM dbo.BelgeDetaylari h JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu WHERE h.SirketKodu=@company AND "+MaterialService.Scope(q,access,"m")+" AND "+MaterialService.MovementScope(q,access);
  // MIN over no rows gives a database null, which the `as DateTime?` cast turns into null. The
  // range then starts on January 1 of the current year and ends today.
  object? minimum=await q.ExecuteScalarAsync(ct);var today=DateTime.Today;var from=(minimum as DateTime?)??new DateTime(today.Year,1,1);return new{warehouses,categories,from=DateOnly.FromDateTime(from),to=DateOnly.FromDateTime(today),actual=await formMenu.FiiliGercekBelgeYapisiAsync(ct),expenses=false};
 }
 /// <summary>
 /// The four entry points differ only in their flags: Aging forces buying off and passes the
 /// monthly interest, Serial sets serial, and Opening sets opening.
 /// </summary>
 internal Task<List<Dictionary<string,object>>> Report(StockStatusFilter filter,CustomerAccess access,bool buying,bool actual,bool hidePrices,CancellationToken ct)=>ReportCore(filter,access,buying,actual,hidePrices,null,ct);
 internal Task<List<Dictionary<string,object>>> Aging(StockStatusFilter filter,CustomerAccess access,bool actual,bool hidePrices,decimal monthlyInterest,CancellationToken ct)=>ReportCore(filter,access,false,actual,hidePrices,monthlyInterest,ct);
 internal Task<List<Dictionary<string,object>>> Serial(StockStatusFilter filter,CustomerAccess access,bool buying,bool actual,bool hidePrices,CancellationToken ct)=>ReportCore(filter,access,buying,actual,hidePrices,null,ct,true);
 internal Task<List<Dictionary<string,object>>> Opening(StockStatusFilter filter,CustomerAccess access,bool buying,bool actual,bool hidePrices,CancellationToken ct)=>ReportCore(filter,access,buying,actual,hidePrices,null,ct,false,true);
 /// <summary>
 /// A non-null agingInterest selects the aging rules and skips reservations, prices and rates.
 /// serial expands the rows by serial number afterwards, and opening replaces each row with the
 /// opening calculation.
 /// </summary>
 private async Task<List<Dictionary<string,object>>> ReportCore(StockStatusFilter filter,CustomerAccess access,bool buying,bool actual,bool hidePrices,decimal? agingInterest,CancellationToken ct,bool serial=false,bool opening=false)
 {using SqlConnection c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using DbTransaction tx=await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  using(var temp=new SqlCommand("CREATE TABLE #StockMaterials(MalzemeId int NOT NULL PRIMARY KEY)",c,(SqlTransaction)tx){CommandTimeout=databaseSettings.CommandTimeoutSeconds})await temp.ExecuteNonQueryAsync(ct);
  // Aging matches the raw category, so uncategorized materials can never match there. The other
  // reports map a null category to an empty string, so selecting the empty code includes them.
  using var q=new SqlCommand{Connection=c,Transaction=(SqlTransaction)tx,CommandTimeout=databaseSettings.CommandTimeoutSeconds};q.Parameters.AddWithValue("@company",formMenu.SirketNo);string categoryField=agingInterest.HasValue?"m.Kategorikodu":"COALESCE(m.Kategorikodu,N'')";
  // An empty category list becomes 1=0, which selects no materials. Status "all" adds no filter,
  // "active" keeps Aktif=1 and any other value keeps Aktif=0. The INSERT returns no result set, so
  // the scalar read comes from the trailing COUNT.
  string categoryValues=In(q,categoryField,filter.Categories,"cat");q.CommandText="INSERT INTO #StockMaterials(MalzemeId) SELECT TOP(10001) m.MalzemeId FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu IN(0,1,2,3) AND (m.RaporlardaGizle=0 OR m.RaporlardaGizle IS NULL) AND "+categoryValues+" AND "+MaterialService.Scope(q,access,"m")+" "+(filter.Status=="all"?"":" AND m.Aktif="+(filter.Status=="active"?"1":"0"))+"; SELECT COUNT(*) FROM #StockMaterials";
  // TOP(10001) lets an overflow be detected: 10,001 inserted ids fail here with a 409 instead of
  // reporting a truncated list.
  if(Convert.ToInt32(await q.ExecuteScalarAsync(ct))>10000)throw new CardRuleException("Stok raporu 10.000 malzeme sınırını aşıyor. Kategori seçimini daraltın; kısmi rapor oluşturulmadı.",409,null);
  // Cards come out ordered by code, then by id, and the result rows follow this order. The barcode
  // is the lowest one stored for unit order 1.
  q.CommandText="SELECT m.MalzemeId,m.Kodu,m.Adi,m.Kategorikodu,m.AltKategorikodu,m.Brm1,m.Brm2,m.Brm3,m.Brm2Carpan,m.Brm3Carpan,m.GrupKodu,m.Turu,m.Kdv,m.Brm1NetKg,m.Brm1BrutKg,m.Ozelkod1,m.Ozelkod2,m.Ozelkod3,m.Ozelkod4,m.Ozelkod5, (SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) KategoriAdi,\r\n (SELECT TOP(1) k.Adi FROM dbo.MalzemeAltKategoriler k WHERE k.SirketKodu=@company AND k.AltKategorikodu=m.AltKategorikodu) AltKategoriAdi,\r\n (SELECT TOP(1) b.Barkod FROM dbo.MalzemeBarkodlari b WHERE b.SirketKodu=@company AND b.MalzemeId=m.MalzemeId AND b.BirimSira=1 ORDER BY b.Barkod) Barkod\r\nFROM dbo.Malzemeler m JOIN #StockMaterials r ON r.MalzemeId=m.MalzemeId WHERE m.SirketKodu=@company ORDER BY m.Kodu,m.MalzemeId";
  var cards=await Read(q,ct);
  // Aging alone attaches a group name to each card. A material with no group row gets a null
  // GrupAdi.
  if(agingInterest is not null){q.CommandText="SELECT m.MalzemeId,(SELECT TOP(1) g.Adi FROM dbo.MalzemeGruplari g WHERE g.SirketKodu=@company AND g.GrupKodu=m.GrupKodu) GrupAdi FROM dbo.Malzemeler m JOIN #StockMaterials r ON r.MalzemeId=m.MalzemeId WHERE m.SirketKodu=@company";var groups=await Read(q,ct);var groupByMaterial=groups.ToDictionary(r=>Convert.ToInt32(r["MalzemeId"]));foreach(var card in cards)card["GrupAdi"]=groupByMaterial.GetValueOrDefault(Convert.ToInt32(card["MalzemeId"]))?.GetValueOrDefault("GrupAdi");}
  // The cutoff date for movements and reservations comes from the aging rules for aging and from
  // the print rules otherwise.
  q.Parameters.Clear();q.Parameters.AddWithValue("@company",formMenu.SirketNo);q.Parameters.AddWithValue("@until",agingInterest is null?ReportPrintRules.End(filter.To):StockAgingRules.End(filter.To));
  // The returned clause is kept in department and reused in the reservation query, which relies on
  // its parameters still being on q.
  string department=MaterialService.MovementScope(q,access);
  // Movements are sorted by date and then ID. GroupBy keeps source order within each group, so
  // every per-material array built below stays in that order.
  q.CommandText="SELECT TOP(250001) h.ID,h.MalzemeId,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Net,h.YansiyanAntrepoMasraflariNet,h.YansiyanAntrepoMasraflariFiyat,h.YansiyanGiderlerNet,h.YansiyanGiderlerNetFiyat,h.YansiyanDisTicaretMasraflari,h.YansiyanDisTicaretMasraflariFiyat,h.YansiyanFiyatFarkiHizmetBedeliGelirleri,h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,h.AmbarKodu,h.GizliBelge,h.Emanet,h.EmanetStoktanDusulsun,h.EmanetSevkId FROM dbo.BelgeDetaylari h JOIN #StockMaterials r ON r.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.Tarih<=@until AND "+department+" ORDER BY h.Tarih,h.ID";
  var movements=await Read(q,ct);if(movements.Count>250000)throw new CardRuleException("Stok raporu 250.000 hareket sınırını aşıyor; kısmi hesaplama yapılmadı.",409,null);
  // These defaults stand for aging: no reservations, no prices and zero rates.
  var reservations=new List<Dictionary<string,object?>>();var prices=new List<Dictionary<string,object?>>();var rates=new StockStatusRates(0,0);
  if(agingInterest is null)
  {string warehouseValues=In(q,"h.AmbarKodu",filter.Warehouses,"warehouse");
   // Only reservable, uncancelled order lines up to the cutoff in the selected warehouses count.
   // An empty warehouse list matches none, and the opening report leaves out lines with
   // GirisCikisKodu 0.
   q.CommandText="SELECT TOP(100001) h.MalzemeId,h.AnaMiktari,h.GerceklesenAnaMiktar FROM dbo.SiparisDetaylari h JOIN #StockMaterials r ON r.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.RezerveEdilsin=1 "+(opening?"AND h.GirisCikisKodu<>0":"")+" AND (h.KalemSevkIptal=0 OR h.KalemSevkIptal IS NULL) AND h.Tarih<=@until AND "+warehouseValues+" AND "+department;reservations=await Read(q,ct);if(reservations.Count>100000)throw new CardRuleException("Stok raporu rezervasyon sınırını aşıyor; kısmi rapor oluşturulmadı.",409,null);
   // Prices are the general list entries (every Cari field '*') that are active at the current
   // moment, not at the report date. Ordering by ID makes the later FirstOrDefault pick the
   // lowest-ID price of each type.
   q.Parameters.AddWithValue("@now",DateTime.Now);q.CommandText="SELECT TOP(100001) p.MalzemeId,p.Turu,p.Fiyat FROM dbo.Fiyatlar p JOIN #StockMaterials r ON r.MalzemeId=p.MalzemeId WHERE p.SirketKodu=@company AND p.CariGrupKodu=N'*' AND p.CariAltGrupKodu=N'*' AND p.CariKodu=N'*' AND p.Turu IN(0,1) AND p.Aktif=1 AND p.BaslangicTarihi<=@now AND p.BitisTarihi>=@now ORDER BY p.ID";
   // Rates for currency 2 and currency 3 are read as of the report end date, buying or selling
   // according to the flag.
   prices=await Read(q,ct);if(prices.Count>100000)throw new CardRuleException("Stok raporu fiyat sınırını aşıyor.",409,null);decimal usd=await Rate(c,(SqlTransaction)tx,2,filter.To,buying,ct),eur=await Rate(c,(SqlTransaction)tx,3,filter.To,buying,ct);rates=new StockStatusRates(usd,eur);
  }
  // Missing integer fields become 0 and a missing warehouse becomes an empty string. Emanet counts
  // only when the stored value is exactly true.
  var moveByMaterial=movements.GroupBy(r=>IntValue(r,"MalzemeId")).ToDictionary(g=>g.Key,g=>g.Select(r=>new StockStatusMovement(new MaterialCostMovement(Convert.ToInt64(r["ID"]),Convert.ToDateTime(r["Tarih"]),IntValue(r,"GirisCikisKodu"),IntValue(r,"Turu"),DecimalValue(r,"AnaMiktari"),DecimalValue(r,"Net"),DecimalValue(r,"YansiyanAntrepoMasraflariNet"),DecimalValue(r,"YansiyanAntrepoMasraflariFiyat"),DecimalValue(r,"YansiyanGiderlerNet"),DecimalValue(r,"YansiyanGiderlerNetFiyat"),DecimalValue(r,"YansiyanDisTicaretMasraflari"),DecimalValue(r,"YansiyanDisTicaretMasraflariFiyat"),DecimalValue(r,"YansiyanFiyatFarkiHizmetBedeliGelirleri"),DecimalValue(r,"YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),Convert.ToString(r["AmbarKodu"])??""),r["GizliBelge"] as bool?,r["Emanet"] is true,r["EmanetStoktanDusulsun"] as bool?,IntValue(r,"EmanetSevkId"))).ToArray());
  var reservationByMaterial=reservations.GroupBy(r=>IntValue(r,"MalzemeId")).ToDictionary(g=>g.Key,g=>g.Select(r=>new StockStatusReservation(DecimalValue(r,"AnaMiktari"),DecimalValue(r,"GerceklesenAnaMiktar"))).ToArray());
  var priceByMaterial=prices.GroupBy(r=>IntValue(r,"MalzemeId")).ToDictionary(g=>g.Key,g=>g.ToArray());var result=new List<Dictionary<string,object?>>();
  // A material with no prices, movements or reservations gets an empty array in place of the
  // missing entry.
  foreach(var card in cards){int materialId=IntValue(card,"MalzemeId");var mine=priceByMaterial.GetValueOrDefault(materialId)??[];
   // Prices of type 0 and type 1 are passed separately. When a type is absent, DecimalValue on an
   // empty dictionary yields null.
   var row=agingInterest is null?StockStatusRules.Calculate(filter,card,moveByMaterial.GetValueOrDefault(materialId)??[],reservationByMaterial.GetValueOrDefault(materialId)??[],rates,actual,DecimalValue(mine.FirstOrDefault(r=>IntValue(r,"Turu")==0)??new(),"Fiyat"),DecimalValue(mine.FirstOrDefault(r=>IntValue(r,"Turu")==1)??new(),"Fiyat")):StockAgingRules.Calculate(filter,card,moveByMaterial.GetValueOrDefault(materialId)??[],actual,agingInterest.Value);
   // For the opening report, the opening calculation replaces the status row built on the previous
   // line.
   if(opening)row=StockOpeningRules.Calculate(filter,card,moveByMaterial.GetValueOrDefault(materialId)??[],reservationByMaterial.GetValueOrDefault(materialId)??[],rates,actual,DecimalValue(mine.FirstOrDefault(r=>IntValue(r,"Turu")==0)??new(),"Fiyat"),DecimalValue(mine.FirstOrDefault(r=>IntValue(r,"Turu")==1)??new(),"Fiyat"));
   // With hidePrices set, the monetary keys of the rules class in use are removed from each row
   // before it is added.
   if(hidePrices)foreach(string key in agingInterest is null?StockStatusRules.Monetary:StockAgingRules.Monetary)row.Remove(key);result.Add(row);}
  // A serial's balance is the sum of GirisCikisKodu over its serial lines in the selected
  // warehouses, and lines with no warehouse are also counted. Unrestricted access counts every
  // line, while other access counts only lines whose document line exists and passes the
  // department clause. Only materials tracked for technical service are included, and Expand
  // replaces the result.
  if(serial){q.Parameters.Clear();q.Parameters.AddWithValue("@company",formMenu.SirketNo);string warehouseValues=In(q,"s.AmbarKodu",filter.Warehouses,"sw");string serialDepartment=MaterialService.MovementScope(q,access);q.CommandText="SELECT TOP(100001) ts.Id,ts.MalzemeId,ts.SeriNo,ts.SeriNo2,ts.Kodu,COALESCE(b.Balance,0) Balance FROM dbo.TeknikServisMalzemeler ts JOIN #StockMaterials r ON r.MalzemeId=ts.MalzemeId JOIN dbo.Malzemeler m ON m.MalzemeId=r.MalzemeId AND m.SirketKodu=@company AND m.TeknikServisTakipli=1 OUTER APPLY (SELECT SUM(CAST(s.GirisCikisKodu AS decimal(28,0))) Balance FROM dbo.BelgeDetaySeriler s LEFT JOIN dbo.BelgeDetaylari h ON h.ID=s.BelgeDetayId AND h.SirketKodu=@company WHERE s.SirketKodu=@company AND s.MalzemeSeriId=ts.Id AND (s.AmbarKodu IS NULL OR "+warehouseValues+") AND "+(access.Unrestricted?"1=1":"h.ID IS NOT NULL AND "+serialDepartment)+") b WHERE ts.SirketKodu=@company ORDER BY ts.Id";var serials=await Read(q,ct);if(serials.Count>100000)throw new CardRuleException("Serili stok raporu 100.000 seri sınırını aşıyor; kısmi rapor oluşturulmadı.",409,null);result=StockSerialRules.Expand(result,serials.Select(r=>new StockSerial(IntValue(r,"Id"),IntValue(r,"MalzemeId"),Convert.ToString(r["SeriNo"])??"",Convert.ToString(r["SeriNo2"])??"",Convert.ToString(r["Kodu"])??"",DecimalValue(r,"Balance")??0m)),rates,hidePrices);}
  // Committing ends the transaction only after every read has succeeded. Any exception thrown
  // above disposes tx without committing.
  await tx.CommitAsync(ct);return result;
 }
 /// <summary>
 /// If KurDovizTuru is 1, the rate is fixed at 1. Otherwise the exact day is tried first. A
 /// Saturday then falls back to the Friday one day earlier and a Sunday to the Friday two days
 /// earlier, only on that exact date. A weekday takes the latest rate dated on or after ten days
 /// before and not after the day. If nothing is found, the rate is 0.
 /// </summary>
 private async Task<decimal> Rate(SqlConnection c,SqlTransaction tx,int currency,DateOnly day,bool buying,CancellationToken ct){var type=await SqlRowReader.Read(c,tx,"SELECT KurDovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@id",databaseSettings.CommandTimeoutSeconds,ct,("@id",currency));if(type.Count>0&&Convert.ToInt32(type[0]["KurDovizTuru"]??0)==1)return 1;string field=buying?"AlisKuru":"SatisKuru";DateTime date=day.ToDateTime(TimeOnly.MinValue);var rows=await SqlRowReader.Read(c,tx,"SELECT TOP(1) "+field+" rate FROM dbo.DovizKurlari WHERE SirketKodu=@company AND DovizTuru=@id AND Tarih=@date ORDER BY ID",databaseSettings.CommandTimeoutSeconds,ct,("@company",formMenu.SirketNo),("@id",currency),("@date",date));if(rows.Count==0){bool exact=day.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;DateTime floor=exact?date.AddDays(day.DayOfWeek==DayOfWeek.Saturday?-1:-2):date.AddDays(-10);rows=await SqlRowReader.Read(c,tx,"SELECT TOP(1) "+field+" rate FROM dbo.DovizKurlari WHERE SirketKodu=@company AND DovizTuru=@id AND Tarih"+(exact?"=":">=")+"@date AND Tarih<=@upper ORDER BY Tarih DESC,ID",databaseSettings.CommandTimeoutSeconds,ct,("@company",formMenu.SirketNo),("@id",currency),("@date",floor),("@upper",date));}return rows.Count==0?0:Convert.ToDecimal(rows[0]["rate"]??0);}
 /// <summary>
 /// Reads every row into a case-insensitive dictionary, turning database nulls into null. The
 /// reader is disposed before returning, so the same command can run the next query.
 /// </summary>
 private static async Task<List<Dictionary<string,object?>>> Read(SqlCommand q,CancellationToken ct){using var reader=await q.ExecuteReaderAsync(ct);var rows=new List<Dictionary<string,object?>>();while(await reader.ReadAsync(ct)){var d=new Dictionary<string,object?>(StringComparer.OrdinalIgnoreCase);for(int i=0;i<reader.FieldCount;i++)d[reader.GetName(i)]=reader.IsDBNull(i)?null:reader.GetValue(i);rows.Add(d);}return rows;}
 private static string In(SqlCommand q,string field,string[] values,string prefix){string[] names=values.Distinct().Select((v,i)=>{string n="@"+prefix+i;q.Parameters.AddWithValue(n,v);return n;}).ToArray();return names.Length==0?"1=0":field+" IN("+string.Join(',',names)+")";}
 /// <summary>
 /// IntValue turns a missing or null value into 0, while DecimalValue returns null for it. Rules
 /// code can therefore tell a missing amount apart from zero.
 /// </summary>
 internal static int IntValue(Dictionary<string,object?> r,string k)=>Convert.ToInt32(r.GetValueOrDefault(k)??0);internal static decimal? DecimalValue(Dictionary<string,object?> r,string k){object? value=r.GetValueOrDefault(k);return value is null?null:Convert.ToDecimal(value);}
}
