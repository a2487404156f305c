/*
 * Serves the risk analysis screens of the active company: listing saved analyses, opening one,
 * recalculating customer risk lines, saving, deleting, showing a customer's history and building
 * the approval-form report. The working analysis travels to the client as a data-protected token.
 * Each call decrypts it, checks it against the current user, company and database scope, edits it
 * and issues it again, so no draft state is kept on the server between calls. Each internal method
 * except PrintProgram calls Demand before touching the company database, then works through a
 * RiskAnalysisStore inside one serializable transaction that is committed before returning.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// The orders service is optional; only Report needs it, when an order id is given, and it fails
/// with 503 there if it is missing.
/// </summary>
internal sealed class RiskAnalysisService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration,
    Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment,IDataProtectionProvider protection,OrderEditorService? orders=null)
{private const string Program="46-001";
 private readonly IDataProtector protector=protection.CreateProtector("Quantum.RiskAnalysis.Draft.v2");
 /// <summary>
 /// Gatekeeper for every entry point. With customer true the CustomerPermission check is skipped,
 /// and customer access is loaded under program "4-1-1" unless an explicit program is passed.
 /// </summary>
 private async Task<CustomerAccess> Demand(string permission,CancellationToken ct,bool customer=false,string? program=null)
 {if(!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo"))
   throw new CardRuleException("Risk analizi gerçek şirket bağlantısı gerektirir; örnek mali kayıt oluşturulmaz.",409);
  await menu.YukleAsync(ct);
  var actor=await identities.FindAsync(menu.AktifKullanici.Id,ct)??throw new ErpAccessDeniedException();
  CustomerAccess access=await identities.CustomersAsync(actor,menu.SirketNo,ct,program??(customer?"4-1-1":Program));
  if(!customer&&!await identities.CustomerPermission(actor,permission,ct,Program))throw new ErpAccessDeniedException();
  // Access lists with more than 500 codes or departments are refused outright rather than passed
  // on to the store.
  if(access.Codes.Count>500||access.Departments.Count>500)throw new ErpAccessDeniedException();
  using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
  var hidden=await CustomerGuideReportStore.MonetaryFlags(c,settings.CommandTimeoutSeconds,actor.Id,ct);
  // The monetary-flag query must return exactly one row. A non-admin whose row has hidden set to
  // true is denied.
  if(hidden.Count!=1||!actor.Admin&&hidden[0]["hidden"] is true)throw new ErpAccessDeniedException();
  return access;
 }
 private RiskAnalysisStore Store(SqlConnection c,SqlTransaction tx,CustomerAccess access)=>
  new(c,tx,menu.SirketNo,settings.CommandTimeoutSeconds,access);
 private string Token(RiskAnalysisDraft draft)=>protector.Protect(JsonSerializer.Serialize(draft));
 /// <summary>
 /// Fingerprint of the company id, database name, server and a SHA-256 of risk-analysis.json. Any
 /// change to one of them makes every token issued earlier fail in Draft.
 /// </summary>
 private string CurrentScope()
 {using var c=menu.SirketBaglantisiOlustur();
  return AccountingVoucherStore.Version(new{Company=menu.AktifSirket.Id,c.Database,c.DataSource,
   Manifest=Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(Path.Combine(environment.ContentRootPath,"Configuration","risk-analysis.json"))))});
 }
 /// <summary>
 /// An empty token starts a new draft with Id 0, an empty version, no lines and a fresh RequestId.
 /// Otherwise the token is decrypted and deserialized.
 /// </summary>
 private RiskAnalysisDraft Draft(string? token)
 {if(string.IsNullOrWhiteSpace(token))return new(menu.AktifKullanici.Id,menu.SirketNo,0,"",[],DateTime.UtcNow,menu.AktifSirket.Id,CurrentScope(),Guid.NewGuid());
  RiskAnalysisDraft draft;
  // Tampered, foreign-purpose or malformed tokens surface as a user-facing ArgumentException
  // rather than a crypto or JSON error.
  try{draft=JsonSerializer.Deserialize<RiskAnalysisDraft>(protector.Unprotect(token))!;}catch(Exception e)when(e is CryptographicException or JsonException){throw new ArgumentException("Analiz oturumu geçersiz. Kaydı yeniden açın.");}
  // A token opened by another user or for another company cannot be replayed in this session.
  if(draft.Actor!=menu.AktifKullanici.Id||draft.Company!=menu.SirketNo||draft.CompanyId!=menu.AktifSirket.Id||draft.RequestId==Guid.Empty)throw new ErpAccessDeniedException();
  if(draft.DatabaseScope!=CurrentScope())throw new CardRuleException("Şirket veritabanı veya risk kaynak tanımı değişti. Analizi yeniden açın.",409);
  return draft;
 }
 /// <summary>
 /// Applies client-edited notes to matching draft lines, keyed by the pair CariId and Id.
 /// </summary>
 private static RiskAnalysisDraft Notes(RiskAnalysisDraft draft,RiskNoteEdit[]? notes)
  {if(notes==null)return draft;
   // Two edits for the same pair, or an edit naming a pair that is not in the draft, reject the
   // whole request.
   if(notes.GroupBy(n=>(n.CariId,n.Id)).Any(g=>g.Count()>1)||notes.Any(n=>!draft.Lines.Any(r=>r.CariId==n.CariId&&r.Id==n.Id)))throw new ArgumentException("Analiz not satırı geçersiz.");
   // A null note field becomes an empty string, so omitting a field clears that note instead of
   // keeping it.
   return draft with{Lines=draft.Lines.Select(r=>notes.FirstOrDefault(n=>n.CariId==r.CariId&&n.Id==r.Id) is {} n
    ? r with{SistemNotu=n.SistemNotu??"",YoneticiNotu=n.YoneticiNotu??"",KullaniciNotu=n.KullaniciNotu??""}:r).ToArray()};
  }
 internal async Task<object> List(CancellationToken ct)
 {var access=await Demand("Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  using var tx=c.BeginTransaction(IsolationLevel.Serializable);
  var items=await Store(c,tx,access).List(ct);await tx.CommitAsync(ct);
  // The property elements are cloned because the JsonDocument is disposed when the method ends,
  // while they live on in the returned object.
  using var manifest=JsonDocument.Parse(File.ReadAllText(Path.Combine(environment.ContentRootPath,"Configuration","risk-analysis.json")));
  return new{items,columns=manifest.RootElement.GetProperty("columns").Clone(),listColumns=manifest.RootElement.GetProperty("listColumns").Clone(),
  listMenu=manifest.RootElement.GetProperty("listMenu").Clone(),editorMenu=manifest.RootElement.GetProperty("editorMenu").Clone(),
  permissions=new{add=await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,Program),edit=await identities.CustomerPermission(menu.AktifKullanici,"Duzenle",ct,Program),delete=await identities.CustomerPermission(menu.AktifKullanici,"Cikar",ct,Program)}};
 }
 /// <summary>
 /// Id 0 or below yields a blank head dated now and a new draft. A positive id loads its head,
 /// lines and version into the token.
 /// </summary>
 internal async Task<object> Open(int id,CancellationToken ct)
 {var access=await Demand("Oku",ct);var draft=Draft(null);object head=new{Tarih=DateTime.Now,Aciklama=""};
  if(id>0)
  {using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
   var (h,lines,v)=await Store(c,tx,access).Open(id,ct);head=h;draft=draft with{Id=id,Version=v,Lines=lines};await tx.CommitAsync(ct);
  }
  return new{head,token=Token(draft),lines=draft.Lines};
 }
 internal async Task<object> Analyze(RiskAnalysisRequest f,CancellationToken ct)
 {var access=await Demand("Oku",ct);var from=f.From?.Date;var to=f.To?.Date;
  // from > to is only true when both dates are set; a lifted comparison with null is false. The
  // 1753 and 9998 bounds keep the dates inside what the SQL datetime type accepts.
  if(from>to||(f.From is {} fd&&fd.Year<1753)||(f.To is {} td&&td.Year>9998)||f.OrderFrom.Year<1753||f.OrderFrom.Year>9998)throw new ArgumentException("Geçerli tarih aralığı seçin.");
  var draft=Notes(Draft(f.Token),f.Notes);
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);var store=Store(c,tx,access);
  // Lines already in the draft are passed through store.Scope before new calculations run.
  var now=DateTime.Now;var lines=draft.Lines.ToList();foreach(var line in lines)await store.Scope(line,ct);
  // Each candidate is recalculated and merged with the first draft line that has the same CariId.
  // For example, candidate 42 with no line gets Merge(null, calc) appended, while an existing line
  // for 42 is replaced by the merge result.
  foreach(var(id,code,limit)in await store.Candidates(f,now,ct)){var calculated=await store.Calculate(id,code,limit,f.TaxGroup,now,ct);var i=lines.FindIndex(r=>r.CariId==id);
   var merged=RiskAnalysisRules.Merge(i<0?null:lines[i],calculated);if(i<0)lines.Add(merged);else lines[i]=merged;}await tx.CommitAsync(ct);
  draft=draft with{Lines=lines.ToArray()};return new{token=Token(draft),lines=draft.Lines};
 }
 /// <summary>
 /// The read check runs before the token is decoded. The second check picks "Ekle" for a draft with
 /// Id 0 and "Duzenle" otherwise.
 /// </summary>
 internal async Task<object> Save(RiskAnalysisSave f,CancellationToken ct)
 {await Demand("Oku",ct);var draft=Notes(Draft(f.Token),f.Notes);var access=await Demand(draft.Id==0?"Ekle":"Duzenle",ct);
  // Without a token, Draft would have built a fresh empty draft, so saving one is refused here.
  if(string.IsNullOrWhiteSpace(f.Token))throw new ArgumentException("Analizi önce açın.");
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
  // Reopening after commit returns the stored head, lines and a new token carrying the saved id
  // and version.
  int id=await Store(c,tx,access).Save(draft,f.Date,f.Description??"",menu.AktifKullanici.Id,menu.AktifKullanici.UserName,ct);await tx.CommitAsync(ct);
  return await Open(id,ct);
 }
 /// <summary>
 /// Folds note edits into the token without touching the database.
 /// </summary>
 internal async Task<object> Prepare(RiskAnalysisSave f,CancellationToken ct)
 {await Demand("Oku",ct);return new{token=Token(Notes(Draft(f.Token),f.Notes))};}
 internal async Task<object> Delete(string token,CancellationToken ct)
 {var access=await Demand("Cikar",ct);var draft=Draft(token);if(draft.Id<=0)throw new ArgumentException("Silinecek analiz kaydını seçin.");
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
  await Store(c,tx,access).Delete(draft.Id,draft.Version,menu.AktifKullanici.Id,menu.AktifKullanici.UserName,ct);await tx.CommitAsync(ct);return new{ok=true};
 }
 /// <summary>
 /// Uses the customer mode of Demand, so only customer access under "4-1-1" is checked.
 /// </summary>
 internal async Task<object> History(int customer,CancellationToken ct)
 {var access=await Demand("Oku",ct,true);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
  var result=await Store(c,tx,access).History(customer,ct);await tx.CommitAsync(ct);return result;
 }
 /// <summary>
 /// An order id cannot be combined with a risk token. The form accepts one customer and the
 /// dispatch-related filters only.
 /// </summary>
 internal async Task<ReportDataSnapshot> Report(ReportPrintFilter f,CancellationToken ct)
 {if(f.RiskOrderId<0||f.RiskOrderId>0&&!string.IsNullOrWhiteSpace(f.RiskToken))throw new ArgumentException("Risk onay formu açılış bağlamı geçersiz.");ReportPrintRules.Validate(f);if(f.Module!=46||f.Type!=1||f.CustomerId<=0||f.DocumentId!=0||f.CashIds is {Length:>0}||f.ProjectIds is {Length:>0}||f.MaterialIds is {Length:>0}||(f.Departments is {Length:>0})||f.Visibility!="all"||f.PendingOnly)throw new ArgumentException("Risk onay formunda tek cari ve sevk filtreleri kullanılır.");
  var access=await Demand("Oku",ct,true,PrintProgram(f));RiskAnalysisLine? line=null;
  // With a token, the customer must be in the draft, and RiskDetailId 0 matches any line for that
  // customer. RiskLive drops the stored line so the report is computed live.
  if(!string.IsNullOrWhiteSpace(f.RiskToken))
  {var draft=Draft(f.RiskToken);var selected=draft.Lines.FirstOrDefault(r=>r.CariId==f.CustomerId&&(f.RiskDetailId==0||r.Id==f.RiskDetailId))??throw new ErpAccessDeniedException();line=f.RiskLive?null:selected;}
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var tx=c.BeginTransaction(IsolationLevel.Serializable);
  // The order must belong to the requested customer, or access is denied.
  if(f.RiskOrderId>0){var h=await(orders??throw new CardRuleException("Sipariş erişim doğrulama servisi bulunamadı.",503)).RiskApprovalHeader(c,tx,f.RiskOrderId,ct);if(RiskAnalysisStore.I(h,"CariId")!=f.CustomerId)throw new ErpAccessDeniedException();}
  if(line!=null) await Store(c,tx,access).Scope(line,ct);
  // Unbounded flags send a null date to the store in place of the From or To value.
  var result=await Store(c,tx,access).Report(f.CustomerId,new("invoices",DateTime.Today,0,f.RiskUnboundedFrom?null:f.From.Value.ToDateTime(TimeOnly.MinValue),f.RiskUnboundedTo?null:f.To.Value.ToDateTime(TimeOnly.MinValue),f.RiskNoFrom,f.RiskNoTo,f.RiskIncludeDispatch),line,DateTime.Today,ct);await tx.CommitAsync(ct);return result;
 }
 /// <summary>
 /// An order id selects "2-2-3". Otherwise no token selects "4-1-1", and a token selects this
 /// service's own program.
 /// </summary>
 internal static string PrintProgram(ReportPrintFilter f)=>f.RiskOrderId>0?"2-2-3":string.IsNullOrWhiteSpace(f.RiskToken)?"4-1-1":Program;
}
