/*
 * Exposes four /api/yi-ufe endpoints that open, batch-save, seed and delete records through
 * YiUfeStore against the active company's database. Every mutating call first passes Access, which
 * rejects demo mode and then requires an active user, company access, read permission plus the
 * operation's permission for Program, and an active Enflasyon Muhasebesi module. After that,
 * CheckScope compares the client's scope with the fresh context. Each request opens its own
 * company connection, disposes it at the end, and returns the store's result as JSON.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Data;
using BrivoVel.Application;
using ExcelDataReader;
using System.IO.Compression;
using System.Security.Cryptography;
using System.ComponentModel;
using System.Net.Mail;
using System.Security.Claims;
using System.Threading;
using System.Xml.XPath;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json.Nodes;
using System.Xml.XPath;
using System.Data.Common;
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using BrivoVel.Application;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.Repositories;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.HttpOverrides;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Net.Http.Headers;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.RateLimiting;
using System.Xml.Serialization;
using ExcelDataReader;
using ExcelDataReader.Exceptions;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed class YiUfeService( FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration )
{
    FormMenu _menu = menu;
    ErpIdentityService _identities = identities;
    ErpDatabaseSettings _settings = settings;
    IConfiguration _configuration = configuration;
    const string Program="13-1-7";
    /// <summary>
    /// Demo mode holds when database settings are not configured or when Platform:ForceDemo is
    /// true.
    /// </summary>
    bool Demo=>!_settings.Configured || _configuration.GetValue<bool>("Platform:ForceDemo");
    async Task<YiUfeContext> Access( string operation, CancellationToken ct )
    {
        if(Demo) throw new CardRuleException("Örnek ortamda Yi-Üfe kaydı kapalıdır.",409);
        await _menu.YukleAsync(ct);
        var user=_menu.AktifKullanici??throw new ErpAccessDeniedException();
        // The company check runs first and short-circuits the rest. Read permission is always
        // required, and the operation's own permission is checked in addition unless the operation
        // is "Oku" itself.
        if(!await _identities.CanUseCompanyAsync(user,_menu.SirketNo,ct) || !await _identities.CustomerPermission(user,"Oku",ct,Program) || operation!="Oku" && !await _identities.CustomerPermission(user,operation,ct,Program)) throw new ErpAccessDeniedException();
        // The license is checked after permissions, so a user without rights gets access denied
        // rather than the module message.
        if(!new ErpElectronicModuleLicense(_configuration).HasModule("Enflasyon Muhasebesi")) throw new CardRuleException("Enflasyon Muhasebesi modülü aktif değil.",403);
        return new YiUfeContext(_menu.SirketNo,_menu.AktifSirket.Id,user.Id,user.DisplayName);
    }
    internal async Task<object> Open( CancellationToken ct )
    {
        // Demo mode returns an empty read-only preview before Access, which would otherwise throw.
        if(Demo) return new{scope="demo",items=Array.Empty<object>(),preview=true,permissions=new{add=false,update=false,delete=false}};
        var context=await Access("Oku",ct); await using var c=_menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // Update rights mirror add rights because Save requires only "Ekle" for both inserts and
        // edits. Delete rights come from "Cikar", matching the check in Delete.
        var add=await _identities.CustomerPermission(_menu.AktifKullanici!,"Ekle",ct,Program);
        return new{scope=context.Scope,items=await new YiUfeStore(c,context,_settings.CommandTimeoutSeconds).Read(null,ct),preview=false,permissions=new{add,update=add,delete=await _identities.CustomerPermission(_menu.AktifKullanici!,"Cikar",ct,Program)}};
    }
    internal async Task<object> Save( YiUfeBatch input, CancellationToken ct )
    {
        // Access and the scope check run before the null-items check, so a stale session gets 409
        // even with an empty body.
        var context=await Access("Ekle",ct); CheckScope(context,input.Scope);
        if(input.Items is null) throw new ArgumentException("Yi-Üfe kayıt listesi geçersiz.");
        await using var c=_menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return new{ids=await new YiUfeStore(c,context,_settings.CommandTimeoutSeconds).Save(input.Items,ct)};
    }
    internal async Task<object> Seed( YiUfeSeed input, CancellationToken ct )
    {
        var context=await Access("Ekle",ct); CheckScope(context,input.Scope);
        await using var c=_menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The store seeds the records and reports how many it wrote.
        return new{count=await new YiUfeStore(c,context,_settings.CommandTimeoutSeconds).Seed(ct)};
    }
    internal async Task<object> Delete( YiUfeDelete input, CancellationToken ct )
    {
        var context=await Access("Cikar",ct); CheckScope(context,input.Scope);
        await using var c=_menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await new YiUfeStore(c,context,_settings.CommandTimeoutSeconds).Delete(input,ct); return new{deleted=true};
    }
    /// <summary>
    /// A mismatch means the list was opened under another user or company session, so the request
    /// is refused with 409.
    /// </summary>
    static void CheckScope( YiUfeContext context, string scope ){ if(context.Scope!=scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.",409); }
    /// <summary>
    /// YiUfeService and the CancellationToken are bound per request by minimal-API parameter
    /// binding.
    /// </summary>
    internal static void Map( WebApplication app )
    {
        app.MapGet("/api/yi-ufe",(YiUfeService service,CancellationToken ct)=>Result(()=>service.Open(ct)));
        app.MapPost("/api/yi-ufe/batch",(YiUfeBatch input,YiUfeService service,CancellationToken ct)=>Result(()=>service.Save(input,ct)));
        app.MapPost("/api/yi-ufe/standards",(YiUfeSeed input,YiUfeService service,CancellationToken ct)=>Result(()=>service.Seed(input,ct)));
        app.MapPost("/api/yi-ufe/delete",(YiUfeDelete input,YiUfeService service,CancellationToken ct)=>Result(()=>service.Delete(input,ct)));
    }
    /// <summary>
    /// The action's object is serialized as JSON. Exceptions are not caught here and travel up to
    /// the caller of the endpoint.
    /// </summary>
    static async Task<IResult> Result( Func<Task<object>> action )=>Results.Json(await action());
}
