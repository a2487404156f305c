/*
 * Reads the tax office code table and applies one of three changes in one serializable
 * transaction: deleting a row by id, saving a caller-supplied list of rows, or importing rows from
 * kodlar.xml in the company's e-Beyanname folder. Mutate first rereads all rows under update locks
 * and compares their hash from Version with the version the caller sent, so stale edits fail with
 * 409. The authorize callback runs on the same transaction before the read and before each delete
 * or row write. Every write is logged in that transaction, and nothing is kept unless the whole
 * sequence reaches the commit.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Caching.Memory;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class TaxOfficeStore
{
    /// <summary>
    /// The connection must already be open, because Mutate begins its transaction on it. The scope
    /// value is used only in the version hash.
    /// </summary>
    SqlConnection connection; string company; int timeout; string scope;
    public TaxOfficeStore(SqlConnection connection,string company,int timeout,string scope){this.connection=connection;this.company=company;this.timeout=timeout;this.scope=scope;}
    /// <summary>
    /// With a transaction, UPDLOCK and HOLDLOCK keep the rows read locked until commit. Without
    /// one, it is a plain read. Ordering by Id keeps the row order, and so the hash, stable.
    /// </summary>
    internal Task<List<Dictionary<string,object?>>> Read(SqlTransaction? tx,CancellationToken ct)=>SqlRowReader.Read(connection,tx,"SELECT Id id,Kod,Adi,Il FROM dbo.VergiDairesiKodlari "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"ORDER BY Id",timeout,ct);
    /// <summary>
    /// Version is the hex SHA-256 of the JSON of scope, company and rows, so any change to a value,
    /// a row's presence, the company or the scope gives a new string.
    /// </summary>
    internal string Version(IEnumerable<Dictionary<string,object?>> rows)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new{scope,company,rows}))));
    internal async Task Mutate(string version,TaxOfficeChange[]? changes,int? deleteId,bool import,int user,string name,Func<SqlTransaction,string,Task> authorize,CancellationToken ct)
    {
        // Only the plain save path is checked. It rejects a null or empty list, null entries,
        // negative ids, and repeated positive ids. Id 0 means a new row, so [0,0,5] passes and
        // [5,5] fails.
        if(!import&&!deleteId.HasValue&&(changes==null||changes.Length==0||changes.Any(r=>r==null||r.Id<0)||changes.Where(r=>r.Id>0).GroupBy(r=>r.Id).Any(g=>g.Count()>1)))throw new ArgumentException("Kaydedilecek vergi dairesi satırları geçersiz.");
        // Serializable isolation stops the rows behind the version check from changing, or gaining
        // inserts, before commit.
        var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        try
        {
            await authorize(tx,"Oku");
            var rows=await Read(tx,ct);
            if(Version(rows)!=version)throw new CardRuleException("Vergi daireleri veya kullanıcı/şirket kapsamı değişti. Listeyi yenileyin.",409);
            if(deleteId.HasValue)
            {
                await authorize(tx,"Cikar");
                // The removed row's Kod and Adi are kept for the log details.
                var old=rows.SingleOrDefault(r=>Convert.ToInt32(r["id"])==deleteId.Value)??throw new CardRuleException("Vergi dairesi bulunamadı.",409);
                using var cmd=new SqlCommand("DELETE dbo.VergiDairesiKodlari WHERE Id=@id",connection,tx){CommandTimeout=timeout};cmd.Parameters.AddWithValue("@id",deleteId.Value);
                // Exactly one affected row counts as success. Anything else is treated as a
                // conflict.
                var d=await cmd.ExecuteNonQueryAsync(ct);if(d!=1)throw new CardRuleException("Vergi dairesi silinemedi.",409);
                await TaxOfficeBusinessLog(deleteId.Value,false,true,ErpBusinessLog.Card(old["Kod"],old["Adi"],null));
            }
            else
            {
                if(import){
                    // The local named company holds the settings rows, and the query parameter
                    // uses the field this.company.
                    var company=await SqlRowReader.Read(connection,tx,"SELECT TOP(1) EbynKlasoru FROM dbo.BeyannameAyarlari WITH(HOLDLOCK) WHERE SirketKodu=@company",timeout,ct,("@company",this.company));
                    var folder=company.FirstOrDefault()?.GetValueOrDefault("EbynKlasoru") as string;
                    if(string.IsNullOrWhiteSpace(folder))throw new CardRuleException("Aktif şirketin e-Beyanname klasörü tanımlı değil.",400);
                    // File access and XML errors become 400 errors. Any other exception from
                    // ReadXml propagates and the transaction is not committed.
                    try{using var source=File.OpenRead(Path.Combine(folder,"kodlar.xml"));changes=TaxOfficeRules.ReadXml(source);}
                    catch(IOException){throw new CardRuleException("Mevcut e-Beyanname klasöründeki kodlar.xml okunamadı. Sunucu erişimini kontrol edin.",400);}
                    catch(UnauthorizedAccessException){throw new CardRuleException("Sunucunun mevcut e-Beyanname klasörüne okuma erişimi yok.",400);}
                    catch(System.Xml.XmlException){throw new CardRuleException("kodlar.xml geçerli veya güvenli bir XML dosyası değil.",400);}}
                var schema=await SqlRecordSchema.Read(connection,tx,"VergiDairesiKodlari",timeout,ct);
                foreach(var change in changes!)
                {
                    Dictionary<string,object?>? current;
                    if(import)
                    {
                        // On import, incoming rows are matched by Kod instead of Id, and the
                        // lowest Id wins if a code repeats.
                        var existing=await SqlRowReader.Read(connection,tx,"SELECT TOP(1) Id id,Kod,Adi,Il FROM dbo.VergiDairesiKodlari WITH(UPDLOCK,HOLDLOCK) WHERE Kod=@code ORDER BY Id",timeout,ct,("@code",change.Kod??""));
                        current=existing.FirstOrDefault();
                    }else current=rows.SingleOrDefault(r=>Convert.ToInt32(r["id"])==change.Id);
                    // On import, a matched code gives that row's id and an unknown code gives 0,
                    // which inserts a row. Otherwise the caller's Id is used as is.
                    int id=import?current==null?0:Convert.ToInt32(current["id"]):change.Id;
                    // This only triggers on the save path, when a positive id is missing from the
                    // rows read under lock.
                    if(id>0&&current==null)throw new CardRuleException("Vergi dairesi silinmiş. Listeyi yenileyin.",409);
                    // The duplicate-code lookup runs only for new rows or changed codes, and
                    // excludes the row itself through Id<>@id.
                    if(!import&&(current==null||Convert.ToString(current["Kod"])!=(change.Kod??"")))
                    {
                        var dup=await SqlRowReader.Read(connection,tx,"SELECT TOP(1) Id FROM dbo.VergiDairesiKodlari WITH(UPDLOCK,HOLDLOCK) WHERE Kod=@code AND Id<>@id",timeout,ct,("@code",change.Kod??""),("@id",id));
                        if(dup.Count>0)throw new CardRuleException(change.Kod+" Kodlu Vergi Dairesi Kayıtlı Lütfen Değiştirin!",400);
                    }
                    await authorize(tx,id==0?"Ekle":"Duzenle");
                    var values=TaxOfficeRules.Values(change);SqlRecordSchema.Validate(schema,values,id==0);
                    // The id returned by Write, not the local id, is what gets logged.
                    var saved=await SqlRecordWriter.Write(connection,tx,"VergiDairesiKodlari","Id",id,values,timeout,ct);
                    await TaxOfficeBusinessLog(saved,id==0,false,null);
                }
            }
            // Commit happens only after every row succeeds. Any throw leaves the transaction
            // uncommitted, and the finally block disposes it.
            await tx.CommitAsync(ct);
        }finally{if(tx!=null)tx.Dispose();}
        // The label is Silme when delete is set, otherwise Ekleme or Düzeltme depending on add.
        // The log is written inside the same transaction.
        async Task TaxOfficeBusinessLog(int id,bool add,bool delete,string? details)=>await ErpBusinessLog.Write(connection,tx,timeout,company,user,name,48,2,id,"Vergi Dairesi Kodları · "+(delete?"Silme":add?"Ekleme":"Düzeltme"),add,ct,delete,null,details,null);
    }
}
