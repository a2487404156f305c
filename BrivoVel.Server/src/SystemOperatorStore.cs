/*
 * Keeps a company's operator authorization codes and module locks, and writes an audit log entry
 * for each change. Every write opens its own serializable transaction and calls the caller's
 * authorize callback before reading anything. It then re-reads the target rows under update locks,
 * checks the client's row version, writes, audits and commits, all in that order. Any exception
 * leaves the transaction uncommitted, so the `using` disposal rolls it back together with its
 * audit rows.
 */
namespace BrivoVel.Server;

using System.Runtime.CompilerServices;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed class SystemOperatorStore(SqlConnection c, string company, int timeout, string logDatabase)
{
    /// <summary>
    /// Shared by every method: an already opened connection, the company code that scopes module
    /// locks, the command timeout in seconds, and the database name that holds the Log table.
    /// </summary>
    SqlConnection connection=c; string company=company; int timeout=timeout; string logDatabase=logDatabase;

    internal Task<List<Dictionary<string,object?>>> List(bool codes,SqlTransaction?tx,CancellationToken ct)=>SqlRowReader.Read(connection,tx,
        codes?"SELECT Id id,Kodu,Aciklama FROM dbo.YetkiKodlari "+(tx is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" ORDER BY Id":
              "SELECT Id id,KitlenenModul,KitleyenKullaniciId,KitleyenKullaniciAdiSoyadi,KitlenmeZamani,SirketKodu,Baslangic,Bitis FROM dbo.ModulKitleme "+(tx is null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE SirketKodu=@company ORDER BY Id",timeout,ct,
        ("@company",company));

    /// <summary>
    /// A mismatch means another user changed the row after this client listed it, so the call fails
    /// with 409 and the list must be reloaded.
    /// </summary>
    internal static void Version(Dictionary<string,object?>row,string expected){if(CardRecordValues.Version(row)!=expected)throw new CardRuleException("Kayıt değişti. Listeyi yenileyin.",409);}

    internal async Task SaveCodes(OperatorCodeSave input,int user,string name,Func<SqlTransaction,Task>authorize,CancellationToken ct)
    {
        // Id 0 marks a new code and positive ids mark edits. Negative ids, or the same positive id
        // twice, reject the whole list before any transaction starts.
        if(input.Rows is null ||input.Rows.Any(r=>r.Id<0)||input.Rows.Where(r=>r.Id>0).GroupBy(r=>r.Id).Any(g=>g.Count()>1))throw new ArgumentException("Yetki kodu listesi geçersiz.");
        using var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        await authorize(tx);var rows=await List(true,tx,ct);var schema=await SqlRecordSchema.Read(connection,tx,"YetkiKodlari",timeout,ct);
        // An edited row whose id is no longer in the locked list was deleted by someone else. It
        // fails with 409 before its version is compared.
        foreach(var row in input.Rows){var previous=rows.SingleOrDefault(r=>Convert.ToInt32(r["id"])==row.Id);if(row.Id>0){if(previous is null)throw new CardRuleException("Yetki kodu silinmiş. Listeyi yenileyin.",409);Version(previous,row.Version);}
            var sql=row.Id==0?"SELECT TOP(1) Kodu FROM dbo.YetkiKodlari WITH(UPDLOCK,HOLDLOCK) WHERE Kodu=@code":"SELECT TOP(1) Id FROM dbo.YetkiKodlari WITH(UPDLOCK,HOLDLOCK) WHERE Kodu=@code AND Id<>@id";
            // The uniqueness query runs only for new rows or changed codes. For edits it excludes
            // the row's own id, so a row may keep its own code.
            if((row.Id==0||Convert.ToString(previous?["Kodu"])!=row.Kodu)&&(await SqlRowReader.Read(connection,tx,sql,timeout,ct,("@code",row.Kodu),("@id",row.Id))).Count>0)throw new CardRuleException(row.Kodu+" kodlu Yetki Kodu zaten kayıtlı. Kodunu değiştirin.",400);
            var values=new Dictionary<string,object?>{["Kodu"]=row.Kodu,["Aciklama"]=row.Aciklama};SqlRecordSchema.Validate(schema,values,row.Id==0);
            // Each row is written and audited inside the same transaction. A later failing row
            // undoes the earlier ones because the commit below is never reached.
            var id=await SqlRecordWriter.Write(connection,tx,"YetkiKodlari","Id",row.Id,values,timeout,ct);await Audit(tx,true,id,user,name,"Yetki kodu kaydet",row.Id==0,false,ct);
        }await tx.CommitAsync(ct);
    }

    internal async Task<int> AddLock(OperatorLockSave input,int user,string name,Func<SqlTransaction,Task>authorize,CancellationToken ct)
    {var dates=SystemOperatorRules.LockDates(input.Module,input.From,input.To);using var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);await authorize(tx);
        var values=new Dictionary<string,object?>{["KitlenenModul"]=input.Module,["KitleyenKullaniciId"]=user,["KitleyenKullaniciAdiSoyadi"]=name+" · Web App",["KitlenmeZamani"]=DateTime.Now,["SirketKodu"]=company,["Baslangic"]=dates.Item1,["Bitis"]=dates.Item2};
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,"ModulKitleme",timeout,ct),values,true);
        // Id 0 makes the writer insert. The new id is audited as an addition and returned to the
        // caller.
        var id=await SqlRecordWriter.Write(connection,tx,"ModulKitleme","Id",0,values,timeout,ct);await Audit(tx,false,id,user,name,"Modül kilitle",true,false,ct);await tx.CommitAsync(ct);return id;}

    internal async Task Delete(bool codes,OperatorCommand input,int user,string name,Func<SqlTransaction,Task>authorize,CancellationToken ct)
    {if(input.Id<=0)throw new ArgumentException("Önce kayıt seçin.");using var tx=connection.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // The row is looked up in the locked list, not by a direct query. A lock row belonging to
        // another company is therefore not found and gives 409.
        await authorize(tx);var row=(await List(codes,tx,ct)).SingleOrDefault(r=>Convert.ToInt32(r["id"])==input.Id)??throw new CardRuleException("Kayıt bulunamadı. Listeyi yenileyin.",409);Version(row,input.Version);
        using var q=new SqlCommand(codes?"DELETE dbo.YetkiKodlari WHERE Id=@id":"DELETE dbo.ModulKitleme WHERE Id=@id AND SirketKodu=@company",connection,tx){CommandTimeout=timeout};
        q.Parameters.AddWithValue("@id",input.Id);q.Parameters.AddWithValue("@company",company);
        // Any affected-row count other than 1 fails with 409 and leaves the transaction
        // uncommitted, so the delete is rolled back.
        if(await q.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Kayıt silinemedi.",409);await Audit(tx,codes,input.Id,user,name,codes?"Yetki kodu sil":"Modül kilidi sil",false,true,ct);await tx.CommitAsync(ct);
    }

    async Task Audit(SqlTransaction tx,bool codes,int id,int user,string name,string text,bool add,bool delete,CancellationToken ct)
    {var log="["+logDatabase.Replace("]","]]")+"].dbo.Log";using var q=new SqlCommand("INSERT "+log+"(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@date,@text,@text,@user,@name,99,@program,@id,@company,@add,@edit,@delete)",connection,tx){CommandTimeout=timeout};
        // Header and Details get the same text. The edit flag is set only when the change is
        // neither an add nor a delete. ProgramNo is 14 for authorization codes and 10 for module
        // locks.
        foreach(var(k,v)in new (string,object)[]{("@date",DateTime.Now),("@text","Web App · "+text),("@user",user),("@name",name+" · Web App"),("@program",codes?14:10),("@id",id),("@company",company),("@add",add),("@edit",!add&&!delete),("@delete",delete)})q.Parameters.AddWithValue(k,v);
        await q.ExecuteNonQueryAsync(ct);}
}
