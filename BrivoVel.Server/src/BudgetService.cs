/*
 * Exposes the budget screens as HTTP endpoints and runs every budget request through one access
 * check before it touches company data. Each handler calls Access, which loads the active user and
 * company, checks company use and "Oku" plus the requested operation, and builds a BudgetContext.
 * The handler then opens a company connection and reads or writes through a BudgetStore bound to
 * that context. Reads that assemble several result sets share one serializable transaction so they
 * stay consistent with each other. Execute turns known exception types into HTTP status codes.
 */
using System.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class BudgetService {
 FormMenu menu; ErpIdentityService identities; ErpDatabaseSettings settings; Microsoft.Extensions.Configuration.IConfiguration config;
 public BudgetService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration config){ this.menu=menu;this.identities=identities;this.settings=settings;this.config=config;}
 /// <summary>
 /// Demo mode applies when the ERP database is not configured or Platform:ForceDemo is set; in that
 /// mode Access refuses with 409, and only List answers with an empty sample payload.
 /// </summary>
 bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// Program "34-1-002" falls back to "1-1-14" when its own permission is denied, so either grant is
 /// enough; every other program checks only itself.
 /// </summary>
 async Task<bool> Permission(string program,string operation,CancellationToken ct){ bool ok=await identities.CustomerPermission(menu.AktifKullanici,operation,ct,program); if(!ok && program=="34-1-002") ok=await identities.CustomerPermission(menu.AktifKullanici,operation,ct,"1-1-14"); return ok; }
 internal async Task<BudgetContext> Access(string program,string operation,CancellationToken ct){
  // The same operation is checked after "Oku", so a call for "Oku" simply checks it twice, while
  // "Ekle" requires both read and add rights.
  if(Demo) throw new CardRuleException("Bütçe işlemleri için ERP bağlantısı ve şirket seçimi gereklidir.",409); await menu.YukleAsync(ct); var user=menu.AktifKullanici??throw new ErpAccessDeniedException(); if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await Permission(program,"Oku",ct)||!await Permission(program,operation,ct))throw new ErpAccessDeniedException();
  // Single() requires exactly one Kullanicilar row for the user id; the two flags read here
  // control amount-field blocking and hidden-document use below.
  using var c=menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);var row=(await SqlRowReader.Read(c,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id))).Single();
  // The amount-field block is skipped for program "34-1-002" and for admins; a non-bool value (for
  // example DBNull) does not block.
  if(program!="34-1-002" && !user.Admin && row["DigerYetkiFiyatTutarsalAlanlarKapali"] is bool blocked && blocked)throw new ErpAccessDeniedException();
  // Customers for "34-1-002" are listed under "1-1-14" only when the user lacks direct "Oku" on
  // "34-1-002", mirroring the fallback in Permission. Hidden-document access is granted to admins
  // or when GizliBelgeKullanimi is true.
  var customerProgram=program=="34-1-002" && !await identities.CustomerPermission(user,"Oku",ct,program)?"1-1-14":program; var s=menu.SirketNo; var g=menu.AktifSirket.Id; var u=user.Id; var a=user.DisplayName;var customers=await identities.CustomersAsync(user,menu.SirketNo,ct,customerProgram);return new BudgetContext(s,g,u,a,customers,user.Admin || row["GizliBelgeKullanimi"] is bool secret && secret);}
 internal BudgetStore Store(SqlConnection c,BudgetContext ctx)=>new(c,ctx,settings.CommandTimeoutSeconds);
 /// <summary>
 /// For key "services", DemandServiceScope runs inside the transaction before rows are read. Add,
 /// edit and delete flags are evaluated after commit and include the fallback rule; edit is always
 /// false for "groups".
 /// </summary>
 internal async Task<object> List(string key,CancellationToken ct){ var mode=BudgetRules.Mode(key); if(Demo)return new{demo=true,mode,items=Array.Empty<object>(),permissions=new{add=false,edit=false,delete=false},warning="Örnek ortam · Gerçek bütçe kayıtları için şirket bağlantısı gereklidir."}; var ctx=await Access(mode.Program,"Oku",ct); using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); var store=Store(c,ctx); using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct); if(key=="services")await store.DemandServiceScope(tx,ct);var items=await store.Rows(key,tx,ct);await tx.CommitAsync(ct);return new{demo=false,mode,items=BudgetStore.Exact(items),permissions=new{add=await Permission(mode.Program,"Ekle",ct),edit=key!="groups" && await Permission(mode.Program,"Duzenle",ct),delete=await Permission(mode.Program,"Cikar",ct)}}; }
 /// <summary>
 /// Id 0 opens a blank editor with empty values and an empty version. Lines, groups and active
 /// sales reps are loaded only for "targets", and lines only when id &gt; 0, so other keys return
 /// empty lists.
 /// </summary>
 internal async Task<object> Open(string key,int id,CancellationToken ct){ var mode=BudgetRules.Mode(key);var ctx=await Access(mode.Program,"Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var store=Store(c,ctx);using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct); var values=id==0?new Dictionary<string,string>():CardRecordValues.Text(await store.Row(key,id,tx,ct));var result=new{id,company=ctx.Scope,version=id==0?"":await store.RecordVersion(key,id,tx,ct),values,lines=key=="targets" && id>0?BudgetStore.Exact(await store.Lines(id,tx,ct)):Array.Empty<object>(),groups=key=="targets"?await store.Rows("groups",tx,ct):new List<Dictionary<string,object?>>(),salesReps=key=="targets"?await store.Read(tx,"SELECT Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND Aktif=1 ORDER BY Kodu",ct):new List<Dictionary<string,object?>>()};await tx.CommitAsync(ct);return result; }
 /// <summary>
 /// The required operation follows the action: "delete" needs "Cikar", "save" with Id 0 needs
 /// "Ekle", and any other action (including save of an existing record) needs "Duzenle".
 /// </summary>
 internal async Task<object> Command(string key,string action,BudgetCommand input,CancellationToken ct){ var mode=BudgetRules.Mode(key);var ctx=await Access(mode.Program,action=="delete"?"Cikar":action=="save" && input.Id==0?"Ekle":"Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).Command(key,action,input,ct); }
 internal async Task<object> Movements(int id,CancellationToken ct){var ctx=await Access("34-1-003","Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).Movements(id,ct);}
 /// <summary>
 /// Movement actions map the same way: "free-delete" needs "Cikar", "free-save" needs "Ekle", and
 /// everything else needs "Duzenle".
 /// </summary>
 internal async Task<object> MovementCommand(string action,BudgetCommand input,CancellationToken ct){var ctx=await Access("34-1-003",action=="free-delete"?"Cikar":action=="free-save"?"Ekle":"Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).MovementCommand(action,input,ct);}
 internal async Task<object> Monthly(int year,CancellationToken ct){var ctx=await Access("34-1-003","Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).Monthly(year,ct);}
 /// <summary>
 /// Saving monthly figures needs both add and edit rights; the second Access result is discarded
 /// because it is called only for its checks.
 /// </summary>
 internal async Task<object> SaveMonthly(BudgetCommand input,CancellationToken ct){var ctx=await Access("34-1-003","Ekle",ct);await Access("34-1-003","Duzenle",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).SaveMonthly(input,ct);}
 internal async Task<object> Statement(int id,DateOnly? from,DateOnly? to,bool vat,CancellationToken ct,BudgetStatementRequest? selection=null){
  // Header and movement rows are read in one serializable transaction so the version comparison
  // below sees a matching snapshot.
  var ctx=await Access("34-1-003","Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);var store=Store(c,ctx);var header=await store.Row("services",id,tx,ct);var rows=await store.MovementRows(id,tx,ct);
  // Only the POST form passes a selection; it must carry the same company scope and the version
  // computed from header, document and free rows, otherwise the caller gets 409 and must reload.
  if(selection!=null && (selection.Scope!=ctx.Scope || selection.Version!=BudgetStore.Version(new{header,rows.Transactions,free=rows.Free})))throw new CardRuleException("Bütçe hareketleri değişti. Hareketleri yenileyip çıktıyı yeniden alın.",409);
  // Documents match on "ID" and free movements on "Id". After Build, items are renumbered from 1
  // in output order, so three items get ids 1, 2 and 3.
  var documents=BudgetStatementRules.Select(rows.Transactions,"ID",selection?.DocumentIds);var frees=BudgetStatementRules.Select(rows.Free,"Id",selection?.FreeIds);var items=BudgetStatementRules.Build(documents,frees,from,to,vat);for(int i=0;i<items.Count;i++)items[i]["id"]=i+1;await tx.CommitAsync(ct);return new{header=CardRecordValues.Text(header),items=BudgetStore.Exact(items)};
 }
 internal async Task<object> GroupLookup(BudgetLookupQuery query,CancellationToken ct){ var ctx=await Access("34-1-002","Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,ctx).GroupLookup(query,ct); }
 internal static void Map(WebApplication app){
  // Only the list endpoint sets Cache-Control: no-store; the other routes leave caching headers
  // unchanged.
  app.MapGet("/api/budget/{key}", static async (string key,BudgetService s,HttpResponse r,CancellationToken ct)=>{r.Headers.CacheControl="no-store";return await Result(()=>s.List(key,ct));});
  app.MapGet("/api/budget/{key}/editor/{id:int}", (string key,int id,BudgetService s,CancellationToken ct)=>Result(()=>s.Open(key,id,ct)));
  app.MapPost("/api/budget/{key}/command/{action}", (string key,string action,BudgetCommand input,BudgetService s,CancellationToken ct)=>Result(()=>s.Command(key,action,input,ct)));
  app.MapGet("/api/budget-movements/{id:int}", (int id,BudgetService s,CancellationToken ct)=>Result(()=>s.Movements(id,ct)));
  app.MapPost("/api/budget-movements/{action}", (string action,BudgetCommand input,BudgetService s,CancellationToken ct)=>Result(()=>s.MovementCommand(action,input,ct)));
  app.MapGet("/api/budget-monthly/{year:int}", (int year,BudgetService s,CancellationToken ct)=>Result(()=>s.Monthly(year,ct)));
  app.MapPost("/api/budget-monthly", (BudgetCommand input,BudgetService s,CancellationToken ct)=>Result(()=>s.SaveMonthly(input,ct)));
  app.MapGet("/api/budget-groups/lookup", ([AsParameters] BudgetLookupQuery query,BudgetService s,CancellationToken ct)=>Result(()=>s.GroupLookup(query,ct)));
  app.MapPost("/api/budget-statement/{id:int}", (int id,BudgetStatementRequest input,BudgetService s,CancellationToken ct)=>Result(()=>s.Statement(id,input.From,input.To,input.Vat,ct,input)));
  // The GET statement has no selection, so it skips the version check and selects with null id
  // lists; vat defaults to false.
  app.MapGet("/api/budget-statement/{id:int}", (int id,DateOnly? from,DateOnly? to,bool? vat,BudgetService s,CancellationToken ct)=>Result(()=>s.Statement(id,from,to,vat??false,ct)));
  // The list form of record info uses log 0 and defaults page to 1; the route below passes a
  // positive log id to fetch one entry.
  app.MapGet("/api/budget/{key}/{id:int}/record-info",(string key,int id,int? page,string? search,BudgetService s,CancellationToken ct)=>Result(()=>s.History(key,id,page??1,search,0,ct)));
  app.MapGet("/api/budget/{key}/{id:int}/record-info/{log:int}",(string key,int id,int log,BudgetService s,CancellationToken ct)=>Result(()=>s.History(key,id,1,null,log,ct)));
  
}
 internal static async Task<IResult> Result(Func<Task<object>> work) => await Execute(async()=>Results.Ok(await work()));
 /// <summary>
 /// Only these exception types are translated; ArgumentException (including derived ones) gives 400
 /// with its message, a CardRuleException keeps its own status, and SQL errors give 503 with the
 /// error number. Anything else propagates to the host.
 /// </summary>
 internal static async Task<IResult> Execute(Func<Task<IResult>> work){ try{return await work();}catch(ArgumentException ex){return Results.BadRequest(new{error=ex.Message});}catch(CardRuleException ex){return Results.Problem(statusCode:ex.Status,title:ex.Message);}catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,title:"Bütçe işlemi, şirket veya tutarsal alanlar için yetkiniz bulunmuyor.");}catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,title:"Önce şirket seçin.");}catch(OverflowException){return Results.BadRequest(new{error="Bütçe tutarı veya tarihi ERP sınırlarını aşıyor."});}catch(SqlException ex){return Results.Problem(statusCode:503,title:$"Web App · Bütçe işlemi uygulanamadı (SQL {ex.Number}). Kayıt değişiklikleri geri alındı.");}}
 /// <summary>
 /// History is offered only for "targets" and "services". For services, the Ekleyen/EklemeTarihi
 /// and Duzenleyen/DuzenlemeTarihi values are copied under the EkleyenKullaniciAdiSoyadi,
 /// EklemeZamani, DuzeltenKullaniciAdiSoyadi and DuzeltmeZamani keys before the row reaches
 /// SqlDocumentHistory.Read. Both paths use module 34, type 1 and the key's audit prefix.
 /// </summary>
 internal async Task<object> History(string key,int id,int page,string? search,int log,CancellationToken ct){ if(key is not("targets" or "services"))throw new ArgumentException("Bu bütçe formunda kayıt geçmişi komutu bulunmuyor."); var ctx=await Access(BudgetRules.Mode(key).Program,"Oku",ct); using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct); var row=await Store(c,ctx).Row(key,id,null,ct);if(key=="services"){row["EkleyenKullaniciAdiSoyadi"]=row["Ekleyen"];row["EklemeZamani"]=row["EklemeTarihi"];row["DuzeltenKullaniciAdiSoyadi"]=row["Duzenleyen"];row["DuzeltmeZamani"]=row["DuzenlemeTarihi"];} return log>0?await SqlDocumentHistory.Detail(c,ctx.Company,34,1,id,log,false,"",settings.CommandTimeoutSeconds,ct,descriptionPrefix:BudgetStore.AuditPrefix(key)):await SqlDocumentHistory.Read(c,ctx.Company,34,1,id,page,search,row,settings.CommandTimeoutSeconds,ct,descriptionPrefix:BudgetStore.AuditPrefix(key));}
 internal async Task<ReportDataSnapshot> Print(ReportPrintFilter input,CancellationToken ct){
  // The filter must describe only budget movements: module 34, type 1 or 2, a positive document
  // id, at least one movement id, no customer, no cash, material, department or project filters,
  // and visibility "all".
  if(input.Module!=34 || input.Type is not(1 or 2) || input.DocumentId<=0 || input.BudgetMovementIds is not{Length:>0} || input.CustomerId!=0 || input.CashIds is{Length:>0} || input.MaterialIds is{Length:>0} || input.Departments is{Length:>0} || input.ProjectIds is{Length:>0} || input.Visibility!="all")throw new ArgumentException("Bütçe hareket formu seçimi geçersiz.");
  var ctx=await Access("34-1-003","Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);var store=Store(c,ctx);var header=await store.Row("services",input.DocumentId,tx,ct);var rows=await store.MovementRows(input.DocumentId,tx,ct);
  // Type 1 prints document movements keyed "ID" and type 2 prints free movements keyed "Id". Any
  // requested id not found under this budget makes the counts differ and is treated as access
  // denied. Duplicates are also rejected: ids [5,5] against one row 5 select 1 of 2.
  var type=input.Type==1?"Belge":"Serbest";var source=input.Type==1?rows.Transactions:rows.Free;var selected=source.Where(r=>input.BudgetMovementIds.Contains(Convert.ToInt32(r[input.Type==1?"ID":"Id"]))).ToArray();if(selected.Length!=input.BudgetMovementIds.Length)throw new ErpAccessDeniedException();
  // Code, name and movement type come from the header or the chosen type, and other columns come
  // from the row, with null when absent. Totals count the rows, sum Borc and Alacak through
  // BudgetStore.N and stamp the local print time.
  var details=selected.Select(r=>BudgetPrintColumns.Movements.ToDictionary(col=>col.Name,col=>col.Name switch{"ButceKodu"=>header["Kodu"],"ButceAdi"=>header["Adi"],"HareketTuru"=>type,"Id"=>r[input.Type==1?"ID":"Id"],_=>r.GetValueOrDefault(col.Name)})).ToArray();var totals=new Dictionary<string,object?>{["ButceKodu"]=header["Kodu"],["ButceAdi"]=header["Adi"],["HareketTuru"]=type,["KayitSayisi"]=details.Length,["ToplamBorc"]=details.Sum(r=>BudgetStore.N(r,"Borc")),["ToplamAlacak"]=details.Sum(r=>BudgetStore.N(r,"Alacak")),["YazdirmaTarihi"]=DateTime.Now};await tx.CommitAsync(ct);return new("ButceForm","TabloHareketler","XtraReportButceFormWeb",new[]{new ReportDataTable("TabloHareketler",BudgetPrintColumns.Movements,details),new ReportDataTable("TabloBaslik",BudgetPrintColumns.Header,[totals])});}
}
