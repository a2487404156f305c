/*
 * Reads station shift data for the current company, filtered by the caller's access scope. List
 * loads the shifts first. It then runs separate queries for shift personnel, fuel detail totals,
 * income and expense totals, and documents, and each query repeats the same company and department
 * filter. The results are joined in memory by shift id into grid rows with computed totals and a
 * version. The Visible* helpers, and the FuelScope, DocumentScope and ListIncomeScope helpers
 * built from them, produce SQL fragments. ImportWarehouse, SaleCustomer and SaleRows do
 * transactional lookups, locking rows when a transaction is passed.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;

internal sealed partial class StationShiftStore {
 /// <summary>
 /// Looks up the code of the warehouse in header["AmbarId"], falling back to the company's first
 /// code ordered by AmbarKodu then ID. It returns null only when no non-blank code is found, and
 /// throws when the candidates below are ambiguous or empty.
 /// </summary>
 private async Task<int?> ImportWarehouse(Dictionary<string,object?> header,SqlTransaction tx,CancellationToken ct){
   // SingleOrDefault throws if this query returns more than one row. HOLDLOCK keeps the rows read
   // here stable until the transaction ends.
   var r=(await Rows(tx,"SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",header["AmbarId"]),("@company",context.Company)))
    .SingleOrDefault(); var selected=Convert.ToString(r?.GetValueOrDefault("AmbarKodu"))?.Trim();
   if(string.IsNullOrWhiteSpace(selected)){
    var any=(await Rows(tx,"SELECT TOP(1) AmbarKodu FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY AmbarKodu,ID",ct,("@company",context.Company)))
     .SingleOrDefault();selected=Convert.ToString(any?.GetValueOrDefault("AmbarKodu"))?.Trim();}
   if(string.IsNullOrWhiteSpace(selected))return null;
   // The predicates are tried in order: exact code, then RehberSira=1, then any row. The first
   // predicate with exactly one match returns that ID. More than one match throws immediately, so
   // two rows sharing the selected code fail even if RehberSira=1 would be unique. @code is bound
   // even when the predicate does not use it.
   foreach(var predicate in new[]{"AmbarKodu=@code","RehberSira=1","1=1"}){
    var rows=await Rows(tx,"SELECT ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND "+predicate,ct,("@company",context.Company),("@code",selected));
    if(rows.Count>1)throw new ArgumentException("Otomasyon Sarf fişi için birden fazla ambar eşleşmesi var; kesin şirket/ambar tanımını düzeltin.");if(rows.Count==1)return Convert.ToInt32(rows[0]["ID"]);}
   throw new ArgumentException("Otomasyon Sarf fişi için bu şirkette ambar bulunamadı.");}
 internal async Task<List<Dictionary<string,object?>>> List(bool hideClosed,string? retailCustomerCode,
  IReadOnlyDictionary<string,string> departments,CancellationToken ct){
  // When @hideClosed is true, only shifts whose Kapandi is null or 0 are returned.
  using var q=Query();q.Parameters.AddWithValue("@hideClosed",hideClosed);
  // The company is taken from the warehouse when its SirketKodu is non-empty, otherwise from the
  // WebStationShiftCompany mapping. The inner join on Personel drops shifts whose chief is not a
  // person of this company. The version step below relies on v.*, CompanyCode and MappingVersion
  // coming before VardiyaSefiAdi in this column order.
  q.CommandText="SELECT v.*,so.CompanyCode,so.Version MappingVersion,chief.Adi VardiyaSefiAdi,sw.Adi Ambar "+
   "FROM dbo.IstasyonVardiya v LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId "+
   "LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id " +
   " JOIN dbo.Personel chief ON chief.PersonelId=v.SefId AND chief.SirketKodu=@company "+
   "WHERE ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company)) AND "+SqlAccessScope.Department(q,context.Access,"v")+" AND (@hideClosed=0 OR ISNULL(v.Kapandi,0)=0) ORDER BY v.Id";
  var raw=await SqlRowReader.Read(q,ct);if(raw.Count==0)return[];var ids=raw.Select(r=>Convert.ToInt32(r["Id"])).ToHashSet();
  // This query does not apply hideClosed or the chief join, so it can return rows for shifts not
  // in raw. Those rows are never read, because lookups are made only by the ids in raw.
  using var p=Query();p.CommandText="SELECT vp.* FROM dbo.IstasyonVardiyaPersonel vp JOIN dbo.IstasyonVardiya v ON v.Id=vp.VardiyaId "+
   "LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId "+
   "LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id " +
   " WHERE ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company)) AND "+SqlAccessScope.Department(p,context.Access,"v")+" ORDER BY vp.Id";
  var personnel=await SqlRowReader.Read(p,ct);using var fuel=Query();
  // PerakendeSatisToplami sums every visible detail line. VeresiyeSatis sums only lines whose
  // Personel is N'Cari Satış', so it is a part of that total.
  fuel.CommandText="SELECT d.VardiyaId,SUM(d.Tutar) PerakendeSatisToplami,SUM(CASE WHEN d.Personel=N'Cari Satış' THEN d.Tutar ELSE 0 END) VeresiyeSatis "+
   "FROM dbo.IstasyonVardiyaDetay d JOIN dbo.IstasyonVardiya v ON v.Id=d.VardiyaId "+
   "LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId "+
   "LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id " +
   " WHERE ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company)) AND "+SqlAccessScope.Department(fuel,context.Access,"v")+" AND "+FuelScope(fuel,"d")+" GROUP BY d.VardiyaId";
  var fuelTotals=(await SqlRowReader.Read(fuel,ct)).ToDictionary(r=>Convert.ToInt32(r["VardiyaId"]));using var income=Query();
  // Types 1 and 2 are summed as Income and type 3 as Expense.
  income.CommandText="SELECT g.VardiyaId,SUM(CASE WHEN g.Tur IN(1,2) THEN g.Tutar ELSE 0 END) Income,SUM(CASE WHEN g.Tur=3 THEN g.Tutar ELSE 0 END) Expense "+
   "FROM dbo.IstasyonVardiyaGelirleri g JOIN dbo.IstasyonVardiya v ON v.Id=g.VardiyaId "+
   "LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId "+
   "LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id " +
   " WHERE g.Tur IN(1,2,3) AND ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company)) AND "+SqlAccessScope.Department(income,context.Access,"v")+" AND "+ListIncomeScope(income,"g")+" GROUP BY g.VardiyaId";
  var incomeTotals=(await SqlRowReader.Read(income,ct)).ToDictionary(r=>Convert.ToInt32(r["VardiyaId"]));
  // Document types 4, 7 and 9 feed the expense, commodity-sale and income totals below.
  // DocumentScope also drops any document that has a detail line outside the caller's scope.
  using var docs=Query();docs.CommandText=
   "SELECT h.IstasyonVardiyaId,h.Turu,h.GenelToplam,c.Kodu CariKodu FROM dbo.Belgeler h JOIN dbo.IstasyonVardiya v ON v.Id=h.IstasyonVardiyaId "+
   "LEFT JOIN dbo.MalzemeAmbarlari sw ON sw.ID=v.AmbarId "+
   "LEFT JOIN dbo.WebStationShiftCompany so ON so.ShiftId=v.Id " +
   " LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=@company "+
   "WHERE h.Turu IN(4,7,9) AND h.GenelToplam IS NOT NULL AND ((NULLIF(sw.SirketKodu,'') IS NOT NULL AND sw.SirketKodu=@company) OR (NULLIF(sw.SirketKodu,'') IS NULL AND so.CompanyCode=@company)) AND "+SqlAccessScope.Department(docs,context.Access,"v")+" AND "+DocumentScope(docs,"h")+" ORDER BY h.BelgeId";
  var documents=(await SqlRowReader.Read(docs,ct)).Where(r=>ids.Contains(Convert.ToInt32(r["IstasyonVardiyaId"]))).ToLookup(r=>Convert.ToInt32(r["IstasyonVardiyaId"]));
  // Both this value and each CariKodu are upper-cased with the tr-TR culture, so the two sides
  // compare under the same casing rules.
  var retail=(retailCustomerCode??string.Empty).Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"));
  var allowedStaff=(await Personnel(ct)).Select(r=>Convert.ToInt32(r["id"])).ToHashSet();
  var people=personnel.ToLookup(r=>Convert.ToInt32(r["VardiyaId"]??0)); var revision=new List<Dictionary<string,object?>>();
  // The version is built from the columns before VardiyaSefiAdi plus the shift's personnel rows,
  // so the display names joined afterwards do not change it. The version is stored before the
  // computed fields are added to the row.
  foreach(var row in raw){var id=Convert.ToInt32(row["Id"]);var vals=new Dictionary<string,object?>(row.TakeWhile(x=>x.Key!="VardiyaSefiAdi")
   .Select(x=>new KeyValuePair<string,object?>(x.Key,x.Value)));row["version"]=new StationShiftSnapshot(vals,people[id].ToList()).Version;row["id"]=id;
   row["Bolum"]=departments.GetValueOrDefault(Convert.ToString(row["BolumKodu"])??string.Empty)??string.Empty;
   // For example, Income 100 plus two type-9 documents of 50 and 25 gives ToplamGelir 175. A shift
   // with no income row contributes 0 through Number.
   row["ToplamGelir"]=Number(incomeTotals.GetValueOrDefault(id),"Income")+documents[id].Where(r=>Convert.ToInt32(r["Turu"])==9).Sum(r=>Convert.ToDecimal(r["GenelToplam"]));
   row["GiderToplami"]=Number(incomeTotals.GetValueOrDefault(id),"Expense")+documents[id].Where(r=>Convert.ToInt32(r["Turu"])==4).Sum(r=>Convert.ToDecimal(r["GenelToplam"]));
   row["VeresiyeSatis"]=Number(fuelTotals.GetValueOrDefault(id),"VeresiyeSatis");row["PerakendeSatisToplami"]=Number(fuelTotals.GetValueOrDefault(id),"PerakendeSatisToplami");
   // Type-7 documents are counted unless their customer code equals the retail code. When the
   // retail code is empty, every type-7 document counts, and so does any document without a
   // customer.
   row["EmtiaSatis"]=documents[id].Where(r=>Convert.ToInt32(r["Turu"])==7&&(retail.Length==0||string.IsNullOrEmpty(Convert.ToString(r["CariKodu"]))||
     Convert.ToString(r["CariKodu"])!.Trim().ToUpper(CultureInfo.GetCultureInfo("tr-TR"))!=retail)).Sum(r=>Convert.ToDecimal(r["GenelToplam"]));
   // Personnel rows with a null or non-positive PersonelId are always counted; other rows count
   // only if their id is in allowedStaff.
   row["PersSayisi"]=people[id].Count(r=>r["PersonelId"]==null||Convert.ToInt32(r["PersonelId"])<=0||allowedStaff.Contains(Convert.ToInt32(r["PersonelId"])));
   revision.Add(row);}return revision.Select(row=>(Dictionary<string,object?>)CardRecordValues.GridRow(row,"Id")!).ToList();}
 /// <summary>
 /// Returns 0 when the row is missing, the field is missing, or its value is null, because
 /// GetValueOrDefault yields null for a missing key.
 /// </summary>
 private static decimal Number(Dictionary<string,object?>? row,string field)=>row?.GetValueOrDefault(field)is null?0:Convert.ToDecimal(row[field]);
 /// <summary>
 /// The id argument is spliced into the SQL text, so it must be a column expression. A null or
 /// non-positive id passes; otherwise the customer must exist in this company and be in the
 /// caller's customer scope.
 /// </summary>
 private string VisibleCustomer(SqlCommand q,string id)=>$"(ISNULL({id},0)<=0 OR EXISTS(SELECT 1 FROM dbo.Cariler sc WHERE sc.CariId={id} AND sc.SirketKodu=@company AND {SqlAccessScope.Customer(q,context.Access,"sc")}))";
 private string VisibleMaterial(SqlCommand q,string id)=>$"(ISNULL({id},0)<=0 OR EXISTS(SELECT 1 FROM dbo.Malzemeler sm WHERE sm.MalzemeId={id} AND sm.SirketKodu=@company AND {SqlAccessScope.Material(q,context.Access,"sm")}))";
 /// <summary>
 /// Only company membership is checked here; no access scope is applied to personnel.
 /// </summary>
 private static string VisiblePerson(string id)=>$"(ISNULL({id},0)<=0 OR EXISTS(SELECT 1 FROM dbo.Personel sp WHERE sp.PersonelId={id} AND sp.SirketKodu=@company))";
 private string VisibleCash(SqlCommand q,string id)=>$"(ISNULL({id},0)<=0 OR EXISTS(SELECT 1 FROM dbo.KasaKartlari sk WHERE sk.ID={id} AND sk.SirketKodu=@company AND {SqlAccessScope.AuthorityCode(q,context.Access,"sk")}))";
 private string VisibleBank(SqlCommand q,string id)=>$"(ISNULL({id},0)<=0 OR EXISTS(SELECT 1 FROM dbo.BankaHesaplari sb WHERE sb.ID={id} AND sb.SirketKodu=@company AND {SqlAccessScope.AuthorityCode(q,context.Access,"sb")}))";
 /// <summary>
 /// A POS also requires its linked bank account to pass VisibleBank.
 /// </summary>
 private string VisiblePos(SqlCommand q,string id)=>$"(ISNULL({id},0)<=0 OR EXISTS(SELECT 1 FROM dbo.VisaPoslar sx WHERE sx.PosId={id} AND sx.SirketKodu=@company AND {SqlAccessScope.AuthorityCode(q,context.Access,"sx")} AND {VisibleBank(q,"sx.BankaHesapId")}))";
 private string FuelScope(SqlCommand q,string alias)=>VisibleCustomer(q,alias+".CariId")+" AND "+VisibleMaterial(q,alias+".MalzemeId")+" AND "+VisiblePerson(alias+".PersonelId");
 /// <summary>
 /// Requires the document's company, department, customer and person to be visible. It rejects the
 /// document if any of its detail lines has another company or fails the department, material,
 /// customer or person checks.
 /// </summary>
 private string DocumentScope(SqlCommand q,string alias)=>$"{alias}.SirketKodu=@company AND {SqlAccessScope.Department(q,context.Access,alias)} AND {VisibleCustomer(q,alias+".CariId")} AND {VisiblePerson(alias+".PersonelId")} AND NOT EXISTS(SELECT 1 FROM dbo.BelgeDetaylari sd WHERE sd.BelgeId={alias}.BelgeId AND sd.Turu={alias}.Turu AND (ISNULL(sd.SirketKodu,'')<>@company OR NOT({SqlAccessScope.Department(q,context.Access,"sd")}) OR NOT({VisibleMaterial(q,"sd.MalzemeId")}) OR NOT({VisibleCustomer(q,"sd.CariHesapId")}) OR NOT({VisiblePerson("sd.PersonelId")})))";
 /// <summary>
 /// A linked cash receipt must be visible, as must its cash box and customer. A linked customer
 /// card receipt must be visible too, and none of its bank movements with HareketModul=2 may fall
 /// outside company, department, bank, customer or POS scope.
 /// </summary>
 private string ListIncomeScope(SqlCommand q,string alias)=>
  $"{VisibleCustomer(q,alias+".CariId")} AND {VisiblePerson(alias+".Personeld")} AND {VisibleCash(q,alias+".KasaId")} AND {VisiblePos(q,alias+".VisaPosId")} AND "+
  $"(ISNULL({alias}.KasaFisId,0)<=0 OR EXISTS(SELECT 1 FROM dbo.KasaFisleri sf WHERE sf.ID={alias}.KasaFisId AND sf.SirketKodu=@company AND {SqlAccessScope.Department(q,context.Access,"sf")} "+
  $"AND {VisibleCash(q,"sf.KasaId")} AND {VisibleCustomer(q,"sf.CariId")})) AND "+
  $"(ISNULL({alias}.KartCariFisId,0)<=0 OR EXISTS(SELECT 1 FROM dbo.CariHareketFisleri cf WHERE cf.ID={alias}.KartCariFisId AND cf.SirketKodu=@company AND {SqlAccessScope.Department(q,context.Access,"cf")} "+
  $"AND {VisibleCustomer(q,"cf.CariId")} AND NOT EXISTS(SELECT 1 FROM dbo.BankaHareketleri bh WHERE bh.HareketModul=2 AND bh.HareketBelgeId=cf.ID "+
  $"AND (ISNULL(bh.SirketKodu,'')<>@company OR NOT({SqlAccessScope.Department(q,context.Access,"bh")}) OR NOT({VisibleBank(q,"bh.BankaId")}) OR NOT({VisibleCustomer(q,"bh.CariId")}) OR NOT({VisiblePos(q,"bh.VisaPosId")})))))";
 /// <summary>
 /// A missing, other-company and out-of-scope customer all raise the same ErpAccessDeniedException.
 /// HOLDLOCK is added only when running inside a transaction.
 /// </summary>
 internal async Task<Dictionary<string,object?>> SaleCustomer(int? id,SqlTransaction? tx,CancellationToken ct){
  if(id is null or <=0)throw new ArgumentException("Cari seçin.");
  using var q=Query(tx:tx);q.Parameters.AddWithValue("@id",id);
  q.CommandText="SELECT c.CariId,c.Kodu FROM dbo.Cariler c"+(tx==null?"":" WITH(HOLDLOCK)")+" WHERE c.CariId=@id AND c.SirketKodu=@company AND "+SqlAccessScope.Customer(q,context.Access,"c");
  return (await SqlRowReader.Read(q,ct)).SingleOrDefault()??throw new ErpAccessDeniedException();}
 /// <summary>
 /// The hash covers the JSON of the row in its key order, so the same values inserted in a
 /// different order give a different version.
 /// </summary>
 private static string SaleVersion(Dictionary<string,object?> row)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
  JsonSerializer.SerializeToUtf8Bytes(row)));
 /// <summary>
 /// Returns all detail lines of shift id, or only line detail when it is given. UPDLOCK,HOLDLOCK
 /// lock the lines read for the transaction. Lines failing FuelScope are left out rather than
 /// raising an error. __CustomerName stays null when CariId is not positive.
 /// </summary>
 private async Task<List<Dictionary<string,object?>>> SaleRows(int id,SqlTransaction? tx,CancellationToken ct,int? detail=null){
  using var q=Query(tx:tx);q.Parameters.AddWithValue("@id",id);if(detail.HasValue)q.Parameters.AddWithValue("@detail",detail);
  q.CommandText="SELECT d.*,sc.Adi __CustomerName,sm.Adi __MaterialName FROM dbo.IstasyonVardiyaDetay d WITH(UPDLOCK,HOLDLOCK) "+
   "LEFT JOIN dbo.Cariler sc ON d.CariId>0 AND sc.CariId=d.CariId AND sc.SirketKodu=@company LEFT JOIN dbo.Malzemeler sm ON sm.MalzemeId=d.MalzemeId AND sm.SirketKodu=@company "+
   "WHERE d.VardiyaId=@id"+(detail.HasValue?" AND d.Id=@detail":"") + $" AND {FuelScope(q,"d")} ORDER BY d.Id";return await SqlRowReader.Read(q,ct);}
}
