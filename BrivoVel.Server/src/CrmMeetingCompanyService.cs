/*
 * Serves two HTTP endpoints that list CRM meetings or support requests that have no account, and
 * assign them to or release them from the current company. The service checks permissions and
 * opens a company connection. It then hands the work to the store. The store builds its SQL
 * against the meeting tables and rewrites table and key names for the other record kinds. Changes
 * run in one serializable transaction that locks the row, compares versions, updates ownership,
 * writes a business log entry, re-authorizes and only then commits. Known exceptions become
 * problem responses with matching status codes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Scope must equal the access scope at change time, and Version must equal the version computed
/// from the locked row, or the change fails with 409.
/// </summary>
internal sealed record CrmMeetingCompanyCommand(int Id, string Version, string Scope, bool Remove = false, string Kind = "meetings");
internal sealed class CrmMeetingCompanyService
{
 FormMenu menu;CrmAccess access;ErpIdentityService identities;ErpDatabaseSettings settings;
 public CrmMeetingCompanyService(FormMenu menu,CrmAccess access,ErpIdentityService identities,ErpDatabaseSettings settings){this.menu=menu;this.access=access;this.identities=identities;this.settings=settings;}
 /// <summary>
 /// Only "meetings" and "support" pass; any other kind throws ArgumentException, which Result turns
 /// into a 400.
 /// </summary>
 static string Program(string kind)=>kind is "meetings" or "support"?CrmLocalRecords.Code(kind):throw new ArgumentException("Şirket eşlemesi kayıt türü geçersiz.");
 /// <summary>
 /// The service always passes false for supplier, so it only reaches the meeting or support tables.
 /// </summary>
 CrmMeetingCompanyStore Store(SqlConnection c,string kind)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds,false,kind=="support");
 /// <summary>
 /// Screen read permission comes first; demo mode, a non-admin user, or a company the user may not
 /// use then raise ErpAccessDeniedException, which becomes a 403.
 /// </summary>
 async Task Demand(string kind,CancellationToken ct){await access.Demand(Program(kind),"Oku",ct);if(access.Demo||menu.AktifKullanici is not{Admin:true}||!await identities.CanUseCompanyAsync(menu.AktifKullanici,menu.SirketNo,ct))throw new ErpAccessDeniedException();}
 /// <summary>
 /// The scope is returned so the client can send it back with Change and prove the session has not
 /// switched since listing.
 /// </summary>
 internal async Task<object>List(CancellationToken ct,string kind="meetings"){await Demand(kind,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return new{kind,rows=(await Store(c,kind).Review(ct)).Select(row=>(Dictionary<string,object?>)CardRecordValues.GridRow(row,"Id")).ToArray(),scope=access.Scope,companyNo=menu.SirketNo,companyName=menu.AktifSirket.Name};}
 /// <summary>
 /// Scope is checked here and again inside the transaction through the callback; an exception there
 /// stops the code before commit, so the disposed transaction keeps nothing.
 /// </summary>
 internal async Task<object>Change(CrmMeetingCompanyCommand input,CancellationToken ct){await Demand(input.Kind,ct);if(input.Scope!=access.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Eşleme listesini yeniden açın.",409,null);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Store(c,input.Kind).Change(input.Id,input.Version,input.Remove,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,ct,async()=>{await Demand(input.Kind,ct);if(input.Scope!=access.Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Eşleme listesini yeniden açın.",409,null);});return new{ok=true};}
 internal static void Map(WebApplication app){
  app.MapGet("/api/crm/meeting-company",(string? kind,CrmMeetingCompanyService s,CancellationToken ct)=>Result(()=>s.List(ct,kind??"meetings")));
  app.MapPost("/api/crm/meeting-company",(CrmMeetingCompanyCommand input,CrmMeetingCompanyService s,CancellationToken ct)=>Result(()=>s.Change(input,ct)));
 }
 /// <summary>
 /// CardRuleException keeps its own status, ArgumentException maps to 400, and SqlException maps to
 /// 503 with its error number; other exceptions are not caught.
 /// </summary>
 static async Task<IResult>Result(Func<Task<object>>run){try{return Results.Json(await run(),ErpDecimalJson.Api);}catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,detail:"Şirket eşlemesi için yönetici ve ilgili CRM ekranını okuma yetkisi gerekir.");}catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}catch(CardRuleException e){return Results.Problem(statusCode:e.Status,detail:e.Message);}catch(ArgumentException e){return Results.Problem(statusCode:400,detail:e.Message);}catch(SqlException e){return Results.Problem(statusCode:503,detail:$"Web App · CRM şirket eşlemesi işlenemedi (SQL {e.Number}).");}}
}
internal sealed class CrmMeetingCompanyStore(SqlConnection connection,string company,int timeout,bool supplier=false,bool support=false)
{
 SqlConnection db=connection;string cmp=company;int to=timeout;
 /// <summary>
 /// Supplier and support together are rejected rather than picking one table.
 /// </summary>
 string RecordTable=>supplier&&support?throw new ArgumentException("Şirket eşlemesi kayıt türü geçersiz."):supplier?"TedarikciGorusme":support?"DestekTalepleri":"CrmMusteriGorusme";
 string MappingTable=>support?"WebCrmSupportCompany":supplier?"WebTedarikciGorusmeCompany":"WebCrmMeetingCompany";
 string MappingKey=>support?"SupportId":"MeetingId";
 string ReviewFields=>support?"m.Id,m.Tarih,m.CariId,m.Konu,m.EkleyenKullanici,m.EklemeZamani,m.Tamamlandi,w.CompanyCode,w.Version MappingVersion":"m.Id,m.Tarih,m.CariId,m.CariAdi,m.GorusulenKisi,m.Konu,m.Tel,m.KullaniciId,m.KullaniciAdiSoyadi,m.GorusmeYapan,m.Durumu,m.SonDurumZamani,w.CompanyCode,w.Version MappingVersion";
 /// <summary>
 /// SQL is written with meeting names and rewritten as text; for support, dbo.CrmMusteriGorusme
 /// becomes dbo.DestekTalepleri and MeetingId becomes SupportId.
 /// </summary>
 Task<List<Dictionary<string,object?>>>Rows(SqlTransaction? tx,string sql,CancellationToken ct,params(string name,object? value)[] args)=>SqlRowReader.Read(db,tx,sql.Replace("dbo.CrmMusteriGorusme","dbo."+RecordTable).Replace("dbo.WebCrmMeetingCompany","dbo."+MappingTable).Replace("MeetingId",MappingKey),to,ct,args);
 CompanyOwnershipKind OwnershipKind=>supplier&&support?throw new ArgumentException("Şirket eşlemesi kayıt türü geçersiz."):supplier?CompanyOwnershipKind.SupplierMeeting:support?CompanyOwnershipKind.CrmSupport:CompanyOwnershipKind.CrmMeeting;
 CompanyRecordOwnership Ownership=>new(db,cmp,to,OwnershipKind);
 internal Task<Dictionary<int,string>>Assigned(SqlTransaction tx,CancellationToken ct)=>Ownership.Assigned(tx,ct);
 internal Task<string>Demand(int id,SqlTransaction tx,CancellationToken ct)=>Ownership.Demand(id,tx,ct);
 internal Task Ensure(int id,int user,SqlTransaction tx,CancellationToken ct)=>Ownership.Ensure(id,user,tx,ct);
 internal Task Remove(int id,SqlTransaction tx,CancellationToken ct)=>Ownership.Remove(id,tx,ct);
 /// <summary>
 /// Lists only records without an account that are either unmapped or mapped to this company,
 /// newest first, and adds lowercase id and version keys for the grid.
 /// </summary>
 internal async Task<List<Dictionary<string,object?>>>Review(CancellationToken ct){var rows=await Rows(null,"SELECT "+ReviewFields+" FROM dbo.CrmMusteriGorusme m LEFT JOIN dbo.WebCrmMeetingCompany w ON w.MeetingId=m.Id WHERE COALESCE(m.CariId,0)<=0 AND (w.MeetingId IS NULL OR w.CompanyCode=@company) ORDER BY m.Id DESC",ct,("@company",cmp));foreach(var row in rows){row["id"]=row["Id"];row["version"]=CardRecordValues.Version(row);}return rows;}
 internal async Task Change(int id,string? version,bool remove,int user,string name,CancellationToken ct,Func<Task>? reauthorize=null)
 {
  if(id<=0)throw new ArgumentException(support?"Destek talebi seçin.":"Görüşme seçin.");
  // Serializable isolation with UPDLOCK,HOLDLOCK keeps the record and its mapping row fixed until
  // commit, so two concurrent changes cannot both pass the checks.
  using var tx=(SqlTransaction)await db.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
  // A missing row, a row with an account, or one mapped to another company all look the same and
  // raise ErpAccessDeniedException.
  var row=(await Rows(tx,"SELECT "+ReviewFields+" FROM dbo.CrmMusteriGorusme m WITH(UPDLOCK,HOLDLOCK) LEFT JOIN dbo.WebCrmMeetingCompany w WITH(UPDLOCK,HOLDLOCK) ON w.MeetingId=m.Id WHERE m.Id=@id AND COALESCE(m.CariId,0)<=0 AND (w.MeetingId IS NULL OR w.CompanyCode=@company)",ct,("@id",id),("@company",cmp))).SingleOrDefault()??throw new ErpAccessDeniedException();
  row["id"]=row["Id"];
  if(CardRecordValues.Version(row)!=version)throw new CardRuleException("Kayıt veya şirket eşlemesi değişti. Listeyi yenileyin.",409,null);
  // Removal first confirms through ownership that this company holds the record.
  if(remove){await Demand(id,tx,ct);await Remove(id,tx,ct);}
  else{
   // Assigning needs an unmapped row; a mapping made since listing would normally already show up
   // as a version mismatch.
   if(row["CompanyCode"]is not null)throw new CardRuleException("Bu kayıt zaten şirkete eşlenmiş.",409,null);
   await Ensure(id,user,tx,ct);
  }
  // The log codes depend on the kind: supplier gives 3, otherwise 26; support gives 3, otherwise
  // 2. CariAdi is read with GetValueOrDefault because the support field list lacks it.
  await ErpBusinessLog.Write(db,tx,to,cmp,user,name,supplier?3:26,support?3:2,id,(support?"Destek talebi":(supplier?"Tedarikçi":"CRM")+" görüşme")+" şirket eşlemesi "+(remove?"kaldırıldı":"yapıldı"),false,ct,false,null,ErpBusinessLog.Fields((support?"Destek talebi":"Görüşme",id),("Cari adı",row.GetValueOrDefault("CariAdi")),("Konu",row["Konu"]),("Şirket",cmp)),null);
  // Re-authorizing as the last step before commit means a permission or session change during the
  // work undoes the whole change.
  if(reauthorize!=null)await reauthorize();
  await tx.CommitAsync(ct);
 }
}
internal sealed record CrmOpportunityContext(string Origin="meeting",int Parent=0,int Id=0);
