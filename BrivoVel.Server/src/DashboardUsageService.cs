/*
 * Records which catalog screens a user opened recently, and streams database-update progress to
 * the client as newline-delimited JSON. A POST to the usage endpoint goes to Save. Save checks the
 * configuration, matches the request to a catalog entry through Resolve, loads the menu to verify
 * the caller's scope, and then runs UsageSql in a serializable transaction. Map turns the failures
 * Save raises into HTTP status codes. DatabaseUpdateStream runs FirstInstallService.Update and
 * writes each progress step, the final result, or an error as its own JSON line.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.SqlServer.TransactSql.ScriptDom;
using BrivoVel.Application;
using BrivoVel.Server;
using ExcelDataReader;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace BrivoVel.Server;

internal sealed record ReminderFeed(
    Dictionary<string,object>[] rows,
    object[] summary);

/// <summary>
/// Request body for the usage endpoint. Scope must equal "userId:companyId" of the active menu
/// session, and Code, when given, narrows the catalog lookup.
/// </summary>
internal sealed record DashboardUsage(
    string Program,
    string Scope,
    string? Code = null);

internal sealed class DashboardUsageService
{
    private readonly FormMenu _menu;
    private readonly ErpIdentityService _identities;
    private readonly ErpDatabaseSettings _settings;
    private readonly IConfiguration _configuration;
    private readonly NavigationCatalog _catalog;

    /// <summary>
    /// Updates the user's row for the program if one exists and inserts one otherwise, with
    /// Dasboard set to 0. UPDLOCK,HOLDLOCK stop two concurrent saves from both seeing no row and
    /// both inserting. The user's rows are then trimmed to the 25 newest by KullanimTarihi, with Id
    /// breaking ties, so a 26th row deletes the oldest.
    /// </summary>
    internal const string UsageSql = """
IF EXISTS(SELECT 1 FROM dbo.Sonkullaninanlar WITH(UPDLOCK,HOLDLOCK) WHERE KullaniciId=@user AND NameProgram=@program)
  UPDATE dbo.Sonkullaninanlar SET KullanimTarihi=@now WHERE KullaniciId=@user AND NameProgram=@program
ELSE INSERT dbo.Sonkullaninanlar(Name,NameProgram,ModuleNo,GrupAdi,Dasboard,KullaniciId,KullanimTarihi) VALUES(@program,@program,@code,@group,0,@user,@now);
;WITH excess AS(SELECT Id,ROW_NUMBER() OVER(ORDER BY KullanimTarihi DESC,Id DESC) rn FROM dbo.Sonkullaninanlar WHERE KullaniciId=@user)
DELETE FROM excess WHERE rn>25;
""";

    public DashboardUsageService(
        FormMenu menu,
        ErpIdentityService identities,
        ErpDatabaseSettings settings,
        IConfiguration configuration,
        NavigationCatalog catalog)
    {
        _menu = menu;
        _identities = identities;
        _settings = settings;
        _configuration = configuration;
        _catalog = catalog;
    }

    internal async Task Save(
        DashboardUsage input,
        CancellationToken ct)
    {
        // An unconfigured database or forced demo mode returns without saving, and the endpoint
        // still answers 204.
        if (!_settings.Configured ||
            _configuration.GetValue<bool>("Platform:ForceDemo"))
            return;

        // Validation runs before any menu or database work, so bad input becomes an
        // ArgumentException and a 400 response.
        var (program,code,group) = Resolve(
            _catalog,
            input);

        await _menu.YukleAsync(ct);
        // The menu must be loaded before the active user and company are read; user 7 in company 3
        // must send Scope "7:3".
        if (input.Scope !=
            $"{_menu.AktifKullanici.Id}:{_menu.AktifSirket.Id}")
            throw new ErpAccessDeniedException();

        // The returned value is discarded; exceptions raised here reach the endpoint's handlers.
        await _identities.CustomersAsync(
            _menu.AktifKullanici,
            _menu.SirketNo,
            ct,
            code);
        using var c=_menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation plus the lock hints keep the existence check and the insert
        // atomic; if commit is not reached, disposing the transaction rolls it back.
        using var tx=(SqlTransaction)
            await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);
        using var q=new SqlCommand(
            UsageSql,
            c,
            tx){
            CommandTimeout=
                _settings.CommandTimeoutSeconds};
        q.Parameters.Add(
            "@user",
            System.Data.SqlDbType.Int).Value=
            _menu.AktifKullanici.Id;
        // The 250 and 50 sizes match the length limits Resolve enforces on Program and Code.
        q.Parameters.Add(
            "@program",
            System.Data.SqlDbType.NVarChar,
            250).Value=
            program;
        q.Parameters.Add(
            "@code",
            System.Data.SqlDbType.NVarChar,
            50).Value=
            code;
        q.Parameters.Add(
            "@group",
            System.Data.SqlDbType.NVarChar,
            100).Value=
            group;
        // Stored as Turkey wall-clock time with the offset dropped, because the column is a plain
        // DateTime.
        q.Parameters.Add(
            "@now",
            System.Data.SqlDbType.DateTime).Value=
            TimeZoneInfo.ConvertTimeBySystemTimeZoneId(
                DateTimeOffset.UtcNow,
                "Turkey Standard Time")
                .DateTime;
        await q.ExecuteNonQueryAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Flattens each module's own items and folder items, tagging each with the module name as its
    /// group, and keeps only those matching Code when one is given. An exact name match wins;
    /// otherwise, if Code was given and exactly one item carries it, that item is used despite the
    /// name mismatch. The returned name and code come from the catalog, not the request.
    /// </summary>
    internal static (string Program,string Code,string Group)
        Resolve(NavigationCatalog catalog,DashboardUsage input)
    {
        if(string.IsNullOrWhiteSpace(input.Program)||
           input.Program.Length>250||
           input.Code?.Length>50)
            throw new ArgumentException("Web ekranı bulunamadı.");
        var entries=catalog.Modules.SelectMany(m=>
            m.Items.Concat(m.Folders.SelectMany(f=>f.Items))
            .Select(i=>(Item:i,Group:m.Name)))
            .Where(e=>String.IsNullOrEmpty(input.Code)||e.Item.Code==input.Code)
            .ToArray();
        var found=entries.FirstOrDefault(e=>e.Item.Name==input.Program);
        if(found.Item==null&&!String.IsNullOrEmpty(input.Code)&&entries.Length==1)
            found=entries[0];
        if(found.Item==null)throw new ArgumentException("Menü kataloğunda ekran bulunamadı.");
        return(found.Item.Name,found.Item.Code,found.Group);
    }

    internal static void Map(WebApplication app)
    {
        // ArgumentException maps to 400 with its message, access denial to 403, a missing company
        // selection to 409, and SQL errors to 503 with the SQL error number; other exceptions are
        // not caught here.
        app.MapPost(
            "/api/dashboard-usage",
            async(
                DashboardUsage input,
                DashboardUsageService service,
                CancellationToken ct)=>{
                try
                {
                    await service.Save(input,ct);
                    return Results.NoContent();
                }
                catch(ArgumentException error)
                {
                    return Results.BadRequest(
                        new{message=error.Message});
                }
                catch(ErpAccessDeniedException)
                {
                    return Results.StatusCode(403);
                }
                catch(CompanySelectionRequiredException)
                {
                    return Results.StatusCode(409);
                }
                catch(SqlException error)
                {
                    return Results.Problem(
                        statusCode:503,
                        title:
                            $"Son kullanım kaydedilemedi (SQL {error.Number}).");
                }
            });
    }
}

/// <summary>
/// Completed counts finished steps out of Total; Level defaults to "info".
/// </summary>
internal sealed record DatabaseUpdateProgress(
    string Message,
    int Completed,
    int Total,
    string Level="info");


/// <summary>
/// Carries the SQL error number alongside a message that is already meant for the user.
/// </summary>
internal sealed class DatabaseUpdateException : Exception
{
    public DatabaseUpdateException(string message,int sqlNumber):base(message)
    {
        SqlNumber=sqlNumber;
    }
    internal int SqlNumber{get;}
}

internal static class DatabaseUpdateErrors
{
    /// <summary>
    /// Error 4060 gets a message about the database not opening; any other number gets a generic
    /// message. Both add that this database's unfinished transaction is rolled back, earlier
    /// completed databases are kept, and missing company databases are not created.
    /// </summary>
    internal static string Message(int number,string scope)
        => $"{scope}: {
            (number==4060
                ?"Veritabanı açılamadı (SQL 4060). Şirketin veritabanı adı, veritabanının bu SQL sunucusunda bulunması/çevrimiçi olması ve bağlantı kullanıcısının erişim yetkisi kontrol edilmelidir."
                :$"Veritabanı işlemi tamamlanamadı (SQL {number}). Bağlantı, şema ve SQL değiştirme izinlerini kontrol edin.")} Bu veritabanının tamamlanmamış transaction'ı geri alınır. Önceki tamamlanmış veritabanları korunur. Eksik veya erişilemeyen şirket veritabanı otomatik oluşturulmaz.";
}


internal sealed class DatabaseUpdateStream(FirstInstallService service,SqlCompanyCatalog companies,ErpIdentity user):IResult
{
    public async Task ExecuteAsync(HttpContext context)
    {
        var ct=context.RequestAborted;
        context.Response.ContentType="application/x-ndjson; charset=utf-8";
        context.Response.Headers.CacheControl="no-store";
        // Asks reverse proxies not to buffer the stream, so progress lines reach the client as
        // they are written.
        context.Response.Headers["X-Accel-Buffering"]="no";
        // IIS/Kestrel'in yanıtı göndermeden topladığı progress birikimini
        // devre dışı bırak. Her NDJSON satırı yazıldıktan hemen sonra
        // FlushAsync çağrılır.
        context.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
        // Each value becomes one camelCase JSON line, followed by a flush.
        async Task send(object value){await context.Response.WriteAsync(JsonSerializer.Serialize(value,new JsonSerializerOptions(JsonSerializerDefaults.Web))+"\n",ct);await context.Response.Body.FlushAsync(ct);}
        try{
            // Every progress callback is written immediately as a "progress" line stamped with UTC
            // time.
            var result=await service.Update(user,companies,ct,
                p=>send(new{kind="progress",source="Web App",dateTime=DateTimeOffset.UtcNow,message=p.Message,completed=p.Completed,total=p.Total,level=p.Level}));
            await send(new{kind="result",source="Web App",result});
        }catch(OperationCanceledException)when(ct.IsCancellationRequested){
            throw;
        }catch(IOException)when(ct.IsCancellationRequested){
            throw;
        }catch(Exception error){
            // Other failures are audited and flagged in the request items, then reported as a
            // final "error" line rather than through a status code.
            WebAppAudit.RecordFailure(error);
            context.Items["DatabaseUpdateFailed"]=true;
            // Messages from DatabaseUpdateException and CardRuleException pass through unchanged,
            // SQL errors are formatted under the "SystemDb" scope, and anything else gets a fixed
            // generic text.
            string message=error is DatabaseUpdateException due?due.Message
                :error is SqlException se?DatabaseUpdateErrors.Message(se.Number,"SystemDb")
                :error is BrivoVel.Application.CardRuleException rule?rule.Message
                :"Veritabanı güncellemesi tamamlanamadı. Son işlem adımını ve sunucu loglarını kontrol edin. Tamamlanan veritabanları korunur.";
            await send(new{kind="error",source="Web App",message});
        }
    }
}
