/*
 * Builds SQL fragments for the pending-order console that adapt to the tables and columns the
 * schema map reports, substituting typed NULLs for absent columns, and folds line rows into
 * per-order totals. Geography supplies select expressions for an order header aliased b and a
 * customer aliased c. Lines returns a detail query over a #filtered temp table of order ids that
 * the caller must create and fill. Measures reads that query's rows and writes order and
 * per-category totals back into the order dictionaries.
 */
namespace BrivoVel.Server;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
internal static class PendingOrderConsoleSql
{
 /// <summary>
 /// Durumu must be 0, GerceklesmeDurumu 0 or 2, and the order not merged; a null Birlestirilmis
 /// counts as not merged.
 /// </summary>
 internal const string ActiveHeaderCondition="b.Durumu=0 AND b.GerceklesmeDurumu IN(0,2) AND ISNULL(b.Birlestirilmis,0)=0";
 /// <summary>
 /// Also false when the table is absent from the schema map.
 /// </summary>
 private static bool HasTable(Dictionary<string,HashSet<string>> schema,string table,string field)=>schema.GetValueOrDefault(table)?.Contains(field)==true;
 private static string CustomerColumn(Dictionary<string,HashSet<string>> schema,string field)=>HasTable(schema,"Cariler",field)?"c.["+field+"]":"CAST(NULL AS nvarchar(500))";
 /// <summary>
 /// The subquery needs the requested column plus CariSubeId, SirketKodu and CariId. It is tied to
 /// the order's customer and company, so a branch id belonging to another customer yields NULL.
 /// </summary>
 private static string BranchColumn(Dictionary<string,HashSet<string>> schema,string field,string branch)=>HasTable(schema,"CariSube",field)&&new[]{"CariSubeId","SirketKodu","CariId"}.All(f=>HasTable(schema,"CariSube",f))?$"(SELECT TOP(1) ps.[{field}] FROM dbo.CariSube ps WHERE ps.CariSubeId={branch} AND ps.CariId=b.CariId AND ps.SirketKodu=b.SirketKodu)":"CAST(NULL AS nvarchar(500))";
 internal static IEnumerable<string> Geography(Dictionary<string,HashSet<string>> schema)
 {
  // Without a CariSubeId column the branch expression is literal 0, so branch lookups compare
  // against 0 and the coordinate CASEs take the customer values.
  var branch=HasTable(schema,"Siparisler","CariSubeId")?"ISNULL(b.CariSubeId,0)":"0";
  var regionCode=CustomerColumn(schema,"BolgeKodu");
  var region=new[]{"BolgeKodu","Adi","SirketKodu"}.All(f=>HasTable(schema,"CariBolgeTanimlari",f))
   ?"(SELECT TOP(1) pr.Adi FROM dbo.CariBolgeTanimlari pr WHERE pr.BolgeKodu="+regionCode+" AND pr.SirketKodu=b.SirketKodu)"
   :"CAST(NULL AS nvarchar(500))";
  // City and district use the branch value unless it is null or empty, then the customer's. Region
  // tries the region name, then the code, then the fixed label. Coordinates come from the branch
  // when the branch id is above 0, else from the customer, and TRY_CAST turns non-numeric text
  // into NULL instead of failing the query.
  return[branch+" branchId",BranchColumn(schema,"Adi",branch)+" BranchName",$"COALESCE(NULLIF({BranchColumn(schema,"Il",branch)},N''),{CustomerColumn(schema,"Il")}) City",$"COALESCE(NULLIF({BranchColumn(schema,"Ilce",branch)},N''),{CustomerColumn(schema,"Ilce")}) District",regionCode+" RegionCode",$"COALESCE(NULLIF({region},N''),NULLIF({regionCode},N''),N'Tanımsız Bölge') Region",CustomerColumn(schema,"SektorKodu")+" SectorCode",CustomerColumn(schema,"SektorAdi")+" SectorName",
   $"CASE WHEN {branch}>0 THEN TRY_CAST({BranchColumn(schema,"KonumLatitude",branch)} AS decimal(18,8)) ELSE TRY_CAST({CustomerColumn(schema,"KonumLatitude")} AS decimal(18,8)) END Latitude",$"CASE WHEN {branch}>0 THEN TRY_CAST({BranchColumn(schema,"KonumLongitude",branch)} AS decimal(18,8)) ELSE TRY_CAST({CustomerColumn(schema,"KonumLongitude")} AS decimal(18,8)) END Longitude"];
 }
 internal static (string sql,bool available) Lines(Dictionary<string,HashSet<string>> schema,CustomerAccess access,bool hidePrices)
 {
  bool has(string table,string field)=>schema.GetValueOrDefault(table)?.Contains(field)==true;
  // Missing any core detail column, or lacking BolumKodu when access is restricted, yields a query
  // that returns no rows with available false. Callers still get a valid result set.
  if(!new[]{"SiparisId","SirketKodu","Turu","AnaMiktari","GerceklesenAnaMiktar","MalzemeId"}.All(f=>has("SiparisDetaylari",f))||(!access.Unrestricted&&!has("SiparisDetaylari","BolumKodu")))
    return("SELECT CAST(NULL AS int) orderId WHERE 1=0;",false);
  var material=new[]{"MalzemeId","SirketKodu"}.All(f=>has("Malzemeler",f));
  var netSql=!hidePrices&&has("SiparisDetaylari","Net")?"d.Net":"CAST(NULL AS decimal(28,8))";
  string mat(string field)=>!material||!has("Malzemeler",field)?"NULL":$"m.[{field}]";
  string cat=material&&has("Malzemeler","Kategorikodu")?"m.Kategorikodu":"CAST(NULL AS nvarchar(200))";
  var category=new[]{"Kategorikodu","Adi","SirketKodu"}.All(f=>has("MalzemeKategorileri",f))?"(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.Kategorikodu="+cat+" AND k.SirketKodu=d.SirketKodu)":"CAST(NULL AS nvarchar(500))";
  var fields=new[]{"Brm1NetKg","Brm1BrutKg","Brm1Hacim","Yukseklik","En","Boy","OlcuBrm","Brm2Carpan"};
  // Unrestricted access adds no filter, and restricted access with no departments matches nothing.
  // Otherwise one placeholder per department is emitted in order, which the caller must bind; two
  // departments give d.BolumKodu IN(@dep0,@dep1).
  var filter=access.Unrestricted?"1=1":(access.Departments.Count==0?"1=0":"d.BolumKodu IN("+string.Join(',',access.Departments.Select((_,i)=>"@dep"+i))+")");
  var saleControl=has("SiparisDetaylari","KalemSevkIptal")?" AND ISNULL(d.KalemSevkIptal,0)=0":"";
  var reportHidden=material&&has("Malzemeler","RaporlardaGizle")?" AND ISNULL(m.RaporlardaGizle,0)=0":"";
  // TOP(250001) fetches one row past the limit Measures enforces, so an overflow is detected
  // rather than silently truncated. Only Turu 2 lines of active headers whose main quantity
  // exceeds the realized quantity are read, ordered by order id.
  return("SELECT TOP(250001) f.id orderId,ISNULL(d.AnaMiktari,0) main,ISNULL(d.GerceklesenAnaMiktar,0) realized,"+netSql+" net,"+cat+" CategoryCode,COALESCE(NULLIF("+category+",N''),NULLIF("+cat+",N''),N'Tanımsız Kategori') CategoryName,"+string.Join(',',fields.Select(c=>mat(c)+" ["+c+"]"))+" FROM #filtered f JOIN dbo.SiparisDetaylari d ON d.SiparisId=f.id AND d.SirketKodu=@company AND d.Turu=2 JOIN dbo.Siparisler b ON b.SiparisId=d.SiparisId AND b.SirketKodu=d.SirketKodu AND b.Turu=d.Turu"+(material?" LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu":"")+" WHERE ISNULL(d.AnaMiktari,0)>ISNULL(d.GerceklesenAnaMiktar,0) AND ("+filter+") AND "+ActiveHeaderCondition+saleControl+reportHidden+" ORDER BY f.id;",true);
 }
 /// <summary>
 /// When measures are unavailable, net and weight/volume totals are null, and hidePrices also nulls
 /// PendingNet; line and missing counts are always copied.
 /// </summary>
 private static Dictionary<string,object> Values(PendingOrderMeasures m,bool available,bool hidePrices)=>new()
 {["MeasuresAvailable"]=available,["PendingNet"]=!available||hidePrices?null:m.Net,["NetKg"]=available?m.NetKg:(decimal?)null,["GrossKg"]=available?m.GrossKg:(decimal?)null,["VolumeM3"]=available?m.VolumeM3:(decimal?)null,["PendingLines"]=m.Lines,["MissingNet"]=m.MissingNet,["MissingNetKg"]=m.MissingNetKg,["MissingGrossKg"]=m.MissingGrossKg,["MissingVolume"]=m.MissingVolume};
 internal static async Task Measures(SqlDataReader reader,IReadOnlyList<Dictionary<string,object>> items,bool available,bool hidePrices,CancellationToken ct)
 {
  // Each item needs a distinct id because ToDictionary throws on duplicates, and a reader row
  // whose orderId is not among the items throws at the indexer.
  var sums=items.ToDictionary(r=>Convert.ToInt32(r["id"]),_=>new PendingOrderMeasures());
  var categories=items.ToDictionary(r=>Convert.ToInt32(r["id"]),_=>new Dictionary<string,(string Name,PendingOrderMeasures Totals)>(StringComparer.Ordinal));
  // DBNull maps to null so Add receives missing values as null; main and realized fall back to 0.
  decimal? value(string field)=>reader[field] is DBNull?null:Convert.ToDecimal(reader[field]);
  void add(PendingOrderMeasures m)=>m.Add(value("main")??0,value("realized")??0,value("net"),value("Brm1NetKg"),value("Brm1BrutKg"),value("Brm1Hacim"),value("Yukseklik"),value("En"),value("Boy"),Convert.ToString(reader["OlcuBrm"])??"",value("Brm2Carpan"));
  // The 250001st row raises a 409 instead of returning partial totals. Each line is added both to
  // its order total and to its category total, keyed by the trimmed code, and the first name seen
  // for a code is kept.
  var count=0;while(await reader.ReadAsync(ct)){if(++count>250000)throw new CardRuleException("Bekleyen siparişler 250.000 kalemi aşıyor. Kısmi lojistik analizi üretilmedi.",409);var id=Convert.ToInt32(reader["orderId"]);add(sums[id]);var code=(Convert.ToString(reader["CategoryCode"])??"").Trim();var byCode=categories[id];if(!byCode.ContainsKey(code))byCode[code]=(Convert.ToString(reader["CategoryName"])??"Tanımsız Kategori",new());add(byCode[code].Totals);}
  // Totals are written onto the item dictionaries. Categories is an array ordered ordinally by
  // code, and each entry carries the same keys plus Code and Name.
  foreach(var i in items){var id=Convert.ToInt32(i["id"]);foreach(var pair in Values(sums[id],available,hidePrices))i[pair.Key]=pair.Value;i["Categories"]=categories[id].OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>{var v=Values(p.Value.Totals,available,hidePrices);v["Code"]=p.Key;v["Name"]=p.Value.Name;return v;}).ToArray();}
 }
}
