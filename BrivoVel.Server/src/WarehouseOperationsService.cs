/*
 * Checks ERP permissions for warehouse package and loading records, then opens a company
 * connection for each call and hands the work to a store. Every call except the demo path of List
 * starts with Access, which rejects demo mode, maps kind to a program code, loads the menu, and
 * checks the company and the operation permission. Access returns the customer access that goes
 * into each store's BankContext. Writes compare the scope string the client sends with the current
 * Scope, so a change of user or company since the form was opened causes a 409.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;
internal sealed class WarehouseOperationsService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration config){
 /// <summary>
 /// Demo mode applies when the database settings are not configured or when Platform:ForceDemo is
 /// true.
 /// </summary>
 bool Demo=>!settings.Configured||config.GetValue<bool>("Platform:ForceDemo");
 /// <summary>
 /// With user Id 5, company Id 2 and SirketNo 3, Scope is "5:2:3".
 /// </summary>
 string Scope=>$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}";
 /// <summary>
 /// Any kind other than packages or loading throws a 400 before any menu, permission or database
 /// work.
 /// </summary>
 static string Program(string kind)=>kind switch{"packages"=>"19-2-9","loading"=>"19-2-7",_=>throw new CardRuleException("Depo işlem türü geçersiz.",400,null)};
 /// <summary>
 /// The demo check runs first and returns 409. The menu is loaded before the user is read, so the
 /// permission checks use the current user and company.
 /// </summary>
 async Task<CustomerAccess> Access(string kind,string operation,CancellationToken ct){if(Demo)throw new CardRuleException("Örnek ortamda ERP depo kayıt işlemleri kapalıdır.",409,null);var program=Program(kind);await menu.YukleAsync(ct);var user=menu.AktifKullanici??throw new ErpAccessDeniedException();if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct)||!await identities.CustomerPermission(user,operation,ct,program))throw new ErpAccessDeniedException();return await identities.CustomersAsync(user,menu.SirketNo,ct,program);}
 WarehouseOperationsStore Store(SqlConnection c,CustomerAccess access)=>new(c,new BankContext(menu.SirketNo,menu.AktifSirket.Id,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,access),settings);
 /// <summary>
 /// Program runs first so an invalid kind still gets a 400 in demo mode. In demo mode List returns
 /// empty rows with every permission false instead of throwing like Access. The add, edit and
 /// remove flags are each queried separately for the client.
 /// </summary>
 internal async Task<object> List(string kind,CancellationToken ct){Program(kind);if(Demo)return new{rows=Array.Empty<object>(),scope="demo",useDemo=true,permissions=new{add=false,edit=false,remove=false}};var access=await Access(kind,"Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var rows=await Store(c,access).List(kind,ct,null);var scope=Scope;return new{rows,scope,useDemo=false,permissions=new{add=await identities.CustomerPermission(menu.AktifKullanici,"Ekle",ct,Program(kind)),edit=await identities.CustomerPermission(menu.AktifKullanici,"Duzenle",ct,Program(kind)),remove=await identities.CustomerPermission(menu.AktifKullanici,"Cikar",ct,Program(kind))}};}
 internal async Task<object> Open(string kind,int id,CancellationToken ct){var access=await Access(kind,"Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,access).Open(kind,id,ct);}
 /// <summary>
 /// Only the customer access from the read check is used. The second check requires Ekle for a new
 /// record (Id 0 or less) or Duzenle otherwise. The scope comparison runs after both permission
 /// checks.
 /// </summary>
 internal async Task<object> Save(WarehouseHeaderSave input,CancellationToken ct){var access=await Access("packages","Oku",ct);await Access("packages",input.Id>0?"Duzenle":"Ekle",ct);if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket değişti. Formu yeniden açın.",409,null);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,access).Save(input,ct);}
 /// <summary>
 /// Deleting requires both the Oku and Cikar permissions.
 /// </summary>
 internal async Task<object> Delete(string kind,WarehouseRecordDelete input,CancellationToken ct){var access=await Access(kind,"Oku",ct);await Access(kind,"Cikar",ct);if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket değişti. Listeyi yeniden açın.",409,null);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await Store(c,access).Delete(kind,input,ct);}
 /// <summary>
 /// canEdit uses the literal "19-2-9", the same code Program returns for packages.
 /// </summary>
 internal async Task<object> PrintQueue(bool details,CancellationToken ct){var access=await Access("packages","Oku",ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var rows=await new PackagePrintQueueStore(c,new BankContext(menu.SirketNo,menu.AktifSirket.Id,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,access),settings).List(details,ct,null);var scope=Scope;return new{rows,scope,canEdit=await identities.CustomerPermission(menu.AktifKullanici,"Duzenle",ct,"19-2-9")};}
 /// <summary>
 /// Confirming a print requires both Oku and Duzenle on packages, plus a matching scope.
 /// </summary>
 internal async Task<object> ConfirmPrint(PackagePrintConfirmation input,CancellationToken ct){var access=await Access("packages","Oku",ct);await Access("packages","Duzenle",ct);if(input.Scope!=Scope)throw new CardRuleException("Kullanıcı/şirket değişti. Kuyruğu yeniden açın.",409,null);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await new PackagePrintQueueStore(c,new BankContext(menu.SirketNo,menu.AktifSirket.Id,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,access),settings).Confirm(input,ct);}
}
