/*
 * Stores one company's visual price lists in dbo.FiyatListesiGorsel and keeps each replaced file
 * in dbo.FiyatListesiGorselGecmisi. Every query goes through Read or Execute, which always bind
 * @company, so all reads and writes are limited to the company given to the constructor. Details
 * hands out a version hash of the row, including a SHA-256 of its current file, and Save and
 * Delete demand that hash back, answering 409 if the row changed in between. Save and Delete run
 * in serializable transactions, take update locks on what they check, and write a business log
 * entry before committing.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server; internal sealed class VisualPriceListStore(SqlConnection connection,string company,int actor,string actorName,int timeout){const string Header="Id id, Adi name, GuncelDosyaTipi kind, GuncelDosyaUzantisi extension,\r\nEklemeZamani created, EkleyenKullanici createdBy, SonGuncellemeZamani updated, GuncelleyenKullanici updatedBy",History="h.Id id, h.EklemeZamani created, h.EkleyenKullanici createdBy, h.DosyaTipi kind,\r\nh.DosyaUzantisi extension, h.YururluktenKalkmaZamani retired, h.YururluktenKaldiran retiredBy";readonly string author=actorName+" · Web App";internal async Task<List<Dictionary<string,object?>>> List(CancellationToken ct){var rows=await Read(null,"SELECT "+Header+" FROM dbo.FiyatListesiGorsel WHERE SirketKodu=@company ORDER BY Adi,Id",ct);foreach(var r in rows)r["document"]=string.IsNullOrWhiteSpace((string?)r["kind"])&&string.IsNullOrWhiteSpace((string?)r["extension"])?"Yok":"Var";return rows;}
/// <summary>
/// Repeatable-read keeps the row and its history consistent with each other. The version is
/// computed while fileHash is still in the row, so it tracks the file contents, and the hash itself
/// is then removed before the row is returned.
/// </summary>
internal async Task<object> Details(int id,CancellationToken ct){using var tx=connection.BeginTransaction(IsolationLevel.RepeatableRead);var row=await Find(tx,id,false,ct);var versions=await Read(tx,"SELECT "+History+@"
FROM dbo.FiyatListesiGorselGecmisi h
WHERE h.FiyatListesiId=@id
ORDER BY h.YururluktenKalkmaZamani DESC,h.Id DESC",ct,("@id",id));var version=Version(row);row.Remove("fileHash");await tx.CommitAsync(ct);return new{row,version,previous=versions};}
/// <summary>
/// Without a revision, the current file is returned. With one, the history row is joined to its
/// parent, so a revision id that belongs to another list or company finds nothing. No row, null
/// bytes or an empty array all end in a 404.
/// </summary>
internal async Task<(byte[] Bytes,string Extension)>File(int id,int?revision,CancellationToken ct){var rows=revision.HasValue?
await Read(null,@"SELECT h.Dosya bytes,h.DosyaUzantisi extension
FROM dbo.FiyatListesiGorselGecmisi h JOIN dbo.FiyatListesiGorsel p ON p.Id=h.FiyatListesiId
WHERE p.Id=@id AND p.SirketKodu=@company AND h.Id=@revision",ct,("@id",id),("@revision",revision.Value)):
await Read(null,@"SELECT GuncelDosya bytes,GuncelDosyaUzantisi extension
FROM dbo.FiyatListesiGorsel WHERE Id=@id AND SirketKodu=@company",ct,("@id",id));var row=rows.SingleOrDefault();if(row?["bytes"] is not byte[] content||content.Length<=0)throw new CardRuleException("Belge bulunamadı.",404);return(content,(string)row["extension"]!);}
/// <summary>
/// Id 0 inserts a new record and a positive id updates one after its version check. Sending a file
/// for a record that already has one needs replace set to true. The UPDLOCK/HOLDLOCK name probe
/// keeps a concurrent save from taking the same name before this transaction commits.
/// </summary>
internal async Task<int> Save(int id,string name,string version,bool replace,VisualPriceDocument? file,CancellationToken ct){using var tx=connection.BeginTransaction(IsolationLevel.Serializable);Dictionary<string,object?>? old=null;if(id>0){old=await Find(tx,id,true,ct);RequireVersion(old,version);if(file is not null&&(bool)old["hasFile"]!&&!replace)throw new CardRuleException("Önce güncel belgenin geçmişe alınmasını onaylayın.",409);}var duplicate=await Read(tx,@"SELECT TOP (1) Id FROM dbo.FiyatListesiGorsel WITH(UPDLOCK,HOLDLOCK)
WHERE SirketKodu=@company AND Adi=@name AND Id<>@id",ct,("@name",name),("@id",id));if(duplicate.Count>0)throw new CardRuleException("Bu adla bir görsel fiyat listesi zaten kayıtlı.",409);
// One timestamp serves as both the retirement time of the archived file and the new update time,
// so the two records agree.
var now=DateTime.Now;
// The current file must be copied into history before SqlRecordWriter overwrites GuncelDosya. The
// archived entry takes the last update time (or the creation time) and the last updater (or the
// creator) as its own author.
if(id>0&&file is not null&&(bool)old!["hasFile"]!){await Execute(tx,@"INSERT dbo.FiyatListesiGorselGecmisi
    (FiyatListesiId,EklemeZamani,EkleyenKullanici,DosyaTipi,DosyaUzantisi,Dosya,YururluktenKalkmaZamani,YururluktenKaldiran)
SELECT Id,COALESCE(SonGuncellemeZamani,EklemeZamani),@previousAuthor,
    GuncelDosyaTipi,GuncelDosyaUzantisi,GuncelDosya,@now,@author
FROM dbo.FiyatListesiGorsel WHERE Id=@id AND SirketKodu=@company",ct,("@id",id),("@now",now),("@author",author),("@previousAuthor",string.IsNullOrWhiteSpace((string?)old["updatedBy"])?old["createdBy"]:old["updatedBy"]));}
// Company and creation fields are set only on insert, so an update never changes who created the
// record or when.
var values=new Dictionary<string,object?>{["Adi"]=name,["SonGuncellemeZamani"]=now,["GuncelleyenKullanici"]=author};if(id==0){values["SirketKodu"]=company;values["EklemeZamani"]=now;values["EkleyenKullanici"]=author;}
// File columns are written only when a file is sent, so a save that only renames keeps the current
// file.
if(file is not null){values["GuncelDosya"]=file.Bytes;values["GuncelDosyaUzantisi"]=file.Extension;values["GuncelDosyaTipi"]=file.Kind;}
// The id returned by SqlRecordWriter is used both for the log entry and as the result, and id==0
// marks the entry as an insert.
var saved=await SqlRecordWriter.Write(connection,tx,"FiyatListesiGorsel","Id",id,values,timeout,ct);await ErpBusinessLog.Write(connection,tx,timeout,company,actor,actorName,2,18,saved,"Görsel Fiyat Listesi",id==0,ct,card:ErpBusinessLog.Card(null,name,null));await tx.CommitAsync(ct);return saved;}
/// <summary>
/// Besides the row version, the caller sends the history count it saw, so a revision added since
/// then also blocks the delete.
/// </summary>
internal async Task Delete(int id,string version,int historyCount,CancellationToken ct){using var tx=connection.BeginTransaction(IsolationLevel.Serializable);var row=await Find(tx,id,true,ct);RequireVersion(row,version);
var count=(int)(await Read(tx,"SELECT COUNT(*) count FROM dbo.FiyatListesiGorselGecmisi WITH(UPDLOCK,HOLDLOCK) WHERE FiyatListesiId=@id",ct,("@id",id))).Single()["count"]!;
if(count!=historyCount)throw new CardRuleException("Belge geçmişi değişti. Listeyi yenileyin.",409);
// History rows are deleted before the parent row in the same batch.
await Execute(tx,"DELETE dbo.FiyatListesiGorselGecmisi WHERE FiyatListesiId=@id;\r\nDELETE dbo.FiyatListesiGorsel WHERE Id=@id AND SirketKodu=@company;",ct,("@id",id));
// The name is taken from the row read before the delete, because the record no longer exists at
// this point.
await ErpBusinessLog.Write(connection,tx,timeout,company,actor,actorName,2,18,id,"Görsel Fiyat Listesi Silme",false,ct,deleted:true,card:ErpBusinessLog.Card(null,row["name"],null));await tx.CommitAsync(ct);}
/// <summary>
/// SQL Server computes hasFile and the file hash, so the version reflects the file without loading
/// its bytes. When locked is set, UPDLOCK/HOLDLOCK holds the row until the transaction ends. A
/// missing row, or one from another company, gives a 404.
/// </summary>
async Task<Dictionary<string,object?>>Find(SqlTransaction?tx,int id,bool locked,CancellationToken ct)=>(await Read(tx,$@"SELECT {Header},CAST(CASE WHEN DATALENGTH(GuncelDosya)>0 THEN 1 ELSE 0 END AS bit) hasFile,
    HASHBYTES('SHA2_256',CONVERT(varbinary(max),GuncelDosya)) fileHash
FROM dbo.FiyatListesiGorsel {(locked?"WITH(UPDLOCK,HOLDLOCK)":"")}
WHERE Id=@id AND SirketKodu=@company",ct,("@id",id))).SingleOrDefault()??throw new CardRuleException("Görsel fiyat listesi bulunamadı.",404);
/// <summary>
/// The version is the hex SHA-256 of the JSON form of the whole row dictionary. Any change to a
/// column, such as a new update time or a different file hash, yields a different string.
/// </summary>
static string Version(Dictionary<string,object?>row)=>Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row)));static void RequireVersion(Dictionary<string,object?>row,string expected){if(Version(row)!=expected)throw new CardRuleException("Kayıt değişti. Listeyi yenileyip kartı yeniden açın.",409);}
Task<List<Dictionary<string,object?>>>Read(SqlTransaction? tx,string sql,CancellationToken ct,params(string name,object? value)[]parameters)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,[("@company",company),..parameters]);
/// <summary>
/// Null values are sent as DBNull.Value, because ADO.NET treats a plain null parameter value as not
/// supplied.
/// </summary>
async Task Execute(SqlTransaction tx,string sql,CancellationToken ct,params(string name,object?value)[]parameters){using var command=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};command.Parameters.AddWithValue("@company",company);foreach(var(name,value)in parameters)command.Parameters.AddWithValue(name,value??DBNull.Value);await command.ExecuteNonQueryAsync(ct);}}
