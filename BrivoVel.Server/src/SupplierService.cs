/*
 * Exposes the supplier meeting, action, file and evaluation HTTP endpoints and checks rights
 * before any data work. Each handler first checks the caller's read or write right for one
 * permission code. It then loads the customer scope the caller may see, opens a company
 * connection, and hands the work to a store built for that request. Write handlers also pass the
 * store a callback that re-checks the right against the scope loaded earlier. Map binds every
 * route through one wrapper that turns the returned object into JSON and known exceptions into
 * problem responses.
 */
using BrivoVel.Application;
using System.Data.Common;
using Microsoft.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.AspNetCore.WebUtilities;
using System.Text.Json.Serialization;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http.Features;

namespace BrivoVel.Server;
/// <summary>
/// Resolved per request from the container by the lambdas in Map; its methods read the active user
/// and company from the injected menu, so they need a user to be signed in.
/// </summary>
internal sealed class SupplierService(FormMenu menu, CrmAccess access, ErpIdentityService identities, ErpDatabaseSettings settings, IWebHostEnvironment environment)
{
    FormMenu Ctx = menu;
    CrmAccess Crm = access;
    ErpIdentityService Users = identities;
    ErpDatabaseSettings Database = settings;
    IWebHostEnvironment Host = environment;
    /// <summary>
    /// Permission codes for meetings, evaluations and actions; every check passes one of them to
    /// Crm, and file, upload and assignment routes reuse the meeting code.
    /// </summary>
    private const string MeetingCode = "3-1-4";
    const string EvaluationCode = "3-1-3";
    const string ActionCode = "3-1-5";
    /// <summary>
    /// Builds a fresh meeting store on a connection the caller opened and still owns, bound to the
    /// active company, the command timeout and the scope just loaded.
    /// </summary>
    SupplierMeetingStore Meetings(SqlConnection c, CustomerAccess scope) => new(c, Ctx.SirketNo, Database.CommandTimeoutSeconds, scope);
    /// <summary>
    /// Reads the signed-in user's row from the system database; anything other than exactly one row
    /// is a denial. Admins never get hidden prices and always get documents, and a non-bool (for
    /// example NULL) flag counts as false.
    /// </summary>
    async Task<(bool Hidden, bool Documents)> Visibility(CancellationToken ct) { using var c=Ctx.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var rows=await SqlRowReader.Read(c,null,"SELECT DigerYetkiFiyatTutarsalAlanlarKapali hidden,GizliBelgeKullanimi documents FROM dbo.Kullanicilar WHERE ID=@id",Database.CommandTimeoutSeconds,ct,("@id",Ctx.AktifKullanici!.Id)); if(rows.Count!=1) throw new ErpAccessDeniedException(); return (!Ctx.AktifKullanici.Admin&&rows[0]["hidden"] is bool h&&h,Ctx.AktifKullanici.Admin||(rows[0]["documents"] is bool d&&d)); }
    /// <summary>
    /// Opens a company connection and disposes it if opening fails, so a caller only ever receives
    /// an open connection that its own using must dispose.
    /// </summary>
    async Task<SqlConnection> Connection(CancellationToken ct) { var c=Ctx.SirketBaglantisiOlustur(); try { await c.OpenAsync(ct); return c; } catch { c.Dispose(); throw; } }
    /// <summary>
    /// Read right first; outside demo mode the user must also be allowed to use the active company.
    /// </summary>
    async Task Demand(string code, CancellationToken ct) { await Crm.Demand(code,"Oku",ct); if(!Crm.Demo&&!await Users.CanUseCompanyAsync(Ctx.AktifKullanici!,Ctx.SirketNo!,ct)) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Write checks read access through Demand before the specific operation, using the scope
    /// string the client sent.
    /// </summary>
    async Task Write(string code, string operation, string scope, CancellationToken ct) { await Demand(code,ct); await Crm.Write(code,operation,scope,ct); }
    /// <summary>
    /// Handed to stores as a callback so they can confirm, with fresh rights, that the scope loaded
    /// at the start still holds for this operation.
    /// </summary>
    Task Verify(string code,string operation,CustomerAccess original,CancellationToken ct)=>ErpScopeRefresh.Verify(Users,Ctx.AktifKullanici!.Id,Ctx.SirketNo!,code,operation,original,ct);
    /// <summary>
    /// Each flag is a separate awaited Allowed call, so the client gets three booleans for the
    /// given code.
    /// </summary>
    async Task<object> Permissions(string code,CancellationToken ct)=>new{add=await Crm.Allowed(code,"Ekle",ct),edit=await Crm.Allowed(code,"Duzenle",ct),delete=await Crm.Allowed(code,"Cikar",ct)};
    /// <summary>
    /// Any purpose other than "evaluation" uses the meeting right. Demo mode returns an empty list
    /// without touching the database. An empty search matches every active customer in scope, and
    /// otherwise "AB" matches any code or name containing AB. At most 100 rows come back, ordered
    /// by name and then id so equal names stay stable.
    /// </summary>
    internal async Task<object> Customers(string purpose,string search,CancellationToken ct)
    { var code=purpose=="evaluation"?EvaluationCode:MeetingCode; await Demand(code,ct); if(Crm.Demo) return new{customers=Array.Empty<object>()}; var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); using var q=new SqlCommand{Connection=c,CommandTimeout=Database.CommandTimeoutSeconds}; var scopeSql=SqlAccessScope.Customer(q,scope,"c"); if(search.Length>100) throw new ArgumentException("Arama en çok 100 karakter olabilir."); q.CommandText="SELECT TOP(100) c.CariId id,c.Kodu code,c.Adi name,c.VergiNo taxNumber,c.Il city,c.Ilce district "+"FROM dbo.Cariler c WHERE c.SirketKodu=@company AND c.Aktif=1 AND "+scopeSql+" AND (@search=N'' OR CHARINDEX(@search,c.Kodu)>0 OR CHARINDEX(@search,c.Adi)>0) ORDER BY c.Adi,c.CariId"; q.Parameters.AddWithValue("@company",Ctx.SirketNo!); q.Parameters.AddWithValue("@search",search); var rows=await SqlRowReader.Read(q,ct); return new{customers=rows}; }
    /// <summary>
    /// Demo mode has no customer data, so it is denied rather than returning an empty result.
    /// </summary>
    internal async Task<object> Customer(int id,CancellationToken ct)
    { await Demand(MeetingCode,ct); if(Crm.Demo) throw new ErpAccessDeniedException(); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); return await Meetings(c,scope).Customer(id,(SqlTransaction?)null,ct); }
    /// <summary>
    /// Starts from "Kriter 1" to "Kriter 5" and swaps in each company name that is not blank, so a
    /// blank third name keeps "Kriter 3". If the company row is missing, all defaults stay. In demo
    /// mode prices are never hidden and no database is read.
    /// </summary>
    internal async Task<object> EvaluationOptions(CancellationToken ct)
    { await Demand(EvaluationCode,ct); string[] defaults=Enumerable.Range(1,5).Select(n=>"Kriter "+n).ToArray(); var hide=false; if(!Crm.Demo){hide=(await Visibility(ct)).Hidden; using var c=Ctx.SistemBaglantisiOlustur(); await c.OpenAsync(ct); var rows=await SqlRowReader.Read(c,null,"SELECT TedarikciKriterAdi1,TedarikciKriterAdi2,TedarikciKriterAdi3,TedarikciKriterAdi4,TedarikciKriterAdi5 FROM dbo.Sirketler WHERE SirketKodu=@company",Database.CommandTimeoutSeconds,ct,("@company",Ctx.SirketNo!)); if(rows.Count==1) for(var i=1;i<=5;i++) if(!string.IsNullOrWhiteSpace(Convert.ToString(rows[0]["TedarikciKriterAdi"+i])))defaults[i-1]=Convert.ToString(rows[0]["TedarikciKriterAdi"+i])!;}
    // Permissions are reported for the evaluation code, not the meeting code.
    return new{criteria=defaults,scope=Crm.Scope,demo=Crm.Demo,hidePrices=hide,permissions=await Permissions(EvaluationCode,ct)}; }
    /// <summary>
    /// The evaluation store is given the caller's price and document visibility, so what it returns
    /// depends on Visibility as well as scope.
    /// </summary>
    internal async Task<object> Evaluation(int customerId,CancellationToken ct)
    { await Demand(EvaluationCode,ct); if(Crm.Demo) throw new ErpAccessDeniedException(); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); var vis=await Visibility(ct); var store=new SupplierEvaluationStore(c,Ctx.SirketNo!,Database.CommandTimeoutSeconds,scope,vis.Hidden,vis.Documents); var customer=await store.Customer(customerId,null,ct); var rows=await store.Read(customerId,ct); return new{customer,items=rows,scope=Crm.Scope}; }
    /// <summary>
    /// The re-check callback uses the Duzenle operation, the same one Write demanded at the start.
    /// </summary>
    internal async Task<object> EvaluationSave(SupplierEvaluationSave input,CancellationToken ct)
    { await Write(EvaluationCode,"Duzenle",input.Scope,ct); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); var vis=await Visibility(ct); var store=new SupplierEvaluationStore(c,Ctx.SirketNo!,Database.CommandTimeoutSeconds,scope,vis.Hidden,vis.Documents); await store.Save(input,Ctx.AktifKullanici!.Id,Ctx.AktifKullanici.DisplayName,ct,()=>Verify(EvaluationCode,"Duzenle",scope,ct)); return new{ok=true}; }
    /// <summary>
    /// Type and creator option lists are built from all rows before filtering, so filters do not
    /// shrink them; the creators go out as documentTypes. Input is checked after loading: From
    /// before year 1753 and To after 9998 are refused, which keeps To's AddDays(1) in range. To
    /// covers its whole day: a To at 14:30 keeps rows before the next midnight. When a bound is
    /// set, rows with no DateTime are dropped. Search looks case-insensitively in four fields
    /// joined by spaces. The catalog JSON file is read on every call and cloned so it survives
    /// disposal of the document.
    /// </summary>
    internal async Task<object> List(bool actions, SupplierQuery query, CancellationToken ct)
    { await Demand(actions?ActionCode:MeetingCode,ct); var rows=new List<Dictionary<string,object?>>(); if(!Crm.Demo){ var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); rows=await Meetings(c,scope).List(actions,ct); } var types=rows.Select(r=>Convert.ToString(r.GetValueOrDefault("AksiyonTipi"))).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct().Order().ToArray(); var creators=rows.Select(r=>Convert.ToString(r.GetValueOrDefault("Olusturan"))).Where(s=>!string.IsNullOrWhiteSpace(s)).Distinct().Order().ToArray(); if(query.From is {Year:<1753} || query.To is {Year:>9998} || query.From>query.To || query.Search?.Length>250) throw new ArgumentException("Görüşme tarihlerini ve aramayı kontrol edin."); var filtered=rows.Where(r=>(query.From==null||r["Tarih"] is DateTime a&&a>=query.From.Value.Date)&&(query.To==null||r["Tarih"] is DateTime b&&b<query.To.Value.Date.AddDays(1))&&(string.IsNullOrEmpty(query.Status)||Convert.ToString(r.GetValueOrDefault("Durumu"))==query.Status)&&(string.IsNullOrEmpty(query.Type)||Convert.ToString(r.GetValueOrDefault("AksiyonTipi"))==query.Type)&&(string.IsNullOrEmpty(query.Creator)||Convert.ToString(r.GetValueOrDefault("Olusturan"))==query.Creator)&&(string.IsNullOrEmpty(query.Search)||string.Join(' ',new[]{"CariAdi","Konu","GorusulenKisi","Tel"}.Select(f=>Convert.ToString(r.GetValueOrDefault(f)))).Contains(query.Search,StringComparison.OrdinalIgnoreCase))).ToArray(); var raw=await System.IO.File.ReadAllTextAsync(Path.Combine(Host.ContentRootPath,"Configuration","supplier-ui.json"),ct); using var catalog=JsonDocument.Parse(raw); return new{items=filtered,catalog=catalog.RootElement.GetProperty(actions?"actions":"meetings").Clone(),actionTypes=types,documentTypes=creators,pipeline=SupplierRules.Statuses,actionCatalog=SupplierRules.ActionTypes,documentCatalog=SupplierRules.DocumentTypes,scope=Crm.Scope,demo=Crm.Demo,admin=Ctx.AktifKullanici?.Admin==true ,permissions=await Permissions(MeetingCode,ct)}; }
    /// <summary>
    /// Id 0 opens a new card, so it also needs the Ekle right; the current user's name goes to the
    /// store.
    /// </summary>
    internal async Task<object> Card(int id,CancellationToken ct)
    { await Demand(MeetingCode,ct); if(Crm.Demo) throw new ErpAccessDeniedException(); if(id == 0) await Crm.Demand(MeetingCode,"Ekle",ct); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); var row=await Meetings(c,scope).Card(id,Ctx.AktifKullanici!.DisplayName,ct); return new {meeting=row,scope=Crm.Scope,permissions=await Permissions(MeetingCode,ct),pipeline=SupplierRules.Statuses,actionCatalog=SupplierRules.ActionTypes,documentCatalog=SupplierRules.DocumentTypes}; }
    /// <summary>
    /// Id 0 means insert (Ekle) and any other id means edit (Duzenle). The same choice is used for
    /// the write check and the re-check callback, and the store's result is returned as customerId.
    /// </summary>
    internal async Task<object> Save(SupplierMeetingSave input,CancellationToken ct)
    { await Write(MeetingCode,input.Id==0?"Ekle":"Duzenle",input.Scope,ct); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); return new{customerId=await Meetings(c,scope).Save(input,Ctx.AktifKullanici!.Id,Ctx.AktifKullanici.DisplayName,ct,()=>Verify(MeetingCode,input.Id==0?"Ekle":"Duzenle",scope,ct))}; }
    /// <summary>
    /// Only "delete" needs Cikar; the other routed command, "status", needs only the Oku write
    /// right.
    /// </summary>
    internal async Task<object> Command(string command,SupplierCommand input,CancellationToken ct)
    { await Write(MeetingCode,command=="delete"?"Cikar":"Oku",input.Scope,ct); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); await Meetings(c,scope).Command(command,input,Ctx.AktifKullanici!.Id,Ctx.AktifKullanici.DisplayName,ct,()=>Verify(MeetingCode,command=="delete"?"Cikar":"Oku",scope,ct)); return new{ok=true}; }
    /// <summary>
    /// Saving an action is gated by the meeting code with Oku, not by the action code.
    /// </summary>
    internal async Task<object> Action(SupplierActionSave input,CancellationToken ct)
    { await Write(MeetingCode,"Oku",input.Scope,ct); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); await Meetings(c,scope).Action(input,Ctx.AktifKullanici!.Id,Ctx.AktifKullanici.DisplayName,ct,()=>Verify(MeetingCode,"Oku",scope,ct)); return new{ok=true}; }
    /// <summary>
    /// The flag selects what is removed: Map passes true from the file delete route and false from
    /// the action delete route. Both need Cikar.
    /// </summary>
    internal async Task<object> DeleteChild(bool file,SupplierCommand input,CancellationToken ct)
    { await Write(MeetingCode,"Cikar",input.Scope,ct); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); await Meetings(c,scope).DeleteChild(file,input,Ctx.AktifKullanici!.Id,Ctx.AktifKullanici.DisplayName,ct,()=>Verify(MeetingCode,"Cikar",scope,ct)); return new{ok=true}; }
    /// <summary>
    /// Saves file data sent as JSON; multipart uploads go through Upload instead.
    /// </summary>
    internal async Task<object> File(SupplierFileSave input,CancellationToken ct)
    { await Write(MeetingCode,"Oku",input.Scope,ct); var scope=await Crm.ScopedCustomers(ct); using var c=await Connection(ct); await Meetings(c,scope).File(input,Ctx.AktifKullanici!.Id,Ctx.AktifKullanici.DisplayName,ct,()=>Verify(MeetingCode,"Oku",scope,ct)); return new{ok=true}; }
    /// <summary>
    /// Lifts the body size limit where the server still allows it, then accepts only
    /// multipart/form-data with a boundary of 1 to 200 characters. The first part must be named
    /// "metadata" and holds the JSON that supplies the scope for the write check, so rights are
    /// checked before any file is read. Files is a lazy iterator: parts are read from the body only
    /// as the store enumerates them, after the connection is open. Each part's name comes from
    /// filename* when present, else from filename, and a part with no name stops the upload.
    /// </summary>
    internal async Task<object> Upload(HttpRequest request,CancellationToken ct)
    { await Demand(MeetingCode,ct); if(Crm.Demo) throw new ErpAccessDeniedException(); var body=request.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>(); if(body is {IsReadOnly:false}) body.MaxRequestBodySize=int.MaxValue; if(!MediaTypeHeaderValue.TryParse(request.ContentType,out var media) || media.MediaType.Value!="multipart/form-data") throw new ArgumentException("Belge yükleme biçimi geçersiz."); var boundary=HeaderUtilities.RemoveQuotes(media.Boundary).Value; if(string.IsNullOrEmpty(boundary) || boundary.Length>200) throw new ArgumentException("Belge yükleme sınırı geçersiz."); var reader=new MultipartReader(boundary,request.Body); var first=await reader.ReadNextSectionAsync(ct) ?? throw new ArgumentException("Belge bilgileri eksik."); if(!ContentDispositionHeaderValue.TryParse(first.ContentDisposition,out var firstDisposition) || HeaderUtilities.RemoveQuotes(firstDisposition.Name).Value!="metadata") throw new ArgumentException("Belge bilgileri önce gönderilmelidir."); var input=await JsonSerializer.DeserializeAsync<SupplierUploadMetadata>(first.Body,ErpDecimalJson.Api,ct) ?? throw new ArgumentException("Belge bilgileri geçersiz."); await Write(MeetingCode,"Oku",input.Scope,ct); var scope=await Crm.ScopedCustomers(ct); async IAsyncEnumerable<SupplierUploadPart> Files([EnumeratorCancellation] CancellationToken token)
    { while(true) {var section=await reader.ReadNextSectionAsync(token);if(section is null)yield break;if(!ContentDispositionHeaderValue.TryParse(section.ContentDisposition,out var d))throw new ArgumentException("Belge başlığı geçersiz.");var name=HeaderUtilities.RemoveQuotes(d.FileNameStar.HasValue?d.FileNameStar:d.FileName).Value; if(string.IsNullOrEmpty(name))throw new ArgumentException("Belge dosyası eksik.");yield return new(name,section.Body);} } using var c=await Connection(ct); return new{ok=await Meetings(c,scope).Upload(input,Files(ct),Ctx.AktifKullanici!.Id,Ctx.AktifKullanici.DisplayName,ct,()=>Verify(MeetingCode,"Oku",scope,ct))}; }
    /// <summary>
    /// Ids of zero or below are denied before any query. The result gets a connection factory
    /// rather than an open connection, and Result passes it through unchanged if it is an IResult.
    /// </summary>
    internal async Task<object> Download(int id,CancellationToken ct)
    { await Demand(MeetingCode,ct); if(Crm.Demo || id<=0) throw new ErpAccessDeniedException(); return new SupplierAttachmentResult(()=>Ctx.SirketBaglantisiOlustur(),Ctx.SirketNo!,await Crm.ScopedCustomers(ct),Database.CommandTimeoutSeconds,id); }
    /// <summary>
    /// Outside demo mode the admin flag is read again through Users instead of relying on the
    /// session user, so a revoked admin is refused at once; in demo mode the read check alone is
    /// enough.
    /// </summary>
    async Task Admin(CancellationToken ct){ await Demand(MeetingCode,ct); if(!Crm.Demo && (await Users.FindAsync(Ctx.AktifKullanici!.Id,ct))?.Admin!=true) throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Also returns the active company's number and name.
    /// </summary>
    internal async Task<object> Assignments(CancellationToken ct){ await Admin(ct); using var c=await Connection(ct); var rows=await new CrmMeetingCompanyStore(c,Ctx.SirketNo!,Database.CommandTimeoutSeconds,true).Review(ct); return new{items=rows,scope=Crm.Scope,companyNo=Ctx.SirketNo,companyName=Ctx.AktifSirket!.Name}; }
    /// <summary>
    /// The scope sent must equal the current scope exactly. Admin is passed as the store's re-check
    /// callback, so admin rights are confirmed again during the change.
    /// </summary>
    internal async Task<object> Assign(CrmMeetingCompanyCommand input,CancellationToken ct){ await Admin(ct); if(input.Scope!=Crm.Scope) throw new ErpAccessDeniedException(); using var c=await Connection(ct); await new CrmMeetingCompanyStore(c,Ctx.SirketNo!,Database.CommandTimeoutSeconds,true).Change(input.Id,input.Version,input.Remove,Ctx.AktifKullanici!.Id,Ctx.AktifKullanici.DisplayName,ct,()=>Admin(ct)); return new{ok=true}; }
    /// <summary>
    /// Result maps exceptions to HTTP statuses: access denied 403, missing company 409, card rules
    /// their own status, argument errors (including subclasses such as ArgumentNullException) 400,
    /// and SQL errors 503. SQL error 208 (invalid object name) gets a message pointing at schema
    /// setup, and any other exception propagates.
    /// </summary>
    internal static void Map(WebApplication app)
    { static async Task<IResult> Result(Func<Task<object>> action) { try { var result=await action(); return result as IResult ?? Results.Json(result,ErpDecimalJson.Api); } catch(ErpAccessDeniedException) { return Results.Problem(title:"Bu tedarikçi işlemi veya şirket için yetkiniz yok.",statusCode:403); } catch(CompanySelectionRequiredException) { return Results.Problem(title:"Önce şirket seçin.",statusCode:409); } catch(CardRuleException error) { return Results.Problem(title:error.Message,statusCode:error.Status); } catch(ArgumentException error) { return Results.Problem(title:error.Message,statusCode:400); } catch(SqlException error) { return Results.Problem(title:error.Number==208?"Tedarikçi şeması eksik. Şirket veritabanında 031-WebTedarikciGorusmeCompany.sql kurulumunu kontrol edin.":$"Web App · Tedarikçi işlemi tamamlanamadı (SQL {error.Number}).",statusCode:503); } }
      app.MapGet("/api/suppliers/customers",(string purpose,string? search,SupplierService s,CancellationToken ct)=>Result(()=>s.Customers(purpose,search??"",ct)));
      app.MapGet("/api/suppliers/customers/{id:int}",(int id,SupplierService s,CancellationToken ct)=>Result(()=>s.Customer(id,ct)));
      app.MapGet("/api/suppliers/evaluation/options",(SupplierService s,CancellationToken ct)=>Result(()=>s.EvaluationOptions(ct)));
      app.MapGet("/api/suppliers/evaluation/{customerId:int}",(int customerId,SupplierService s,CancellationToken ct)=>Result(()=>s.Evaluation(customerId,ct)));
      app.MapPost("/api/suppliers/evaluation",(SupplierEvaluationSave input,SupplierService s,CancellationToken ct)=>Result(()=>s.EvaluationSave(input,ct)));
      // Each foreach iteration has its own variable, so the meetings route keeps false and the
      // actions route keeps true; AsParameters binds SupplierQuery's properties from the query
      // string.
      foreach(var actions in new[]{false,true})app.MapGet(actions?"/api/suppliers/actions":"/api/suppliers/meetings",([AsParameters] SupplierQuery query,SupplierService s,CancellationToken ct)=>Result(()=>s.List(actions,query,ct)));
      app.MapGet("/api/suppliers/meetings/{id:int}",(int id,SupplierService s,CancellationToken ct)=>Result(()=>s.Card(id,ct)));
      app.MapPost("/api/suppliers/meetings",(SupplierMeetingSave input,SupplierService s,CancellationToken ct)=>Result(()=>s.Save(input,ct)));
      // Registers /meetings/delete and /meetings/status, each lambda keeping its own command
      // string.
      foreach(var command in new[]{"delete","status"})app.MapPost("/api/suppliers/meetings/"+command,(SupplierCommand input,SupplierService s,CancellationToken ct)=>Result(()=>s.Command(command,input,ct)));
      app.MapPost("/api/suppliers/actions",(SupplierActionSave input,SupplierService s,CancellationToken ct)=>Result(()=>s.Action(input,ct)));
      app.MapPost("/api/suppliers/actions/delete",(SupplierCommand input,SupplierService s,CancellationToken ct)=>Result(()=>s.DeleteChild(false,input,ct)));
      app.MapPost("/api/suppliers/files",(SupplierFileSave input,SupplierService s,CancellationToken ct)=>Result(()=>s.File(input,ct)));
      // Takes the raw request because Upload reads the multipart body itself instead of using
      // model binding.
      app.MapPost("/api/suppliers/files/upload",(HttpRequest request,SupplierService s,CancellationToken ct)=>Result(()=>s.Upload(request,ct)));
      app.MapPost("/api/suppliers/files/delete",(SupplierCommand input,SupplierService s,CancellationToken ct)=>Result(()=>s.DeleteChild(true,input,ct)));
      // Download's result is usually not JSON, since Result returns any IResult as it is.
      app.MapGet("/api/suppliers/files/{id:int}",(int id,SupplierService s,CancellationToken ct)=>Result(()=>s.Download(id,ct)));
      app.MapGet("/api/suppliers/assignments",(SupplierService s,CancellationToken ct)=>Result(()=>s.Assignments(ct)));
      app.MapPost("/api/suppliers/assignments",(CrmMeetingCompanyCommand input,SupplierService s,CancellationToken ct)=>Result(()=>s.Assign(input,ct))); }
}
