/*
 * Serves warehouse definition lists and batch edits over HTTP. Each service call turns the route
 * kind into a mode, checks permissions through the identity service, and passes the work to a
 * WarehouseDefinitionStore. When the database is not configured or Platform:ForceDemo is set,
 * reads return empty data and writes are refused. Writes must echo the scope string that List
 * returned, which ties them to the user and company that loaded the list. The endpoints turn the
 * known exceptions into problem responses.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed class WarehouseDefinitionService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration config)
{
    /// <summary>
    /// Evaluated on every access.
    /// </summary>
    bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Joins the user id, company id and company number, for example "5:2:1". A mismatch shows that
    /// the session switched user or company after the list was loaded.
    /// </summary>
    string Scope=>$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
    /// <summary>
    /// Each access builds a new store.
    /// </summary>
    WarehouseDefinitionStore Store=>new(menu,settings);
    async Task<bool>Permission(WarehouseDefinitionMode mode,string operation,CancellationToken ct)
    {
        // In demo mode only the read operation is allowed, so the add, edit and delete flags all
        // come out false.
        if(Demo)return operation=="Oku";
        // The menu is loaded before the active user is read. A missing user, or one not allowed to
        // use the selected company, is refused outright.
        await menu.YukleAsync(ct);var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
        if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct))throw new ErpAccessDeniedException();
        return await identities.CustomerPermission(user,operation,ct,mode.Program);
    }
    async Task Demand(WarehouseDefinitionMode mode,string operation,CancellationToken ct)
    {if(!await Permission(mode,operation,ct))throw new ErpAccessDeniedException();}
    /// <summary>
    /// The demo check comes first, so a demo session gets the closed-in-demo message rather than a
    /// scope error.
    /// </summary>
    void WriteScope(string scope){if(Demo)throw new CardRuleException("Örnek ortamda kayıt kapalıdır.",409);if(scope!=Scope)throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Listeyi yeniden açın.",409);}
    internal async Task<object>List(string kind,CancellationToken ct)
    {
        // Read permission is needed before anything else, including for writes.
        var mode=WarehouseDefinitions.Mode(kind);await Demand(mode,"Oku",ct);
        var add=await Permission(mode,"Ekle",ct);
        var items=Demo?[]:await Store.List(mode,ct);
        var lookups=new Dictionary<string,object?>();
        // For locations, the sections, blocks, shelves and floors lists are added as code and name
        // pairs.
        if(kind=="locations"&&!Demo)foreach(var(name,source)in new[]{("Bolum","sections"),("Blok","blocks"),("Raf","shelves"),("Kat","floors")})
            lookups[name]=(await Store.List(WarehouseDefinitions.Mode(source),ct)).Select(r=>new{id=r["code"],name=r["name"]}).ToArray();
        // Edit is reported only when add is also allowed, and the && skips the edit lookup when
        // add is false. Delete is checked on its own.
        return new{mode,items,lookups,scope=Demo?"demo":Scope,demo=Demo,permissions=new{add,edit=add&&await Permission(mode,"Duzenle",ct),delete=await Permission(mode,"Cikar",ct)}};
    }
    internal async Task<object>Save(string kind,WarehouseDefinitionBatch batch,CancellationToken ct)
    {
        var mode=WarehouseDefinitions.Mode(kind);await Demand(mode,"Oku",ct);await Demand(mode,"Ekle",ct);
        WriteScope(batch.Scope);
        // Accepts 1 to 1000 non-null items. Positive ids must be unique, while new items with id 0
        // or below may repeat.
        if(batch.Items is null||batch.Items.Length<1||batch.Items.Length>1000||batch.Items.Any(i=>i is null)||batch.Items.Where(i=>i.Id>0).GroupBy(i=>i.Id).Any(g=>g.Count()>1))throw new CardRuleException("Toplu tanım listesi geçersiz.",400);
        // Edit permission is required only if the batch touches at least one existing row.
        if(batch.Items.Any(i=>i.Id>0))await Demand(mode,"Duzenle",ct);
        // Each item goes through Values before the store is called, so an exception it throws
        // stops the batch before anything is written.
        foreach(var item in batch.Items)WarehouseDefinitions.Values(mode,item);
        var ids=await Store.Save(mode,batch,ct);
        return new{ids};
    }
    internal async Task<object>Delete(string kind,WarehouseDefinitionDelete input,CancellationToken ct)
    {var mode=WarehouseDefinitions.Mode(kind);await Demand(mode,"Oku",ct);await Demand(mode,"Cikar",ct);WriteScope(input.Scope);
        return await Store.Delete(mode,input,ct);}
    internal async Task<object>Stocks(int id,CancellationToken ct)
    {await Demand(WarehouseDefinitions.Mode("locations"),"Oku",ct);return new{stocks=Demo?[]:await Store.Stocks(id,ct)};}
}
static class WarehouseDefinitionEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/warehouse-definitions/{kind}",(string kind,WarehouseDefinitionService s,CancellationToken ct)=>Result(()=>s.List(kind,ct)));
        app.MapPost("/api/warehouse-definitions/{kind}/batch",(string kind,WarehouseDefinitionBatch input,WarehouseDefinitionService s,CancellationToken ct)=>Result(()=>s.Save(kind,input,ct)));
        app.MapPost("/api/warehouse-definitions/{kind}/delete",(string kind,WarehouseDefinitionDelete input,WarehouseDefinitionService s,CancellationToken ct)=>Result(()=>s.Delete(kind,input,ct)));
        app.MapGet("/api/warehouse-definitions/locations/{id:int}/stocks",(int id,WarehouseDefinitionService s,CancellationToken ct)=>Result(()=>s.Stocks(id,ct)));
    }
    /// <summary>
    /// Rule errors keep their own status code, access errors become 403, a missing company
    /// selection becomes 409, and SQL errors become 503 with the error number. Any other exception
    /// is not caught here.
    /// </summary>
    static async Task<IResult>Result(Func<Task<object>>action){try{return Results.Ok(await action());}catch(CardRuleException error){return Results.Problem(title:error.Message,statusCode:error.Status);}catch(ErpAccessDeniedException){return Results.Problem(title:"Depo tanımı için yetkiniz bulunmuyor.",statusCode:403);}catch(CompanySelectionRequiredException){return Results.Problem(title:"Önce şirket seçin.",statusCode:409);}catch(SqlException error){return Results.Problem(title:$"Depo işlemi tamamlanamadı (SQL {error.Number}). İşlem geri alındı.",statusCode:503);}}
}
