/*
 * Provides slaughterhouse report options and print data for a report type. Real data is served
 * only after the active user passes the company and read-permission checks. Access also returns
 * the customer scope, and HideEmpty reads a per-user flag; both are passed to SlaughterReportStore
 * on a company connection. In demo mode, Options returns empty lists, while Access and therefore
 * Print throw a 409. Map registers only the options endpoint and turns its exceptions into problem
 * responses.
 */
using System.Data;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class SlaughterReportService(FormMenu menu,ErpIdentityService identities,
 ErpDatabaseSettings settings,IConfiguration config)
{
    /// <summary>
    /// Demo mode applies when the database settings are not configured or Platform:ForceDemo is
    /// true.
    /// </summary>
    bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The report type is mapped to its program before the demo check. The menu must be loaded
    /// before the active user and company are read.
    /// </summary>
    internal async Task<CustomerAccess> Access(int type,CancellationToken ct)
    {
        var program=SlaughterReportRules.Program(type);
        if(Demo)throw new CardRuleException("Örnek ortamda gerçek mezbaa raporu kapalıdır.",409);
        await menu.YukleAsync(ct);var user=menu.AktifKullanici;
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||
         !await identities.CustomerPermission(user,"Oku",ct,program))throw new ErpAccessDeniedException();
        return await identities.CustomerScopeAsync(user,menu.SirketNo,ct);
    }
    /// <summary>
    /// Reads the user's flag from the system database. A missing user row (null scalar) denies
    /// access, and a DBNull or non-bool value counts as false.
    /// </summary>
    async Task<bool> HideEmpty(CancellationToken ct)
    {
        await using SqlConnection connection=menu.SistemBaglantisiOlustur();await connection.OpenAsync(ct);
        await using var command=new SqlCommand("SELECT SektorelMezbaaKupeKayitBosKayitlariGoremez FROM dbo.Kullanicilar WHERE ID=@user",connection)
        {CommandTimeout=settings.CommandTimeoutSeconds};command.Parameters.AddWithValue("@user",menu.AktifKullanici.Id);
        var value=await command.ExecuteScalarAsync(ct);if(value is null)throw new ErpAccessDeniedException();
        return value is bool b&&b;
    }
    internal async Task<object> Options(int type,CancellationToken ct)
    {
        // The start date is today in Turkey time, and the end date is the next day.
        var title=SlaughterReportRules.Title(type);var today=DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow,"Turkey Standard Time"));
        var states=new{General=SlaughterReportRules.GeneralNames,Offals=SlaughterReportRules.OffalNames,Animals=SlaughterReportRules.AnimalGroupNames};
        if(Demo)return new{Title=title,Start=today,End=today.AddDays(1),Demo=true,States=states,Lists=new{Certificates=Array.Empty<object>(),Classes=Array.Empty<object>()}};
        // The access check and the flag read both run before the company connection is opened.
        var access=await Access(type,ct);var hide=await HideEmpty(ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return new{Title=title,Start=today,End=today.AddDays(1),Demo=false,States=states,Lists=await new SlaughterReportStore(c,menu.SirketNo,access,hide,settings.CommandTimeoutSeconds).Options(type,ct)};
    }
    internal async Task<ReportDataSnapshot> Print(ReportPrintFilter filter,CancellationToken ct)
    {
        // The filter is validated before any permission or database work.
        SlaughterReportRules.Validate(filter);var access=await Access(filter.Type,ct);var hide=await HideEmpty(ct);
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await new SlaughterReportStore(c,menu.SirketNo,access,hide,settings.CommandTimeoutSeconds).Print(filter.Type,filter.Slaughter,ct);
    }
    /// <summary>
    /// The {type:int} constraint rejects non-integer types at routing. Argument errors return 400,
    /// rule errors return their own status, denied access 403, a missing company 409 and SQL errors
    /// 503 with the SQL error number.
    /// </summary>
    internal static void Map(WebApplication app)
    {app.MapGet("/api/sectoral/slaughter/reports/{type:int}/options",async(int type,SlaughterReportService service,
     CancellationToken ct)=>{try{return Results.Json(await service.Options(type,ct),ErpDecimalJson.Api);}
     catch(ArgumentException e){return Results.Problem(title:e.Message,statusCode:400);}
     catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}
     catch(ErpAccessDeniedException){return Results.Problem(title:"Mezbaa raporu için yetkiniz bulunmuyor.",statusCode:403);}
     catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
     catch(SqlException e){return Results.Problem(title:$"Web App · Mezbaa rapor seçenekleri alınamadı (SQL {e.Number}).",statusCode:503);}});}
}
