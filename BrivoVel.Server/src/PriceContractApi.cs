/*
 * Serves the price-contract HTTP API backed by the ERP company database. Each endpoint in
 * PriceContractEndpoints calls one PriceContractService method and passes the result through
 * Result, which turns known exceptions into HTTP problem responses. Most service methods first
 * call Access, which checks ERP configuration, the active user and permissions, then builds a
 * PriceContractContext. The method then opens a fresh company connection and hands the work to
 * PriceContractStore. Selection skips Access and does its own lighter checks, scoped to the
 * calling program.
 */
namespace BrivoVel.Server;
sealed class PriceContractService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, Microsoft.Extensions.Configuration.IConfiguration configuration)
{async Task<PriceContractContext> Access(string operation,CancellationToken ct){if(!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo"))throw new BrivoVel.Application.CardRuleException("Fiyat sözleşmeleri için ERP bağlantısı gereklidir.",409);await menu.YukleAsync(ct);
// The user must be able to use the active company and hold both "Oku" and the requested operation
// under "2-1-12". Any failure throws ErpAccessDeniedException, which Result maps to 403.
ErpIdentity user=menu.AktifKullanici??throw new ErpAccessDeniedException();if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,"Oku",ct,"2-1-12")||!await identities.CustomerPermission(user,operation,ct,"2-1-12"))throw new ErpAccessDeniedException();
// The customer access set is loaded for "2-1-12", so the store only sees customers allowed for
// this program.
return new(menu.SirketNo,user.Id,user.DisplayName,await identities.CustomersAsync(user,menu.SirketNo,ct,"2-1-12"),menu.AktifSirket.Id);}

/// <summary>
/// Reads the active user from the menu without loading it, so it relies on Access having already
/// run in the same request, as List does.
/// </summary>
async Task<object> Permissions(CancellationToken ct)
{var ins=await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,"2-1-12");var upd=await identities.CustomerPermission(menu.AktifKullanici,"Duzenle",ct,"2-1-12");var del=await identities.CustomerPermission(menu.AktifKullanici,"Cikar",ct,"2-1-12");return new{ins,upd,del};}

/// <summary>
/// The connection is created and disposed per call, so the store must finish all its work before
/// this method returns.
/// </summary>
public async Task<object> List(CancellationToken ct){var context=await Access("Oku",ct);using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);var rows=await new PriceContractStore(connection,settings.CommandTimeoutSeconds,context).List(ct);return new{items=rows,permissions=await Permissions(ct),scope=context.Scope};}

/// <summary>
/// Access runs before the id check, so a caller without rights gets 403 even for a negative id.
/// </summary>
public async Task<object> Open(int id,CancellationToken ct){var context=await Access("Oku",ct);if(id<0)throw new ArgumentException("Sözleşme kimliği geçersiz.");using var connection=menu.SirketBaglantisiOlustur();
// An id of 0 returns a blank template rather than a stored row. Its retail window runs from now to
// three months later, written in the sortable "s" format, for example 2024-01-15T10:00:00 to
// 2024-04-15T10:00:00.
await connection.OpenAsync(ct);var store=new PriceContractStore(connection,settings.CommandTimeoutSeconds,context);if(id>0)return await store.Open(id,ct);return new{id=0,scope=context.Scope,contractNo="",retail=new{category="",starts=DateTime.Now.ToString("s"),ends=DateTime.Now.AddMonths(3).ToString("s"),note=""},grid=Array.Empty<object>(),decreases=Array.Empty<object>(),currencies=await store.Currencies(ct)};}

/// <summary>
/// The store receives true only for "customers"; any other kind is rejected before a connection
/// opens.
/// </summary>
public async Task<object> Lookup(string kind,string search,CancellationToken ct){var context=await Access("Oku",ct);if(kind is not("materials" or "customers"))throw new ArgumentException("Seçim türü geçersiz.");using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return await new PriceContractStore(connection,settings.CommandTimeoutSeconds,context).Lookup(kind=="customers",search,ct);}

/// <summary>
/// Validation runs before Access, so malformed commands fail with 400 without any permission or
/// database calls. The required permission is derived from the command itself.
/// </summary>
public async Task<object> Execute(BrivoVel.Application.PriceContractCommand input,CancellationToken ct){BrivoVel.Application.PriceContractRules.Validate(input);var context=await Access(BrivoVel.Application.PriceContractRules.Permission(input),ct);using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return new{id=await new PriceContractStore(connection,settings.CommandTimeoutSeconds,context).Execute(input,ct)};}

public async Task<object> Selection(string program,int customer,DateTime date,string search,CancellationToken ct)
{
// The year must be from 1900 to 9998, the customer must be positive and the search at most 100
// characters.
if(program is not("2-2-1" or "2-2-2" or "2-2-3" or "2-2-4")||customer<=0||date.Year is <1900 or >=9999||search.Length>100)throw new ArgumentException("Sözleşme seçim bağlamı geçersiz.");
if(!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo"))throw new BrivoVel.Application.CardRuleException("Sözleşme seçimi için ERP bağlantısı gereklidir.",409);
await menu.YukleAsync(ct);ErpIdentity user=menu.AktifKullanici??throw new ErpAccessDeniedException();if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct))throw new ErpAccessDeniedException();
// Customer access is scoped to the calling program, not "2-1-12".
var context=new PriceContractContext(menu.SirketNo,user.Id,user.DisplayName,await identities.CustomersAsync(user,menu.SirketNo,ct,program),menu.AktifSirket.Id);
using var connection=menu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
var rows=await new PriceContractStore(connection,settings.CommandTimeoutSeconds,context).Selection(customer,date,search,ct);
using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
// Single throws if the user row is missing or duplicated.
var userR=(await SqlRowReader.Read(system,null,"SELECT * FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id))).Single();
// Only a boxed true blocks the user; null or false lets them through, and admins are never
// blocked.
if(!user.Admin&&userR.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)throw new ErpAccessDeniedException();
var company=(await SqlRowReader.Read(system,null,"SELECT SatisFaturalariKurTipi FROM dbo.Sirketler WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",menu.AktifSirket.Id))).Single();
// A missing rate type counts as 1, so null gives true and 0 gives false.
await PriceContractSelectionReader.Enrich(rows,connection,null,menu.SirketNo,Convert.ToInt32(company.GetValueOrDefault("SatisFaturalariKurTipi")??1)!=0,date,settings.CommandTimeoutSeconds,ct);
return new{rows=rows.Select(PriceContractStore.Exact),count=rows.Count};
}
}

static class PriceContractEndpoints
{public static void Map(Microsoft.AspNetCore.Builder.WebApplication app)
{
app.MapGet("/api/price-contracts",(PriceContractService s,CancellationToken ct)=>Result(()=>s.List(ct)));
app.MapGet("/api/price-contracts/{id:int}",(int id,PriceContractService s,CancellationToken ct)=>Result(()=>s.Open(id,ct)));
app.MapGet("/api/price-contracts/lookup/{kind}",(string kind,string? search,PriceContractService s,CancellationToken ct)=>Result(()=>s.Lookup(kind,search??"",ct)));
app.MapGet("/api/price-contracts/selection",(string program,int customer,DateTime date,string? search,PriceContractService s,CancellationToken ct)=>Result(()=>s.Selection(program,customer,date,search??"",ct)));
app.MapPost("/api/price-contracts",(BrivoVel.Application.PriceContractCommand input,PriceContractService s,CancellationToken ct)=>Result(()=>s.Execute(input,ct)));
}
/// <summary>
/// Exceptions other than those listed propagate to the host. ArgumentException subclasses also
/// produce 400.
/// </summary>
static async Task<Microsoft.AspNetCore.Http.IResult> Result(Func<Task<object>> action)
{
try{return Microsoft.AspNetCore.Http.Results.Ok(await action());}
catch(BrivoVel.Application.CardRuleException e){return Microsoft.AspNetCore.Http.Results.Problem(title:e.Message,statusCode:e.Status);}
catch(ArgumentException e){return Microsoft.AspNetCore.Http.Results.BadRequest(new{message=e.Message});}
catch(ErpAccessDeniedException){return Microsoft.AspNetCore.Http.Results.Problem(title:"Fiyat sözleşmesi veya bağlı kaydı için yetkiniz bulunmuyor.",statusCode:403);}
catch(CompanySelectionRequiredException){return Microsoft.AspNetCore.Http.Results.Problem(title:"Önce şirket seçin.",statusCode:409);}
catch(Microsoft.Data.SqlClient.SqlException e){return Microsoft.AspNetCore.Http.Results.Problem(title:"Fiyat sözleşmesi işlemi tamamlanamadı (SQL "+e.Number+"). İşlem geri alındı; yeniden açın.",statusCode:503);}
}}

/// <summary>
/// Scope is recomputed on every read from the company, company id, user and the fixed program
/// "2-1-12".
/// </summary>
sealed record PriceContractContext(string Company,int UserId,string UserName,CustomerAccess Access,int CompanyId=0)
{internal string Scope=>BrivoVel.Application.CardRecordValues.Version(new Dictionary<string,object?>{["company"]=Company,["companyId"]=CompanyId,["user"]=UserId,["program"]="2-1-12"});}
