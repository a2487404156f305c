/*
 * Serves finance approval screens in three modes (cash, bank, card) over HTTP. The endpoints send
 * GET reads and POST commands to the service. The service resolves the active user and company,
 * checks permissions and hidden-document rights, then opens a company connection and hands the
 * work to FinanceApprovalStore. In demo mode reads return an empty sample payload and commands are
 * refused. Result turns every expected exception into an HTTP status.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record FinanceApprovalContext(BankContext Bank,bool Admin,bool CanApprove,bool CanHidden)
{
 /// <summary>
 /// Command requires the client to send this value back, so a request made after the user or
 /// company changed is rejected.
 /// </summary>
 internal string Scope=>$"{Bank.UserId}:{Bank.CompanyId}:{Bank.Company}:finance-approvals";
}

/// <summary>
/// Lets numeric fields such as Ids and Closing arrive as JSON strings.
/// </summary>
[System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
internal sealed record FinanceApprovalCommand(string Scope,string Version,string Action,FinanceApprovalQuery Filter,int[] Ids,bool Confirmed=false,bool RepeatConfirmed=false,decimal Closing=0m);

internal sealed class FinanceApprovalService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration)
{
 /// <summary>
 /// Demo applies when database settings are not configured or when Platform:ForceDemo is true.
 /// </summary>
 private bool Demo=>!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// Maps a mode to the program code used for permission checks; for example "bank" gives "4-4-3",
 /// and any other mode throws ArgumentException, which Result answers with 400.
 /// </summary>
 internal static string Program(string mode)=>mode switch{"cash"=>"4-4-1","bank"=>"4-4-3","card"=>"4-4-4",_=>throw new ArgumentException("Onaylama modu geçersiz.")};
 private async Task<FinanceApprovalContext> Access(string mode,CancellationToken ct)
 {
  // The menu must be loaded before AktifKullanici is read; a missing user, no access to the
  // company or no "Oku" right on the mode's program denies access.
  var program=Program(mode); await menu.YukleAsync(ct); var user=menu.AktifKullanici??throw new ErpAccessDeniedException(); if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,program))throw new ErpAccessDeniedException();
  // Admins always see hidden documents; for others Single requires exactly one user row, and a
  // non-bool value such as DBNull counts as false.
  var access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct); var hidden=user.Admin; if(!hidden){using var c=menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct); hidden=(await SqlRowReader.Read(c,null,"SELECT GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id))).Single()["GizliBelgeKullanimi"] is bool b&&b;}
  var bank=new BankContext(menu.SirketNo,menu.AktifSirket.Id,user.Id,user.DisplayName,access);
  // In cash and bank modes approval is always allowed here; card mode also needs admin or the
  // "Oku" right on program 4-4-1.
  return new(bank,user.Admin,mode!="card"||user.Admin||await identities.CustomerPermission(user,"Oku",ct,"4-4-1"),hidden);
 }
 internal async Task<object> Read(string mode,FinanceApprovalQuery query,bool history,CancellationToken ct)
 {
  // Program runs first so an invalid mode fails even in demo mode.
  Program(mode); if(Demo)return new{ok=true,mode="demo",scope="",@params=Array.Empty<object>(),rows=Array.Empty<object>(),approvalTypes=new[]{new{key=1,name="TRY"}},totalCount="0",totalDebit="0",totalCredit="0",admin=false,canApprove=false,hidden=false,history,warning="Örnek ortam · Gerçek ERP onay kayıtları gösterilmez."};
  // History is limited to admins and is never offered in card mode.
  var context=await Access(mode,ct); if(history&&(mode=="card"||!context.Admin))throw new ErpAccessDeniedException(); using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await new FinanceApprovalStore(c,context,settings.CommandTimeoutSeconds).Read(mode,query,history,ct);
 }
 internal async Task<object> Command(string mode,FinanceApprovalCommand input,CancellationToken ct)
 {
  if(Demo)throw new CardRuleException("Örnek ortamda onaylama kayıt işlemleri kapalıdır.");
  // The scope check runs after permissions, so a denied user gets 403 before any scope message.
  var context=await Access(mode,ct); if(!context.CanApprove)throw new ErpAccessDeniedException(); if(input.Scope!=context.Scope)throw new CardRuleException("Kullanıcı veya şirket değişti. Ekranı yeniden açın.");
  using var c=menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await new FinanceApprovalStore(c,context,settings.CommandTimeoutSeconds).Command(mode,input,ct);
 }
}
internal static class FinanceApprovalEndpoints
{
 internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
 {
  // no-store keeps approval lists out of caches; a missing history value defaults to false.
  app.MapGet("/api/finance-approvals/{mode}",async(string mode,[Microsoft.AspNetCore.Http.AsParameters]FinanceApprovalQuery query,bool? history,HttpResponse response,FinanceApprovalService service,CancellationToken ct)=>{response.Headers.CacheControl="no-store";return await Result(()=>service.Read(mode,query,history??false,ct));});
  app.MapPost("/api/finance-approvals/{mode}",async(string mode,FinanceApprovalCommand input,FinanceApprovalService service,CancellationToken ct)=>await Result(()=>service.Command(mode,input,ct)));
 }
 private static async Task<IResult> Result(Func<Task<object>> work)
 {
  // ArgumentException and OverflowException give 400, CardRuleException uses its own status,
  // access denial 403, missing company 409, and SQL errors 503 with the error number.
  try{return Results.Ok(await work());}
  catch(ArgumentException error){return Results.BadRequest(new{error=error.Message});}
  catch(OverflowException){return Results.BadRequest(new{error="Tutar veya tarih ERP sınırlarını aşıyor."});}
  catch(CardRuleException error){return Results.Problem(title:error.Message,statusCode:error.Status);}
  catch(ErpAccessDeniedException){return Results.Problem(title:"Onaylama için kullanıcı/şirket/yetki kapsamı uygun değil.",statusCode:403);}
  catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
  catch(SqlException error){return Results.Problem(title:$"Web App · Onaylama işlemi uygulanamadı (SQL {error.Number}); kayıt değişiklikleri geri alındı.",statusCode:503);}
 }
}
