/*
 * Reads the serial-number movements of one material, either as one row per serial record or as
 * in/out totals per serial, and Columns supplies the matching column layouts. Read binds its
 * parameters first and lets MaterialService add scope fragments to the same command. It then picks
 * one of two queries by the totals flag. Both queries fetch one row past the 100,000 limit, so a
 * result that is too large is rejected rather than cut short.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class SqlMaterialSerialReader
{
 private readonly ErpDatabaseSettings settings;
 public SqlMaterialSerialReader(ErpDatabaseSettings settings){this.settings=settings;}
 internal static MaterialColumn[] Columns(bool totals)
 {
  // Numeric columns are always visible at width 100.
  MaterialColumn Number(string key,string title)=>new(key,title,100,true,"number");
  // The totals layout has 7 columns and the detail layout has 20. MalzemeSeriId is hidden in both,
  // and MalzemeId is hidden in the detail layout. Keys follow the column aliases of the matching
  // query in Read.
  return totals?new[]{C("MalzemeSeriId","MalzemeSeriId",100,false),C("SeriNo","Seri No"),C("SeriNo2","Seri No 2"),C("SeriNo3","Seri No 3"),Number("Giris","Giriş"),Number("Cikis","Çıkış"),Number("Stok","Stok")}:new[]{C("MalzemeSeriId","MalzemeSeriId",100,false),C("MalzemeId","MalzemeId",100,false),C("AmbarKodu","Ambar Kodu"),C("AmbarAdi","Ambar Adı"),C("SeriNo","Seri No"),C("SeriNo2","Seri No 2"),C("SeriNo3","Seri No 3"),C("MalzemeKodu","Malzeme Kodu"),C("MalzemeAdi","Malzeme Adı",260),Number("Miktar","Miktar"),Number("Giren","Giren"),Number("Cikan","Çıkan"),C("Brm","Brm"),C("BelgeNo","Belge No"),new("BelgeTarihi","Belge Tarihi",150,true,"date"),C("BelgeTuru","Belge Türü",250),C("CariAdi","Cari Adı",250),C("CariKodu","Cari Kodu"),Number("GirisCikisKodu","Giriş Çıkış Kodu"),new("Gecerli","Geçerli",100,false,"boolean")};
 }
 internal async Task<List<Dictionary<string,object?>>> Read(SqlConnection c,string company,CustomerAccess access,CustomerAccess? customers,int material,bool totals,int serialId,string? warehouse,bool hideCancelled,CancellationToken ct)
 {
  // A null warehouse becomes an empty string, which the totals query reads as no warehouse filter.
  // The detail query does not use this parameter.
  using var q=new SqlCommand{Connection=c,CommandTimeout=settings.CommandTimeoutSeconds}; q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@material",material);q.Parameters.AddWithValue("@serial",serialId);q.Parameters.AddWithValue("@warehouse",warehouse??"");
  var movementScope=MaterialService.MovementScope(q,access);
  // For restricted access, serial rows with no matching document line pass, and all other rows
  // must meet the movement scope.
  var scope="s.SirketKodu=@company AND s.MalzemeId=@material"+(access.Unrestricted?"":" AND (h.ID IS NULL OR "+movementScope+")");
  // Serial records for this company are joined, and so are records with no company (null or
  // empty).
  var serialJoin="LEFT JOIN dbo.TeknikServisMalzemeler ts ON ts.Id=s.MalzemeSeriId AND (ts.SirketKodu=@company OR ts.SirketKodu IS NULL OR ts.SirketKodu=N'')";
  // Lines with in/out code 0 are left out at both the line and the serial level, while NULL codes
  // stay. Stok is the net count: a serial with two entries (+1) and one exit (−1) gives Giris 2,
  // Cikis 1, Stok 1.
  if(totals)q.CommandText=$"SELECT TOP(100001) COALESCE(s.MalzemeSeriId,0) MalzemeSeriId,COALESCE(ts.SeriNo,N'') SeriNo,COALESCE(ts.SeriNo2,N'') SeriNo2,COALESCE(ts.SeriNo3,N'') SeriNo3,SUM(CASE WHEN s.GirisCikisKodu=1 THEN 1 ELSE 0 END) Giris,SUM(CASE WHEN s.GirisCikisKodu=-1 THEN 1 ELSE 0 END) Cikis,SUM(CASE WHEN s.GirisCikisKodu=1 THEN 1 WHEN s.GirisCikisKodu=-1 THEN -1 ELSE 0 END) Stok FROM dbo.BelgeDetaySeriler s JOIN dbo.BelgeDetaylari h ON h.ID=s.BelgeDetayId AND h.SirketKodu=@company AND (h.GirisCikisKodu<>0 OR h.GirisCikisKodu IS NULL) {serialJoin} WHERE {scope} AND (s.GirisCikisKodu<>0 OR s.GirisCikisKodu IS NULL) AND (@warehouse=N'' OR s.AmbarKodu=@warehouse) GROUP BY s.MalzemeSeriId,ts.SeriNo,ts.SeriNo2,ts.SeriNo3 ORDER BY COALESCE(ts.SeriNo,N''),s.MalzemeSeriId";
  else
  {
   // Without a customer scope, these typed empty placeholders keep CariAdi and CariKodu in the
   // result.
   var customerJoin="";var customerCode="CAST(N'' AS nvarchar(100))";var customerName="CAST(N'' AS nvarchar(250))";
   if(customers is not null)
   {
    var customerScope=MaterialService.Scope(q,customers,"cr");
    // Hidden customer types are excluded, but customers with no type still pass.
    if(customers.HiddenTypes.Count>0)
    { var parameters=customers.HiddenTypes.Select((value,index)=>{var parameter="@hiddenCustomerType"+index;q.Parameters.AddWithValue(parameter,value);return parameter;}); customerScope+=" AND (cr.Turu IS NULL OR cr.Turu NOT IN("+string.Join(',',parameters)+"))"; }
    // This is a LEFT JOIN, so a customer outside the scope does not drop the row; it only leaves
    // the customer columns empty. The customer is taken from the line and falls back to the
    // document header.
    customerJoin="LEFT JOIN dbo.Cariler cr ON cr.CariId=COALESCE(h.CariHesapId,b.CariId) AND cr.SirketKodu=@company AND "+customerScope;
    customerCode="COALESCE(cr.Kodu,N'')";
    customerName="COALESCE(cr.Adi,N'')";
   }
   // BelgeNo comes from the Belgeler record when one matches (its BelgeNo, or No when BelgeNo is
   // empty); otherwise it is the MalzemeFisleri number. @serial=0 means all serials, and Gecerli
   // is true only when a document line was matched.
   q.CommandText=$"SELECT TOP(100001) s.Id id,s.MalzemeSeriId,s.MalzemeId,s.AmbarKodu,COALESCE(w.Adi,N'') AmbarAdi,COALESCE(ts.SeriNo,N'') SeriNo,COALESCE(ts.SeriNo2,N'') SeriNo2,COALESCE(ts.SeriNo3,N'') SeriNo3,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,1 Miktar,CASE WHEN h.ID IS NOT NULL AND s.GirisCikisKodu=1 THEN 1 ELSE 0 END Giren,CASE WHEN h.ID IS NOT NULL AND s.GirisCikisKodu=-1 THEN 1 ELSE 0 END Cikan,COALESCE(h.Brm,N'') Brm,CASE WHEN b.BelgeId IS NOT NULL THEN COALESCE(NULLIF(b.BelgeNo,N''),b.No) ELSE COALESCE(f.No,N'') END BelgeNo,h.Tarih BelgeTarihi,h.Turu BelgeTuruKodu,{customerName} CariAdi,{customerCode} CariKodu,s.GirisCikisKodu,CAST(CASE WHEN h.ID IS NULL THEN 0 ELSE 1 END AS bit) Gecerli FROM dbo.BelgeDetaySeriler s JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@company LEFT JOIN dbo.BelgeDetaylari h ON h.ID=s.BelgeDetayId AND h.SirketKodu=@company AND (h.GirisCikisKodu<>0 OR h.GirisCikisKodu IS NULL) {serialJoin} LEFT JOIN dbo.Belgeler b ON b.BelgeId=s.BelgeId AND b.SirketKodu=@company LEFT JOIN dbo.MalzemeFisleri f ON f.Id=s.BelgeId AND f.SirketKodu=@company {customerJoin} LEFT JOIN dbo.MalzemeAmbarlari w ON w.AmbarKodu=s.AmbarKodu AND w.SirketKodu=@company WHERE {scope} AND (@serial=0 OR s.MalzemeSeriId=@serial) {(hideCancelled?"AND (s.GirisCikisKodu<>0 OR s.GirisCikisKodu IS NULL)":"")} ORDER BY h.Tarih,s.Id";
  }
  // Exactly 100,000 rows are still returned. A 100,001st row raises status 409 instead of
  // returning a partial list.
  var rows=await MaterialService.Read(q,ct);if(rows.Count>100000)throw new CardRuleException("Seri raporu 100.000 satır sınırını aşıyor; kısmi sonuç gösterilmedi.",409);return rows;
 }
 /// <summary>
 /// Text columns default to width 150 and are visible.
 /// </summary>
 internal static MaterialColumn C(string key,string title,int width=150,bool visible=true)=>new(key,title,width,visible,"text");
}
