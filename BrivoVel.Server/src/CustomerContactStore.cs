/*
 * Reads and writes contact (Rehber) rows for one company over a single open SQL connection. Access
 * to a contact is decided by a caller-supplied predicate applied to its linked customer (Cariler)
 * row; contacts with no linked customer are open to all. Save, Unlink, DirectoryDelete and
 * ImportCalls each open a serializable transaction and lock the rows they read with
 * UPDLOCK/HOLDLOCK. Where the input carries a Version, they compare it with a SHA-256 hash of the
 * current row, then write, log and commit. Open adds a PhotoHash to the row so that Version also
 * covers photo changes. Write checks values against live column metadata before building a
 * parameterized INSERT or UPDATE.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// company filters every query through SirketKodu, and scope is compared with each request's Scope
/// to reject input from a changed session. userId and userName fill audit columns and business-log
/// entries.
/// </summary>
internal sealed class CustomerContactStore(SqlConnection connection,string company,int userId,string userName,string scope,int timeout)
{
 /// <summary>
 /// Loads every company customer and keeps those canAccess accepts, keyed by CariId. It then keeps
 /// contacts that have no customer (null becomes 0) or an accepted one. For example, a contact with
 /// CariId 5 whose customer is rejected is dropped, while one with a null CariId stays but gets no
 /// link columns.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> Directory(Func<Dictionary<string,object?>,bool> canAccess,CancellationToken ct)
 {
  var parents=await Rows(null,"SELECT CariId,Kodu,Adi,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company",ct,("@company",company));
  var allowed=parents.Where(canAccess).ToDictionary(r=>Convert.ToInt32(r.GetValueOrDefault("CariId")??0));
  var rows=await Rows(null,"SELECT RehberId id,"+string.Join(',',CustomerContactRules.Fields.Select(f=>"["+f.Key+"]"))+",CariId,IlKodu,IlceKodu,Latide,Not2 FROM dbo.Rehber WHERE SirketKodu=@company ORDER BY Kodu,RehberId",ct,("@company",company));
  rows=rows.Where(r=>Convert.ToInt32(r.GetValueOrDefault("CariId")??0)<=0||allowed.ContainsKey(Convert.ToInt32(r.GetValueOrDefault("CariId")??0))).ToList();
  // Accepted linked contacts get the customer's code and name as BagliCariKodu and BagliCariAdi.
  foreach(var row in rows)if(allowed.TryGetValue(Convert.ToInt32(row.GetValueOrDefault("CariId")??0),out var p)){row["BagliCariKodu"]=p["Kodu"];row["BagliCariAdi"]=p["Adi"];}
  return rows;
 }
 internal async Task<Dictionary<string,object?>> DirectoryRow(int id,Func<Dictionary<string,object?>,bool> canAccess,CancellationToken ct)
 {
  // Returns only the CariId column. A missing contact and an inaccessible customer both raise
  // ErpAccessDeniedException, and the customer is checked only when CariId is positive.
  var row=(await Rows(null,"SELECT CariId FROM dbo.Rehber WHERE RehberId=@id AND SirketKodu=@company",ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();var p=Convert.ToInt32(row.GetValueOrDefault("CariId")??0);if(p>0){var pr=(await Rows(null,"SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",ct,("@id",p),("@company",company))).SingleOrDefault();if(pr==null||!canAccess(pr))throw new ErpAccessDeniedException();}
  return row;
 }
 internal async Task DirectoryDelete(ContactUnlink input,Func<Dictionary<string,object?>,bool> canAccess,CancellationToken ct)
 {
  // CustomerId 0 is allowed here so that unlinked contacts can be deleted, unlike Unlink, which
  // needs a positive customer.
  if(input.Id<=0||input.CustomerId<0||input.Scope!=scope)throw new CardRuleException("Kişi silme isteği veya oturum geçersiz.",409);
  await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // Open matches ISNULL(CariId,0) against CustomerId, so the request must name the contact's
  // current customer. The row is locked before the version comparison.
  var old=await Open(input.Id,input.CustomerId,tx,ct);if(input.CustomerId>0&&!canAccess(await Parent(input.CustomerId,tx,ct)))throw new ErpAccessDeniedException();if(Version(old)!=input.Version)throw new CardRuleException("Kişi değişti. Yeniden açın.",409);
  // Only a contact whose Aktif is a bool false can be deleted; a null Aktif is refused as well.
  if(old["Aktif"] is not bool||(bool)old["Aktif"]!)throw new CardRuleException("İletişim Kartı Aktif Silinemez! Lütfen Aktif Değil yapınız.",400);
  // Photo rows and the contact are deleted in one batch inside the same transaction.
  using var q=new SqlCommand("DELETE dbo.RehberResimleri WHERE RehberId=@id; DELETE dbo.Rehber WHERE RehberId=@id AND SirketKodu=@company",connection,tx){CommandTimeout=timeout};q.Parameters.AddWithValue("@id",input.Id);q.Parameters.AddWithValue("@company",company);await q.ExecuteNonQueryAsync(ct);
  // The log stores the old code, name and Not1 because the row no longer exists once this runs.
  await ErpBusinessLog.Write(connection,tx,timeout,company,userId,userName,17,210,input.Id,"İletişim rehberi kişisi silindi",false,ct,true,null,ErpBusinessLog.Card(old.GetValueOrDefault("Kodu"),old.GetValueOrDefault("Adi"),old.GetValueOrDefault("Not1")),null);await tx.CommitAsync(ct);
 }

 internal Task<List<Dictionary<string,object?>>> Rows(SqlTransaction? tx,string sql,CancellationToken ct,params (string Name,object Value)[] args)=>SqlRowReader.Read(connection,tx,sql,timeout,ct,args);
 /// <summary>
 /// Sorts the pairs by key with ordinal comparison so column order does not change the hash, then
 /// serializes them to JSON and returns uppercase hex SHA-256. An empty dictionary yields a fixed
 /// hash, which is what Save compares against for a new contact (Id 0).
 /// </summary>
 internal static string Version(IReadOnlyDictionary<string,object?> row)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(row.OrderBy(p=>p.Key,StringComparer.Ordinal)))));
 /// <summary>
 /// Produces string forms comparable to validated input: bools become "true"/"false", DateTime
 /// becomes yyyy-MM-dd (the time part is dropped), and other values use invariant culture. Null
 /// stays null.
 /// </summary>
 internal static Dictionary<string,string> Text(IReadOnlyDictionary<string,object?> row)=>row.ToDictionary(p=>p.Key,p=>p.Value switch{null=>null,bool b=>b?"true":"false",DateTime d=>d.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),_=>Convert.ToString(p.Value,System.Globalization.CultureInfo.InvariantCulture)});
 internal async Task VerifySchema(CancellationToken ct)
 {
  // Column names are compared case-insensitively; one missing contact field is enough to raise a
  // 409.
  var keys=(await Rows(null,"SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Rehber')",ct)).Select(r=>Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
  if(CustomerContactRules.Fields.Any(f=>!keys.Contains(f.Key)))throw new CardRuleException("ERP iletişim rehberi şeması güncel değil. Eksik kişi alanları için veritabanı şemasının güncellenmesi gerekiyor.",409);
 }
 internal async Task<Dictionary<string,object?>> Open(int id,int customerId,SqlTransaction? tx,CancellationToken ct)
 {
  // Without a transaction, the read takes HOLDLOCK only. Inside one it also takes UPDLOCK, so
  // concurrent writers wait until commit. The customer must match the current link, with null
  // treated as 0, otherwise access is denied.
  var row=(await Rows(tx,"SELECT * FROM dbo.Rehber WITH("+(tx==null?"HOLDLOCK":"UPDLOCK,HOLDLOCK")+") WHERE RehberId=@id AND SirketKodu=@company AND ISNULL(CariId,0)=@customer",ct,("@id",id),("@company",company),("@customer",customerId))).SingleOrDefault()??throw new ErpAccessDeniedException();
  // More than one photo row aborts the call. PhotoHash is empty when there is no photo and
  // otherwise the hex SHA-256 of the image bytes.
  var photos=await Rows(tx,"SELECT img1 FROM dbo.RehberResimleri "+(tx==null?"":"WITH(UPDLOCK,HOLDLOCK) ")+"WHERE RehberId=@id",ct,("@id",id));if(photos.Count>1)throw new CardRuleException("Kişinin birden fazla resim kaydı var; kayıt ilişkileri doğrulanmadan işlem yapılamaz.",409);var photo=photos.SingleOrDefault()?.GetValueOrDefault("img1") as byte[];row["PhotoHash"]=photo==null?"":Convert.ToHexString(SHA256.HashData(photo));return row;
 }
 internal async Task<byte[]?> Photo(int id,CancellationToken ct)
 {
  var rows=await Rows(null,"SELECT img1 FROM dbo.RehberResimleri WHERE RehberId=@id",ct,("@id",id));
  // Returns the first row's img1 if it is a byte array, otherwise null.
  return rows.FirstOrDefault()?.GetValueOrDefault("img1") as byte[];
 }
 /// <summary>
 /// The default contact comes first (a null VarsayilanIletisim counts as 0), then contacts are
 /// sorted by name and then by id.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>> List(int customerId,CancellationToken ct)=>await Rows(null,"SELECT RehberId id,"+string.Join(',',CustomerContactRules.Fields.Select(f=>"["+f.Key+"]"))+" FROM dbo.Rehber WHERE SirketKodu=@company AND CariId=@customer ORDER BY ISNULL(VarsayilanIletisim,0) DESC,Adi,RehberId",ct,("@company",company),("@customer",customerId));
 /// <summary>
 /// Locks the customer row for the rest of the transaction; a missing row is reported as access
 /// denied.
 /// </summary>
 private async Task<Dictionary<string,object?>> Parent(int id,SqlTransaction tx,CancellationToken ct)=>(await Rows(tx,"SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException();
 private async Task Write(SqlTransaction tx,string table,string idField,int id,Dictionary<string,object?> values,CancellationToken ct)
 {
  var atts=await Rows(tx,"SELECT name,max_length,TYPE_NAME(system_type_id) type,is_nullable,is_identity,default_object_id,is_computed FROM sys.columns WHERE object_id=OBJECT_ID(@table)",ct,("@table","dbo."+table));
  // sys.columns reports max_length in bytes, so nvarchar and nchar are halved to characters; for
  // example, nvarchar(50) reports 100, giving a limit of 50. MAX columns report -1 and so skip the
  // check, as do text and ntext.
  foreach(var item in values){var a=atts.SingleOrDefault(r=>Convert.ToString(r["name"])==item.Key)??throw new CardRuleException("ERP alanı bulunamadı: "+item.Key,409);var type=Convert.ToString(a["type"])!;var len=Convert.ToInt32(a["max_length"]);if(type is "nvarchar" or "nchar"&&len>0)len/=2;if(item.Value is string s&&len>=0&&type is not"text"and not"ntext"&&s.Length>len)throw new CardRuleException(item.Key+" alanı en fazla "+len+" karakter olabilir.",400);}
  // For inserts (id 0), every non-nullable column that is not identity, not computed and has no
  // default must be supplied.
  if(id==0)foreach(var a in atts)if(!values.ContainsKey((string)a["name"])&&!(bool)a["is_nullable"]&&!(bool)a["is_identity"]&&!(bool)a["is_computed"]&&Convert.ToInt32(a["default_object_id"])==0)throw new CardRuleException("ERP zorunlu alanı desteklenmiyor: "+a["name"],409);
  // Column names come from the keys of values, and each value is passed as a parameter of the same
  // name. Updates are limited to the company except on RehberResimleri, which has no SirketKodu
  // filter here.
  var sql=id!=0?$"UPDATE dbo.[{table}] SET {string.Join(',',values.Keys.Select(k=>"["+k+"]=@"+k))} WHERE [{idField}]=@id{(table=="RehberResimleri"?"":" AND SirketKodu=@company")}":$"INSERT dbo.[{table}] ({string.Join(',',values.Keys.Select(k=>"["+k+"]"))}) OUTPUT INSERTED.[{idField}] VALUES ({string.Join(',',values.Keys.Select(k=>"@"+k))})";
  using var q=new SqlCommand(sql,connection,tx){CommandTimeout=timeout};foreach(var p in values)q.Parameters.AddWithValue("@"+p.Key,p.Value??DBNull.Value);q.Parameters.AddWithValue("@id",id);if(!q.Parameters.Contains("@company"))q.Parameters.AddWithValue("@company",company);
  // The inserted identity is returned through values["_id"], which callers read after Write.
  if(id==0){var newId=Convert.ToInt32(await q.ExecuteScalarAsync(ct));values["_id"]=newId;return;}
  // An update must touch exactly one row. Throwing leaves the transaction uncommitted, so nothing
  // written so far is kept.
  if(await q.ExecuteNonQueryAsync(ct)!=1)throw new CardRuleException("Kayıt değişti; işlem geri alındı.",409);
 }
 internal async Task<int> Save(ContactSave input,Func<Dictionary<string,object?>,bool> canAccess,CancellationToken ct,bool directory=false,string?department=null)
 {
  // Validation produces string values keyed by field. The photo is processed only when
  // PhotoChanged is set; otherwise photo stays null and is not written.
  var values=CustomerContactRules.Validate(input,directory);if(input.Scope!=scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Formu yeniden açın.",409);var photo=input.PhotoChanged?CustomerContactRules.Photo(input.Photo):null;
  await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  var parent=directory&&input.CustomerId==0?new Dictionary<string,object?>{["BolumKodu"]=department??""}:await Parent(input.CustomerId,tx,ct);
  if(input.CustomerId>0&&!canAccess(parent))throw new ErpAccessDeniedException();
  // A new contact must send the hash of an empty dictionary. An existing one must match the locked
  // row, including its PhotoHash.
  var old=input.Id==0?new Dictionary<string,object?>():await Open(input.Id,input.CustomerId,tx,ct);if(Version(old)!=input.Version)throw new CardRuleException("Kişi başka bir işlemde değişti. Yeniden açın.",409);
  // The linked customer can differ from the customer the form was opened from. The already-locked
  // parent is reused when they are the same.
  var target=input.LinkedCustomerId==0?null:input.LinkedCustomerId==input.CustomerId?parent:await Parent(input.LinkedCustomerId,tx,ct);
  if(target!=null&&!canAccess(target))throw new ErpAccessDeniedException();
  // Marking the contact as default may overwrite customer fields, so the customer must still match
  // the ParentVersion the client saw.
  if(target!=null&&values["VarsayilanIletisim"]=="true"&&Version(target)!=input.ParentVersion)throw new CardRuleException("Cari bilgileri değişti. Kişi kartını yeniden açın.",409);
  // The code must be unique within the company, excluding this contact; the lock keeps it unique
  // until commit.
  if((await Rows(tx,"SELECT TOP(1) RehberId FROM dbo.Rehber WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND RehberId<>@id",ct,("@company",company),("@code",values["Kodu"]),("@id",input.Id))).Count>0)throw new CardRuleException("İletişim kodu başka bir kartta kullanılıyor.",409);
  // Converts strings back by field kind: booleans are parsed, dates are parsed exactly as
  // yyyy-MM-dd, an empty date becomes null, and everything else stays a string.
  var data=values.ToDictionary(p=>p.Key,p=>(object?)(CustomerContactRules.Fields.Single(f=>f.Key==p.Key).Kind switch{"boolean"=>bool.Parse(p.Value),"date"when !string.IsNullOrEmpty(p.Value)=>DateTime.ParseExact(p.Value,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture),"date"=>null,_=>p.Value}));
  data["CariId"]=input.LinkedCustomerId;data["SirketKodu"]=company;
  var atts=await Rows(tx,"SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Rehber')",ct);
  var cols=atts.Select(r=>Convert.ToString(r["name"])!).ToHashSet();
  // Audit columns are written only if the table has them: the creator fields for new rows and the
  // editor fields for existing ones.
  var now=DateTime.Now;foreach(var p in new Dictionary<string,object?>{[input.Id==0?"EkleyenKullaniciId":"DuzeltenKullaniciId"]=userId,[input.Id==0?"EkleyenKullaniciAdiSoyadi":"DuzeltenKullaniciAdiSoyadi"]=userName+" · Web App",[input.Id==0?"EklemeZamani":"DuzeltmeZamani"]=now})if(cols.Contains(p.Key))data[p.Key]=p.Value;
  await Write(tx,"Rehber","RehberId",input.Id,data,ct);var id=input.Id==0?Convert.ToInt32(data["_id"]):input.Id;
  // Update-then-insert ensures at most this one photo row; a null photo stores a database null.
  if(input.PhotoChanged){using var q=new SqlCommand("UPDATE dbo.RehberResimleri SET img1=@photo WHERE RehberId=@id; IF @@ROWCOUNT=0 INSERT dbo.RehberResimleri(RehberId,img1) VALUES(@id,@photo);",connection,tx){CommandTimeout=timeout};q.Parameters.Add("@photo",SqlDbType.VarBinary,-1).Value=(object?)photo??DBNull.Value;q.Parameters.AddWithValue("@id",id);await q.ExecuteNonQueryAsync(ct);}
  if(target!=null&&values["VarsayilanIletisim"]=="true")
  {
   // Clears the default flag on the customer's other contacts so this one is the only default.
   using var q=new SqlCommand("UPDATE dbo.Rehber SET VarsayilanIletisim=0 WHERE SirketKodu=@company AND CariId=@customer AND RehberId<>@id AND VarsayilanIletisim=1",connection,tx){CommandTimeout=timeout};q.Parameters.AddWithValue("@company",company);q.Parameters.AddWithValue("@customer",input.LinkedCustomerId);q.Parameters.AddWithValue("@id",id);await q.ExecuteNonQueryAsync(ct);
   // ParentChanges compares the customer's current text values with the contact's values. The
   // customer is written and logged only when something differs.
   var parentChanges=CustomerContactRules.ParentChanges(Text(target),values).ToDictionary(p=>p.Key,p=>(object?)p.Value);
   if(parentChanges.Count>0)
   {
    parentChanges["DuzeltenKullaniciId"]=userId;parentChanges["DuzeltenKullaniciAdiSoyadi"]=userName+" · Web App";parentChanges["DuzeltmeZamani"]=now;
    await Write(tx,"Cariler","CariId",input.LinkedCustomerId,parentChanges,ct);
    await ErpBusinessLog.Write(connection,tx,timeout,company,userId,userName,2,0,input.LinkedCustomerId,"Varsayılan kişi iletişim güncellemesi",false,ct,false,null,null,null);
   }
  }
  // The consumed number uses the parent's department and the same 17/210 scope as the log entries.
  await ErpNumbering.Consume(connection,tx,new ErpNumberScope(company,userId,Convert.ToString(parent.GetValueOrDefault("BolumKodu"))??"",17,210),input.NumberMode,input.NumberTemplateId,values["Kodu"]!,ct,false);
  await ErpBusinessLog.Write(connection,tx,timeout,company,userId,userName,17,210,id,"İletişim kişisi kaydı",input.Id==0,ct,false,null,null,null);await tx.CommitAsync(ct);return id;
 }
 internal async Task Unlink(ContactUnlink input,Func<Dictionary<string,object?>,bool> canAccess,CancellationToken ct)
 {
  // Unlinking requires a positive customer, and the contact row itself is kept.
  if(input.Id<=0||input.CustomerId<=0||input.Scope!=scope)throw new CardRuleException("Kişi çıkarma isteği veya oturum geçersiz.",409);
  await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);var parent=await Parent(input.CustomerId,tx,ct);if(!canAccess(parent))throw new ErpAccessDeniedException();
  var old=await Open(input.Id,input.CustomerId,tx,ct);if(Version(old)!=input.Version)throw new CardRuleException("Kişi değişti. Listeyi yenileyin.",409);
  // Setting CariId to 0 leaves the contact in the directory without a customer.
  await Write(tx,"Rehber","RehberId",input.Id,new(){["CariId"]=0},ct);await ErpBusinessLog.Write(connection,tx,timeout,company,userId,userName,17,210,input.Id,"Kişiyi cari hesaptan çıkardı",false,ct,false,null,null,null);await tx.CommitAsync(ct);
 }
 /// <summary>
 /// Computes the hash that Save expects as ParentVersion, using an unlocked read.
 /// </summary>
 internal async Task<string> ParentVersion(int id,CancellationToken ct)=>Version((await Rows(null,"SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",ct,("@id",id),("@company",company))).SingleOrDefault()??throw new ErpAccessDeniedException());
 /// <summary>
 /// Imports switchboard calls in one transaction. Each call is matched to a contact by exact string
 /// equality against CepTel, Tel1, Tel2 or Tel3, and a call row is inserted if its SourceId is not
 /// already stored. Calls with a duplicate SourceId in the input are processed once. The method
 /// returns counts of inserted calls, created guest contacts and skipped calls.
 /// </summary>
 internal async Task<object> ImportCalls(IReadOnlyList<ContactSwitchboardCall> calls,bool addContacts,Func<Dictionary<string,object?>,bool> canAccess,CancellationToken ct)
 {
  await using var tx=(SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  var contacts=await Rows(tx,"SELECT RehberId,CariId,CepTel,Tel1,Tel2,Tel3 FROM dbo.Rehber WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY RehberId",ct,("@company",company));
  var parents=(await Rows(tx,"SELECT CariId,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company",ct,("@company",company))).Where(canAccess).Select(r=>Convert.ToInt32(r["CariId"])).ToHashSet();
  int inserted=0,created=0,skipped=0;
  foreach(var call in calls.DistinctBy(c=>c.SourceId))
  {
   var match=contacts.Where(r=>new[]{"CepTel","Tel1","Tel2","Tel3"}.Any(k=>!string.IsNullOrEmpty(call.Caller)&&Convert.ToString(r.GetValueOrDefault(k))==call.Caller)).ToList();
   // The first match wins if it is unlinked or belongs to an accessible customer.
   var contact=match.FirstOrDefault(r=>Convert.ToInt32(r.GetValueOrDefault("CariId")??0)<=0||parents.Contains(Convert.ToInt32(r["CariId"])));
   // If numbers match but every match is inaccessible, the call is skipped rather than creating a
   // duplicate contact.
   if(contact==null&&match.Count>0){skipped++;continue;}
   if(contact==null&&addContacts&&!string.IsNullOrWhiteSpace(call.Caller))
   {
    var existing=await Rows(tx,"SELECT RehberId FROM dbo.Rehber WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",ct,("@company",company),("@code",call.Caller));
    // An existing contact already using the caller number as its code blocks creation, and the
    // call is skipped.
    if(existing.Count>0){skipped++;continue;}
    // Starts from the rule defaults with booleans forced to false and dates to null; Aktif is then
    // set to true below.
    var values=CustomerContactRules.Defaults().ToDictionary(p=>p.Key,p=>(object?)(CustomerContactRules.Fields.Single(f=>f.Key==p.Key).Kind switch{"boolean"=>false,"date"=>null,_=>p.Value}));
    values["Kodu"]=call.Caller;
    values["Adi"]=call.Caller;
    values["CepTel"]=call.Caller;
    values["Aktif"]=true;
    values["SirketKodu"]=company;
    values["CariId"]=0;
    var atts=await Rows(tx,"SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.Rehber')",ct);
    var cols=atts.Select(r=>Convert.ToString(r["name"])!).ToHashSet();
    foreach(var p in new Dictionary<string,object?>{["DevirId"]=0,["EkleyenKullaniciId"]=userId,["EkleyenKullaniciAdiSoyadi"]=userName+" · Web App",["EklemeZamani"]=DateTime.Now})if(cols.Contains(p.Key))values[p.Key]=p.Value;
    await Write(tx,"Rehber","RehberId",0,values,ct);
    var newId=Convert.ToInt32(values["_id"]);
    contact=new(){["RehberId"]=newId,["CariId"]=0,["CepTel"]=call.Caller};
    // Adding the new contact to the in-memory list lets later calls from the same number reuse it
    // instead of creating another.
    contacts.Add(contact);
    created++;
    await ErpBusinessLog.Write(connection,tx,timeout,company,userId,userName,17,210,newId,"Sanal santral iletişim kişisi kaydı",true,ct,false,null,null,null);
   }
   if(contact==null){skipped++;continue;}
   var exists=await Rows(tx,"SELECT Id FROM dbo.SantralGorusmeKayitlari WITH(UPDLOCK,HOLDLOCK) WHERE SantralId=@source AND SirketKodu=@company",ct,("@source",call.SourceId),("@company",company));
   // A call already stored for this company is left alone and counted neither as inserted nor as
   // skipped.
   if(exists.Count>0)continue;
   using var q=new SqlCommand("INSERT dbo.SantralGorusmeKayitlari(SantralId,RehberId,ArayanKaynak,ArananHedef,Sure,DigerRealSrc,DigerUniquid,Tarih,Durum,SirketKodu) OUTPUT INSERTED.Id VALUES(@source,@contact,@caller,@target,@duration,@real,@unique,@date,@status,@company)",connection,tx){CommandTimeout=timeout};
   foreach(var p in new[]{("@source",(object)call.SourceId),("@contact",contact["RehberId"]!),("@caller",call.Caller),("@target",call.Target),("@duration",call.Duration),("@real",call.RealSource),("@unique",call.UniqueId),("@date",call.Date),("@status",call.Status),("@company",company)})q.Parameters.AddWithValue(p.Item1,p.Item2);
   var newCallId=Convert.ToInt32(await q.ExecuteScalarAsync(ct));inserted++;
   await ErpBusinessLog.Write(connection,tx,timeout,company,userId,userName,17,210,newCallId,"Sanal santral görüşme aktarımı",true,ct,false,null,null,null);
  }
  await tx.CommitAsync(ct);return new{Inserted=inserted,GuestContacts=created,Skipped=skipped};
 }
}
