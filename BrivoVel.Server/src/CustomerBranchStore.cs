/*
 * Reads, saves and deletes the branch rows of a customer in dbo.CariSube, filtering reads by the
 * store's company code and the parent customer id. Save and Delete each run in one serializable
 * transaction. It locks the parent customer row and the branch row, checks the caller's access
 * delegate and the client's version, then writes and adds a business log entry before committing.
 * Disposing the transaction in finally discards any work not committed. Preview and Delete share
 * the dependency scan that blocks deletion while another table still references the branch, and
 * Lookups and Labels supply option data for the branch form.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Data;
namespace BrivoVel.Server;
/// <summary>
/// The scope string is compared with the scope each Save or Delete request carries. Preview returns
/// it so the client can send it back. The deleteGuard delegate is invoked at several points of
/// Preview and Delete.
/// </summary>
sealed class CustomerBranchStore(SqlConnection c,string company,int userId,string userName,string scope,int timeout,Action deleteGuard)
{async Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? t,string sql,CancellationToken ct,params (string,object?)[] args)=>await SqlRowReader.Read(c,t,sql,timeout,ct,args);
/// <summary>
/// Inside a transaction the customer row is read with UPDLOCK and HOLDLOCK, so it stays locked
/// until commit. A customer missing from this company surfaces as access denied rather than not
/// found.
/// </summary>
internal async Task<Dictionary<string,object?>> Parent(int customer,SqlTransaction? t,CancellationToken ct)=>(await Rows(t,"SELECT * FROM dbo.Cariler "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE CariId=@id AND SirketKodu=@company",ct,("@id",customer),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
/// <summary>
/// The branch must belong to both the given customer and the company. Otherwise it is reported as
/// access denied.
/// </summary>
internal async Task<Dictionary<string,object?>> Open(int customer,int id,SqlTransaction? t,CancellationToken ct)=>(await Rows(t,"SELECT * FROM dbo.CariSube "+(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")+" WHERE CariSubeId=@id AND CariId=@customer AND SirketKodu=@company",ct,("@id",id),("@customer",customer),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
/// <summary>
/// Each row is reduced to the keys in CustomerBranchRules.ListFields, with absent columns as null,
/// plus an "id" entry taken from CariSubeId.
/// </summary>
internal async Task<List<Dictionary<string,object?>>> List(int customer,CancellationToken ct)=>(await Rows(null,"SELECT * FROM dbo.CariSube WHERE CariId=@customer AND SirketKodu=@company ORDER BY Adi,CariSubeId",ct,("@customer",customer),("@company",company))).Select(row=>{var item=CustomerBranchRules.ListFields.ToDictionary(f=>f.Key,f=>row.GetValueOrDefault(f.Key));item["id"]=row["CariSubeId"];return item;}).ToList();
/// <summary>
/// An Id of 0 inserts a new branch and a positive Id updates one. The return value is the branch
/// id, which is unchanged when an update carries no changes.
/// </summary>
internal async Task<int> Save(CustomerBranchSave input,Func<Dictionary<string,object?>,bool> access,CancellationToken ct)
{CheckScope(input.Scope);CustomerBranchRules.ValidateChanges(input.Values);if(input.Id<0)throw new CardRuleException("Şube kimliği geçersiz.",400);var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
// A new branch compares the version of an empty dictionary with the client's version. An existing
// one is compared after being locked, so a concurrent edit yields 409.
try{var parent=await Parent(input.CustomerId,t,ct);if(!access(parent))throw new ErpAccessDeniedException();var current=input.Id==0?new():await Open(input.CustomerId,input.Id,t,ct);if(CustomerBranchRules.Version(current)!=input.Version)throw new CardRuleException("Şube başka bir işlemde değişti. Yeniden açın.",409);
// Stored or default values are overlaid with the submitted ones, so the name check and scenario
// labels below see the merged result.
var values0=input.Id==0?CustomerBranchRules.Defaults():CustomerBranchRules.Text(current);foreach(var kv in input.Values)values0[kv.Key]=kv.Value;
if(string.IsNullOrWhiteSpace(Convert.ToString(values0.GetValueOrDefault("Adi"))))throw new CardRuleException("Şube adı zorunlu alandır.",400);
// The duplicate check runs only when the name is new or changed, and excludes the branch's own id.
// UPDLOCK and HOLDLOCK keep another transaction from inserting the same name before commit.
if(input.Id==0||Convert.ToString(current.GetValueOrDefault("Adi"))!=values0["Adi"]){var dups=await Rows(t,"SELECT TOP(1) CariSubeId FROM dbo.CariSube WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND Adi=@name AND CariSubeId<>@id",ct,("@company",company),("@customer",input.CustomerId),("@name",values0["Adi"]),("@id",input.Id));if(dups.Count>0)throw new CardRuleException("Bu şube adı aynı cari hesapta kullanılıyor.",409);}
// An insert writes every known field from the merged values. An update writes only the submitted
// keys and commits immediately when there are none.
var changed=input.Id==0?values0.Where(p=>CustomerBranchRules.Fields.Any(f=>f.Key==p.Key)).ToDictionary(p=>p.Key,p=>p.Value):new Dictionary<string,string>(input.Values);if(input.Id>0&&changed.Count==0){await t.CommitAsync(ct);return input.Id;}
// For each e-document scenario that changes, its option label is stored in the matching Text
// column. The lookup uses Single, so a value without exactly one matching option throws.
var values=CustomerBranchRules.WriteValues(changed);foreach(var key in new[]{"EfaturaSenaryo","EIrsaliyeSenaryo"})if(changed.ContainsKey(key))values[key+"Text"]=CustomerBranchRules.Fields.Single(f=>f.Key==key).Options.Single(o=>o.Value==values0[key]).Label;
// Every field in CustomerBranchRules.Fields must exist as a column in CariSube. Otherwise the save
// stops with 409 before anything is written.
if(input.Id==0){values["CariId"]=input.CustomerId;values["SirketKodu"]=company;}var schemaRows=await SqlRecordSchema.Read(c,t,"CariSube",timeout,ct);if(CustomerBranchRules.Fields.Any(f=>!schemaRows.Any(col=>Convert.ToString(col["name"])==f.Key)))throw new CardRuleException("ERP şube alanları eksik. Veritabanı şemasının güncellenmesi gerekiyor.",409);
// Audit columns use the Ekleyen prefix on insert and Duzelten on update, and are set only when the
// table has them.
var pre=input.Id==0?"Ekleyen":"Duzelten";foreach(var p in new Dictionary<string,object?>{[pre+"KullaniciId"]=userId,[pre+"KullaniciAdiSoyadi"]=userName+" · Web App",[(input.Id==0?"EklemeZamani":"DuzeltmeZamani")]=DateTime.Now})if(schemaRows.Any(col=>Convert.ToString(col["name"])==p.Key))values[p.Key]=p.Value;
SqlRecordSchema.Validate(schemaRows,values,input.Id==0);var id=await SqlRecordWriter.Write(c,t,"CariSube","CariSubeId",input.Id,values,timeout,ct);await ErpBusinessLog.Write(c,t,timeout,company,userId,userName,2,0,input.CustomerId,"Cari şube "+(input.Id==0?"ekleme":"düzeltme")+" · Şube ID: "+id,input.Id==0,ct,false);await t.CommitAsync(ct);return id;}
finally{t.Dispose();}}
private void CheckScope(string requestScope){if(requestScope!=scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Şubeyi yeniden açın.",409);}
/// <summary>
/// dbo.Belgeler must expose exactly one CariSubeId column, or the deletion check is refused
/// outright.
/// </summary>
private async Task Dependencies(int id,SqlTransaction t,CancellationToken ct){var own=await Rows(t,"SELECT COUNT(*) n FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Belgeler') AND name=N'CariSubeId'",ct);if(Convert.ToInt32(own[0]["n"])!=1)throw new CardRuleException("ERP belge-şube silme kontrolü doğrulanamıyor.",409);
// Finds each column named CariSubeId outside CariSube itself, plus any column in a foreign key
// that references CariSube.
var links=await Rows(t,"SELECT DISTINCT sc.name [schema],tb.name [table],cl.name [column] FROM sys.tables tb JOIN sys.schemas sc ON sc.schema_id=tb.schema_id JOIN sys.columns cl ON cl.object_id=tb.object_id WHERE ((tb.object_id<>OBJECT_ID(N'dbo.CariSube') AND cl.name=N'CariSubeId') OR EXISTS(SELECT 1 FROM sys.foreign_key_columns fk WHERE fk.parent_object_id=tb.object_id AND fk.parent_column_id=cl.column_id AND fk.referenced_object_id=OBJECT_ID(N'dbo.CariSube')))",ct);
// Each referencing column is probed with HOLDLOCK for one row with this id. The first hit aborts
// with that table's name, and identifiers are escaped through Bracket.
foreach(var link in links){var used=await Rows(t,$"SELECT TOP(1) 1 n FROM {Bracket(link["schema"])}.{Bracket(link["table"])} WITH(HOLDLOCK) WHERE {Bracket(link["column"])}=@id",ct,("@id",id));if(used.Count>0)throw new CardRuleException("Şube bağlı kayıt içerdiğinden silinemez: "+link["table"],409);}}
/// <summary>
/// Runs the same checks as Delete without a transaction or locks. It returns the id, version and
/// scope that a later Delete must echo back.
/// </summary>
internal async Task<object> Preview(int customer,int id,CancellationToken ct){deleteGuard();var row=await Open(customer,id,null,ct);await Dependencies(id,null!,ct);return new{id,version=CustomerBranchRules.Version(row),scope};}
internal async Task Delete(CustomerBranchDelete input,Func<Dictionary<string,object?>,bool> access,CancellationToken ct){CheckScope(input.Scope);deleteGuard();var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);
// deleteGuard is called again after the dependency scan and before commit, so an exception from it
// at either point rolls the deletion back. Anything other than exactly one deleted row aborts it
// too.
try{if(!access(await Parent(input.CustomerId,t,ct)))throw new ErpAccessDeniedException();var row=await Open(input.CustomerId,input.Id,t,ct);if(CustomerBranchRules.Version(row)!=input.Version)throw new CardRuleException("Şube değişti. Silme kontrolünü yenileyin.",409);await Dependencies(input.Id,t,ct);deleteGuard();using var cmd=new SqlCommand("DELETE dbo.CariSube WHERE CariSubeId=@id AND CariId=@customer AND SirketKodu=@company",c,t){CommandTimeout=timeout};cmd.Parameters.AddWithValue("@id",input.Id);cmd.Parameters.AddWithValue("@customer",input.CustomerId);cmd.Parameters.AddWithValue("@company",company);if(await cmd.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Şube silinemedi.",409);await ErpBusinessLog.Write(c,t,timeout,company,userId,userName,2,0,input.CustomerId,"Cari şube silme · Şube ID: "+input.Id,false,ct,true);deleteGuard();await t.CommitAsync(ct);}
finally{t.Dispose();}}
/// <summary>
/// L returns the distinct non-empty codes of one column, or an empty array when the table lacks
/// that column.
/// </summary>
internal async Task<object> Lookups(CancellationToken ct,bool groups=true,bool subgroups=true){async Task<string[]> L(string table,string field)
{var schema=await SqlRecordSchema.Read(c,null,table,timeout,ct);if(!schema.Any(r=>Convert.ToString(r["name"])==field))return[];
// TOP(5001) fetches one row past the limit to detect overflow. For example, 5001 returned rows
// throw, while 5000 are accepted.
var rows=await Rows(null,$"SELECT DISTINCT TOP(5001) [{field}] code FROM dbo.[{table}] {(schema.Any(r=>Convert.ToString(r["name"])=="SirketKodu")?"WHERE SirketKodu=@company":"")} ORDER BY [{field}]",ct,("@company",company));if(rows.Count>5000)throw new CardRuleException("Grup listesi sınırı aşıldı.",409);return rows.Select(r=>Convert.ToString(r["code"])??"").Where(s=>s!="").ToArray();}
// R reports whether a table has all three columns VknoTckNO, Tip and Etiket. The invoice and
// dispatch flags depend on it.
var groupValues=groups?await L("CariGruplari","GrupKodu"):[];var subValues=subgroups?await L("CariAltGruplari","AltGrupKodu"):[];async Task<bool> R(string table){var schema=await SqlRecordSchema.Read(c,null,table,timeout,ct);return new[]{"VknoTckNO","Tip","Etiket"}.All(k=>schema.Any(r=>Convert.ToString(r["name"])==k));}
return new{groups=groupValues,subgroups=subValues,invoice=await R("GibdeKayitliKullanicilar"),dispatch=await R("GibdeKayitliKullanicilarEirsaliye")};}
/// <summary>
/// Only the invoice and dispatch kinds and the PK and GB types are accepted.
/// </summary>
internal async Task<object> Labels(int customer,string kind,string type,CancellationToken ct){if(kind is not("invoice"or"dispatch")||type is not("PK"or"GB"))throw new CardRuleException("Etiket türü geçersiz.",400);
// The parent's VergiNo is used, falling back to TckNo when it is blank. Without either the caller
// gets 400.
var parent=await Parent(customer,null,ct);var vat=Convert.ToString(parent.GetValueOrDefault("VergiNo"));if(string.IsNullOrWhiteSpace(vat))vat=Convert.ToString(parent.GetValueOrDefault("TckNo"));if(string.IsNullOrWhiteSpace(vat))throw new CardRuleException("Merkez carinin Vergi No veya TCK No bilgisini doldurup kaydedin.",400);
return await ElectronicLabelStore.Read(c,vat!,kind,type,timeout,ct);}
/// <summary>
/// Wraps a value as a bracketed SQL identifier and doubles any closing bracket. For example, a]b
/// becomes [a]]b].
/// </summary>
internal static string Bracket(object? v)=>"["+Convert.ToString(v)!.Replace("]","]]")+"]";
}
