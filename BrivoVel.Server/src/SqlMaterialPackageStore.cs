/*
 * Stores and reads company-scoped material package lists and their detail rows in SQL Server,
 * limited to the materials the customer's access permits. Materials yields the permitted material
 * set that Read and Save check each detail row against. Read also returns a version string
 * computed from the header and details. Save checks that version for optimistic concurrency inside
 * one serializable transaction, then inserts or replaces the details and writes an audit entry
 * before committing. When a transaction is passed in, reads take update and range locks, so the
 * rows that were checked stay fixed until commit.
 */
using System.Globalization; using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class SqlMaterialPackageStore(ErpDatabaseSettings settings,string company){
ErpDatabaseSettings _=settings;string _company=company;
internal async Task<List<Dictionary<string,object?>>> Materials(SqlConnection c,SqlTransaction? t,CustomerAccess access,CancellationToken ct){
await using var q=new SqlCommand{Connection=c,Transaction=t,CommandTimeout=_.CommandTimeoutSeconds};
// The lock hint is added only inside a transaction, so the permitted set read during Save cannot
// change before commit; Scope adds its own parameters to q and returns a condition over alias m.
var scope=MaterialService.Scope(q,access,"m");q.Parameters.AddWithValue("@company",_company);q.CommandText=$"SELECT m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 unit,m.Kategorikodu category,m.AltKategorikodu subcategory,m.Marka brand,m.Aktif active FROM dbo.Malzemeler m {(t==null?"":"WITH(UPDLOCK,HOLDLOCK)")} WHERE m.SirketKodu=@company AND {scope} ORDER BY m.Kodu,m.MalzemeId";return await MaterialService.Read(q,ct);}
internal async Task<List<Dictionary<string,object?>>> List(SqlConnection c,CustomerAccess access,CancellationToken ct){
await using var q=new SqlCommand{Connection=c,CommandTimeout=_.CommandTimeoutSeconds};
// NOT EXISTS drops a package if any detail has no material row in this company (the LEFT JOIN
// yields null) or a material outside scope; a package with no details is listed.
var scope=MaterialService.Scope(q,access,"m");q.Parameters.AddWithValue("@company",_company);q.CommandText="SELECT p.Id id,p.PaketKodu code,p.Aciklama name FROM dbo.PaketlemeListesi p WHERE p.SirketKodu=@company AND NOT EXISTS(SELECT 1 FROM dbo.PaketlemeDetaylari d LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company WHERE d.PaketId=p.Id AND d.SirketKodu=@company AND (m.MalzemeId IS NULL OR NOT ("+scope+"))) ORDER BY p.PaketKodu,p.Id";return await MaterialService.Read(q,ct);}
internal async Task<(Dictionary<string,object?> Head,List<Dictionary<string,object?>> Rows,string Version)> Read(SqlConnection c,SqlTransaction? t,CustomerAccess access,int id,CancellationToken ct){
// A missing header is reported as access denied, not as not found.
var hint=t==null?"":" WITH(UPDLOCK,HOLDLOCK)";var rows=await SqlRowReader.Read(c,t,"SELECT * FROM dbo.PaketlemeListesi"+hint+" WHERE Id=@id AND SirketKodu=@company",_.CommandTimeoutSeconds,ct,("@id",id),("@company",_company));var head=rows.SingleOrDefault()??throw new ErpAccessDeniedException();
var details=await SqlRowReader.Read(c,t,"SELECT * FROM dbo.PaketlemeDetaylari"+hint+" WHERE PaketId=@id AND SirketKodu=@company ORDER BY Id",_.CommandTimeoutSeconds,ct,("@id",id),("@company",_company));
// A detail with a null MalzemeId is compared as 0.
var materials=await Materials(c,t,access,ct);var allowed=materials.Select(m=>Convert.ToInt32(m["id"])).ToHashSet();if(details.Any(r=>!allowed.Contains(Convert.ToInt32(r["MalzemeId"]??0)))) throw new ErpAccessDeniedException();
// The version covers the header and every detail, so a change to either alters it.
return (head,details,SqlMaterialCreationStore.Version(details.Prepend(head)));}
internal async Task<object> Save(SqlConnection c,CustomerAccess access,MaterialPackageSave input,int user,string name,CancellationToken ct){
// Requires a non-negative Id, 1 to 1000 rows, and on each row a positive material id, a quantity
// that Number parses above zero, and a unit of at most 4000 characters; otherwise the request
// fails with 400.
if(input.Id<0 || input.Rows is not({Length:> 0 and <= 1000}) || input.Rows.Any(r=>r is null || r.MaterialId<=0 || MaterialQuickCreate.Number(r.Quantity)is not >0 || r.Unit?.Length>4000)) throw new CardRuleException("En az bir malzeme ve her satır için sıfırdan büyük miktar girin.",400);
await using var tx=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
// Read runs inside tx, so its locks last until commit; a stale version fails with 409.
if(input.Id>0){var current=await Read(c,tx,access,input.Id,ct);if(current.Version!=input.Version)throw new CardRuleException("Paket listesi değişti. Yeniden açın.",409);}
var materials=(await Materials(c,tx,access,ct)).ToDictionary(m=>Convert.ToInt32(m["id"]));foreach(var r in input.Rows) if(!materials.ContainsKey(r.MaterialId))throw new ErpAccessDeniedException();
var id=input.Id;
// PaketKodu starts as null because the code is derived from the id that the insert generates.
if(id==0){var head = new Dictionary<string,object?>{["SirketKodu"]=_company,["Tarih"]=DateTime.Today,["PaketKodu"]=null,["Aciklama"]="Toplu malzeme seçimi",["Olusturan"]=name + " · Web App",["OlusturmaTarihi"]=DateTime.Now};
var columns=await SqlRecordSchema.Read(c,tx,"PaketlemeListesi",_.CommandTimeoutSeconds,ct);SqlRecordSchema.Validate(columns,head,true);id=await SqlRecordWriter.Write(c,tx,"PaketlemeListesi","Id",0,head,_.CommandTimeoutSeconds,ct);
// Example: id 42 gives PAKET000042; if that is taken, PAKET000042-01 through -99 are tried in
// turn, and after that the code plus X and four hex characters of a new GUID, rechecked each time.
var code="PAKET"+id.ToString("D6",CultureInfo.InvariantCulture);var final=code;for(var i=0;(await SqlRowReader.Read(c,tx,"SELECT Id FROM dbo.PaketlemeListesi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND PaketKodu=@code AND Id<>@id",_.CommandTimeoutSeconds,ct,("@company",_company),("@code",final),("@id",id))).Count>0;i++)final=i+1>=100?code+"X"+Guid.NewGuid().ToString("N")[..4]:$"{code}-{i+1:D2}";
await SqlRecordWriter.Write(c,tx,"PaketlemeListesi","Id",id,new(){["PaketKodu"]=final},_.CommandTimeoutSeconds,ct);}
else{await using var delete=new SqlCommand("DELETE FROM dbo.PaketlemeDetaylari WHERE PaketId=@id AND SirketKodu=@company",c,tx){CommandTimeout=_.CommandTimeoutSeconds};delete.Parameters.AddWithValue("@id",id);delete.Parameters.AddWithValue("@company",_company);await delete.ExecuteNonQueryAsync(ct);}
// A blank unit is stored as null, and any other unit is trimmed; each row is validated against the
// schema before it is inserted.
var detailSchema=await SqlRecordSchema.Read(c,tx,"PaketlemeDetaylari",_.CommandTimeoutSeconds,ct);foreach(var r in input.Rows){var detail = new Dictionary<string,object?>{["SirketKodu"]=_company,["PaketId"]=id,["MalzemeId"]=r.MaterialId,["Miktar"]=MaterialQuickCreate.Number(r.Quantity),["Birim"]=string.IsNullOrWhiteSpace(r.Unit)?null:r.Unit.Trim(),["Ekleyen"]=name + " · Web App",["EklemeZamani"]=DateTime.Now};SqlRecordSchema.Validate(detailSchema,detail,true);await SqlRecordWriter.Write(c,tx,"PaketlemeDetaylari","Id",0,detail,_.CommandTimeoutSeconds,ct);}
// The final argument is true only when a new package was created.
await new SqlMaterialQuickCreateStore(_,_company).Audit(c,tx,id,user,name,input.Id==0?"Paket listesi oluşturdu":"Paket listesi güncelledi","Paket kimliği: "+id+" · Satır: "+input.Rows.Length,ct,input.Id==0);
// Any exception before this point disposes tx without commit, which rolls back the header, deletes
// and inserts together.
await tx.CommitAsync(ct);return new{Id=id};
}}
