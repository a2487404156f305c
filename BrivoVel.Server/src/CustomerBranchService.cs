/*
 * Handles customer-branch requests over HTTP. Each endpoint passes its arguments to
 * CustomerBranchService and wraps the call in Result. Each service method first runs the
 * child-access check for its operation. It then either uses the in-memory DemoCustomerBranches
 * data or opens a company connection and hands the work to a CustomerBranchStore built for that
 * connection. Result turns the known exception types into HTTP status codes with Turkish messages.
 */
namespace BrivoVel.Server;

using System.Data.Common;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

internal sealed class CustomerBranchService
{
    private readonly FormMenu menu; private readonly ErpIdentityService identities; private readonly ErpDatabaseSettings settings; private readonly Microsoft.Extensions.Configuration.IConfiguration config; private readonly CustomerDeleteRules deletion; private readonly CustomerChildAccess childAccess;
    public CustomerBranchService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration config, CustomerDeleteRules deletion, CustomerChildAccess childAccess)=>(this.menu,this.identities,this.settings,this.config,this.deletion,this.childAccess)=(menu,identities,settings,config,deletion,childAccess);
    /// <summary>
    /// Demo is re-evaluated on every read. Demo mode applies when the database settings are not
    /// configured or when the Platform:ForceDemo setting is true.
    /// </summary>
    private bool Demo => !settings.Configured || config.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Outside demo mode, the scope ties the data to the active user and company, so user 7 in
    /// company 3 yields "7:3:customer-branches".
    /// </summary>
    private string Scope => Demo ? "demo:customer-branches" : $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:customer-branches";
    private Task Demand(int customer,string operation,CancellationToken ct)=>childAccess.Demand(customer,operation,ct);
    private bool Access(Dictionary<string,object?> row)=>childAccess.Access(row);
    /// <summary>
    /// A new store is built for each open connection. The delete rules are passed as a delegate, so
    /// the store reads them only when it calls it.
    /// </summary>
    private CustomerBranchStore Store(SqlConnection c)=>new(c,menu.SirketNo,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,Scope,settings.CommandTimeoutSeconds,()=>deletion.Current());
    /// <summary>
    /// Returns the rows together with add/edit/delete flags for item 4-1-1, so the client can
    /// enable its actions. In demo mode all three flags are true without asking identities.
    /// </summary>
    internal async Task<object> List(int customer,CancellationToken ct)
    {
        await Demand(customer,"Oku",ct);
        bool add=Demo || await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,"4-1-1");
        bool edit=Demo || await identities.CustomerPermission(menu.AktifKullanici,"Duzenle",ct,"4-1-1");
        bool delete=Demo || await identities.CustomerPermission(menu.AktifKullanici,"Cikar",ct,"4-1-1");
        string? deleteReason=null;
        // A user with delete permission still loses it if the current delete rules throw a
        // CardRuleException. The exception message is returned as deleteReason.
        if(!Demo&&delete)try{deletion.Current(); }catch(CardRuleException ex){delete=false;deleteReason=ex.Message;}
        object rows;
        if(Demo)rows=DemoCustomerBranches.List(customer);
        else{using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);rows=await Store(c).List(customer,ct);}
        return new{rows,fields=CustomerBranchRules.ListFields,access=new{add,edit,delete},scope=Scope,demo=Demo,deleteReason};
    }
    /// <summary>
    /// An id of 0 means a new branch: its values come from Defaults and it needs "Ekle". A positive
    /// id loads the existing row and needs "Duzenle".
    /// </summary>
    internal async Task<object> Open(int customer,int id,CancellationToken ct)
    {
        // Negative ids are rejected before any access check or connection is made.
        if(id<0)throw new CardRuleException("Şube kimliği geçersiz.");
        await Demand(customer,id==0?"Ekle":"Duzenle",ct);
        if(Demo){var rs=id==0?new Dictionary<string,object?>():DemoCustomerBranches.Open(customer,id);return new{id,customerId=customer,scope=Scope,version=CustomerBranchRules.Version(rs),values=id==0?CustomerBranchRules.Defaults():CustomerBranchRules.Text(rs),fields=CustomerBranchRules.Fields,lookups=new{types=new[]{"Genel"},groups=Array.Empty<string>(),priceAccess=true,dispatchProcessAccess=true},demo=true};}
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var store=Store(c);
        var rows=id==0?new Dictionary<string,object?>():await store.Open(customer,id,null,ct);
        // The two booleans given to Lookups are the user's read permissions for items 4-1-2 and
        // 4-1-3, checked in that order.
        return new{id,customerId=customer,scope=Scope,version=CustomerBranchRules.Version(rows),values=id==0?CustomerBranchRules.Defaults():CustomerBranchRules.Text(rows),fields=CustomerBranchRules.Fields,lookups=await store.Lookups(ct,await identities.CustomerPermission(menu.AktifKullanici,"Oku",ct,"4-1-2"),await identities.CustomerPermission(menu.AktifKullanici,"Oku",ct,"4-1-3")),demo=false};
    }
    internal async Task<object> Save(CustomerBranchSave input,CancellationToken ct)
    {
        // As in Open, an Id of 0 is checked as an insert ("Ekle") and any other Id as an edit
        // ("Duzenle").
        await Demand(input.CustomerId,input.Id==0?"Ekle":"Duzenle",ct);
        if(Demo) return new{id=DemoCustomerBranches.Save(input)};
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // Access is handed to the store as a per-row check, so the row-level child-access rule is
        // applied inside the store's save.
        return new { id = await Store(c).Save(input,Access,ct) };
    }
    internal async Task<object> Preview(int customer,int id,CancellationToken ct)
    {
        // Both delete paths require a positive id, and the check runs before the "Cikar" demand.
        if(id<=0)throw new CardRuleException("Şube seçin.");
        await Demand(customer,"Cikar",ct);
        if(Demo) return DemoCustomerBranches.Preview(customer,id);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await Store(c).Preview(customer,id,ct);
    }
    internal async Task<object> Delete(CustomerBranchDelete input,CancellationToken ct)
    {
        if(input.Id<=0)throw new CardRuleException("Şube seçin.");
        await Demand(input.CustomerId,"Cikar",ct);
        if(Demo){DemoCustomerBranches.Delete(input);return new{id=input.Id};}
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        await Store(c).Delete(input,Access,ct);
        return new{id=input.Id};
    }
    /// <summary>
    /// kind must be "invoice" or "dispatch" and type must be "PK" or "GB". These are checked only
    /// after the read demand succeeds.
    /// </summary>
    internal async Task<object> Labels(int customer,string kind,string type,CancellationToken ct)
    {
        await Demand(customer,"Oku",ct);
        if(kind is not ("invoice" or "dispatch") || type is not ("PK"or"GB"))throw new CardRuleException("Etiket türü geçersiz.");
        if(Demo)return new{values=new[]{new{value=$"urn:mail:demo-{kind}-{type.ToLowerInvariant()}@example.test"}},hasDefault=true};
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        return await Store(c).Labels(customer,kind,type,ct);
    }
}

internal static class CustomerBranchEndpoints
{
    /// <summary>
    /// GET routes take their arguments from the query string. The two POST routes bind their input
    /// records from the request body.
    /// </summary>
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/customer-branches",async(int customerId,CustomerBranchService s,CancellationToken ct)=>await Result(()=>s.List(customerId,ct)));
        app.MapGet("/api/customer-branches/open",async(int customerId,int id,CustomerBranchService s,CancellationToken ct)=>await Result(()=>s.Open(customerId,id,ct)));
        app.MapGet("/api/customer-branches/delete-preview",async(int customerId,int id,CustomerBranchService s,CancellationToken ct)=>await Result(()=>s.Preview(customerId,id,ct)));
        app.MapGet("/api/customer-branches/labels",async(int customerId,string kind,string type,CustomerBranchService s,CancellationToken ct)=>await Result(()=>s.Labels(customerId,kind,type,ct)));
        app.MapPost("/api/customer-branches/save",async(CustomerBranchSave input,CustomerBranchService s,CancellationToken ct)=>await Result(()=>s.Save(input,ct)));
        app.MapPost("/api/customer-branches/delete",async(CustomerBranchDelete input,CustomerBranchService s,CancellationToken ct)=>await Result(()=>s.Delete(input,ct)));
    }
    /// <summary>
    /// A CardRuleException keeps its own status code and message. Access denial maps to 403, a
    /// missing company selection to 409 and a SqlException to 503. Any other exception is not
    /// caught here.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action)
    {
        try{return Microsoft.AspNetCore.Http.Results.Ok(await action());}
        catch(CardRuleException ex){return Microsoft.AspNetCore.Http.Results.Json(new{message=ex.Message},statusCode:ex.Status);}
        catch(ErpAccessDeniedException){return Microsoft.AspNetCore.Http.Results.Problem(statusCode:403,detail:"Cari şube işlemi için yetkiniz bulunmuyor.");}
        catch(CompanySelectionRequiredException){return Microsoft.AspNetCore.Http.Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}
        catch(SqlException){return Microsoft.AspNetCore.Http.Results.Problem(statusCode:503,detail:"Şube işlemi doğrulanamadı. Bağlantı ve ERP şemasını kontrol edip listeyi yenileyin.");}
    }
}
