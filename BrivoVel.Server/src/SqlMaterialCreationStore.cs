/*
 * Reads and writes the rows needed to create a material by copying an existing one, always scoped
 * to the company given at construction and using the configured command timeout. It finds a free
 * copy code, checks code and name duplicates, and reads the source's pictures, catalog/HTML
 * payload and active prices. Version reduces rows to a fingerprint, and the Insert methods write
 * the new material and picture rows. Lock hints are added when a transaction is supplied, or
 * always for Codes and Names, so rows read inside a transaction stay locked until it ends.
 */
using System.Collections;
using System.Globalization;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Runtime.CompilerServices;

namespace BrivoVel.Server;

internal sealed class SqlMaterialCreationStore(ErpDatabaseSettings settings, string company)
{
    /// <summary>
    /// Tries suffixes 1 to 10000 through MaterialCreationRules.CopyCandidate and returns the first
    /// candidate with no matching code. It returns null when a candidate comes back null or all
    /// 10000 are taken. The lookup runs without a transaction.
    /// </summary>
    internal async Task<string?>CopyCode(SqlConnection c, string code, CancellationToken ct)
    {for(var i=1;i<=10000;i++){var candidate=MaterialCreationRules.CopyCandidate(code,i);if(candidate is null)return null;if((await Codes(c, null,candidate,ct)).Count==0)return candidate;}return null;}
    /// <summary>
    /// UPDLOCK with HOLDLOCK keeps the looked-up code range locked for the supplied transaction, so
    /// a concurrent insert of the same code waits.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Codes(SqlConnection c, SqlTransaction? t, string code,CancellationToken ct)=>
        SqlRowReader.Read(c, t, "SELECT MalzemeId FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@value", settings.CommandTimeoutSeconds, ct,("@company",company),("@value",code));
    internal Task<List<Dictionary<string, object?>>> Names(SqlConnection c, SqlTransaction? t, string name,CancellationToken ct)=>
        SqlRowReader.Read(c, t, "SELECT MalzemeId FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Adi=@value ORDER BY MalzemeId", settings.CommandTimeoutSeconds, ct,("@company",company),("@value",name));
    /// <summary>
    /// Also matches pictures whose company is null or empty, not just the current company.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Pictures(SqlConnection c, SqlTransaction? t, int source,CancellationToken ct)=>
        SqlRowReader.Read(c, t, "SELECT ID,img1,img2 FROM dbo.MalzemeResimleri "+(t is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE MalzemeId=@id AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu=N'') ORDER BY ID", settings.CommandTimeoutSeconds, ct,("@id",source),("@company",company));
    /// <summary>
    /// Single throws unless exactly one material matches both id and company.
    /// </summary>
    internal async Task<Dictionary<string, object?>>Payload(SqlConnection c,SqlTransaction? t,int source,CancellationToken ct){var rows=await SqlRowReader.Read(c,t,"SELECT Katalog,EticaretHtmlAciklama FROM dbo.Malzemeler "+(t is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE MalzemeId=@id AND SirketKodu=@company",settings.CommandTimeoutSeconds,ct,("@id",source),("@company",company));return rows.Single();}
    /// <summary>
    /// Only active prices whose currency still exists in Dovizturleri are returned.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Prices(SqlConnection c, SqlTransaction? t, int source,CancellationToken ct)=>
        SqlRowReader.Read(c, t, "SELECT f.* FROM dbo.Fiyatlar f "+(t is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE f.MalzemeId=@id AND f.SirketKodu=@company AND f.Aktif=1 AND EXISTS(SELECT 1 FROM dbo.Dovizturleri d WHERE d.DovizTuru=f.DovizTuru) ORDER BY f.ID", settings.CommandTimeoutSeconds, ct,("@id",source),("@company",company));
    /// <summary>
    /// Keys combine row index and column, e.g. "0:Fiyat", so row order changes the result. Byte
    /// arrays become SHA-256 hex, DateTime uses round-trip "O" format, and null becomes "".
    /// </summary>
    internal static string Version(IEnumerable<Dictionary<string, object?>> rows)=>MaterialCardRules.Fingerprint(rows.SelectMany((r,i)=>r.Select(p=>KeyValuePair.Create($"{i}:{p.Key}",p.Value is byte[] b?Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(b)):Convert.ToString(p.Value is DateTime d?d.ToString("O",CultureInfo.InvariantCulture):p.Value,CultureInfo.InvariantCulture)??"")))
        .ToDictionary(p=>p.Key,p=>p.Value));
    internal Task<int> Insert(SqlConnection c, SqlTransaction t, IReadOnlyDictionary<string,object?> values,CancellationToken ct)=>SqlRecordWriter.Write(c,t,"Malzemeler","MalzemeId",0,values,settings.CommandTimeoutSeconds,ct);
    /// <summary>
    /// A null picture still inserts a row, with img1 and img2 null.
    /// </summary>
    internal Task<int> InsertPicture(SqlConnection c, SqlTransaction t, int material, Dictionary<string, object?>? picture,CancellationToken ct)=>
        SqlRecordWriter.Write(c,t,"MalzemeResimleri","ID",0,new Dictionary<string, object?>{["MalzemeId"]=material,["SirketKodu"]=company,["img1"]=picture?.GetValueOrDefault("img1"),["img2"]=picture?.GetValueOrDefault("img2")},settings.CommandTimeoutSeconds,ct);
}
