/*
 * Export vouchers are served over HTTP: the endpoint class maps routes under /api/export-vouchers
 * onto ExportVoucherService, and the service methods shown here follow one pattern. Each calls
 * Demand with "Oku" (read) or "Duzenle" (edit), opens a company connection, and hands the work to
 * a fresh ExportVoucherStore. Some methods also check per-code customer permissions or refuse Demo
 * mode. Every endpoint result passes through Result, which turns the known exception types into
 * status codes, and file downloads reuse that mapping through FileResult.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Server;

namespace BrivoVel.Server;

internal sealed class ExportVoucherService : ForeignTradeVoucherService
{
    public ExportVoucherService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,Microsoft.Extensions.Configuration.IConfiguration configuration,Microsoft.AspNetCore.Hosting.IWebHostEnvironment environment):base(menu,identities,settings,configuration,environment,false){}
    /// <summary>
    /// A new store is built on every call, bound to the connection just opened, the active company
    /// number and the configured command timeout.
    /// </summary>
    protected override ExportVoucherStore Store(SqlConnection c)=>new(c,menu.SirketNo,settings.CommandTimeoutSeconds);
    /// <summary>
    /// Demand runs before any connection is opened, so a denied or Demo caller never reaches the
    /// database.
    /// </summary>
    internal async Task<object>Costs(int id,CancellationToken ct){await Demand("Oku",ct,null,false);if(Demo)throw new ErpAccessDeniedException();await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c).Costs(id,ct);}
    /// <summary>
    /// The save flag picks the required right: a preview needs only "Oku", while saving the
    /// allocation needs "Duzenle". The returned user supplies the id and display name that the
    /// store records.
    /// </summary>
    internal async Task<object>Allocate(int id,ExportCostCommand input,bool save,CancellationToken ct){var user=await Demand(save?"Duzenle":"Oku",ct,input.Scope,true);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c).Allocate(id,input,save,user.Id,user.DisplayName,ct);}
    /// <summary>
    /// input.Version goes to the store together with the user, and the caller only gets {ok=true}
    /// back.
    /// </summary>
    internal async Task<object>CancelCosts(int id,ExportVoucherCommand input,CancellationToken ct){var user=await Demand("Duzenle",ct,input.Scope,true);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Store(c).CancelCosts(id,input.Version,user.Id,user.DisplayName,ct);return new{ok=true};}
    /// <summary>
    /// The flag is read through the system connection, not the company one, keyed by the active
    /// company's id. Single requires exactly one matching row. A missing, null or non-bool column
    /// value yields false.
    /// </summary>
    private async Task<bool>Revalue(CancellationToken ct){await using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);return(await SqlRowReader.Read(c,null,"SELECT IntachIslemiFaturaYerelTutariniDegistirsin FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id))).Single().GetValueOrDefault("IntachIslemiFaturaYerelTutariniDegistirsin")is bool b&&b;}
    /// <summary>
    /// Both Demand with "Duzenle" and the customer permission "2-2-1" must pass. Revalue opens its
    /// own second connection while the company connection is still open.
    /// </summary>
    internal async Task<object>Intac(int id,CancellationToken ct){var user=await Demand("Duzenle",ct,null,false);
        if(!await identities.CustomerPermission(user,"Duzenle",ct,"2-2-1"))throw new ErpAccessDeniedException();await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return new{item=await Store(c).Intac(id,ct),revalue=await Revalue(ct),scope=Scope};}
    internal async Task<object>SaveIntac(int id,ExportIntacCommand input,CancellationToken ct){var user=await Demand("Duzenle",ct,input.Scope,true);
        // The company's revalue flag is read here and passed into the store, so the store's save
        // can depend on that company setting.
        if(!await identities.CustomerPermission(user,"Duzenle",ct,"2-2-1"))throw new ErpAccessDeniedException();await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Store(c).SaveIntac(id,input,await Revalue(ct),user.Id,user.DisplayName,ct);return new{ok=true};}
    /// <summary>
    /// canStock reports whether the user holds "Duzenle" on "22-2-1" rather than refusing the
    /// request, so a read-only user still gets the packing list.
    /// </summary>
    internal async Task<object>Packing(int id,CancellationToken ct){var user=await Demand("Oku",ct,null,false);if(Demo)throw new ErpAccessDeniedException();await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return new{items=await Store(c).Packing(id,ct),scope=Scope,canStock=await identities.CustomerPermission(user,"Duzenle",ct,"22-2-1")};}
    internal async Task<object>SavePacking(int id,ExportPackingWrite input,CancellationToken ct){var user=await Demand("Duzenle",ct,input.Scope,true);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Store(c).SavePacking(id,input,user.Id,user.DisplayName,ct);return new{ok=true};}
    internal async Task<object>DeletePacking(int id,int packingId,ExportVoucherCommand input,CancellationToken ct){var user=await Demand("Duzenle",ct,input.Scope,true);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Store(c).DeletePacking(id,packingId,input,user.Id,user.DisplayName,ct);return new{deleted=true};}
    /// <summary>
    /// Header is awaited and its result discarded, so any exception it raises stops the request
    /// before the lookup. The kind picks table, key column, type and permission code; for example
    /// "expense" gives Belgeler, BelgeId, type 4 and "3-2-1". Only these switch constants are
    /// placed into the SQL text, while id, company and type go in as parameters. An unknown kind
    /// throws ArgumentException, which Result turns into a 400.
    /// </summary>
    internal async Task<object>Related(int id,string kind,CancellationToken ct){await Demand("Oku",ct,null,false);if(Demo)throw new ErpAccessDeniedException();await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await Store(c).Header(id,null,ct);var(table,key,type,code)=kind switch{"proforma"=>("Teklifler","TeklifId",2,"2-2-3"),"commercial"=>("Siparisler","SiparisId",2,"2-2-4"),"expense"=>("Belgeler","BelgeId",4,"3-2-1"),"einvoice"or"view-invoice"=>("Belgeler","BelgeId",8,"2-2-1"),_=>throw new ArgumentException("Bağlı kayıt türü geçersiz.")};var user=menu.AktifKullanici;if(!await identities.CustomerPermission(user,"Oku",ct,code))throw new ErpAccessDeniedException();return new{items=await SqlRowReader.Read(c,null,$"SELECT [{key}] id,No name FROM dbo.[{table}] WHERE IhracatId=@id AND SirketKodu=@company AND Turu=@type ORDER BY [{key}]",settings.CommandTimeoutSeconds,ct,("@id",id),("@company",menu.SirketNo),("@type",type))};}
}
internal static class ExportVoucherEndpoints{
    internal static void Map(WebApplication app){
        app.MapGet("/api/export-vouchers",(ExportVoucherService s,CancellationToken ct)=>Result(()=>s.List(ct)));
        app.MapGet("/api/export-vouchers/customers",(string search,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Customers(search,ct)));
        app.MapGet("/api/export-vouchers/{id:int}",(int id,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Open(id,ct)));
        app.MapPost("/api/export-vouchers",(ExportVoucherWrite input,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Save(input,ct)));
        app.MapPost("/api/export-vouchers/{id:int}/command/{action}",(int id,string action,ExportVoucherCommand input,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Command(id,action,input,ct)));
        app.MapGet("/api/export-vouchers/{id:int}/costs",(int id,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Costs(id,ct)));
        // Only "preview" and "save" reach the service; any other action returns 400 without
        // calling Allocate. The literal "cancel" segment on the next route takes precedence over
        // {action} in ASP.NET Core routing.
        app.MapPost("/api/export-vouchers/{id:int}/costs/{action}",(int id,string action,ExportCostCommand input,ExportVoucherService s,CancellationToken ct)=>action is "preview" or "save"?Result(()=>s.Allocate(id,input,action=="save",ct)):Task.FromResult<IResult>(Results.BadRequest()));
        app.MapPost("/api/export-vouchers/{id:int}/costs/cancel",(int id,ExportVoucherCommand input,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.CancelCosts(id,input,ct)));
        app.MapGet("/api/export-vouchers/{id:int}/intac",(int id,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Intac(id,ct)));
        app.MapPost("/api/export-vouchers/{id:int}/intac",(int id,ExportIntacCommand input,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.SaveIntac(id,input,ct)));
        // The RTF download calls Download with document 0 and the flag set to true. Attached
        // documents use their id with the flag false.
        app.MapGet("/api/export-vouchers/{id:int}/rtf",(int id,ExportVoucherService s,CancellationToken ct)=>FileResult(()=>s.Download(id,0,true,ct)));
        app.MapGet("/api/export-vouchers/{id:int}/documents/{doc:int}",(int id,int doc,ExportVoucherService s,CancellationToken ct)=>FileResult(()=>s.Download(id,doc,false,ct)));
        // Antiforgery validation is turned off for this endpoint, and the raw HttpRequest is
        // passed to Upload.
        app.MapPost("/api/export-vouchers/{id:int}/documents",(int id,HttpRequest request,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Upload(id,request,ct))).DisableAntiforgery();
        app.MapPost("/api/export-vouchers/{id:int}/documents/{doc:int}/delete",(int id,int doc,ExportVoucherCommand input,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.DeleteDocument(id,doc,input,ct)));
        app.MapGet("/api/export-vouchers/{id:int}/packing",(int id,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Packing(id,ct)));
        app.MapPost("/api/export-vouchers/{id:int}/packing",(int id,ExportPackingWrite input,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.SavePacking(id,input,ct)));
        app.MapPost("/api/export-vouchers/{id:int}/packing/{packingId:int}/delete",(int id,int packingId,ExportVoucherCommand input,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.DeletePacking(id,packingId,input,ct)));
        app.MapGet("/api/export-vouchers/{id:int}/related/{kind}",(int id,string kind,ExportVoucherService s,CancellationToken ct)=>Result(()=>s.Related(id,kind,ct)));
    }
    /// <summary>
    /// ArgumentException and its subclasses become 400 with the message, CardRuleException uses its
    /// own Status, access denial becomes 403, a missing company selection becomes 409, and
    /// SqlException becomes 503 quoting the SQL error number. Any other exception propagates out of
    /// the endpoint.
    /// </summary>
    internal static async Task<IResult>Result(Func<Task<object>>action){try{return Results.Ok(await action());}catch(ArgumentException ex){return Results.BadRequest(new{error=ex.Message});}catch(CardRuleException ex){return Results.Problem(statusCode:ex.Status,detail:ex.Message);}catch(ErpAccessDeniedException){return Results.Problem(statusCode:403,detail:"İhracat işlemi için yetkiniz bulunmuyor.");}catch(CompanySelectionRequiredException){return Results.Problem(statusCode:409,detail:"Önce şirket seçin.");}catch(SqlException ex){return Results.Problem(statusCode:503,detail:$"İhracat işlemi tamamlanamadı (SQL {ex.Number}). İşlem geri alındı.");}}
    /// <summary>
    /// The action's IResult is captured in a closure while Result supplies the error mapping. On
    /// success the captured file is returned and Result's empty Ok is discarded. On a mapped
    /// exception file stays null, so the error response is returned instead.
    /// </summary>
    private static async Task<IResult>FileResult(Func<Task<IResult>>action){IResult?file=null;var result=await Result(async()=>{file=await action();return new{};});return file??result;}
}
