/*
 * Serves the tax-code lists over HTTP for a mode named in the route. The service resolves the
 * mode, checks the user's company access and per-action permissions, and hands reads and writes to
 * a TaxCodeStore on the company database. In demo setups, reads return an empty list and writes
 * are refused. The endpoint wrapper turns known exceptions into HTTP problem responses.
 */
namespace BrivoVel.Server;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

internal sealed class TaxCodeService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration configuration)
{
    FormMenu menu=menu;ErpIdentityService identities=identities;ErpDatabaseSettings settings=settings;IConfiguration configuration=configuration;
    /// <summary>
    /// Demo applies when the database settings are not configured or configuration forces it. Scope
    /// joins user id, company id and company number, so the store can keep state per user and
    /// company.
    /// </summary>
    bool Demo=>!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo");string Scope=>$"{menu.AktifKullanici!.Id}:{menu.AktifSirket!.Id}:{menu.SirketNo}:tax-codes";

    async Task<bool>Permission(TaxCodeMode mode,string field,CancellationToken ct)
    {if(Demo)return field=="Oku";await menu.YukleAsync(ct);var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct))throw new ErpAccessDeniedException();
        // Company access is checked before each field permission, so a user without the company
        // fails even when the field right exists.
        return await identities.CustomerPermission(user,field,ct,mode.Program);}
    async Task Demand(TaxCodeMode mode,string field,CancellationToken ct){if(!await Permission(mode,field,ct))throw new ErpAccessDeniedException();}
    TaxCodeStore Store(SqlConnection c,TaxCodeMode mode)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds,Scope,mode);

    internal async Task<object>List(string key,CancellationToken ct)
    {var mode=TaxCodeRules.Mode(key);await Demand(mode,"Oku",ct);if(Demo)return new{demo=true,version="",rows=Array.Empty<object>(),permissions=new{add=false,edit=false,remove=false,restore=false}};
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var store=Store(c,mode);var rows=await store.Read(null,ct);
        var add=await Permission(mode,"Ekle",ct);var edit=await Permission(mode,"Duzenle",ct);var remove=await Permission(mode,"Cikar",ct);
        var defaults=TaxCodeRules.Defaults(mode);var present=defaults.Count(r=>rows.Any(x=>Convert.ToString(x["Kodu"])==r.Kodu));
        // Restoring defaults needs the add right unless every default is already present, and the
        // edit right unless none is present. In withholding mode, an existing code 650 also needs
        // the remove right. Example: 3 defaults with 1 present, add granted and edit denied gives
        // false, because present is neither 0 nor 3.
        var restore=(present==defaults.Length||add)&&(present==0||edit)&&(!mode.Withholding||!rows.Any(r=>Convert.ToString(r["Kodu"])=="650")||remove);
        // The First and Second decimals are sent as invariant-culture strings, so the client gets
        // the exact value whatever the server culture.
        return new{demo=false,rows=rows.Select(row=>row.ToDictionary(p=>p.Key,p=>p.Key is "First" or "Second"&&p.Value is decimal v?v.ToString(System.Globalization.CultureInfo.InvariantCulture):p.Value)).ToArray(),version=store.Version(rows),permissions=new{add,edit,remove,restore}};}

    internal async Task<object>Write(string key,string version,TaxCodeChange[]?rows,int?id,bool defaults,CancellationToken ct)
    {var mode=TaxCodeRules.Mode(key);await Demand(mode,"Oku",ct);if(Demo)throw new ErpAccessDeniedException();using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Only the system database name is read from this connection, as the authorization target.
        using var system=menu.SistemBaglantisiOlustur();
        await Store(c,mode).Mutate(version,rows,id,defaults,menu.AktifKullanici!.Id,menu.AktifKullanici.DisplayName,
            (tx,field)=>ErpProgramAuthorization.Demand(c,tx,system.Database,menu.AktifKullanici.Id,menu.SirketNo,mode.Program,field,settings.CommandTimeoutSeconds,ct),ct);return new{ok=true};}
}

internal static class TaxCodeEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/tax-codes/{mode}",async(string mode,TaxCodeService s,CancellationToken ct)=>await Result(()=>s.List(mode,ct)));
        // Save sends rows, delete sends an id, and defaults sends the defaults flag. All three go
        // through Write with the client's version.
        app.MapPost("/api/tax-codes/{mode}/save",async(string mode,TaxCodeSave i,TaxCodeService s,CancellationToken ct)=>await Result(()=>s.Write(mode,i.Version,i.Rows,null,false,ct)));
        app.MapPost("/api/tax-codes/{mode}/delete",async(string mode,TaxCodeCommand i,TaxCodeService s,CancellationToken ct)=>await Result(()=>s.Write(mode,i.Version,null,i.Id,false,ct)));
        app.MapPost("/api/tax-codes/{mode}/defaults",async(string mode,TaxCodeCommand i,TaxCodeService s,CancellationToken ct)=>await Result(()=>s.Write(mode,i.Version,null,null,true,ct)));
    }

    /// <summary>
    /// Known failures become 400, their own status, 403 or 409. SQL errors become 409 with the SQL
    /// error number, because the store's transaction has already been rolled back. Any other
    /// exception passes through.
    /// </summary>
    static async Task<IResult>Result(Func<Task<object>>action)
    {try{return Results.Ok(await action());}
        catch(ArgumentException e){return Results.BadRequest(new{error=e.Message});}
        catch(CardRuleException e){return Results.Problem(title:e.Message,statusCode:e.Status);}
        catch(ErpAccessDeniedException){return Results.Problem(title:"Vergi kodları işlemi için yetkiniz bulunmuyor.",statusCode:403);}
        catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
        catch(SqlException e){return Results.Problem(title:$"Web App · Vergi kodları işlemi geri alındı (SQL {e.Number}). Listeyi yenileyin.",statusCode:409);}}
}
