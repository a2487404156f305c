/*
 * Puts every customer exchange-difference operation behind one shared access check, then opens a
 * company connection and hands the work to CustomerExchangeDifferenceStore. The check refuses
 * unconfigured or forced-demo setups. It also needs an active user allowed on the selected company
 * and reads that user's profile from the system database. It proceeds only when hidden-document
 * use is granted, so calculations see all document balances.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class CustomerExchangeDifferenceService(FormMenu menu,ErpIdentityService identities,ErpDatabaseSettings settings,IConfiguration configuration)
{
 private const string Program="4-2-15";
 /// <summary>
 /// For writes, the user also needs the "Ekle" permission under both this program code and "4-2-1".
 /// The returned Hidden flag is always true, because callers without it are rejected.
 /// </summary>
 private async Task<(BankContext Context,bool Hidden)> Access(bool write,CancellationToken ct)
 {if(!settings.Configured||configuration.GetValue<bool>("Platform:ForceDemo"))
   throw new CardRuleException("Örnek ortamda gerçek kur farkı hesabı ve kayıt işlemi yapılamaz.",409);
  await menu.YukleAsync(ct);
  var user=menu.AktifKullanici??throw new ErpAccessDeniedException();
  if(!await identities.CanUseCompanyAsync(user,menu.SirketNo,ct))throw new ErpAccessDeniedException();
  var access=await identities.CustomersAsync(user,menu.SirketNo,ct,Program);
  if(write&&(!await identities.CustomerPermission(user,"Ekle",ct,Program)||!await identities.CustomerPermission(user,"Ekle",ct,"4-2-1")))
   throw new ErpAccessDeniedException();
  await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
  // A missing user row counts as access denied rather than as an empty profile.
  var profile=(await SqlRowReader.Read(system,null,"SELECT GizliBelgeKullanimi,DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",settings.CommandTimeoutSeconds,ct,("@id",user.Id))).SingleOrDefault()??throw new ErpAccessDeniedException();
  // Admins skip this restriction. For other users a true flag blocks access, while null or false
  // lets them through.
  if(!user.Admin&&profile["DigerYetkiFiyatTutarsalAlanlarKapali"] is true)throw new ErpAccessDeniedException();
  var hidden=user.Admin||profile["GizliBelgeKullanimi"] is true;
  if(!hidden)throw new CardRuleException("Kur farkı hesabı tüm belge bakiyelerini kullanır. Gizli belge kullanım yetkisi olmadan kısmi hesaplama yapılamaz.",403);
  return(new BankContext(menu.SirketNo,menu.AktifSirket.Id,user.Id,user.DisplayName,access),hidden);
 }
 /// <summary>
 /// Departments are read inside a transaction that is committed straight away. CanWrite repeats the
 /// two permission checks that Access applies to writes.
 /// </summary>
 internal async Task<object> Options(CancellationToken ct)
 {var a=await Access(false,ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);await using var tx=(SqlTransaction)await c.BeginTransactionAsync(ct);var rows=await new CustomerExchangeDifferenceStore(c,a.Context,a.Hidden,settings.CommandTimeoutSeconds).Departments(tx,ct);await tx.CommitAsync(ct);var user=menu.AktifKullanici!;return new{Departments=rows,CanWrite=await identities.CustomerPermission(user,"Ekle",ct,Program)&&await identities.CustomerPermission(user,"Ekle",ct,"4-2-1")};}
 /// <summary>
 /// Calculation needs only read access and runs without an explicit transaction.
 /// </summary>
 internal async Task<object> Calculate(CustomerExchangeFilter filter,CancellationToken ct)
 {var a=await Access(false,ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await new CustomerExchangeDifferenceStore(c,a.Context,a.Hidden,settings.CommandTimeoutSeconds).Calculate(filter,ct);}
 /// <summary>
 /// Passing write=true makes Access enforce both add permissions before saving.
 /// </summary>
 internal async Task<object> Save(CustomerExchangeSave input,CancellationToken ct)
 {var a=await Access(true,ct);await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);return await new CustomerExchangeDifferenceStore(c,a.Context,a.Hidden,settings.CommandTimeoutSeconds).Save(input,ct);}
}
