/*
 * Serves material gallery listing, card history, code-ordered navigation, package definitions and
 * price editing context for one company. Each entry point validates its arguments, then either
 * answers from demo rows or rejects demo mode, resolves the caller's customer access, opens a
 * company connection and hands the work to a SQL reader or store. Package and price responses
 * carry a ScopeToken, and PackageSave refuses input whose token no longer matches.
 */
namespace BrivoVel.Server;

using System.Data;
using System.Globalization;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

internal sealed partial class MaterialService
{
 internal async Task<object> Gallery(int page,int size,string? search,string status,string? category,
  string? subcategory,int? classId,CancellationToken ct){ValidateQuery(page,size,search,status);
  // A subcategory needs a category, and classId cannot be combined with a category. Example:
  // category null with subcategory "A" is rejected, and so is classId 0.
  if(category?.Length>100||subcategory?.Length>100||classId is<1
   ||subcategory is not null&&category is null||classId.HasValue&&category is not null)
   throw new ArgumentException("Galeri sınıf seçimi geçersiz.");
  // Demo rows only match when neither category nor classId is given. Status "all" keeps every row,
  // and any other status keeps rows whose Aktif equals (status == "active"). Search matches Kodu
  // or Adi. Example: page 3 with size 20 skips 40 rows, and Total counts matches before paging.
  if(Demo){var rows=DemoRows().Where(r=>category is null&&classId is null&&
   (status=="all"||(bool)r["Aktif"]==(status=="active"))&&
   (string.IsNullOrEmpty(search)||new[]{"Kodu","Adi"}.Any(k=>((string)r[k]).Contains(search,
    StringComparison.CurrentCultureIgnoreCase)))).ToArray();return new{Rows=rows.Skip((page-1)*size).Take(size),Total=rows.Length};}
  CustomerAccess access=await Access(ct);using var c=menu.SirketBaglantisiOlustur();
  await c.OpenAsync(ct);return await new SqlMaterialGalleryReader(settings).Read(c,menu.SirketNo,access,
   page,size,search??"",status,category,subcategory,classId,ct);}
 internal async Task<object> RecordInfo(int id,int page,string? search,CancellationToken ct){
  // Page must be between 1 and 100000.
  if(id<=0||page is<1 or>100000||search?.Length>100)throw new ArgumentException("Kayıt bilgisi sorgusu geçersiz.");
  if(Demo){
   if(!DemoRows().Any(row=>Convert.ToInt32(row["id"])==id))throw new ArgumentException("Örnek kart bulunamadı.");
   // The demo answer has empty history but reports HasDeletedInvoices as true.
   return new{Created=(string?)null,CreatedAt=(DateTime?)null,DeletedBy=(string?)null,
    DeletedAt=(DateTime?)null,Movements=Array.Empty<object>(),MovementCount=0,
    HasDeletedInvoices=true};}
  CustomerAccess access=await Access(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  // The card is loaded under the caller's access first, and that row is passed to the history
  // reader.
  var row=await Row(c,null,id,access,false,ct);
  return await SqlDocumentHistory.Read(c,menu.SirketNo,1,0,id,page,search,row,settings.CommandTimeoutSeconds,ct);}
 internal async Task<InvoiceRecordDetail> RecordDetail(int id,int logId,CancellationToken ct){
  if(id<=0||logId<=0)throw new ArgumentException("İşlem kaydı geçersiz.");
  if(Demo)throw new ArgumentException("Örnek ortamda işlem geçmişi bulunmuyor.");
  CustomerAccess access=await Access(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  // The loaded row is discarded, but loading it under the caller's access runs before any history
  // detail is read.
  await Row(c,null,id,access,false,ct);
  return await SqlDocumentHistory.Detail(c,menu.SirketNo,1,0,id,logId,true,string.Empty,
   settings.CommandTimeoutSeconds,ct);}
 internal static string MovementScope(SqlCommand q,CustomerAccess access){
  if(access.Unrestricted)return "1=1";
  var names=access.Departments.Select((v,i)=>{string n="@movementDept"+i;
   q.Parameters.AddWithValue(n,v);return n;}).ToArray();
  return names.Length==0?"1=0":"h.BolumKodu IN("+string.Join(',',names)+")";}
 /// <summary>
 /// A positive id selects permission key "1-2-2", and any other id selects "1-2-14".
 /// </summary>
 async Task<(CustomerAccess Customers,bool HideMovementAmounts,bool HideVoided)> MovementAccess(
  int id,CancellationToken ct){
  await menu.YukleAsync(ct);CustomerAccess access=await identities.CustomersAsync(menu.AktifKullanici,
   menu.SirketNo,ct,id>0?"1-2-2":"1-2-14");
  using var c=menu.SistemBaglantisiOlustur();await c.OpenAsync(ct);
  var rows=await SqlRowReader.Read(c,null,"SELECT u.DigerYetkiFiyatTutarsalAlanlarKapali,"+
   "s.IptalHareketlerGorunmesin FROM dbo.Kullanicilar u CROSS JOIN dbo.Sirketler s WHERE u.ID=@user "+
   "AND s.ID=@company",settings.CommandTimeoutSeconds,ct,("@user",menu.AktifKullanici.Id),
   ("@company",menu.AktifSirket.Id));if(rows.Count!=1)throw new ErpAccessDeniedException();
  // The cross join must produce exactly one row, or access is denied. Amounts are hidden only for
  // non-admin users whose flag is true. A null or non-boolean flag counts as false.
  return(access,!menu.AktifKullanici.Admin&&rows[0].GetValueOrDefault(
   "DigerYetkiFiyatTutarsalAlanlarKapali") is true,rows[0].GetValueOrDefault(
   "IptalHareketlerGorunmesin") is true);}
 /// <summary>
 /// Only the customer scope from MovementAccess is used here.
 /// </summary>
 internal async Task<object> MovementNeighbor(string code,string direction,CancellationToken ct){
  if(string.IsNullOrWhiteSpace(code)||code.Length>100||direction is not("previous"or"next"or"exact"))
   throw new ArgumentException("Malzeme seçimi geçersiz.");
  var access=await MovementAccess(1,ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  using var q=new SqlCommand{Connection=c,CommandTimeout=settings.CommandTimeoutSeconds};
  q.Parameters.AddWithValue("@company",menu.SirketNo);
  q.Parameters.AddWithValue("@code",code);q.CommandText="SELECT TOP(1) m.MalzemeId AS id,m.Kodu AS code,"+
   "m.Adi AS name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND "+
   Scope(q,access.Customers,"m")+" AND m.Kodu "+
   (direction=="previous"?"<":direction=="next"?">":"=")+" @code ORDER BY m.Kodu "+
   (direction=="previous"?"DESC":"ASC")+",m.MalzemeId";
  var rows=await Read(q,ct);return new{Row=rows.FirstOrDefault()};}
 async Task<CustomerAccess> PackageAccess(CancellationToken ct,bool write=false){
  if(Demo)throw new CardRuleException("Örnek ortamda paket kaydı kullanılamıyor.");
  await menu.YukleAsync(ct);var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"19-2-9");
  // Writes also need the "Duzenle" permission on the same key.
  if(write&&!await identities.CustomerPermission(menu.AktifKullanici,"Duzenle",ct,"19-2-9"))
   throw new ErpAccessDeniedException();
  return access;}
 internal async Task<object> PackageDefinition(CancellationToken ct){var access=await PackageAccess(ct);
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var store=new SqlMaterialPackageStore(
   settings,menu.SirketNo);string scope=ScopeToken();bool edit=await identities.CustomerPermission(
   menu.AktifKullanici,"Duzenle",ct,"19-2-9");
  var rows=await store.List(c,access,ct);var materials=await store.Materials(c,null,access,ct);
  return new{Scope=scope,Edit=edit,Rows=rows,Materials=materials};}
 internal async Task<object> PackageOpen(int id,CancellationToken ct){
  var access=await PackageAccess(ct);using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  var (parent,materials,created)=await new SqlMaterialPackageStore(settings,menu.SirketNo).Read(c,
   null,access,id,ct);return new{Scope=ScopeToken(),Created=created,
   Materials=materials.Select(r=>new{MaterialId=r["MalzemeId"],Quantity=Convert.ToString(r["Miktar"],
    CultureInfo.InvariantCulture),Unit=r["Birim"]})};}
 internal async Task<object> PackageSave(MaterialPackageSave input,CancellationToken ct){
  // Write permission is checked before the scope comparison, and a mismatch means the company or
  // user changed after the form was opened.
  var access=await PackageAccess(ct,true);if(input.Scope!=ScopeToken())
   throw new CardRuleException("Şirket veya kullanıcı değişti. Formu yeniden açın.");
  using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
  return await new SqlMaterialPackageStore(settings,menu.SirketNo).Save(c,access,input,
   menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,ct);}
 internal async Task<object> PriceContext(int id,CancellationToken ct)
  {if(id<=0)throw new ArgumentException("Malzeme seçin.");if(Demo)throw new CardRuleException(
   "Örnek ortamda fiyat kaydı kapalıdır.");var access=await Access(ct);
   bool edit=await CanEdit(ct);
   if(!edit)throw new ErpAccessDeniedException();var(art,otv)=await PricePermissions(ct);
   // Price editing needs card edit rights plus at least one of the art or otv price permissions.
   if(!art&&!otv)throw new ErpAccessDeniedException();using var c=menu.SirketBaglantisiOlustur();
   await c.OpenAsync(ct);using SqlTransaction t=(SqlTransaction)await c.BeginTransactionAsync(
   IsolationLevel.Serializable,ct);var material=await Row(c,t,id,access,true,ct);
   var store=new SqlMaterialPriceStore(settings,menu.SirketNo);var rows=await store.Read(c,t,id,ct);
   // FiyatYeni recalculates each price from its value, KdvDahil, Turu and the card's Kdv and
   // AlisKdv. Missing rates count as 0, and a null result stays null.
   var items=rows.Select(r=>{var n=Strings(r);n["FiyatYeni"]=MaterialCardCalculations.Price(
    r["Fiyat"] is null?null:Convert.ToDecimal(r["Fiyat"]),r["KdvDahil"] is true,Convert.ToInt32(
    r["Turu"]??0),Convert.ToDecimal(material.GetValueOrDefault("Kdv")??0),Convert.ToDecimal(
    material.GetValueOrDefault("AlisKdv")??0))?.ToString(CultureInfo.InvariantCulture);return n;}).ToArray();
   var currencies=await store.Currencies(c,t,ct);var result=new{Id=id,Checksum=MaterialCardRules.Fingerprint(
    Strings(material)),Scope=ScopeToken(),Version=SqlMaterialCreationStore.Version(rows),Items=items,
    Fields=MaterialPriceRules.Fields,Permissions=new{Art=art,Otv=otv},Currencies=currencies,
    Relations=await store.References(c,t,id,ct)};await t.CommitAsync(ct);return result;}}
