/*
 * Reads, versions and writes company-scoped work-planning records: machines, departments with
 * their tasks, plans with their movement lines, and movements. Read builds a per-mode SELECT, and
 * CurrentVersion turns the rows into a version string. Mutate compares that string with the one
 * the caller sent and rejects a stale edit with 409. Mutate does all its work in one serializable
 * transaction: authorize, compare versions, re-read under locks, validate and write each row or
 * delete one, log, re-authorize and commit. Every query shares the connection, company code and
 * timeout given to the constructor.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class WorkPlanningStore(SqlConnection c,string company,int timeout,string scope){
 /// <summary>
 /// Every read goes through here; a null transaction runs the query outside any transaction.
 /// </summary>
 private Task<List<Dictionary<string,object?>>> Query(SqlTransaction? t,string sql,CancellationToken ct,params(string,object?)[] args)=>SqlRowReader.Read(c,t,sql,timeout,ct,args);
 /// <summary>
 /// The column list depends on Kind, and machines return a 0/1 HasImage flag instead of the image
 /// bytes. For tasks, parent -1 returns every department's tasks and parent 5 returns only
 /// department 5. For movements, MainId is filtered only when parent &gt; 0. When a transaction is
 /// passed, UPDLOCK,HOLDLOCK keeps the rows stable until commit.
 /// </summary>
 internal Task<List<Dictionary<string,object?>>> Read(WorkPlanningMode m,SqlTransaction? t,CancellationToken ct,int parent=0)=>Query(t,
  $"SELECT [{m.Key}] id,SirketKodu,{string.Join(',',m.Fields.Select(f=>$"[{f.Field}]"))}"+(m.Kind=="plans"?",Vardiya":m.Kind=="movements"?",MainId,Ekleyen,EklemeZamani":m.Kind=="tasks"?",DepartmanId":m.Kind=="machines"?",Aciklama,CASE WHEN Resim1 IS NULL THEN 0 ELSE 1 END HasImage":"")+$" FROM dbo.[{m.Table}] {(t==null?"":"WITH(UPDLOCK,HOLDLOCK) ")}WHERE (SirketKodu=@company{(m.Shared?" OR SirketKodu IS NULL":"")})"+(m.Kind=="tasks"?" AND (@parent<0 OR DepartmanId=@parent)":"")+(m.Kind=="movements"&&parent>0?" AND MainId=@parent":"")+$" ORDER BY [{m.Key}]",ct,("@company",company),("@parent",parent));

 /// <summary>
 /// Scope, company, kind and parent are part of the version input, so a change of user scope or
 /// company also changes the version, even when the rows are the same.
 /// </summary>
 internal string Version(WorkPlanningMode m,IEnumerable<Dictionary<string,object?>> rows,int parent=0)=>CardRecordValues.Version(new Dictionary<string,object?>{["scope"]=scope,["company"]=company,["kind"]=m.Kind,["parent"]=parent,["rows"]=System.Text.Json.JsonSerializer.Serialize(rows)});
 /// <summary>
 /// For plans, all movements (parent 0, no MainId filter) are added to the version. For
 /// departments, all tasks (parent -1) are added. Editing a child row therefore invalidates the
 /// parent list's version.
 /// </summary>
 internal async Task<string> CurrentVersion(WorkPlanningMode m,SqlTransaction? t,CancellationToken ct,int parent=0){var rows=await Read(m,t,ct,parent);if(m.Kind is "plans" or "departments")return Version(m,rows.Concat(await Read(WorkPlanningRules.Mode(m.Kind=="plans"?"movements":"tasks"),t,ct,m.Kind=="departments"?-1:0)),parent);return Version(m,rows,parent);}

 /// <summary>
 /// Returns null when no row matches or Resim1 is not a byte array. SingleOrDefault throws if
 /// several rows match.
 /// </summary>
 internal async Task<byte[]?> Image(int id,CancellationToken ct)=>(await Query(null,"SELECT Resim1 FROM dbo.Makineler WHERE Id=@id AND (SirketKodu=@company OR SirketKodu IS NULL)",ct,("@id",id),("@company",company))).SingleOrDefault()?.GetValueOrDefault("Resim1") as byte[];
 /// <summary>
 /// Machines include rows with a null company, countries are not company-filtered, and shifts and
 /// stations are company-only. The queries run one after another on the same connection.
 /// </summary>
 internal async Task<object> Lookups(CancellationToken ct)=>new{machines=await Query(null,"SELECT Id id,Kodu code,Adi name FROM dbo.Makineler WHERE SirketKodu=@company OR SirketKodu IS NULL ORDER BY Kodu",ct,("@company",company)),countries=await Query(null,"SELECT UlkeId id,IkiliKod code,UlkeAdi name FROM dbo.Ulkeler ORDER BY UlkeAdi",ct),shifts=await Query(null,"SELECT Id id,Aciklama name FROM dbo.PersonelVardiya WHERE SirketKodu=@company ORDER BY Id",ct,("@company",company)),stations=await Query(null,"SELECT Id id,Adi name FROM dbo.IsIstasyonlari WHERE SirketKodu=@company ORDER BY Id",ct,("@company",company))};

 internal async Task Mutate(WorkPlanningMode m,WorkPlanningSave? input,WorkPlanningCommand? command,int user,string name,Func<SqlTransaction,string,Task> authorize,CancellationToken ct){
  // A save input takes precedence over a delete command for both the parent and the expected
  // version.
  int parent=input?.Parent??(command?.Parent??0);var expected=input?.Version??command?.Version;
  // Id 0 means a new row and may repeat, but positive ids must be unique and negative ids are
  // rejected.
  if(input!=null)if(input.Rows==null||input.Rows.Length==0||input.Rows.Any(x=>x==null||x.Id<0)||input.Rows.Where(x=>x.Id>0).GroupBy(x=>x.Id).Any(g=>g.Count()>1))throw new ArgumentException("Kaydedilecek satırlar geçersiz.");

  // Serializable isolation keeps the version check, the re-read and the writes consistent with
  // each other until commit.
  using var t=c.BeginTransaction(IsolationLevel.Serializable);
   // Read permission is required first; deletes then also need Cikar, and saves need Ekle for new
   // rows and Duzenle for existing ones.
   await authorize(t,"Oku");
   if(command!=null){if(!m.Delete||command.Id<=0)throw new ArgumentException("Silme komutu geçersiz.");await authorize(t,"Cikar");}
   else{if(input!.Rows.Any(x=>x.Id==0))await authorize(t,"Ekle");if(input.Rows.Any(x=>x.Id>0))await authorize(t,"Duzenle");}
   if(expected!=await CurrentVersion(m,t,ct,parent))throw new CardRuleException("Kayıtlar veya kullanıcı/şirket kapsamı değişti. Yenileyin.",409);
   // Tasks need an existing department of this company, locked so it cannot vanish before commit.
   if(m.Kind=="tasks")await Parent(t,parent,ct);
   var existing=await Read(m,t,ct,parent);
   if(command!=null){
    var old=existing.SingleOrDefault(r=>Convert.ToInt32(r["id"])==command.Id)??throw new CardRuleException("Kayıt bulunamadı.",409);
    if(m.Kind=="plans")await Execute(t,"DELETE dbo.IsPlani WHERE MainId=@id AND SirketKodu=@company",command.Id,ct);
    // expectedOne makes a count other than one throw 409; the disposed, uncommitted transaction
    // then rolls back the line deletes as well.
    await Execute(t,$"DELETE dbo.[{m.Table}] WHERE [{m.Key}]=@id AND (SirketKodu=@company{(m.Shared?" OR SirketKodu IS NULL":"")})",command.Id,ct,true);
    // The log records the values the row had before deletion.
    await Log(m,t,command.Id,old,user,name,false,true,ct);
   }
   else foreach(var change in input!.Rows){
   var old=existing.SingleOrDefault(r=>Convert.ToInt32(r["id"])==change.Id);
   // A positive id must still be present in the locked, scoped re-read.
   if(change.Id>0&&old==null)throw new CardRuleException("Kayıt silinmiş veya kapsam dışında.",409);
   var v=WorkPlanningRules.Parse(m,change.Values);
   // A department whose code is blank, taking the new value or else the stored one, is skipped
   // silently rather than rejected.
   if(m.Kind=="departments"&&string.IsNullOrWhiteSpace(Convert.ToString(v.GetValueOrDefault("Kodu",old?.GetValueOrDefault("Kodu")))))continue;
   if(m.Kind=="machines"||m.Kind=="departments")
    {var code=Convert.ToString(v.GetValueOrDefault("Kodu",old?.GetValueOrDefault("Kodu")))??"";if(old==null||Convert.ToString(old["Kodu"])!=code)if((await Query(t,$"SELECT TOP(1) [{m.Key}] FROM dbo.[{m.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE Kodu=@code AND [{m.Key}]<>@id"+(m.Shared?"":" AND SirketKodu=@company"),ct,("@code",code),("@id",change.Id),("@company",company))).Count>0)throw new CardRuleException("Bu kod zaten kayıtlı. Kodunu değiştirin.",400);}
   if(m.Kind=="tasks"&&string.IsNullOrWhiteSpace(Convert.ToString(v.GetValueOrDefault("Adi",old?.GetValueOrDefault("Adi")))))continue;
   // A lookup value of 0 means nothing was selected and skips validation.
   foreach(var f in m.Fields.Where(f=>f.Lookup!=null&&v.ContainsKey(f.Field)))await ValidateLookup(t,f,Convert.ToInt32(v[f.Field]??0),ct);
   if(m.Kind=="tasks")v["DepartmanId"]=parent;
   if(m.Kind=="machines")v["Aktif"]=true;
   // On edits, TeslimZamani is copied from TamamlanmaZamani when only the latter was sent.
   if(m.Kind=="movements"){v["PersonelId"]=0;v["Ekleyen"]=$"{name} · Web App";v["EklemeZamani"]=DateTime.Now;if(change.Id>0&&!v.ContainsKey("TeslimZamani")&&v.ContainsKey("TamamlanmaZamani"))v["TeslimZamani"]=v["TamamlanmaZamani"];}
   // A shift must exist for this company; its description is copied into Vardiya. A date is
   // required from the input or the stored row.
   if(m.Kind=="plans"){var shift=Convert.ToInt32(v.GetValueOrDefault("VardiyaId",old?.GetValueOrDefault("VardiyaId"))??0);if(shift<=0)throw new CardRuleException("Vardiya seçin.",400);var row=await Query(t,"SELECT Aciklama FROM dbo.PersonelVardiya WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",ct,("@id",shift),("@company",company));if(row.Count!=1)throw new CardRuleException("Vardiya seçimi hatalı.",400);v["Vardiya"]=row[0]["Aciklama"];if(v.GetValueOrDefault("Tarih",old?.GetValueOrDefault("Tarih"))==null)throw new CardRuleException("Tarih girin.",400);}
   // Edits in shared modes keep the row's existing company, which may be null.
   if(!m.Shared||change.Id==0)v["SirketKodu"]=company;
   // The Validate flag is true for inserts. Write returns the row id, which is the new id for an
   // insert.
   var schema=await SqlRecordSchema.Read(c,t,m.Table,timeout,ct);SqlRecordSchema.Validate(schema,v,change.Id==0);int id=await SqlRecordWriter.Write(c,t,m.Table,m.Key,change.Id,v,timeout,ct);
   // Plan lines are replaced wholesale: all are deleted, then each line with a machine is
   // reinserted with the plan's date and shift. TamamlanmaZamani is cleared unless Tamamlandi is
   // true. These checks run after the header write, so a throw here rolls everything back.
   if(m.Kind=="plans"){if(input.Rows.Length!=1||input.Details==null)throw new ArgumentException("İş planının görev satırları gerekli.");await Execute(t,"DELETE dbo.IsPlani WHERE MainId=@id AND SirketKodu=@company",id,ct);foreach(var d in input.Details!){var d2=WorkPlanningRules.Parse(WorkPlanningRules.Mode("movements"),d.Values);int mid=Convert.ToInt32(d2.GetValueOrDefault("MakineId")??0);if(mid<=0)continue;foreach(var ff in WorkPlanningRules.LineFields.Where(x=>x.Lookup!=null&&d2.ContainsKey(x.Field)))await ValidateLookup(t,ff,Convert.ToInt32(d2[ff.Field]??0),ct);d2["MainId"]=id;d2["Tarih"]=v.GetValueOrDefault("Tarih",old?.GetValueOrDefault("Tarih"));d2["VardiyaId"]=v.GetValueOrDefault("VardiyaId",old?.GetValueOrDefault("VardiyaId"));d2["PersonelId"]=0;d2["SirketKodu"]=company;if(d2.GetValueOrDefault("Tamamlandi") is not true)d2["TamamlanmaZamani"]=null;d2["Ekleyen"]=$"{name} · Web App";d2["EklemeZamani"]=DateTime.Now;var lineSchema=await SqlRecordSchema.Read(c,t,"IsPlani",timeout,ct);SqlRecordSchema.Validate(lineSchema,d2,true);await SqlRecordWriter.Write(c,t,"IsPlani","Id",0,d2,timeout,ct);}}
   // A task id must belong to this department, otherwise access is denied. Blank-named tasks are
   // skipped, and tasks missing from Details are left untouched. Each task is authorized and
   // logged separately.
   if(m.Kind=="departments"&&input.Details!=null){if(input.Rows.Length!=1)throw new ArgumentException("Görevler tek departmanla kaydedilir.");var modeT=WorkPlanningRules.Mode("tasks");var currentTasks=await Read(modeT,t,ct,id);if(input.Details.Where(x=>x.Id>0).GroupBy(x=>x.Id).Any(g=>g.Count()>1))throw new ArgumentException("Görev satırları yinelenemez.");foreach(var task in input.Details!){if(task.Id<0||(task.Id>0&&!currentTasks.Any(x=>Convert.ToInt32(x["id"])==task.Id)))throw new ErpAccessDeniedException();var tv=WorkPlanningRules.Parse(modeT,task.Values);if(string.IsNullOrWhiteSpace(Convert.ToString(tv.GetValueOrDefault("Adi"))))continue;await authorize(t,task.Id==0?"Ekle":"Duzenle");tv["DepartmanId"]=id;tv["SirketKodu"]=company;var taskSchema=await SqlRecordSchema.Read(c,t,modeT.Table,timeout,ct);SqlRecordSchema.Validate(taskSchema,tv,task.Id==0);int tid=await SqlRecordWriter.Write(c,t,modeT.Table,modeT.Key,task.Id,tv,timeout,ct);await Log(modeT,t,tid,tv,user,name,task.Id==0,false,ct);}}
   await Log(m,t,id,v,user,name,change.Id==0,false,ct);
   }
   // Read permission is checked again inside the transaction right before commit.
   await authorize(t,"Oku");await t.CommitAsync(ct);
 }
 private async Task Parent(SqlTransaction t,int parent,CancellationToken ct){var rows=await Query(t,"SELECT ID FROM dbo.PersonelDepertman WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company",ct,("@id",parent),("@company",company));if(rows.Count!=1)throw new CardRuleException("Önce kayıtlı departmanı seçin.",409);}
 /// <summary>
 /// Maps each lookup kind to its table, key and whether null-company rows count; an unknown kind
 /// throws.
 /// </summary>
 private async Task ValidateLookup(SqlTransaction? t,WorkPlanningField f,int id,CancellationToken ct){if(id==0)return;var(table,key,shared)=f.Lookup switch{"machines"=>("Makineler","Id",true),"countries"=>("Ulkeler","UlkeId",false),"shifts"=>("PersonelVardiya","Id",false),"stations"=>("IsIstasyonlari","Id",false),_=>throw new ArgumentException("Seçim alanı geçersiz.")};
  // Countries are matched by id alone; other lookups must belong to this company, or to none when
  // shared.
  var rows=await Query(t,$"SELECT [{key}] FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id{(f.Lookup=="countries"?"":" AND (SirketKodu=@company"+(shared?" OR SirketKodu IS NULL":"")+")")}",ct,("@id",id),("@company",company));if(rows.Count!=1)throw new CardRuleException(f.Title+" seçimi bulunamadı veya kapsam dışında.",400);}
 private async Task Execute(SqlTransaction t,string sql,int id,CancellationToken ct,bool expectedOne=false){using var cmd=new SqlCommand(sql,c,t){CommandTimeout=timeout};cmd.Parameters.AddWithValue("@id",id);cmd.Parameters.AddWithValue("@company",company);int n=await cmd.ExecuteNonQueryAsync(ct);if(expectedOne&&n!=1)throw new CardRuleException("Kayıt değişti. İşlem geri alındı.",409);}
 /// <summary>
 /// The two numeric codes depend on Kind: 5/5 for machines, 15/4 for departments and tasks, 15/1
 /// for plans and 15/2 otherwise. Ad falls back to GorevAdi when Adi is absent.
 /// </summary>
 private Task Log(WorkPlanningMode m,SqlTransaction t,int id,Dictionary<string,object?> row,int user,string name,bool add,bool delete,CancellationToken ct)=>ErpBusinessLog.Write(c,t,timeout,company,user,name,m.Kind=="machines"?5:15,m.Kind=="machines"?5:m.Kind is "departments" or "tasks"?4:m.Kind=="plans"?1:2,id,m.Title,add,ct,delete,null,ErpBusinessLog.Fields(("Kod",row.GetValueOrDefault("Kodu")),("Ad",row.GetValueOrDefault("Adi",row.GetValueOrDefault("GorevAdi"))),("Tarih",row.GetValueOrDefault("Tarih")),("Açıklama",row.GetValueOrDefault("Aciklama"))));
}
