/*
 * Builds and saves a production Gantt plan for the current company by reading work-order headers,
 * their operations, tree operation definitions, production entries, stations and machines inside
 * one serializable transaction. Read turns each operation into a GanttTask whose start either
 * comes from the stored plan or is chained after the previous operation of the same order. Every
 * row that shapes the result feeds a version string, so Apply can refuse a request whose loaded
 * version no longer matches. Rows the user may not see are kept apart as occupied tasks, so they
 * still count for conflicts without being editable or shown.
 */
namespace BrivoVel.Server;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
sealed class GanttPlanningStore(SqlConnection connection,ProductionDocumentContext context,int timeout){
 /// <summary>
 /// The connection, user context and command timeout in seconds are shared by every query this
 /// store runs; callers supply the transaction.
 /// </summary>
 SqlConnection db=connection;ProductionDocumentContext cx=context;int timeout_s=timeout;
 static int I(IReadOnlyDictionary<string,object?>r,string k)=>ProductionRecipeStore.I(r,k);static decimal N(IReadOnlyDictionary<string,object?>r,string k)=>ProductionRecipeStore.N(r,k);static string S(IReadOnlyDictionary<string,object?>r,string k)=>ProductionRecipeStore.S(r,k);
 Task<List<Dictionary<string,object?>>> Rows(SqlTransaction t,string sql,CancellationToken ct,params (string,object?)[] args)=>SqlRowReader.Read(db,t,sql,timeout_s,ct,args);
 /// <summary>
 /// A row is in scope when the user's access is unrestricted or when its YetkiKodu and BolumKodu
 /// pass the user's codes and departments.
 /// </summary>
 bool Allowed(IReadOnlyDictionary<string,object?>r)=>MaterialCardRules.InScope(cx.Access.Unrestricted,cx.Access.Codes,cx.Access.Departments,S(r,"YetkiKodu"),S(r,"BolumKodu"));
 async Task<Dictionary<string,object?>> Reference(string table,string key,int id,SqlTransaction t,CancellationToken ct){
  // HOLDLOCK keeps the row locked until commit. A missing row is reported the same way as a
  // forbidden one, so an id in another company looks like an access failure.
  var r=(await Rows(t,$"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@c",ct,("@id",id),("@c",cx.Company))).SingleOrDefault()??throw new ErpAccessDeniedException();
  // For Cariler, a row whose Turu is among the user's hidden types is also refused.
  if(!Allowed(r)||(table=="Cariler" && cx.Access.HiddenTypes.Contains((short)I(r,"Turu"))))throw new ErpAccessDeniedException();
  return r;
 }
 /// <summary>
 /// Gives the current wall-clock time in Istanbul as a plain DateTime; it is used for the default
 /// anchor and the PlanlamaZamani stamp.
 /// </summary>
 static DateTime Now()=>TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTimeOffset.UtcNow,"Europe/Istanbul").DateTime;
 async Task<Data> Read(SqlTransaction t,CancellationToken ct,DateTime? anchor=null){
  var references=new Dictionary<(string,string,int),Dictionary<string,object?>>();
  // Memoises references for one Read call. A denied lookup throws before it is stored, so a later
  // request for the same key queries and throws again.
  async Task<Dictionary<string,object?>> cached(string table,string key,int id)=>references.TryGetValue((table,key,id),out var value)?value:references[(table,key,id)]=await Reference(table,key,id,t,ct);
  var headers=await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirleri WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY Id",ct,("@c",cx.Company));
  var operations=await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirleriOperasyonlari WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY Id",ct,("@c",cx.Company));
  var defs=await Rows(t,"SELECT d.* FROM dbo.UrunAgacOperasyonlari d WITH(HOLDLOCK) JOIN dbo.UrunAgaclari h WITH(HOLDLOCK) ON h.Id=d.[Agacıd] WHERE h.SirketKodu=@c ORDER BY d.Id",ct,("@c",cx.Company));
  var entries=await Rows(t,"SELECT * FROM dbo.UrunAgacIsemirleriOperasyonlariUretimleri WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY Id",ct,("@c",cx.Company));
  var stations=await Rows(t,"SELECT * FROM dbo.IsIstasyonlari WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY Adi,Id",ct,("@c",cx.Company));
  var machines=await Rows(t,"SELECT * FROM dbo.Makineler WITH(HOLDLOCK) WHERE SirketKodu=@c ORDER BY Adi,Id",ct,("@c",cx.Company));
  // The six full result sets start the version list; referenced rows are appended as they are met,
  // so an edit to any of them changes the version.
  var versionParts=new List<object?>{headers,operations,defs,entries,stations,machines};var tasks=new List<GanttTask>();var occupied=new List<GanttTask>();
  DateTime now=anchor??Now();
  foreach(var h in headers){var visible=true;var material=new Dictionary<string,object?>();var tree=new Dictionary<string,object?>();
   // If the header or any reference it needs is denied, visible becomes false and every operation
   // of this order is treated as occupied rather than shown.
   try{if(!Allowed(h))throw new ErpAccessDeniedException();material=await cached("Malzemeler","MalzemeId",I(h,"MalzemeId"));if(I(h,"UrunAgaciId")>0)tree=await cached("UrunAgaclari","Id",I(h,"UrunAgaciId"));
    foreach(var(f,tab,key)in new[]{("CariId","Cariler","CariId"),("SiparisId","Siparisler","SiparisId"),("TalepId","Talepler","Id"),("AnaUrunAgacId","UrunAgaclari","Id")})if(I(h,f)>0)versionParts.Add(await cached(tab,key,I(h,f)));
    if(I(h,"PlanlamaId")>0){var plan=await cached("UretimPlanlama","Id",I(h,"PlanlamaId"));versionParts.Add(plan);if(I(plan,"MalzemeId")>0)versionParts.Add(await cached("Malzemeler","MalzemeId",I(plan,"MalzemeId")));if(I(plan,"IsteyenCariId")>0)versionParts.Add(await cached("Cariler","CariId",I(plan,"IsteyenCariId")));}versionParts.Add(material);versionParts.Add(tree);}
   catch(ErpAccessDeniedException){visible=false;}
   // previous carries the end of the last operation, so that unplanned operations are laid end to
   // end starting from the order date, or from now when there is no date.
   DateTime previous=(h.GetValueOrDefault("Tarih")as DateTime?)??now;
   foreach(var o in operations.Where(e=>I(e,"UrunAgaciIsEmriId")==I(h,"Id")).OrderBy(e=>I(e,"SiraNo")).ThenBy(e=>I(e,"Id"))){
    // An operation bound to a different tree than its header is hidden.
    var rowVisible=visible&&Allowed(o)&&(I(o,"UrunAgaciId")==0||I(o,"UrunAgaciId")==I(h,"UrunAgaciId"));
    var plan=new Dictionary<string,object?>();
    try{plan=await cached("UretimOperasyonlari","Id",I(o,"OperasyonId"));if(I(o,"PlanlananIstasyonId")>0)await cached("IsIstasyonlari","Id",I(o,"PlanlananIstasyonId"));if(I(o,"PlanlananMakineId")>0)await cached("Makineler","Id",I(o,"PlanlananMakineId"));}catch(ErpAccessDeniedException){rowVisible=false;}
    versionParts.Add(plan);
    // The matching definition with the same SiraNo wins; otherwise the lowest SiraNo, then the
    // lowest Id. For example, definitions with SiraNo 5 and 10 and an operation with SiraNo 10
    // select the one with 10.
    var def=defs.Where(d=>I(d,"Agacıd")==I(h,"UrunAgaciId")&&I(d,"OperasyonId")==I(o,"OperasyonId")).OrderBy(d=>I(d,"SiraNo")!=I(o,"SiraNo")?1:0).ThenBy(d=>I(d,"SiraNo")).ThenBy(d=>I(d,"Id")).FirstOrDefault()??new();
    // AnaMiktari is preferred over Miktar, and a missing, zero or negative quantity becomes 1 so
    // the completion division below cannot divide by zero.
    var baseNeed=h.GetValueOrDefault("AnaMiktari")!=null?N(h,"AnaMiktari"):h.GetValueOrDefault("Miktar")!=null?N(h,"Miktar"):1m;if(baseNeed<=0)baseNeed=1m;
    // A zero setup or unit time on the operation falls back to the tree definition's value.
    var effort=GanttPlanningRules.Duration(baseNeed,null,N(o,"HazirlikSuresiDk")==0?N(def,"HazirlikSuresiDk"):N(o,"HazirlikSuresiDk"),N(o,"IslemSuresiDk")==0?N(def,"BirimIslemSuresiDk"):N(o,"IslemSuresiDk"));
    var log=entries.Where(e=>I(e,"UrunAgacIsemirleriOperasyonId")==I(o,"Id")).ToArray();
    // A single out-of-scope production entry hides the whole operation.
    if(log.Any(e=>!Allowed(e))){rowVisible=false;}
    var done=log.Sum(e=>N(e,"TamamlananMiktar"));
    // A Tamamlandi flag forces 100; otherwise, for example, 30 done of 120 gives 25, and
    // overproduction is capped at 100.
    var completion=(o.GetValueOrDefault("Tamamlandi")is true)?100m:Math.Min(100m,done/baseNeed*100m);
    // A stored planned start is used first, then the actual start; an unplanned operation never
    // begins before now.
    DateTime start=(o.GetValueOrDefault("PlanlananBaslamaZamani")as DateTime?)??(o.GetValueOrDefault("BaslamaZamani")as DateTime?)??(previous<now?now:previous);
    var task=new GanttTask(I(o,"Id"),I(h,"Id"),I(o,"SiraNo"),S(h,"No"),S(material,"Kodu"),S(material,"Adi"),S(tree,"Adi"),string.Join(" - ",new[]{S(plan,"No"),S(plan,"Adi")}.Where(s=>s.Length>0)),
     h.GetValueOrDefault("Tarih")as DateTime?,h.GetValueOrDefault("TerminTarihi")as DateTime?,I(h,"Durumu"),baseNeed,done,effort,completion,completion>=100,o.GetValueOrDefault("PlanlananBaslamaZamani")is DateTime,start,I(o,"PlanlananIstasyonId"),
     S(stations.FirstOrDefault(s=>I(s,"Id")==I(o,"PlanlananIstasyonId"))??new(),"Adi"),I(o,"PlanlananMakineId"),S(machines.FirstOrDefault(s=>I(s,"Id")==I(o,"PlanlananMakineId"))??new(),"Adi"),"");
    previous=task.End;
    // Hidden operations are kept only when Durumu is 0, 1 or 3, and they are marked not completed
    // so that conflict checks always consider them.
    if(rowVisible)tasks.Add(task);else if(task.Status is 0 or 1 or 3)occupied.Add(task with{Completed=false});
   }
  }
  // The station and machine lists offered for selection contain only active rows in scope, while
  // tasks still resolve names from every row.
  return new(tasks.ToArray(),occupied.ToArray(),SectoralDefinitionStore.Version(versionParts),stations.Where(r=>Allowed(r)&&(r.GetValueOrDefault("Aktif")is true)).Select(r=>new{Id=I(r,"Id"),Kodu=S(r,"Kod"),Adi=S(r,"Adi")}).ToArray<object>(),machines.Where(r=>Allowed(r)&&(r.GetValueOrDefault("Aktif")is true)).Select(r=>new{Id=I(r,"Id"),Kodu=S(r,"Kodu"),Adi=S(r,"Adi")}).ToArray<object>(),now);
 }
 /// <summary>
 /// Conflicts are computed over the given tasks plus the occupied ones, but only ids of visible
 /// tasks are reported.
 /// </summary>
 object Result(Data data,IEnumerable<GanttTask>?tasks=null)=>new{Scope=cx.Scope,Anchor=data.Anchor,Version=data.Version,Tasks=(tasks??data.Tasks).ToArray(),Conflicts=GanttPlanningRules.Conflicts((tasks??data.Tasks).Concat(data.Occupied)).Where(id=>data.Tasks.Any(r=>r.Id==id)).ToArray(),Stations=data.Stations,Machines=data.Machines};
 /// <summary>
 /// Load reads under a serializable transaction and commits without writing anything.
 /// </summary>
 internal async Task<object> Load(CancellationToken ct){var transaction=await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var t=(SqlTransaction)transaction;try{var data=await Read(t,ct);await t.CommitAsync(ct);return Result(data);}finally{t.Dispose();}}
 internal async Task<object> Apply(GanttPlanRequest input,bool save,CancellationToken ct){
  // A 409 is returned when the request was built under a different user or company session.
  if(input.Scope!=cx.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.",409);
  // A null change list or a repeated task id is rejected before any database work.
  if(input.Changes==null||input.Changes.Select(c=>c.Id).Distinct().Count()!=input.Changes.Length)throw new ArgumentException("Plan değişikliklerini kontrol edin.");
  var transaction=await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);var t=(SqlTransaction)transaction;
  try{
   // Re-reading with the client's anchor reproduces the chained start times it saw, so the version
   // comparison acts as an optimistic concurrency check.
   var data=await Read(t,ct,input.Anchor);if(data.Version!=input.Version)throw new CardRuleException("Plan veya bağlı kayıtlar değişti. Yeniden yükleyin; taslağınız korunuyor.",409);
   var rows=data.Tasks.ToDictionary(r=>r.Id);
   // Changes may only target visible, unfinished tasks; each one marks its task as planned.
   foreach(var change in input.Changes){if(!rows.TryGetValue(change.Id,out var row))throw new ErpAccessDeniedException();if(row.Completed)throw new ArgumentException("Tamamlanmış operasyon planlanamaz.");Validate(change);rows[change.Id]=row with{Start=change.Start,StationId=change.StationId,MachineId=change.MachineId,Planned=true};}
   var all=rows.Values.Concat(data.Occupied).ToArray();
   // The moved task goes through the same checks as the changes, then GanttPlanningRules.Move may
   // shift other tasks according to the dependency and avoid flags.
   if(input.Action=="move"){var change=input.Move??throw new ArgumentException("Taşınacak görev gerekli.");Validate(change);if(!rows.TryGetValue(change.Id,out var moved))throw new ErpAccessDeniedException();if(moved.Completed)throw new ArgumentException("Tamamlanmış operasyon planlanamaz.");all=GanttPlanningRules.Move(all,change,input.Dependencies,input.Avoid);}
   else if(input.Action=="group"){
    var ids=(input.Selected??[]).ToHashSet();if(ids.Count==0||ids.Any(id=>!rows.ContainsKey(id)))throw new ErpAccessDeniedException();
    var selected=rows.Values.Where(r=>ids.Contains(r.Id)).ToArray();if(selected.Select(r=>r.OrderId).Distinct().Count()!=1||selected.Any(r=>r.Completed))throw new ArgumentException("Yalnız tamamlanmamış iş emri grubu taşınabilir.");
    // The whole group shifts by one delta. For example, with a group whose earliest start is 08:00
    // and a requested start of 10:00, every selected task moves by two hours.
    var change=input.Move??throw new ArgumentException("Grup başlangıcı gerekli.");Validate(change);var delta=change.Start-selected.Min(r=>r.Start);
    all=all.Select(r=>ids.Contains(r.Id)?r with{Start=r.Start+delta,Planned=true}:r).ToArray();
    // With Avoid set, each selected task is moved again in sequence order so that overlaps are
    // pushed out one at a time.
    if(input.Avoid)foreach(var r in all.Where(r=>ids.Contains(r.Id)).OrderBy(r=>r.Sequence).ThenBy(r=>r.Id).ToArray())all=GanttPlanningRules.Move(all,new(r.Id,r.Start,r.StationId,r.MachineId),input.Dependencies,true);
   }else if(input.Action=="auto"){
    var ids=(input.Selected??[]).ToHashSet();if(ids.Any(id=>!rows.ContainsKey(id)))throw new ErpAccessDeniedException();
    all=GanttPlanningRules.Automatic(all,ids,Now());
   }else if(input.Action!="save")throw new ArgumentException("Plan komutu geçersiz.");
   // If any rule moved an occupied task, the request is refused, because the user may not alter
   // operations they cannot see.
   if(data.Occupied.Any(old=>all.Any(r=>r.Id==old.Id&&(r.Start!=old.Start||r.Planned!=old.Planned))))throw new ErpAccessDeniedException();
   // changed holds every visible task after the action, and final holds only those whose start,
   // station, machine or planned flag differ from the read.
   var changed=all.Where(r=>rows.ContainsKey(r.Id)).ToArray();var final=changed.Where(r=>(data.Tasks.Single(o=>o.Id==r.Id)) is var o&&(r.Start!=o.Start||r.StationId!=o.StationId||r.MachineId!=o.MachineId||r.Planned!=o.Planned)).ToArray();
   // An inactive station or machine is accepted only when the task already had it; newly choosing
   // one is rejected.
   foreach(var r in final){foreach(var (lookupId,table)in new[]{(r.StationId,"IsIstasyonlari"),(r.MachineId,"Makineler")}) if(lookupId>0){var lookup=await Reference(table,"Id",lookupId,t,ct);if(!(lookup.GetValueOrDefault("Aktif")is true) && lookupId!=(table=="Makineler"?data.Tasks.Single(o=>o.Id==r.Id).MachineId:data.Tasks.Single(o=>o.Id==r.Id).StationId))throw new ArgumentException("Pasif istasyon/makine seçilemez.");}}
   // Display names are refreshed through Reference, which also re-checks access to every assigned
   // station and machine.
   for(var i=0;i<changed.Length;i++){var r=changed[i];changed[i]=r with{Station=r.StationId>0?S(await Reference("IsIstasyonlari","Id",r.StationId,t,ct),"Adi"):"",Machine=r.MachineId>0?S(await Reference("Makineler","Id",r.MachineId,t,ct),"Adi"):""};}
   if(save){
    // With Avoid set, saving fails when any edited task still takes part in a conflict.
    if(input.Avoid&&GanttPlanningRules.Conflicts(all).Overlaps(final.Select(r=>r.Id)))throw new CardRuleException("Planlanan görevlerde makine çakışması var. Planı kontrol edin.",409);
    foreach(var r in final){var values=new Dictionary<string,object?>{["PlanlananBaslamaZamani"]=r.Start,["PlanlananIstasyonId"]=r.StationId==0?null:r.StationId,["PlanlananMakineId"]=r.MachineId==0?null:r.MachineId,["PlanlamaZamani"]=Now(),["Planlayan"]=cx.Name+" · Web App"};
     // The column schema is validated before each write, and each write is paired with a
     // business-log entry in the same transaction.
     var current=await SqlRecordSchema.Read(db,t,"UrunAgacIsemirleriOperasyonlari",timeout_s,ct);SqlRecordSchema.Validate(current,values,false);await SqlRecordWriter.Write(db,t,"UrunAgacIsemirleriOperasyonlari","Id",r.Id,values,timeout_s,ct);
     await ErpBusinessLog.Write(db,t,timeout_s,cx.Company,cx.UserId,cx.Name,9,1,r.Id,"Üretim Zamansal Planlama",false,ct,false,null,ErpBusinessLog.Fields(("İş Emri",r.OrderNo),("Operasyon",r.Operation),("Başlama",r.Start),("Makine",changed.Single(x=>x.Id==r.Id).Machine)),null);
    }
    // After saving, a fresh read supplies the new version and the stored starts for the response.
    data=await Read(t,ct);
   }
   await t.CommitAsync(ct);
   // A preview commits nothing it changed and returns the recalculated tasks in place of the
   // stored ones.
   return save?Result(data):Result(data,changed);
  }finally{t.Dispose();}
 }
 /// <summary>
 /// Starts outside years 1753 to 9998 and negative station or machine ids are rejected; 1753 is the
 /// earliest year SQL Server datetime accepts.
 /// </summary>
 internal static void Validate(GanttChange c){if(c.Start.Year<1753||c.Start.Year>9998||c.StationId<0||c.MachineId<0)throw new ArgumentException("Plan alanlarını kontrol edin.");}
 /// <summary>
 /// The snapshot produced by one Read; Anchor is the time that unplanned starts were computed
 /// against.
 /// </summary>
 sealed record Data(GanttTask[] Tasks,GanttTask[] Occupied,string Version,object[] Stations,object[] Machines,DateTime Anchor);
}
