/*
 * Stores payment-link rows in dbo.CrmOdemeLinkleri for one company, checked against the caller's
 * customer access, and keeps a side table, dbo.WebCrmPaymentScope, that records each link's owning
 * company and user, the operation id and request hash that created it, and a state. A new link
 * passes ValidateCreate and then Prepare, which inserts the link and a state-0 scope row in one
 * serializable transaction and replays the stored result when an operation id repeats. Apply then
 * writes the central system's response and moves the state to 1, and Delete soft-deletes a link
 * and sets the state to 2. Pending rebuilds the create request for a retry, while Open and List
 * reject links that belong to another company or whose customer the caller cannot see.
 */
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Globalization;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http.Features;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Xml.Serialization;
using ExcelDataReader;
using ErpAmount=BrivoVel.Application.CrmPaymentRules;
using ErpVersion=BrivoVel.Application.CardRecordValues;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// None of the transactional methods opens the connection, so it must already be open when they
/// run. Every ownership check compares against company.
/// </summary>
internal sealed class CrmPaymentStore(SqlConnection connection, string company, int timeout, CustomerAccess access)
{
 /// <summary>
 /// The DDL is guarded by existence checks and can run any number of times. The filtered unique
 /// index allows many scope rows with no OperationId but at most one per non-null operation. From
 /// the code below, State 0 means the central result is not yet applied, 1 means mapped and 2 means
 /// deleted.
 /// </summary>
 internal const string OwnershipSql="IF OBJECT_ID(N'dbo.WebCrmPaymentScope',N'U') IS NULL\r\nBEGIN\r\nCREATE TABLE dbo.WebCrmPaymentScope(LinkId int NOT NULL PRIMARY KEY,CompanyCode nvarchar(50) NOT NULL,UserId int NOT NULL,OperationId uniqueidentifier NULL,RequestHash varchar(64) NULL,State tinyint NOT NULL DEFAULT 0);\r\nCREATE UNIQUE INDEX UX_WebCrmPaymentScope_Operation ON dbo.WebCrmPaymentScope(OperationId) WHERE OperationId IS NOT NULL;\r\nEND\r\nIF COL_LENGTH(N'dbo.WebCrmPaymentScope',N'RequestHash') IS NULL ALTER TABLE dbo.WebCrmPaymentScope ADD RequestHash varchar(64) NULL;";
internal Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? tx,string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,args);
/// <summary>
/// Read-only paths call this instead of Ensure, so plain reads never run DDL. A missing table makes
/// them treat every link as having no scope row.
/// </summary>
private async Task<bool> ScopeExists(SqlTransaction? tx,CancellationToken ct)
{
var row=(await Rows(tx,"SELECT OBJECT_ID(N'dbo.WebCrmPaymentScope',N'U') id",ct)).Single();
return row["id"]!=null;
}
/// <summary>
/// Called first inside every write transaction, so the scope table exists before it is locked or
/// written.
/// </summary>
private async Task Ensure(SqlTransaction? tx,CancellationToken ct)
{
await using var command=new SqlCommand(OwnershipSql,connection,tx){CommandTimeout=timeout};
await command.ExecuteNonQueryAsync(ct);
}
private async Task<Dictionary<string,object?>> Customer(int id,SqlTransaction? tx,CancellationToken ct,bool active=false)
{
// Inside a transaction the customer row stays locked until commit, so its scope fields cannot
// change between this check and the write.
var row=(await Rows(tx,"SELECT CariId,Kodu,Adi,YetkiKodu,BolumKodu,Turu,Aktif FROM dbo.Cariler "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id),("@company",company))).SingleOrDefault();
// A missing row, a customer outside the access scope, or, when active is requested, an Aktif value
// that is not true (including null) all give the same access-denied error.
if(row==null||!CrmCustomerScope.Allows(row,access)||(active&&!(row["Aktif"] is bool isActive&&isActive)))throw new ErpAccessDeniedException();
return row;
}
internal async Task<Dictionary<string,object?>> Open(int id,SqlTransaction? tx,CancellationToken ct)
{
// Soft-deleted links count as missing and give access denied.
var row=(await Rows(tx,"SELECT * FROM dbo.CrmOdemeLinkleri "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE Id=@id AND (Silindi IS NULL OR Silindi=0)",ct,("@id",id))).SingleOrDefault()??throw new ErpAccessDeniedException();
var customer=Convert.ToInt32(row.GetValueOrDefault("OlusturulanCariId"));var scoped=await ScopeExists(tx,ct);
// A scope row from another company always denies. A link with no customer is reachable only
// through a scope row of this company; without one it gives a 409.
if(scoped){var owner=(await Rows(tx,"SELECT CompanyCode FROM dbo.WebCrmPaymentScope WHERE LinkId=@id",ct,("@id",id))).SingleOrDefault();if(owner!=null&&Convert.ToString(owner["CompanyCode"])!=company)throw new ErpAccessDeniedException();
if(customer<=0&&owner==null)throw new CardRuleException("Bu ödeme linkinin şirket sahipliği henüz eşlenmemiş. Yetkili CRM hesabından senkronizasyon yapın.",409);}
else if(customer<=0)throw new CardRuleException("Bu ödeme linkinin şirket sahipliği henüz eşlenmemiş. Yetkili CRM hesabından senkronizasyon yapın.",409);
// Links bound to a customer also need that customer to be visible to the caller.
if(customer>0)await Customer(customer,tx,ct);return row;
}
internal async Task<List<Dictionary<string,object?>>> List(CancellationToken ct,int user=0)
{
// Customers are loaded and filtered once, so each link is checked by a dictionary lookup instead
// of a query. The link query is not filtered by company; the loop below filters it.
var owned=await Rows(null,"SELECT CariId,Kodu,Adi,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company",ct,("@company",company));
var customers=owned.Where(row=>CrmCustomerScope.Allows(row,access)).ToDictionary(row=>Convert.ToInt32(row["CariId"]));
var scoped=await ScopeExists(null,ct);
var storageRows=scoped?await Rows(null,"SELECT LinkId,CompanyCode,State,UserId,OperationId FROM dbo.WebCrmPaymentScope",ct):new List<Dictionary<string,object?>>();
var ownership=storageRows.ToDictionary(row=>Convert.ToInt32(row["LinkId"]));var rows=await Rows(null,"SELECT * FROM dbo.CrmOdemeLinkleri WHERE Silindi IS NULL OR Silindi=0 ORDER BY Id DESC",ct);var result=new List<Dictionary<string,object?>>();
foreach(var row in rows){var id=Convert.ToInt32(row["Id"]);var mapping=ownership.GetValueOrDefault(id);var customer=Convert.ToInt32(row.GetValueOrDefault("OlusturulanCariId"));
// Skips links that another company's scope row claims, even when the customer id would match.
if(mapping!=null&&Convert.ToString(mapping["CompanyCode"])!=company)continue;
// Customer-bound links need a visible customer. Their code and name are copied onto the row, and
// links without a customer need a scope row.
if(customer>0){if(!customers.TryGetValue(customer,out var owner))continue;row["CariKodu"]=owner["Kodu"];row["CariAdi"]=owner["Adi"];}
else if(mapping==null)continue;
// CanRetry matches the checks in Pending: state 0, an operation id present, and the same user.
// Tutar is rendered with the invariant culture, so 12.5 becomes "12.5" in any locale.
row["id"]=id;row["Tutar"]=Convert.ToString(row["Tutar"],CultureInfo.InvariantCulture);row["CanRetry"]=mapping!=null&&Convert.ToInt32(mapping["State"])==0&&mapping["OperationId"] is Guid&&Convert.ToInt32(mapping["UserId"])==user;row["MerkezDurumu"]=mapping!=null&&Convert.ToInt32(mapping["State"])==0?"Merkez sonucu doğrulanmadı":"Eşlendi";result.Add(row);}return result;
}
internal async Task<object> Customers(string search,CancellationToken ct)
{if(search.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");var rows=(await Rows(null,"SELECT CariId,Kodu,Adi,VergiNo,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company AND Aktif=1 AND (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),Adi))>0 OR CHARINDEX(@search,VergiNo)>0) ORDER BY Kodu,CariId",ct,("@company",company),("@search",search))).Where(row=>CrmCustomerScope.Allows(row,access)).Take(101).Select(row=>new{id=row["CariId"],kod=row["Kodu"],ad=row["Adi"],vno=row["VergiNo"]}).ToArray();return new{liste=rows.Take(100),kesildi=rows.Length>100};}
internal async Task ValidateCreate(CrmPaymentCreate input,string name,CancellationToken ct)
{
// Runs the same input checks as Prepare, requires an active customer, and validates the values
// against the table schema. It writes nothing and takes no locks.
if(input.OperationId==Guid.Empty||input.CustomerId<0)throw new ArgumentException("Ödeme linki isteği geçersiz.");if(input.CustomerId>0)await Customer(input.CustomerId,null,ct,true);var schema=await SqlRecordSchema.Read(connection,null,"CrmOdemeLinkleri",timeout,ct);SqlRecordSchema.Validate(schema,CreationValues(input,name),true);
}
/// <summary>
/// The amount is normalized and formatted with G29, so inputs such as 10.50 and 10.5 give the same
/// value. A replay with an equivalent amount therefore matches the stored RequestHash.
/// </summary>
private static string RequestHash(CrmPaymentCreate input)=>ErpVersion.Version(new Dictionary<string,object?>{
["CustomerId"]=input.CustomerId,
["Amount"]=ErpAmount.Amount(input.Amount).ToString("G29",CultureInfo.InvariantCulture),
["Description"]=input.Description,
["Note"]=input.Note
});
/// <summary>
/// MerkezAnahtar is the operation id as 32 hex digits without hyphens. Apply later finds the row by
/// this key, and Prepare returns it as key.
/// </summary>
private static Dictionary<string,object?> CreationValues(CrmPaymentCreate input,string name)=>new(){
["MerkezAnahtar"]=input.OperationId.ToString("N"),
["Tutar"]=ErpAmount.Amount(input.Amount),
["Aciklama"]=input.Description,
["EkNot"]=input.Note,
["OlusturulanCariId"]=input.CustomerId>0?input.CustomerId:null,
["Tarih"]=DateTime.Now,
["Silindi"]=false,
["Yapildi"]=false,
["Basarili"]=false,
["EkleyenKullanici"]=name+" · Web App",
["EklemeZamani"]=DateTime.Now
};
/// <summary>
/// Returns the local id, the key and whether the central result is already applied, so a caller can
/// skip sending a request that has already been mapped.
/// </summary>
internal async Task<(int id,string key,bool applied)> Prepare(CrmPaymentCreate input,int user,string name,CancellationToken ct)
{
// The amount is normalized before any other check, so an amount that fails normalization throws
// before the operation id is examined.
var amount=ErpAmount.Amount(input.Amount);
if(input.OperationId==Guid.Empty||input.CustomerId<0)throw new ArgumentException("Ödeme linki isteği geçersiz.");
await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
try{
// Locking the scope row by operation id under serializable isolation makes two concurrent
// submissions with one id run one after the other, so the second one sees the first one's row.
await Ensure(tx,ct);var existing=await Rows(tx,"SELECT LinkId,CompanyCode,UserId,State,RequestHash FROM dbo.WebCrmPaymentScope WITH(UPDLOCK,HOLDLOCK) WHERE OperationId=@operation",ct,("@operation",input.OperationId));
// A repeated operation id must come from the same company and user. The saved hash is compared
// when present; rows without one compare amount, customer, description and note field by field. A
// mismatch gives a 409, and applied is true only for state 1 with a non-blank Link.
if(existing.Count>0){var owner=existing.Single();if(Convert.ToString(owner["CompanyCode"])!=company||Convert.ToInt32(owner["UserId"])!=user)throw new ErpAccessDeniedException();var old=await Open(Convert.ToInt32(owner["LinkId"]),tx,ct);if(owner["RequestHash"] is string saved?saved!=RequestHash(input):Convert.ToDecimal(old["Tutar"])!=amount||Convert.ToInt32(old["OlusturulanCariId"])!=input.CustomerId||Convert.ToString(old["Aciklama"])!=input.Description||Convert.ToString(old["EkNot"])!=input.Note)throw new CardRuleException("Bu gönderim anahtarı farklı bir istek için kullanılmış. Listeyi yenileyin.",409);await tx.CommitAsync(ct);return(Convert.ToInt32(old["Id"]),Convert.ToString(old["MerkezAnahtar"])!,Convert.ToInt32(owner["State"])==1&&!string.IsNullOrWhiteSpace(Convert.ToString(old["Link"])));}
if(input.CustomerId>0)await Customer(input.CustomerId,tx,ct,true);
// The link row, its state-0 scope row and the log entry commit together. A failure before the
// commit leaves none of them.
var key=input.OperationId.ToString("N");var values=CreationValues(input,name);var id=await Write(tx,0,values,ct);await Rows(tx,"INSERT dbo.WebCrmPaymentScope(LinkId,CompanyCode,UserId,OperationId,RequestHash,State) VALUES(@id,@company,@user,@operation,@hash,0)",ct,("@id",id),("@company",company),("@user",user),("@operation",input.OperationId),("@hash",RequestHash(input)));await Log(tx,id,user,name,"CRM ödeme linki gönderim kaydı",true,false,ct);await tx.CommitAsync(ct);return(id,key,false);}finally{await tx.DisposeAsync();}
}
internal async Task<bool> Apply(CrmPaymentRemote remote,int user,string name,CancellationToken ct,int expectedId=0,string? expectedKey=null)
{
// A blank SirketNo is accepted. Only a different company is rejected.
if(!string.IsNullOrWhiteSpace(remote.SirketNo)&&remote.SirketNo!=company)throw new ErpAccessDeniedException();
// A non-zero expectedId means this call completes a Prepare, so the response must carry a central
// id and a link.
if(expectedId>0&&(remote.Id<=0||string.IsNullOrWhiteSpace(remote.Link)))throw new InvalidDataException("CRM ödeme linki yanıtı eksik.");
// Fills in the key the response left out, but only for a call that knows which key it sent.
if(expectedKey!=null&&string.IsNullOrWhiteSpace(remote.Anahtar))remote.Anahtar=expectedKey;
if(string.IsNullOrWhiteSpace(remote.Anahtar)||expectedKey!=null&&remote.Anahtar!=expectedKey)throw new InvalidDataException("CRM ödeme anahtarı eşleşmiyor.");
await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
try{
await Ensure(tx,ct);if(remote.CariId is > 0)await Customer(remote.CariId.Value,tx,ct);
// The lookup does not skip soft-deleted rows, so the check below can reject them by name rather
// than create a duplicate.
var existing=await Rows(tx,"SELECT * FROM dbo.CrmOdemeLinkleri WITH(UPDLOCK,HOLDLOCK) WHERE MerkezAnahtar=@key",ct,("@key",remote.Anahtar));
if(existing.Count>1)throw new CardRuleException("Aynı merkez anahtarına bağlı birden fazla yerel ödeme kaydı var; eşleme yapılamadı.",409);
var old=existing.SingleOrDefault();var id=old==null?0:Convert.ToInt32(old["Id"]);
// For a prepared link, the key must resolve to that exact row. For example, expectedId 42 with a
// key found on row 43 gives a 409.
if(expectedId>0&&id!=expectedId)throw new CardRuleException("Ödeme gönderim kaydı değişti.",409);
if(expectedId>0&&old!=null&&old.GetValueOrDefault("Silindi") is true)throw new CardRuleException("Ödeme gönderim kaydı silinmiş. Listeyi yenileyin.",409);
if(id>0){var owner=(await Rows(tx,"SELECT CompanyCode FROM dbo.WebCrmPaymentScope WITH(UPDLOCK,HOLDLOCK) WHERE LinkId=@id",ct,("@id",id))).SingleOrDefault();if(owner!=null&&Convert.ToString(owner["CompanyCode"])!=company)throw new ErpAccessDeniedException();if(Convert.ToInt32(old!["OlusturulanCariId"])>0)await Customer(Convert.ToInt32(old["OlusturulanCariId"]),tx,ct);}
var values=new Dictionary<string,object?>{["Tutar"]=remote.Tutar,["Aciklama"]=remote.Aciklama,["EkNot"]=remote.EkNot,["Link"]=remote.Link,["Yapildi"]=remote.Yapildi,["Basarili"]=remote.Basarili,["BasariliZaman"]=remote.BasariliZamani,["FirmaAdi"]=remote.CariAdi,["OlusturulanCariId"]=remote.CariId,["MerkezId"]=remote.Id,["OdemeTipi"]=remote.OdemeTipi,["AuthNo"]=remote.AuthNo,["KartNo"]=remote.KartNo,["KartSahibi"]=remote.KartSahibi,["LinkeTiklamaZamani"]=remote.LinkeTiklanmazamani??remote.LinkeTiklamaZamani};
// Completing a Prepare writes only the link, the central id and the company name, so the locally
// prepared amount and texts are kept.
if(expectedId>0)values=new(){["Link"]=remote.Link,["MerkezId"]=remote.Id,["FirmaAdi"]=remote.CariAdi};
// A key that is not found locally creates a new row, so links created in the central system can be
// synchronized in.
if(id==0){values["MerkezAnahtar"]=remote.Anahtar;values["Tarih"]=DateTime.Now;values["Silindi"]=false;values["EkleyenKullanici"]=name+" · Web App";values["EklemeZamani"]=DateTime.Now;}
var added=id==0;
// State 2 is never reset to 1. A scope row inserted here has no OperationId, so such links never
// show CanRetry. The return value reports whether a row was added.
id=await Write(tx,id,values,ct);await Rows(tx,"IF EXISTS(SELECT 1 FROM dbo.WebCrmPaymentScope WITH(UPDLOCK,HOLDLOCK) WHERE LinkId=@id) UPDATE dbo.WebCrmPaymentScope SET State=CASE WHEN State=2 THEN 2 ELSE 1 END WHERE LinkId=@id ELSE INSERT dbo.WebCrmPaymentScope(LinkId,CompanyCode,UserId,State) VALUES(@id,@company,@user,1)",ct,("@id",id),("@company",company),("@user",user));await Log(tx,id,user,name,"CRM ödeme linki merkez eşlemesi",added,false,ct);await tx.CommitAsync(ct);return added;}finally{await tx.DisposeAsync();}
}
/// <summary>
/// Optimistic concurrency: the caller's version must equal the version computed from the current
/// row, otherwise a 409.
/// </summary>
internal static void Check(IReadOnlyDictionary<string,object?> row,string version){if(ErpVersion.Version(row)!=version)throw new CardRuleException("Kayıt değişti. Yeniden açın.",409);}
internal async Task<CrmPaymentCreate> Pending(int id,int user,string scope,CancellationToken ct)
{
var row=await Open(id,null,ct);
// Without the scope table no operation id can exist, so the retry is denied.
if(!await ScopeExists(null,ct))throw new ErpAccessDeniedException();
var metadata=(await Rows(null,"SELECT OperationId,UserId,State FROM dbo.WebCrmPaymentScope WHERE LinkId=@id AND CompanyCode=@company",ct,("@id",id),("@company",company))).SingleOrDefault();
// Only the user who created the link can retry it. State is not checked here.
if(metadata?["OperationId"] is not Guid operation||Convert.ToInt32(metadata["UserId"])!=user)throw new ErpAccessDeniedException();
// The original operation id is reused, so a resubmission through Prepare replays the existing
// scope row instead of creating a second link.
return new CrmPaymentCreate(operation,scope,Convert.ToInt32(row["OlusturulanCariId"]),Convert.ToString(row["Tutar"],CultureInfo.InvariantCulture)!,Convert.ToString(row["Aciklama"])??"",Convert.ToString(row["EkNot"])??"");
}
internal async Task Delete(CrmCommand input,int user,string name,CancellationToken ct)
{
await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
// The link is opened under lock and its version checked before the soft delete. The scope row
// moves to state 2 only when this company owns it.
try{await Ensure(tx,ct);var old=await Open(input.Id,tx,ct);Check(old,input.Version);await Write(tx,input.Id,new(){["Silindi"]=true},ct);await Rows(tx,"UPDATE dbo.WebCrmPaymentScope SET State=2 WHERE LinkId=@id AND CompanyCode=@company",ct,("@id",input.Id),("@company",company));await Log(tx,input.Id,user,name,"CRM ödeme linki silindi",false,true,ct);await tx.CommitAsync(ct);}finally{await tx.DisposeAsync();}
}
private async Task<int> Write(SqlTransaction tx,int id,Dictionary<string,object?> values,CancellationToken ct)
{var schema=await SqlRecordSchema.Read(connection,tx,"CrmOdemeLinkleri",timeout,ct);SqlRecordSchema.Validate(schema,values,id==0);return await SqlRecordWriter.Write(connection,tx,"CrmOdemeLinkleri","Id",id,values,timeout,ct);}
/// <summary>
/// Every log entry is written in the same transaction as the change it records.
/// </summary>
private Task Log(SqlTransaction tx,int id,int user,string name,string text,bool added,bool deleted,CancellationToken ct)=>ErpBusinessLog.Write(connection,tx,timeout,company,user,name,26,4,id,text,added,ct,deleted);
}
