/*
 * Serves a quick-entry material lookup. After checking filter lengths, it runs every query in one
 * RepeatableRead transaction. It builds access-scope predicates for materials and stock lines,
 * verifies the warehouse, reads the category list, then reads up to 101 matching materials with
 * stock, price and barcode. It commits and returns an anonymous object of results.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal static class SqlRapidMaterialReader
{
    internal static async Task<object> Read(SqlConnection c,string company,CustomerAccess access,int timeout,string search,string category,string subcategory,string warehouse,CancellationToken ct)
    {
        // Each filter is capped at 100 characters; a longer value throws ArgumentException before
        // any database work.
        if(search.Length>100||category.Length>100||subcategory.Length>100||warehouse.Length>100)throw new ArgumentException("Hızlı giriş filtresi çok uzun.");
        // The transaction is disposed in finally, so if any step throws it is never committed.
        var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);
        try{
            var scopeReader=new SqlFinancialReportScope(c,t,access,timeout);
            // Both scope predicates come back as SQL text and are spliced in parentheses into the
            // queries below, for the aliases m and s.
            var scope=await scopeReader.Where("Malzemeler","m",ct,false);
            var stockScope=await scopeReader.Where("BelgeDetaylari","s",ct,false);
            // One parameter array is shared by every query; the access lists are passed as JSON
            // text.
            var args=new (string,object)[]{("@company",company),("@search",search.Trim()),("@category",category),("@sub",subcategory),("@warehouse",warehouse),("@codes",JsonSerializer.Serialize(access.Codes)),("@departments",JsonSerializer.Serialize(access.Departments)),("@types",JsonSerializer.Serialize(access.HiddenTypes))};
            // A non-empty warehouse must match exactly one row for the company; zero or several
            // rows deny access. An empty warehouse skips this check.
            if(warehouse!="" && (await SqlRowReader.Read(c,t,"SELECT ID FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND AmbarKodu=@warehouse",timeout,ct,args)).Count!=1)throw new ErpAccessDeniedException();
            // Categories leave out material types 4, 5 and 6. The material query leaves out only 5
            // and 6, and drops type 4 only when a category filter is set.
            var categories=await SqlRowReader.Read(c,t,"SELECT DISTINCT ISNULL(m.Kategorikodu,'') code,k.Adi name,ISNULL(m.AltKategorikodu,'') subcode,a.Adi subname FROM dbo.Malzemeler m JOIN dbo.MalzemeKategorileri k ON k.SirketKodu=m.SirketKodu AND k.Kategorikodu=m.Kategorikodu LEFT JOIN dbo.MalzemeAltKategoriler a ON a.SirketKodu=m.SirketKodu AND a.AltKategorikodu=m.AltKategorikodu WHERE ("+scope+") AND m.Aktif=1 AND m.Turu NOT IN(4,5,6) ORDER BY code,subcode",timeout,ct,args);
            // TOP(101) reads one row past the 100 shown so truncation can be detected. Stock sums
            // AnaMiktari times GirisCikisKodu for the chosen warehouse. Price rows are matched
            // against an empty customer, so only rows whose wildcard patterns match an empty
            // string apply. Search matches code plus name, or any company barcode.
            var rows=await SqlRowReader.Read(c,t,$"""
            SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,{MaterialLookupPresentation.Classification("m")},m.Brm1,m.Brm2,m.Brm2Carpan,m.Brm3,m.Brm3Carpan,m.Kdv,
             (SELECT SUM(s.AnaMiktari*s.GirisCikisKodu) FROM dbo.BelgeDetaylari s WHERE s.MalzemeId=m.MalzemeId AND s.AmbarKodu=@warehouse AND ({stockScope})) stock,
             (SELECT TOP(1) f.Fiyat FROM dbo.Fiyatlar f WHERE f.Turu=0 AND f.BaslangicTarihi<GETDATE() AND f.BitisTarihi>GETDATE() AND f.Aktif=1 AND f.MalzemeId=m.MalzemeId AND '' LIKE REPLACE(f.CariKodu,'*','%') AND '' LIKE REPLACE(f.CariGrupKodu,'*','%') AND '' LIKE REPLACE(f.CariAltGrupKodu,'*','%') ORDER BY f.CariKodu DESC,f.CariAltGrupKodu DESC,f.CariGrupKodu DESC) price,
             (SELECT MAX(b.Barkod) FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.BirimSira=1 AND (b.SirketKodu=@company OR b.SirketKodu IS NULL OR b.SirketKodu='')) barcode
            FROM dbo.Malzemeler m WHERE ({scope}) AND m.Aktif=1 AND m.Turu NOT IN(5,6)
             AND (@category='' OR (m.Turu<>4 AND m.Kategorikodu=@category)) AND (@sub='' OR m.AltKategorikodu=@sub)
             AND (@search='' OR CHARINDEX(@search,ISNULL(m.Kodu,'')+N' '+ISNULL(m.Adi,''))>0 OR EXISTS(SELECT 1 FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND (b.SirketKodu=@company OR b.SirketKodu IS NULL OR b.SirketKodu='') AND CHARINDEX(@search,ISNULL(b.Barkod,''))>0))
            ORDER BY m.Kodu,m.MalzemeId
            """,timeout,ct,args);
            await t.CommitAsync(ct);
            // Truncated is true only when the extra 101st row came back.
            bool trunc=rows.Count>100;
            // Numbers are written in invariant culture, and a missing or null stock, price or tax
            // rate becomes "0". Only unit sequences 1 to 3 are returned.
            return new{categories,truncated=trunc,count=rows.Count,substitute=false,results=rows.Select(r=>new{id=r["id"],code=r["code"],name=r["name"],category=r["category"],subcategory=r["subcategory"],brand=r["brand"],units=BrivoVel.Application.InvoiceUnits.Read(r).Where(u=>u.Sequence<=3).Select(u=>new{sequence=u.Sequence,name=u.Name,factor=u.Factor.ToString(CultureInfo.InvariantCulture)}),stock=Convert.ToString(r.GetValueOrDefault("stock")??0m,CultureInfo.InvariantCulture),price=Convert.ToString(r.GetValueOrDefault("price")??0m,CultureInfo.InvariantCulture),taxRate=Convert.ToString(r.GetValueOrDefault("Kdv")??0m,CultureInfo.InvariantCulture),barcode=r.GetValueOrDefault("barcode")}).Cast<object>().ToArray()};
        } finally {t.Dispose();}
    }
}
