/*
 * Handles order saves, imported-order saves and the lookups the order editor needs: document
 * numbers, currency rates, foreign-trade references and add/edit/delete flags. Write paths
 * authorize the user and build an OrderWriteContext from the identity user and the active company.
 * They then hand it to OrderSaveStore.Save together with a callback that repeats the checks inside
 * the save, so rights or company rules that change mid-save abort it. Imports go through
 * ImportContext, and the context built when saving must match the one captured at preview. Each
 * method opens its own company connection unless the caller passes a connection and transaction.
 */
namespace BrivoVel.Server;

using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed partial class OrderEditorService
{
    /// <summary>
    /// Only a self-created connection is opened and disposed here, so a supplied sharedConnection
    /// must already be open. The callback runs inside the save and repeats the mobile and
    /// permission checks. It compares the Company and User record versions and the Access rights,
    /// serialized to JSON, with those read at the start. Any difference throws, so a save can't
    /// commit under rules other than those it was authorized with. sharedTransaction and linkedSave
    /// are passed through unchanged.
    /// </summary>
    internal async Task<OrderSaveReceipt> SaveCore(OrderSaveInput input, CancellationToken ct, SqlConnection? sharedConnection = null, SqlTransaction? sharedTransaction = null, Func<SqlTransaction,int,Task>? linkedSave = null) { if (Demo) throw new CardRuleException("Örnek ortamda mali kayıt yapılmaz."); if (rules is null) throw new CardRuleException("Sipariş kaynak doğrulayıcısı yapılandırılmamış."); await MobileContext(input.Kind, input.MobileApproval, ct); var permission=input.Id>0?"Duzenle":"Ekle"; var current=await Authorize(input.Kind, ct, permission); var user=await identity.FindAsync(formMenu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException(); var context=new OrderWriteContext(formMenu.SirketNo,formMenu.AktifSirket.Id,user.Id,user.UserName,user.Admin,current.Access,current.Company,current.User); using var owned=sharedConnection is null?formMenu.SirketBaglantisiOlustur():null; var c=sharedConnection??owned!; if(owned is not null)await c.OpenAsync(ct); return await new OrderSaveStore(c,context,database.CommandTimeoutSeconds,rules.Verify).Save(input,ct,async()=>{await MobileContext(input.Kind,input.MobileApproval,ct);var latest=await Authorize(input.Kind,ct,permission); if(CardRecordValues.Version(current.Company)!=CardRecordValues.Version(latest.Company)||CardRecordValues.Version(current.User)!=CardRecordValues.Version(latest.User)||JsonSerializer.Serialize(current.Access)!=JsonSerializer.Serialize(latest.Access))throw new CardRuleException("Sipariş kaydı sırasında kullanıcı yetkileri veya şirket kuralları değişti. Formu yeniden açın.");}, sharedTransaction, linkedSave); }
    /// <summary>
    /// Department is checked three ways before numbering is read: it must be at most 100
    /// characters, it must be in the user's departments unless access is unrestricted, and it must
    /// match exactly one Bolumler row for the company. Zero rows or duplicate rows both deny. In
    /// sample mode an empty option list is returned before any authorization.
    /// </summary>
    internal async Task<object> Numbers(string kind, string department, CancellationToken ct) { OrderDocumentTypes.Get(kind);if(department.Length>100)throw new ArgumentException("Bölüm geçersiz.");if(Demo)return Array.Empty<ErpNumberOption>();var context=await Authorize(kind,ct,"Ekle");if(!context.Access.Unrestricted&&!context.Access.Departments.Contains(department))throw new ErpAccessDeniedException();using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct); var rows=await Rows(c,"SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@department",ct,("@company",formMenu.SirketNo),("@department",department));if(rows.Count!=1)throw new ErpAccessDeniedException();return await ErpNumbering.Read(c,null,new(formMenu.SirketNo,formMenu.AktifKullanici.Id,department,5,(int)context.Mode.Type),ct); }
    /// <summary>
    /// The kind picks the company option for rate type: sales reads SatisFaturalariKurTipi and
    /// every other kind reads AlisFaturalariKurTipi. If the option is missing, custom is false for
    /// sales and true otherwise. If it is present, custom is true only when it equals 0. Years 1900
    /// through 9998 are accepted, and a rate of zero or less is rejected rather than returned.
    /// </summary>
    internal async Task<object> CurrencyRate(string kind, int currency, DateTime date, int orderId, CancellationToken ct) { DemandLive(); var access=await Authorize(kind,ct,orderId>0?"Duzenle":"Ekle"); if(currency<=0||date.Year<1900||date.Year>=9999)throw new ArgumentException("Döviz türü veya tarih geçersiz.");using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var sales=access.Company.GetValueOrDefault(kind=="sales"?"SatisFaturalariKurTipi":"AlisFaturalariKurTipi");bool custom=sales is null?kind!="sales":Convert.ToInt32(sales)==0;var rate=await ErpCurrencyRateReader.Read(c,null,formMenu.SirketNo,currency,date.Date,custom,1,database.CommandTimeoutSeconds,ct);if(rate.Value<=0)throw new CardRuleException("Bu tarih için döviz kuru bulunamadı; kur bilgisini açıkça girin."); return new{Currency=currency,Rate=rate.Value,RateDate=rate.Date}; }
    /// <summary>
    /// Defaults are read for today's date. Each currency option is shown as "Code · Name" with its
    /// Id and Code kept alongside.
    /// </summary>
    private async Task<InvoiceCurrency> DefaultOrderCurrency(SqlConnection c,OrderEditorContext access,string kind,CancellationToken ct){ return await DocumentCurrencyDefaults.Read(c,null,formMenu.SirketNo,access.Company,kind,DateTime.Today,database.CommandTimeoutSeconds,ct);} private async Task<object[]> OrderCurrencies(SqlConnection c,CancellationToken ct){var options=await ErpCurrencyCatalog.Options(c,null,database.CommandTimeoutSeconds,ct,true);return options.Select(r=>new{r.Id,r.Code,Name=$"{r.Code} · {r.Name}"}).ToArray();}
    /// <summary>
    /// The permission depends on the arguments: order and id both positive needs "Oku", order alone
    /// needs "Duzenle", and anything else needs "Ekle". Because of short-circuiting, target must be
    /// "exports" or "imports" only when both are positive. The header and the references are read
    /// in one RepeatableRead transaction, so the header rows read stay locked until commit. The
    /// transaction is committed only on success; otherwise disposing it rolls it back.
    /// </summary>
    internal async Task<object> TradeLookup(string kind,string target,string search,int order,int id,CancellationToken ct){if(id<0||search?.Length>100)throw new ArgumentException("Dış ticaret fiş araması geçersiz.");var context=await Authorize(kind,ct,id>0&&order>0?"Oku":order>0?"Duzenle":"Ekle");if(Demo)return new{rows=Array.Empty<object>()};using var c=formMenu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var t=(SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead,ct);try{if(order>0){var header=await new OrderSaveStore(c,await WriteContext(context,ct),database.CommandTimeoutSeconds,()=>{}).ReadHeader(t,kind,order,ct);if(id>0&&N(header,target=="exports"?"IhracatId":target=="imports"?"IthalatId":throw new ArgumentException("Dış ticaret türü geçersiz."))!=id)throw new ErpAccessDeniedException();}var rows=await ForeignTradeReferenceReader.Read(c,t,database.CommandTimeoutSeconds,formMenu.SirketNo,context.Access,target,search??"",id,ct);await t.CommitAsync(ct);return new{rows};}finally{await t.DisposeAsync();}}
    /// <summary>
    /// A program is accepted if it is one of the two literal codes or equals
    /// OrderImportRules.Program for one of the listed import names. Beyond Authorize, the user must
    /// also pass CanUseCompanyAsync for the active company.
    /// </summary>
    internal async Task<OrderWriteContext> ImportContext(string program,CancellationToken ct,string permission="Ekle") { if(Demo)throw new CardRuleException("Örnek ortamda aktarım yapılamaz."); if(program is not("98-014-12"or"98-014-06")&&!new[]{"pano","continuous","xml3","excel1","excel2","excel3","excel4","pool","lantek","rs","rs5","rsproduction"}.Select(OrderImportRules.Program).Contains(program))throw new ErpAccessDeniedException(); var current=await Authorize("sales", ct, permission, program:program); var user=await identity.FindAsync(formMenu.AktifKullanici.Id,ct) ?? throw new ErpAccessDeniedException(); if(!await identity.CanUseCompanyAsync(user,formMenu.SirketNo,ct))throw new ErpAccessDeniedException(); return new(formMenu.SirketNo,formMenu.AktifSirket.Id,user.Id,user.UserName,user.Admin,current.Access,current.Company,current.User); }
    /// <summary>
    /// The context built now must match the one from the preview. The same comparison runs again
    /// inside the save, so rule changes made during the import reject it. When decimalCalculation
    /// is false, no amount calculator is passed.
    /// </summary>
    // What the import's preview and save must agree on: company, user, rights and the options both read.
    static string ImportSignature(OrderWriteContext c) => JsonSerializer.Serialize(new { c.Company, c.CompanyId, c.UserId, c.Admin, c.Access, c.CompanyOptions, c.UserOptions });
    /// <summary>
    /// The signature check runs before anything is written and again inside the save. At preview
    /// time a mismatch is reported as a rule change; inside the save it is treated as access
    /// denied. Program "98-014-12" selects the native amount rules and "2-2-7-1" selects the
    /// galrelia relaxations. The connection and transaction belong to the caller and are neither
    /// opened nor committed here.
    /// </summary>
    internal async Task<OrderSaveReceipt> SaveImported(string program,OrderSaveInput input,OrderWriteContext expected,SqlConnection connection,SqlTransaction transaction,Func<SqlTransaction,int,Task>? linkedSave,CancellationToken ct,bool decimalCalculation=true) { var current=await ImportContext(program,ct);if(ImportSignature(current)!=ImportSignature(expected))throw new CardRuleException("Aktarım sırasında kullanıcı/şirket kuralları değişti. Yeniden önizleyin."); if(rules is null) throw new CardRuleException("Sipariş kuralları yüklenemedi."); return await new OrderSaveStore(connection,current,database.CommandTimeoutSeconds,rules.Verify,decimalCalculation?draft=>ImportDecimalAmounts(draft,program=="98-014-12",program=="2-2-7-1"):null,true).Save(input,ct,async()=>{var latest=await ImportContext(program,ct);if(ImportSignature(latest)!=ImportSignature(expected))throw new ErpAccessDeniedException();},transaction,linkedSave); }
    /// <summary>
    /// Passing native and galrelia as false means zero-quantity lines are rejected and any header
    /// currency must be type 1 at rate 1. Each line's currency falls back to the header currency,
    /// then to type 1 at rate 1. For example, a price of 10 with a line rate of 2 yields 10 and 5.
    /// Header sums add up the lines, and the header total is divided by the header rate.
    /// </summary>
    internal static OrderAmounts ImportDecimalAmounts(OrderDraft draft)=>ImportDecimalAmounts(draft,false,false);
    /// <summary>
    /// Input must exclude VAT. Unless galrelia is set, any header currency must be type 1 at rate 1.
    /// Every line needs unit sequence 1, factor 1, six discount slots and no withholding. A zero
    /// quantity is accepted only for native or galrelia.
    /// </summary>
    private static OrderAmounts ImportDecimalAmounts(OrderDraft draft,bool native,bool galrelia=false){if(draft.VatIncluded||!galrelia&&(draft.Currency is not null&&(draft.Currency.Type!=1||draft.Currency.Rate!=decimal.One)))throw new ArgumentException("Kaynak aktarım hesabı TL/kur1 ve KDV hariçtir.");if(draft.Lines.Any(l=>l is null||l.MaterialId<=0||l.Unit is null or{Length:>50}||l.UnitSequence!=1||l.UnitFactor!=decimal.One||!native&&!galrelia&&l.Quantity==decimal.Zero||l.Discounts is not{Length:6}||l.Description?.Length>1000||l.WithholdingPay!=decimal.Zero||l.WithholdingDenominator!=decimal.Zero||l.PriceMode!="local"))throw new ArgumentException("Kaynak aktarım kaleminin birim, miktar, iskonto veya mali bağlamı geçersiz.");var lines=draft.Lines.Select(l=>{var erpNative=native?ErpImportedInvoiceRules.Amounts(l.Quantity,l.Price,l.Vat,l.Discounts!):null;var common=erpNative is null?OrderImportRules.Amounts(l.Quantity,l.Price,l.Vat,l.Discounts!):new ImportAmounts(erpNative.Gross,erpNative.Discount,erpNative.Net,erpNative.Tax,erpNative.Total);var currency=l.Currency??draft.Currency??new InvoiceCurrency(1,decimal.One);InvoiceCurrencyRules.Validate(currency);return new OrderLineAmounts(common.Gross,common.Discount,common.Net,common.Tax,decimal.Zero,common.Total,l.Price,l.Price/currency.Rate,common.Total/currency.Rate);}).ToArray();return new(lines,lines.Sum(l=>l.Gross),lines.Sum(l=>l.Discount),lines.Sum(l=>l.Net),lines.Sum(l=>l.Tax),0,lines.Sum(l=>l.Total),lines.Sum(l=>l.Total)/(draft.Currency?.Rate??decimal.One));}

    /// <summary>
    /// Builds the same context shape as SaveCore from an already authorized context, without
    /// repeating the mobile check.
    /// </summary>
    private async Task<OrderWriteContext> WriteContext(OrderEditorContext access, CancellationToken ct) {var user=await identity.FindAsync(formMenu.AktifKullanici.Id,ct) ?? throw new ErpAccessDeniedException(); return new(formMenu.SirketNo,formMenu.AktifSirket.Id,user.Id,user.UserName,user.Admin,access.Access,access.Company,access.User);}
    /// <summary>
    /// rules.Verify runs only after both the sample-mode and missing-rules checks pass.
    /// </summary>
    private void DemandLive(){ if(Demo)throw new CardRuleException("Örnek ortamda sipariş değiştirilemez."); if(rules is null)throw new CardRuleException("Sipariş kaynak doğrulayıcısı bulunamadı."); rules.Verify(); }
    /// <summary>
    /// In sample mode the result is fixed at add only. Otherwise the menu is loaded and
    /// CustomersAsync is called for the user before the three permission queries run. The queries
    /// map "Ekle", "Duzenle" and "Cikar" to add, edit and delete.
    /// </summary>
    internal async Task<object> Permissions(string kind,CancellationToken ct){var mode=OrderDocumentTypes.Get(kind);if(Demo)return new{add=true,edit=false,delete=false};await formMenu.YukleAsync(ct);var user=await identity.FindAsync(formMenu.AktifKullanici.Id,ct) ?? throw new ErpAccessDeniedException();await identity.CustomersAsync(user,formMenu.SirketNo,ct,mode.Program);var add=await identity.CustomerPermission(user,"Ekle",ct, mode.Program);var edit=await identity.CustomerPermission(user,"Duzenle",ct, mode.Program);var delete=await identity.CustomerPermission(user,"Cikar",ct, mode.Program);return new{add,edit,delete};}
}
