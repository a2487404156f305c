/*
 * Lists, edits, approves and deletes rows of EmanetTakibiKasaBanka. Save and Command each open a
 * serializable transaction on the shared connection. They re-read the row under update locks and
 * reject the call with 409 when its version differs from the caller's. Then they check the values
 * against the table schema, write, log through ErpBusinessLog in the same transaction, and commit.
 * A failure before the commit leaves nothing committed, since the using-scoped transaction is
 * disposed uncommitted.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class ConsignmentMoneyStore(SqlConnection connection, BankContext context, int timeout)
{
internal const string Table="EmanetTakibiKasaBanka";
Task<List<Dictionary<string,object?>>> Read(string sql,SqlTransaction? tx,CancellationToken ct,params(string,object?)[]p)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,p);
/// <summary>
/// With unapproved false every row is returned. With true, only rows whose Onaylandi is 0 or null
/// are returned.
/// </summary>
internal Task<List<Dictionary<string,object?>>> List(bool unapproved,CancellationToken ct)=>Read("SELECT * FROM dbo.EmanetTakibiKasaBanka WHERE @unapproved=0 OR ISNULL(Onaylandi,0)=0 ORDER BY Tarih,Id",null,ct,("@unapproved",unapproved));
/// <summary>
/// Inside a transaction, UPDLOCK and HOLDLOCK keep the row locked until commit, so no other writer
/// can slip in between the version check and the write. A missing row throws a 404 rule error.
/// </summary>
internal async Task<Dictionary<string,object?>> Row(int id,SqlTransaction? tx,CancellationToken ct)
{var lockHint=tx is null?"":"WITH(UPDLOCK,HOLDLOCK)";var rows=await Read("SELECT * FROM dbo.EmanetTakibiKasaBanka "+lockHint+" WHERE Id=@id",tx,ct,("@id",id));return rows.SingleOrDefault()??throw new CardRuleException("Emanet kaydı bulunamadı.",404);}

internal async Task<int> Save(ConsignmentMoneySave input,CancellationToken ct)
{
var description=ConsignmentRules.Description(input.Date,input.Description,input.Debit,input.Credit);
using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
// Only existing rows are version-checked. Id 0 is an insert, and SqlRecordWriter returns its new
// id.
if(input.Id>0){var current=await Row(input.Id,tx,ct);if(CardRecordValues.Version(current)!=input.Version)throw new CardRuleException("Emanet kaydı değişti. Yeniden açın.",409);}
var values=new Dictionary<string,object?>{["Tarih"]=input.Date,["Aciklama"]=description,["Borc"]=input.Debit,["Alacak"]=input.Credit};
// New rows start as a free entry that is open and unapproved, stamped with the transfer time.
if(input.Id==0){values["Tur"]="Serbest";values["EmaneteAktarimTarihi"]=DateTime.Now;values["Kapatıldı"]=false;values["Onaylandi"]=false;values["OnayTarihi"]=null;values["Onaylayan"]=null;}
SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Table,timeout,ct),values,input.Id==0);
var id=await SqlRecordWriter.Write(connection,tx,Table,"Id",input.Id,values,timeout,ct);
await Log(tx,id,input.Id==0?"Emanet serbest kayıt eklendi":"Emanet kayıt düzeltildi",added:input.Id==0,ct:ct);
await tx.CommitAsync(ct);return id;
}

internal async Task Command(ConsignmentCommand input,CancellationToken ct)
{
// Both checks run before any transaction or lock is taken.
if(!input.Confirmed)throw new ArgumentException("Emanet işlemini onaylayın.");
if(input.Action is not("approve" or "unapprove" or "delete"))throw new ArgumentException("Emanet işlemi geçersiz.");
using var tx=connection.BeginTransaction(IsolationLevel.Serializable);
var row=await Row(input.Id,tx,ct);if(CardRecordValues.Version(row)!=input.Version)throw new CardRuleException("Emanet kaydı değişti. Listeyi yenileyin.",409);
if(input.Action=="delete")await Read("DELETE dbo.EmanetTakibiKasaBanka WHERE Id=@id",tx,ct,("@id",input.Id));
else
{
var current=row.GetValueOrDefault("Onaylandi");
// Approving a row that is already approved skips the write, so its first approval time and
// approver stay. The log entry is still written. Unapprove always clears both fields.
if(!(input.Action=="approve"&&current is bool already&&already))
{
var approved=input.Action=="approve";
var values=new Dictionary<string,object?>{["Onaylandi"]=approved,["OnayTarihi"]=approved?DateTime.Now:null,
["Onaylayan"]=approved?context.UserName+" · Web App":null};
SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection,tx,Table,timeout,ct),values,false);
await SqlRecordWriter.Write(connection,tx,Table,"Id",input.Id,values,timeout,ct);
}
}
// The log entry is written in the same transaction, so it commits or rolls back together with the
// change.
await Log(tx,input.Id,input.Action=="approve"?"Emanet onaylandı":input.Action=="unapprove"?"Emanet onayı iptal edildi":"Emanet silindi",deleted:input.Action=="delete",ct:ct);
await tx.CommitAsync(ct);
}

Task Log(SqlTransaction tx,int id,string message,bool added=false,bool deleted=false,CancellationToken ct=default)=>
ErpBusinessLog.Write(connection,tx,timeout,context.Company,context.UserId,context.UserName,1,1,id,message,added,ct,deleted);
}
