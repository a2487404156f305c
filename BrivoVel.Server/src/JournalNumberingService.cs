/*
 * Serves three HTTP endpoints that show, preview and assign journal entry numbers for the active
 * company. Every non-demo call passes through Access, which loads the menu, checks the user's
 * company access and permissions, and builds a BankContext for JournalNumberingStore. Preview
 * reads on a plain connection, while Save runs the store inside a serializable transaction that
 * commits only when the store returns. Result turns the thrown exceptions into problem responses.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed class JournalNumberingService
{
 /// <summary>
 /// Program is the program code passed to every permission and customer lookup, and it also ends
 /// the Scope string built by Open.
 /// </summary>
 FormMenu menu; ErpIdentityService identities; ErpDatabaseSettings settings; IConfiguration configuration; const string Program="13-2-3";
 public JournalNumberingService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration configuration,IWebHostEnvironment environment){this.menu=menu;this.identities=identities;this.settings=settings;this.configuration=configuration;}
 /// <summary>
 /// Demo mode holds when the database settings are not configured or the Platform:ForceDemo flag is
 /// true.
 /// </summary>
 bool Demo=>!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");
 async Task<BankContext> Access(bool save,CancellationToken ct){
  if(Demo)throw new CardRuleException("Örnek ortamda yevmiye numarası atanamaz.",409,null);
  await menu.YukleAsync(ct); ErpIdentity user=menu.AktifKullanici??throw new ErpAccessDeniedException();
  // The checks short-circuit in order: company access, then "Oku", then "Duzenle" only when save
  // is true.
  if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct) || !await identities.CustomerPermission(user,"Oku",ct,Program) || (save && !await identities.CustomerPermission(user,"Duzenle",ct,Program))) throw new ErpAccessDeniedException();
  return new(menu.SirketNo,menu.AktifSirket.Id,user.Id,user.DisplayName,await identities.CustomersAsync(user,menu.SirketNo,ct,Program));
 }
 JournalNumberingStore Store(SqlConnection c,SqlTransaction t,BankContext ctx)=>new(c,t,ctx.Company,ctx.CompanyId,ctx.UserId,ctx.UserName,settings.CommandTimeoutSeconds);
 /// <summary>
 /// Open tests Demo itself so it returns a demo payload instead of the 409 that Access throws; the
 /// Scope shape is "{Company}:{CompanyId}:{UserId}:13-2-3".
 /// </summary>
 internal async Task<object> Open(CancellationToken ct){if(Demo)return new {IsDemo=true,CanAssign=false,Company="Örnek şirket",Scope="demo"};var c=await Access(false,ct); bool can=await identities.CustomerPermission(menu.AktifKullanici!,"Duzenle",ct,Program); return new {IsDemo=false,CanAssign=can,Company=c.Company,Scope=$"{c.Company}:{c.CompanyId}:{c.UserId}:{Program}"};}
 /// <summary>
 /// The store receives a null transaction here, so preview reads run outside any transaction.
 /// </summary>
 internal async Task<object> Preview(JournalNumberingRequest input,CancellationToken ct){var ctx=await Access(false,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,null!,ctx).Preview(input,ct);}
 /// <summary>
 /// Rollback runs only while the transaction still has a connection and uses CancellationToken.None
 /// so a cancelled request cannot stop it; the exception is rethrown for Result to map.
 /// </summary>
 internal async Task<object> Save(JournalNumberingSave input,CancellationToken ct){var ctx=await Access(true,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);using var t=(SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var result=await Store(c,t,ctx).Save(input,ct);await t.CommitAsync(ct);return result;}catch{if(t.Connection!=null)await t.RollbackAsync(CancellationToken.None);throw;}}
 internal static void Map(WebApplication app)
 {
  app.MapGet("/api/journal-numbering", (JournalNumberingService s,CancellationToken ct)=>Result(()=>s.Open(ct)));
  app.MapPost("/api/journal-numbering/preview", (JournalNumberingRequest input,JournalNumberingService s,CancellationToken ct)=>Result(()=>s.Preview(input,ct)));
  app.MapPost("/api/journal-numbering/assign", (JournalNumberingSave input,JournalNumberingService s,CancellationToken ct)=>Result(()=>s.Save(input,ct)));
 }
 /// <summary>
 /// The filtered catch for SQL errors 1205 (deadlock victim) and 1222 (lock timeout) must stay
 /// before the general SqlException catch, which returns 503.
 /// </summary>
 static async Task<IResult> Result(Func<Task<object>> action){try{return Results.Ok(await action());}catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,detail:"Yevmiye numaralandırma işlem yetkiniz bulunmuyor.");}catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}catch(CardRuleException e){return Results.Problem(statusCode:e.Status,detail:e.Message);}catch(ArgumentException e){return Results.Problem(statusCode:400,detail:e.Message);}catch(SqlException e) when (e.Number is 1205 or 1222){return Results.Problem(statusCode:409,detail:"Fişler başka bir işlem tarafından kullanılıyor. Yeniden önizleme yapın.");}catch(SqlException){return Results.Problem(statusCode:503,detail:"Yevmiye numaraları okunamadı veya kaydedilemedi. İşlem geri alındı.");}}
}
internal sealed record JournalNumberingRequest(DateTime Start,DateTime End,int LastNumber);
/// <summary>
/// Scope and Version mirror the fields returned in JournalNumberingPreview.
/// </summary>
internal sealed record JournalNumberingSave(DateTime Start,DateTime End,int LastNumber,string Scope,string Version);
internal sealed record JournalNumberingPreview(string Scope,string Version,int SuggestedLastNumber,int Count,int? FirstNumber,int? LastNumber);
