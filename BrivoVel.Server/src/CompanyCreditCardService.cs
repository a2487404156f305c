/*
 * Serves the company credit card screens. It checks the active user's company access and program
 * permissions, reads company and user settings into a card context, and opens a company SQL
 * connection for card stores. WriteContext is the common gate: With, Catalog, Calculate and
 * VoucherRate all call it before touching company data. Read builds its own BankContext but still
 * calls WriteContext to learn whether hidden rows may be shown. Every method needs the form menu
 * loaded first, so WriteContext or Read calls YukleAsync before reading the active user or
 * company.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace BrivoVel.Server;

/// <summary>
/// Primary-constructor parameters are copied into private fields, and only those fields are used
/// below.
/// </summary>
sealed class CompanyCreditCardService(
  FormMenu menu,
  ErpIdentityService identities,
  ErpDatabaseSettings settings,
  IConfiguration configuration,
  CompanyCreditCardSourceRules sourceRules)
{
  FormMenu formMenu=menu;
  ErpIdentityService identityService=identities;
  ErpDatabaseSettings databaseSettings=settings;
  IConfiguration appConfiguration=configuration;
  CompanyCreditCardSourceRules cardSourceRules=sourceRules;
 /// <summary>
 /// Returns the open special-account balance through With, then separately checks Duzenle on
 /// 4-2-11, which Program maps to the vouchers screen.
 /// </summary>
 internal async Task<object> OpenClosing(int customer,CancellationToken ct){
  var balance=await With("vouchers","Oku",x=>x.OpenSpecialAccounts(customer,ct),ct);
  // With has already loaded the menu, so AktifKullanici is populated when this permission check
  // runs.
  return new{balance,closeAllowed=await identityService.CustomerPermission(formMenu.AktifKullanici,"Duzenle",ct,"4-2-11")};
 }
 /// <summary>
 /// Previews a card voucher without writing it: the total, the per-installment share and a dated
 /// installment list.
 /// </summary>
 internal async Task<object> Calculate(CompanyCardCalculation input,CancellationToken ct){
  var context=await WriteContext("vouchers","Oku",ct);
  // 1753-01-01 is the SQL Server datetime minimum. Deferral is limited to 0–120 months, and amount
  // and rate must both be positive.
  if(input.ForeignAmount<=0||input.Rate<=0||input.Date<new DateTime(1753,1,1)||input.Date.Year>=9998||input.DeferredMonths is<0 or>120)throw new ArgumentException("Tutar, kur, tarih ve ertelemeyi kontrol edin.");
  // The voucher amount in local currency comes from the foreign amount and the rate.
  var amount=CompanyCreditCardRules.VoucherAmount(input.ForeignAmount,input.Rate);
  // The per-installment share is derived from the total and input.Count.
  var share=CompanyCreditCardRules.InitialInstallment(amount,input.Count);
  (int Statement,int Payment)? card=null;
  // Only a selected card (CardId > 0) loads its statement and payment days. The connection is
  // disposed when this block ends, before the list is built.
  if(input.CardId>0){await using var connection=formMenu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);card=await new CompanyCreditCardStore(connection,context,databaseSettings.CommandTimeoutSeconds,cardSourceRules.Verify).VoucherCardSchedule(input.CardId,ct);}
  // Installment i is dated Date plus DeferredMonths + i months, so deferral 2 with count 3 gives
  // offsets 2, 3 and 4. Every entry reports the same share. paymentDate stays null when no card
  // was chosen.
  return new{total=Text(amount),share=Text(share),installments=Enumerable.Range(0,input.Count).Select(i=>new{sequence=i+1,date=input.Date.AddMonths(input.DeferredMonths+i),paymentDate=card is null?null:(DateTime?)CompanyCreditCardRules.VoucherPaymentDate(input.Date.AddMonths(input.DeferredMonths+i),card.Value.Statement,card.Value.Payment),amount=Text(share)})};
 }
 /// <summary>
 /// Looks up the purchase exchange rate for a currency and date, using the company's preferred rate
 /// type.
 /// </summary>
 internal async Task<object> VoucherRate(int currency,DateTime date,CancellationToken ct){
  var context=await WriteContext("vouchers","Oku",ct);
  if(currency<=0||date<new DateTime(1753,1,1)||date.Year>=9998)throw new ArgumentException("Döviz türü veya tarih geçersiz.");
  await using var system=formMenu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
  var preference=await SqlRowReader.Read(system,null,"SELECT AlisFaturalariKurTipi FROM dbo.Sirketler WHERE ID=@id",databaseSettings.CommandTimeoutSeconds,ct,("@id",formMenu.AktifSirket.Id));
  // Single() throws unless exactly one company row exists. A null preference is treated as 0.
  var kind=Convert.ToInt32(preference.Single().GetValueOrDefault("AlisFaturalariKurTipi")??0);
  // Only preferences 0 and 1 are handled. Anything else asks the caller to enter a rate by hand
  // and carries status 409.
  if(kind is not(0 or 1))throw new CardRuleException("Şirketin alış kuru tercihi desteklenmiyor; döviz kurunu açıkça girin.",409);
  await using var connection=formMenu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
  // kind == 0 is passed as the boolean selector for the reader.
  var rate=await ErpCurrencyRateReader.Read(connection,null,context.Bank.Company,currency,date,kind==0,1,databaseSettings.CommandTimeoutSeconds,ct);
  // A non-positive rate counts as not found rather than as a valid value.
  if(rate.Value<=0)throw new CardRuleException("Döviz kuru bulunamadı; döviz kurlarını güncelleyin veya kuru açıkça girin.",409);
  // The value is formatted invariantly so the decimal separator is always a dot.
  return new{value=rate.Value.ToString(CultureInfo.InvariantCulture),date=rate.Date};
 }
 /// <summary>
 /// Builds the write context for an area and permission. It refuses in demo mode, checks company
 /// use and program permission, then reads the user's hidden-document flags and the company's
 /// accounting settings.
 /// </summary>
 internal async Task<CompanyCardContext> WriteContext(string area,string permission,CancellationToken ct){
  // Unlike Read, which returns an empty demo payload, this throws. Writes are never allowed
  // without a configured database or when ForceDemo is set.
  if(!databaseSettings.Configured||appConfiguration.GetValue<bool>("Platform:ForceDemo"))throw new CardRuleException("Örnek ortamda kredi kartı kaydı yapılamaz.",409);
  // Program(area) is evaluated first, so an unknown area fails before any loading. YukleAsync must
  // run before AktifKullanici is read.
  var program=Program(area);await formMenu.YukleAsync(ct);var user=formMenu.AktifKullanici??throw new ErpAccessDeniedException();
  if(!await identityService.CanUseCompanyAsync(user,formMenu.SirketNo,ct)||!await identityService.CustomerPermission(user,permission,ct,program))throw new ErpAccessDeniedException();
  // For finalized edits or deletes, the user also needs the same permission checked without a
  // program code.
  if(area=="finalized"&&permission is"Duzenle" or"Cikar"&&!await identityService.CustomerPermission(user,permission,ct))throw new ErpAccessDeniedException();
  // Customer access is scoped to the program of this area and later drives row visibility.
  var access=await identityService.CustomersAsync(user,formMenu.SirketNo,ct,program);
  await using var system=formMenu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
  // Single() throws if the user row is missing or duplicated.
  var flags=(await SqlRowReader.Read(system,null,"SELECT GizliBelgeKullanimi,GizliBelgeOndeger FROM dbo.Kullanicilar WHERE ID=@id",databaseSettings.CommandTimeoutSeconds,ct,("@id",user.Id))).Single();
  var company=(await SqlRowReader.Read(system,null,"SELECT GizliBelgeYapisiFiiliGercekSeklindeOlsun,AlislardaProjeKoduZorunlu,GizliBelgeMuhasebelestirilsin,MuhasebelestirmeAnindaYuvarlamaYapilsin,KapalıFaturadaKrediKartıOtomatikMuhasebelesmesin,SatisIadeIslemleriAlimIcındeGorunsun,AlimIadeIslemleriSatisIcındeGorunsun,MuhasebelestirmeAnlikYapilsin,KartOzelHesapKapatmaAcilsin,MuhasebelestirmeYuvarlamaMetodu,MuhasebelestirmeYuvarlamaFarkHesabiBorc FROM dbo.Sirketler WHERE ID=@id",databaseSettings.CommandTimeoutSeconds,ct,("@id",formMenu.AktifSirket.Id))).Single();
  var bank=new BankContext(formMenu.SirketNo,formMenu.AktifSirket.Id,user.Id,user.DisplayName,access);
  // Arguments are positional, so their order must match the CompanyCardContext constructor. Each
  // `is true` turns null or DBNull into false. Admins always get hidden-document use, the 4-4-1
  // read flag and the unscoped Duzenle flag.
  return new(bank,user.Admin||flags["GizliBelgeKullanimi"] is true,flags["GizliBelgeOndeger"] is true,company["GizliBelgeYapisiFiiliGercekSeklindeOlsun"] is true,company["AlislardaProjeKoduZorunlu"] is true,user.Admin||await identityService.CustomerPermission(user,"Oku",ct,"4-4-1"),user.Admin||await identityService.CustomerPermission(user,"Duzenle",ct),company["GizliBelgeMuhasebelestirilsin"] is true,company["MuhasebelestirmeAnindaYuvarlamaYapilsin"] is true,company["KapalıFaturadaKrediKartıOtomatikMuhasebelesmesin"] is true,company["SatisIadeIslemleriAlimIcındeGorunsun"] is true,company["AlimIadeIslemleriSatisIcındeGorunsun"] is true,company["MuhasebelestirmeAnlikYapilsin"] is true,company["KartOzelHesapKapatmaAcilsin"] is true,company["MuhasebelestirmeYuvarlamaMetodu"] is null?null:Convert.ToInt32(company["MuhasebelestirmeYuvarlamaMetodu"]),company["MuhasebelestirmeYuvarlamaFarkHesabiBorc"]as string);
 }
 /// <summary>
 /// Runs work against a store bound to a fresh company connection. The connection is disposed once
 /// work's task completes, so work must not keep the store or connection beyond that.
 /// </summary>
 internal async Task<object> With(string area,string permission,Func<CompanyCreditCardStore,Task<object>> work,CancellationToken ct,bool accounting=false){
  var ctx=await WriteContext(area,permission,ct);
  // When accounting is requested, the user needs both Oku and Ekle on 13-2-1.
  if(accounting&&(!await identityService.CustomerPermission(formMenu.AktifKullanici,"Oku",ct,"13-2-1")||!await identityService.CustomerPermission(formMenu.AktifKullanici,"Ekle",ct,"13-2-1")))throw new ErpAccessDeniedException();
  await using var connection=formMenu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);return await work(new CompanyCreditCardStore(connection,ctx,databaseSettings.CommandTimeoutSeconds,cardSourceRules.Verify));
 }
 /// <summary>
 /// Loads the lookup lists a card form needs. The lists are filtered by the user's authority codes
 /// and departments, and accounts and customers are narrowed by search.
 /// </summary>
 internal async Task<object> Catalog(string area,string search,string department,CancellationToken ct){
  // The search length is capped before any database work.
  if(search.Length>100)throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
  var ctx=await WriteContext(area,"Oku",ct);
  await using var connection=formMenu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
  // Every query receives @company and @search even if its SQL does not use them.
  async Task<List<Dictionary<string,object?>>> q(string sql)=>await SqlRowReader.Read(connection,null,sql,databaseSettings.CommandTimeoutSeconds,ct,("@company",ctx.Bank.Company),("@search",search));
  var banks=await q("SELECT ID id,HesapKodu code,HesapAdi name,YetkiKodu FROM dbo.BankaHesaplari WHERE SirketKodu=@company AND ISNULL(Aktif,1)=1 AND HesapTuru IN(0,2) ORDER BY HesapKodu");
  var departments=await q("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu");
  var cards=await new CompanyCreditCardReadStore(connection,ctx.Bank,databaseSettings.CommandTimeoutSeconds,true).Cards(ct);
  // An empty search matches all leaf accounts. At most 101 rows are returned.
  var accounts=await q("SELECT TOP(101) a.Id id,a.Kod code,a.Adi name FROM dbo.MuhasebeHesapPlani a WHERE a.SirketKodu=@company AND "+SqlCardCodeLookup.AccountingLeaf("a")+" AND (@search=N'' OR CHARINDEX(@search,a.Kod)>0 OR CHARINDEX(@search,a.Adi)>0) ORDER BY a.Kod");
  var currencies=await q("SELECT DovizTuru id,MerkezBankasıKodu name FROM dbo.Dovizturleri ORDER BY DovizTuru");
  var projects=await q("SELECT Id id,Kodu code,Adi name FROM dbo.ProjeKodlari WHERE SirketKodu=@company AND Durumu=0 ORDER BY Kodu");
  var customers=await CustomerLookupReader.Read(connection,ctx.Bank.Company,ctx.Bank.Access,search,databaseSettings.CommandTimeoutSeconds,ct,includeUntypedCustomers:true,requireExplicitActive:false);
  // Only departments the context allows are exposed.
  var allowedDepartments=departments.Where(d=>ctx.Department(d["code"])).ToArray();
  // With no department given, the first allowed one is used. If none is allowed, the department
  // stays an empty string.
  if(department=="")department=Convert.ToString(allowedDepartments.FirstOrDefault()?.GetValueOrDefault("code"))??"";
  // Numbering is read only for an allowed department; otherwise an empty list is returned.
  var numbering=ctx.Department(department)?await ErpNumbering.Read(connection,null,new(ctx.Bank.Company,ctx.Bank.UserId,department,2,11),ct):[];
  // Banks are filtered by their YetkiKodu through ctx.Code, and that column is dropped from the
  // output.
  return new{banks=banks.Where(b=>ctx.Code(b["YetkiKodu"])).Select(b=>new{id=b["id"],code=b["code"],name=b["name"]}),departments=allowedDepartments,cards=cards.Select(r=>new{id=r["Id"],name=r["KartAdi"]}),accounts,currencies,projects,customers,numbering};
 }
 /// <summary>
 /// Maps a screen mode to its program code. Six modes share 4-1-12, and an unknown mode throws.
 /// </summary>
 internal static string Program(string mode)=>mode switch{"cards"or"payments"or"finalize"or"statements"or"finalized"or"approve"=>"4-1-12","vouchers"=>"4-2-11","movements"=>"4-2-12",_=>throw new ArgumentException("Firma kredi kartı ekranı geçersiz.")};
 /// <summary>
 /// Lists rows for one screen mode, together with the card options, the default filter window, the
 /// user's permission flags and a message.
 /// </summary>
 internal async Task<object> Read(string mode,int cardId,CancellationToken ct,DateTime? from=null,DateTime? to=null,bool unpaid=false,bool? unapproved=null,bool? unfinalized=null)
 {
  // cardId 0 means all cards; a negative id is rejected.
  var program=Program(mode);if(cardId<0)throw new ArgumentException("Kredi kartı seçimi geçersiz.");
  if(!databaseSettings.Configured||appConfiguration.GetValue<bool>("Platform:ForceDemo"))return new{demo=true,cards=Array.Empty<object>(),rows=Array.Empty<object>(),totals=new{total=false,paid=false,remaining=false},message="Örnek ortamda gerçek ERP kredi kartı kayıtları gösterilmez."};
  await formMenu.YukleAsync(ct);var user=formMenu.AktifKullanici??throw new ErpAccessDeniedException();
  if(!await identityService.CanUseCompanyAsync(user,formMenu.SirketNo,ct))throw new ErpAccessDeniedException();
  var access=await identityService.CustomersAsync(user,formMenu.SirketNo,ct,program);
  var context=new BankContext(formMenu.SirketNo,formMenu.AktifSirket.Id,user.Id,user.DisplayName,access);
  await using var connection=formMenu.SirketBaglantisiOlustur();await connection.OpenAsync(ct);
  // Lifted comparison: if either bound is null, this is false and no error is raised.
  if(from>to)throw new ArgumentException("Vade başlangıcı bitişten sonra olamaz.");
  // Rows are read with this method's BankContext, but hidden-row visibility comes from
  // WriteContext's CanHidden.
  var writeContext=await WriteContext(mode,"Oku",ct);var store=new CompanyCreditCardReadStore(connection,context,databaseSettings.CommandTimeoutSeconds,writeContext.CanHidden);
  var cards=await store.Cards(ct);
  // Finalize derives its own period, so explicit bounds are rejected. Without a card, it picks the
  // first one by Turkish-culture name order, or 0 if no cards exist.
  if(mode=="finalize"){if(from!=null||to!=null)throw new ArgumentException("Kesinleştirme dönemi seçili karttan otomatik hesaplanır.");if(cardId==0)cardId=cards.OrderBy(c=>Convert.ToString(c["KartAdi"]),StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"),false)).Select(c=>CompanyCreditCardReadStore.I(c,"Id")).FirstOrDefault();}
  // A requested card must be among the cards visible to the user.
  if(cardId>0&&!cards.Any(r=>CompanyCreditCardReadStore.I(r,"Id")==cardId))throw new ErpAccessDeniedException();
  // Falls back to the first card, then to an empty row, so period and due-date logic always have a
  // row to read.
  var currentCard=cards.FirstOrDefault(c=>CompanyCreditCardReadStore.I(c,"Id")==cardId)??cards.FirstOrDefault()??new Dictionary<string,object?>();
  // The period comes from today, the card's closing day and its payment day count.
  var period=CompanyCreditCardRules.Period(DateTime.Today,CompanyCreditCardReadStore.I(currentCard,"HesapKesimGunu"),CompanyCreditCardReadStore.I(currentCard,"OdemeHesapKesimGunSayisi"));
  // Approve defaults to a window from 12 months back to 24 months ahead, applied only where the
  // caller left a bound null.
  if(mode=="approve"){from??=DateTime.Today.AddMonths(-12).Date;to??=DateTime.Today.AddMonths(24).Date;}
  if(from>to)throw new ArgumentException("Vade başlangıcı bitişten sonra olamaz.");
  // Unapproved-only defaults on for approve, and unfinalized-only defaults on for finalize, unless
  // given explicitly.
  var onlyUnapproved=unapproved??mode=="approve";var onlyUnfinalized=unfinalized??mode=="finalize";
  List<Dictionary<string,object?>> rows;
  // Cards mode returns the card rows themselves. Vouchers resolve the posted flag and voucher id
  // from a linked invoice (unless @skip is set), then from a module-38 bank movement's dekont,
  // then from the expense itself. Results are filtered by store.Visible.
  if(mode=="cards")rows=cards;else if(mode=="payments")rows=await store.Payments(cardId,ct);
  else if(mode=="vouchers")rows=(await store.Rows(@"SELECT f.*,f.BolumKodu Department,k.KartAdi,k.KartSon4No,k.YetkiKodu,c.Kodu CariKodu,c.Adi CariHesapAdi,p.Kodu ProjeKodu,p.Adi ProjeAdi,d.MerkezBankasıKodu DovizTuruYazi,
  c.YetkiKodu CustomerAuthority,c.Turu CustomerType,b.YetkiKodu BankAuthority,
  CASE WHEN inv.BelgeId IS NOT NULL AND @skip=0 THEN inv.Muhasebelesti WHEN decnt.Id IS NOT NULL THEN decnt.Muhasebelesti ELSE f.Muhasebelesti END Muhasebelesti,
  CASE WHEN inv.BelgeId IS NOT NULL AND @skip=0 THEN inv.MuhasebeFisId WHEN decnt.Id IS NOT NULL THEN decnt.MuhasebeFisId ELSE f.MuhasebeFisId END MuhasebeFisId
FROM dbo.KrediKartHarcama f JOIN dbo.KrediKartlari k ON k.Id=f.KrediKartId AND k.SirketKodu=@company
LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId AND c.SirketKodu=@company
LEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=@company
LEFT JOIN dbo.ProjeKodlari p ON p.Id=f.ProjeId AND p.SirketKodu=@company
LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=f.DovizTuru
OUTER APPLY(SELECT TOP(1) bi.BelgeId,bi.Muhasebelesti,bi.MuhasebeFisId FROM dbo.Belgeler bi WHERE bi.PesinKartHarcamaId=f.HarcamaId AND bi.SirketKodu=@company ORDER BY bi.BelgeId) inv
OUTER APPLY(SELECT TOP(1) de.Id,de.Muhasebelesti,de.MuhasebeFisId FROM dbo.BankaHareketleri bh JOIN dbo.DekontFisleri de ON de.Id=bh.HareketBelgeId AND de.SirketKodu=@company WHERE bh.HareketModul=38 AND bh.SirketKodu=@company AND (bh.ID=f.BankaHareketId OR bh.KrediKartiHarcamaFisId=f.HarcamaId) ORDER BY de.Id) decnt
WHERE f.SirketKodu=@company AND (@card=0 OR f.KrediKartId=@card) ORDER BY f.Tarih,f.HarcamaId",ct,("@card",cardId),("@skip",writeContext.SkipClosedCardPosting))).Where(store.Visible).ToList();
  else{
   // Finalize with no card skips loading details. The remaining modes keep details that pass every
   // filter: approve needs FisOnaylandi and a Vade; finalize needs a due Vade by FinalizationDue;
   // bounds compare Vade inclusive of the whole end day; a missing Vade fails any set bound.
   List<Dictionary<string,object?>> details=mode=="finalize"&&cardId==0?[]:await store.Details(cardId,ct);
   // Statements are built from the loaded details.
   if(mode=="statements")rows=CompanyCreditCardReadStore.Statements(details);else if(mode=="finalized"){rows=(await store.Rows(@"SELECT o.Id,o.KartId,o.Vade,o.KesinlesmisTutar,o.Aciklama KesinlesmeTarihi,k.KartAdi,k.KartSon4No,k.YetkiKodu,b.YetkiKodu BankAuthority
FROM dbo.KrediKartiKesinlesmisOdemeler o JOIN dbo.KrediKartlari k ON k.Id=o.KartId AND k.SirketKodu=@company
LEFT JOIN dbo.BankaHesaplari b ON b.ID=k.BankaHesapId AND b.SirketKodu=@company
WHERE (@card=0 OR k.Id=@card) ORDER BY o.Vade DESC,o.Id DESC",ct,("@card",cardId))).Where(store.Visible).ToList();
    // Counts details per finalized payment across the whole company, not just the selected card.
    var counts=await store.Rows(@"SELECT d.KesinlesmisOdemeId,COUNT(*) DetailCount FROM dbo.KrediKartHarcamaDetay d
JOIN dbo.KrediKartlari k ON k.Id=d.KrediKartId AND k.SirketKodu=@company
WHERE COALESCE(d.KesinlesmisOdemeId,0)>0 GROUP BY d.KesinlesmisOdemeId",ct);
    // A finalized payment is kept only if all its detail rows are present in the loaded details.
    // For example, if payment 7 has 3 details in total but only 2 were loaded, it is dropped.
    rows=rows.Where(row=>details.Count(d=>CompanyCreditCardReadStore.I(d,"KesinlesmisOdemeId")==CompanyCreditCardReadStore.I(row,"Id"))==counts.Where(n=>CompanyCreditCardReadStore.I(n,"KesinlesmisOdemeId")==CompanyCreditCardReadStore.I(row,"Id")).Sum(n=>CompanyCreditCardReadStore.I(n,"DetailCount"))).ToList();
    foreach(var row in rows){var related=details.Where(d=>CompanyCreditCardReadStore.I(d,"KesinlesmisOdemeId")==CompanyCreditCardReadStore.I(row,"Id")).ToList();
     row["HarcamaToplami"]=related.Sum(d=>CompanyCreditCardReadStore.N(d,"Tutar"));
     row["IslemSayisi"]=related.Count;
     // Fark is the finalized amount minus the sum of its details, for example 1000 − 950 = 50.
     row["Fark"]=CompanyCreditCardReadStore.N(row,"KesinlesmisTutar")-CompanyCreditCardReadStore.N(row,"HarcamaToplami");
     row["Details"]=related;}
   }
   else rows=details.Where(d=>(mode!="approve"||CompanyCreditCardReadStore.B(d,"FisOnaylandi"))&&(mode is not("approve" or "finalize")||d.GetValueOrDefault("Vade")is DateTime)&&(mode!="finalize"||CompanyCreditCardRules.FinalizationDue(d.GetValueOrDefault("Vade")as DateTime?,DateTime.Today,CompanyCreditCardReadStore.I(currentCard,"HesapKesimGunu")))&&(!from.HasValue||Convert.ToDateTime(d["Vade"]??DateTime.MinValue)>=from.Value.Date)&&(!to.HasValue||Convert.ToDateTime(d["Vade"]??DateTime.MaxValue)<=to.Value.Date.AddHours(23).AddMinutes(59).AddSeconds(59))&&(!unpaid||!CompanyCreditCardReadStore.B(d,"Odendi"))&&(!onlyUnapproved||!CompanyCreditCardReadStore.B(d,"Onaylandi"))&&(!onlyUnfinalized||d.GetValueOrDefault("KesinlesmisOdemeId")==null)).ToList();
   // Approve rows show the voucher date (FisTarih) as their Tarih.
   if(mode=="approve")foreach(var row in rows)row["Tarih"]=row["FisTarih"];
  }
  // Movements get carry rows relative to today.
  if(mode=="movements")rows=CompanyCreditCardReadStore.WithCarryRows(rows,DateTime.Today);
  // Authority and hidden fields are stripped before returning. In cards mode, rows and cards are
  // the same list.
  foreach(var row in rows)Hide(row);foreach(var row in cards)row.Remove("BankAuthority");
  // The returned filter is the default window, not the caller's bounds. Outside approve, it runs
  // from the day after the previous closing through the closing date.
  var filter=new{cardId,from=mode=="approve"?DateTime.Today.AddMonths(-12).Date:period.PreviousClosing.Date.AddDays(1),to=mode=="approve"?DateTime.Today.AddMonths(24).Date:period.Closing.Date};
  var cardOptions=cards.OrderBy(r=>Convert.ToString(r["KartAdi"]),StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"),false)).Select(r=>new{id=CompanyCreditCardReadStore.I(r,"Id"),name=Convert.ToString(r["KartAdi"])});
  // For finalized, edit and delete are checked without a program code, matching WriteContext. The
  // finalize message shows the computed period and its payment date.
  return new{demo=false,rows,filter,cards=cardOptions,permissions=new{add=await identityService.CustomerPermission(user,"Ekle",ct,program),edit=await identityService.CustomerPermission(user,"Duzenle",ct,mode=="finalized"?"":program),delete=await identityService.CustomerPermission(user,"Cikar",ct,mode=="finalized"?"":program),show=user.Admin||await identityService.CustomerPermission(user,"Oku",ct,"4-4-1"),secret=user.Admin||await identityService.CustomerPermission(user,"Duzenle",ct),cash=await identityService.CustomerPermission(user,"Ekle",ct,"13-2-1"),delete13=await identityService.CustomerPermission(user,"Cikar",ct,"13-2-1")},message=mode=="finalize"?$"Dönem: {period.Description} · Ödeme: {period.PaymentDate:dd.MM.yyyy}":"Ödeme banka/kasa kaynak fişinden yönetilir. Fatura, özel hesap, onay, muhasebe veya ödeme bağlantılı kayıtlar ilgili kaynak işleminden çözülmeden değiştirilmez."};
 }
 /// <summary>
 /// Formats invariantly, for example 1234.5 becomes "1234.5", regardless of server culture.
 /// </summary>
 internal static string Text(decimal v)=>v.ToString(CultureInfo.InvariantCulture);
 /// <summary>
 /// Removes authority, customer type and hidden description keys. Missing keys are ignored.
 /// </summary>
 internal static void Hide(Dictionary<string,object?> row){foreach(var k in new[]{"BankAuthority","CustomerAuthority","CustomerType","GizliAciklama"})row.Remove(k);
  // Recurses into attached Details lists, such as those set for finalized rows.
  if(row.GetValueOrDefault("Details")is List<Dictionary<string,object?>> list)foreach(var d in list)Hide(d);}
}
