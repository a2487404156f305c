/*
 * Serves the slaughter waiting list over HTTP. The endpoint calls List, which checks company and
 * read permission, then reads today's weighed but unshipped animals through SlaughterWaitingStore.
 * Access and company-selection errors become 403 and 409 problems, and SQL failures become 503
 * with the SQL error number.
 */
using System.Data;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Routing;
using BrivoVel.Application;
using Microsoft.Extensions.Configuration;
namespace BrivoVel.Server;
internal sealed class SlaughterWaitingService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration config){
 /// <summary>
 /// Today is the date in the Turkey Standard Time zone, while ServerTime stays in UTC. If database
 /// settings are not configured or Platform:ForceDemo is on, an empty demo list is returned before
 /// any permission check.
 /// </summary>
 internal async Task<object> List(CancellationToken ct){var utc=DateTimeOffset.UtcNow;var local=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(utc,"Turkey Standard Time");var today=local.Date;if(!settings.Configured||config.GetValue<bool>("Platform:ForceDemo"))return new{Rows=Array.Empty<object>(),ServerTime=utc,DemoMode=true};await menu.YukleAsync(ct);var user=menu.AktifKullanici;if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,"14-2-4"))throw new ErpAccessDeniedException();var access=await identities.CustomerScopeAsync(user,menu.SirketNo,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return new{Rows=await SlaughterWaitingStore.Read(c,menu.SirketNo,access,today,settings.CommandTimeoutSeconds,ct),ServerTime=utc,DemoMode=false};}
 internal static void Map(WebApplication app)=>app.MapGet("/api/sectoral/slaughter/waiting",async(SlaughterWaitingService service,CancellationToken ct)=>{try{return Results.Json(await service.List(ct),ErpDecimalJson.Api);}catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,title:"Bekleme ekranı için yetkiniz bulunmuyor.");}catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,title:"Önce şirket seçin.");}catch(SqlException e){return Results.Problem(statusCode:503,title:$"Web App · Bekleme listesi alınamadı (SQL {e.Number}).");}});
}
