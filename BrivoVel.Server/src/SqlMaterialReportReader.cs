/*
 * Builds the rows of a material report for a set of material ids within one company. Cards loads
 * the card fields in one scoped query and fails the whole request unless every id came back. Read
 * then walks those cards in order and runs barcode, picture, translation and price queries for
 * each material on the same connection. It passes the pieces to MaterialReportRules.Row. One byte
 * counter spans all materials, so images and translations together stay under 20 MB.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class SqlMaterialReportReader
{
 private readonly ErpDatabaseSettings settings;
 private readonly string company;
 public SqlMaterialReportReader(ErpDatabaseSettings settings, string company)
 { this.settings = settings; this.company = company; }
 internal async Task<List<Dictionary<string, object?>>> Cards(SqlConnection c, CustomerAccess access, int[] ids, CancellationToken ct)
 {
  using var command = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
  var intersection = MaterialService.Scope(command, access, "m");
  // Each id gets its own parameter (@material0, @material1 and so on), so the IN list holds
  // parameter names and never literal values.
  var parameters = ids.Select((id, i) => { var name = "@material" + i; command.Parameters.AddWithValue(name, id); return name; }).ToArray();
  command.Parameters.AddWithValue("@company", company);
  command.CommandText = $"SELECT {string.Join(',', MaterialReportRules.CardFields.Select(f => "m.[" + f + "]"))} FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {intersection} AND m.MalzemeId IN({string.Join(',', parameters)}) ORDER BY m.Kodu,m.MalzemeId";
  var rows = await MaterialService.Read(command, ct);
  // An id that is outside the access scope, in another company or missing returns no row, and that
  // fails the whole call. Duplicate ids also fail: [5,5] returns one row, and 1 is not 2.
  if (rows.Count != ids.Length) throw new ErpAccessDeniedException();
  return rows;
 }
 internal async Task<List<Dictionary<string,object?>>> Read(SqlConnection c,CustomerAccess access,int[] ids,Dictionary<string,object?> companySettings,DateTime date,CancellationToken ct)
 {
  var materials = await Cards(c,access,ids,ct); var result=new List<Dictionary<string,object?>>(); var bytes=0L;
  foreach(var material in materials)
  {
   var id=Convert.ToInt32(material["MalzemeId"]);
   var barcodes=await SqlRowReader.Read(c,null,"SELECT ID,BirimSira,Barkod FROM dbo.MalzemeBarkodlari WHERE MalzemeId=@id AND SirketKodu=@company AND BirimSira BETWEEN 1 AND 3 ORDER BY ID",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",company));
   // Keyed by unit slot 1 to 3. Rows arrive ordered by ID, so the barcode with the lowest ID in
   // each slot wins.
   var byUnit=barcodes.GroupBy(r=>Convert.ToInt32(r["BirimSira"])).ToDictionary(g=>g.Key,g=>Convert.ToString(g.First()["Barkod"]));
   var pictures=await new SqlMaterialCreationStore(settings,company).Pictures(c,null,id,ct);
   var picture=pictures.FirstOrDefault(); var first=(picture?.GetValueOrDefault("img1")) as byte[]; var second=(picture?.GetValueOrDefault("img2")) as byte[];
   // The total adds up across all cards, so 20 × 1024 × 1024 = 20,971,520 bytes is a limit for the
   // whole report, not for each material. Going over it throws with status 400.
   bytes += (first?.Length??0)+(second?.Length??0); if(bytes>20L*1024*1024) throw new CardRuleException("Raporun toplam görsel boyutu 20 MB sınırını aşıyor; daha az kart seçin.",400);
   var translations=await SqlRowReader.Read(c,null,"SELECT ID,UlkeKodu,CevirTxtDat FROM dbo.Languages WHERE SirketKodu=@company AND Module=1 AND Turu=1 AND SourceId=@id ORDER BY ID",settings.CommandTimeoutSeconds,ct,("@company",company),("@id",id));
   var languages=new Dictionary<string,string>(StringComparer.Ordinal);
   foreach(var translation in translations)
   {
    var code=Convert.ToString(translation["UlkeKodu"])??"";
    // Only listed language codes are kept, and the first row for each code (lowest ID) wins. A
    // null payload becomes an empty string; any other payload counts toward the same byte limit
    // and is decoded as UTF-8.
    if(MaterialReportRules.LanguageCodes.Contains(code)&&!languages.ContainsKey(code))
    { var bytesValue=translation["CevirTxtDat"] as byte[]; if(bytesValue is null) languages[code]=""; else { bytes+=bytesValue.Length; if(bytes>20L*1024*1024) throw new CardRuleException("Raporun görsel/çeviri boyutu sınırı aşıldı.",400); languages[code]=System.Text.Encoding.UTF8.GetString(bytesValue); } }
   }
   // Prices one unit for display on the given date.
   var quote=await new ErpPricingService(c,company,settings.CommandTimeoutSeconds).Quote(material,null,companySettings,"sales",date,1m,28,ct,ErpPricePurpose.Display);
   result.Add(MaterialReportRules.Row(material,quote.Price,byUnit,first,second,languages));
  }
  return result;
 }
}
