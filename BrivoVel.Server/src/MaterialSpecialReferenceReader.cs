/*
 * Returns up to 101 serial or variant rows for one material and company, optionally filtered by a
 * substring search, as id/code/name dictionaries.
 */
namespace BrivoVel.Server;

internal static class MaterialSpecialReferenceReader
{
    internal static Task<List<Dictionary<string, object?>>> Read(Microsoft.Data.SqlClient.SqlConnection c, Microsoft.Data.SqlClient.SqlTransaction? t, int timeout, string company, string target, int material, string search, CancellationToken ct) {
        // Only these two targets are accepted, so the SQL below is always one of two fixed texts.
        if (target is not ("serials" or "variants")) throw new ArgumentException("Seri/varyant seçim türü geçersiz.");
        // An empty search matches every row; otherwise CHARINDEX keeps rows containing the search
        // text, and variants reuse the barcode as both code and name.
        string sql = target == "variants" ?
            "SELECT TOP(101) Id id,Barkod code,Barkod name FROM dbo.MalzemeVaryantTablosu WHERE MalzemeId=@material AND SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,ISNULL(Barkod,N''))>0) ORDER BY Id" :
            "SELECT TOP(101) Id id,SeriNo code,CONCAT(SeriNo,N' · ',Adi) name FROM dbo.TeknikServisMalzemeler WHERE MalzemeId=@material AND SirketKodu=@company AND (@search=N'' OR CHARINDEX(@search,CONCAT(SeriNo,N' ',Adi,N' ',Kodu))>0) ORDER BY Id";
        // Values go in as parameters rather than being spliced into the SQL text.
        return SqlRowReader.Read(c, t, sql, timeout, ct,("@material",material),("@company",company),("@search",search));
    }
}
