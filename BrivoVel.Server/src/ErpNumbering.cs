/*
 * Lists the numbering templates visible to a user scope and advances their counters within the
 * caller's transaction. Read returns matching rows from both template tables, each with a preview
 * of its next number. Consume re-reads the chosen row under lock, checks that the preview still
 * holds and increments it. Both methods filter through the same scope parameters that Command
 * sets.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// UserId is 0 for templates not bound to a user.
/// </summary>
internal sealed record ErpNumberOption(int Id,string Mode,string Name,string Preview,int UserId);
internal static class ErpNumbering
{
 /// <summary>
 /// Dynamic rows come before standard ones, and within each table user-specific templates come
 /// first, then department-specific ones. A pattern that makes ErpNumberPattern.Next throw
 /// ArgumentException gets an empty preview instead of failing the whole list.
 /// </summary>
 internal static async Task<ErpNumberOption[]> Read(SqlConnection c,SqlTransaction tx,ErpNumberScope scope,CancellationToken ct,bool lockTemplates=false){var rows=new List<ErpNumberOption>();foreach(var mode in new[]{"dynamic","standard"}){using var q=Command(c,tx,scope);q.CommandText="SELECT ID,Aciklama,Onek,No,Uzunluk,KullaniciId FROM dbo."+Table(mode)+(lockTemplates?" WITH(UPDLOCK,HOLDLOCK)":"")+" WHERE SirketKodu=@company AND ModulNo=@module AND Islemtipi=@operation AND (KullaniciId=@user OR ISNULL(KullaniciId,0)=0) AND (BolumKodu=@department OR BolumKodu IS NULL OR BolumKodu IN('','-1')) ORDER BY CASE WHEN KullaniciId=@user THEN 0 ELSE 1 END,CASE WHEN BolumKodu=@department THEN 0 ELSE 1 END,ID";using var r=await q.ExecuteReaderAsync(ct);while(await r.ReadAsync(ct)){string preview;try{preview=ErpNumberPattern.Next(r.IsDBNull(2)?"":r.GetString(2),r.IsDBNull(3)?0:Convert.ToInt32(r[3]),r.IsDBNull(4)?0:Convert.ToInt32(r[4]));}catch(ArgumentException){preview="";}rows.Add(new ErpNumberOption(r.GetInt32(0),mode,r.IsDBNull(1)?"Şablon "+r.GetInt32(0):r.GetString(1),preview,r.IsDBNull(5)?0:Convert.ToInt32(r[5])));}}return rows.ToArray();}
 /// <summary>
 /// The locked select and the increment run in one transaction, so concurrent consumers of the same
 /// row serialize. If the preview was built from No=41 but the row now holds 42, the strings differ
 /// and a 409 results. An invalid pattern passes only when allowInvalidPreview is set and expected
 /// is empty.
 /// </summary>
 internal static async Task Consume(SqlConnection c,SqlTransaction tx,ErpNumberScope scope,string mode,int id,string expected,CancellationToken ct,bool allowInvalidPreview=false){if(mode=="manual")return;if(mode is not("dynamic"or"standard")||id<=0)throw new ArgumentException("Numara şablonu seçimi geçersiz.");using var q=Command(c,tx,scope);q.Parameters.Add("@id",SqlDbType.Int).Value=id;q.CommandText="SELECT Onek,No,Uzunluk FROM dbo."+Table(mode)+" WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company AND ModulNo=@module AND Islemtipi=@operation AND (KullaniciId=@user OR ISNULL(KullaniciId,0)=0) AND (BolumKodu=@department OR BolumKodu IS NULL OR BolumKodu IN('','-1'))";using(var r=await q.ExecuteReaderAsync(ct)){if(!await r.ReadAsync(ct))throw new ErpAccessDeniedException();string actual;try{actual=ErpNumberPattern.Next(r.IsDBNull(0)?"":r.GetString(0),r.IsDBNull(1)?0:Convert.ToInt32(r[1]),r.IsDBNull(2)?0:Convert.ToInt32(r[2]));}catch(ArgumentException)when(allowInvalidPreview&&expected==string.Empty){actual=string.Empty;}if(actual!=expected)throw new CardRuleException("Numara başka bir oturumda kullanıldı veya değiştirildi. Numara şablonundan güncel numarayı alın.",409);}q.CommandText="UPDATE dbo."+Table(mode)+" SET No=ISNULL(No,0)+1 WHERE ID=@id";await q.ExecuteNonQueryAsync(ct);}
 /// <summary>
 /// Any mode other than "dynamic" maps to the standard table.
 /// </summary>
 static string Table(string mode)=>mode=="dynamic"?"NumaraSablonuDinamik":"NumaraSablonu";
 static SqlCommand Command(SqlConnection c,SqlTransaction t,ErpNumberScope s){var q=new SqlCommand{Connection=c,Transaction=t};q.Parameters.Add("@company",SqlDbType.NVarChar,100).Value=s.Company;q.Parameters.Add("@user",SqlDbType.Int).Value=s.UserId;q.Parameters.Add("@department",SqlDbType.NVarChar,100).Value=s.Department;q.Parameters.Add("@module",SqlDbType.Int).Value=s.Module;q.Parameters.Add("@operation",SqlDbType.Int).Value=s.Operation;return q;}
}
