/*
 * Checks stock-sale prices against the latest incoming cost, creates or updates the dispatch
 * record tied to an invoice, and snapshots or rechecks the caller's write permissions.
 * ValidateSaleCost and CreateAutomaticDispatch run on the caller's connection and transaction and
 * take locks that hold for its lifetime. CaptureWriteAuthority reads identity, company access,
 * customer permission and user/company options into an InvoiceWriteAuthority. ReauthorizeWrite
 * takes that snapshot again and rejects the save with 409 if any compared field or version
 * differs.
 */
using System.Data.Common;
using System.ComponentModel.DataAnnotations;
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;
using Row = System.Collections.Generic.Dictionary<string, object?>;
namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService
{
    private async Task ValidateSaleCost(SqlConnection c,SqlTransaction t,InvoiceEditInput input,Row company,Dictionary<int,Row>materials,CancellationToken ct)
    {
        // A policy of zero or less disables the check. Two or more blocks any below-cost sale.
        // Values in between allow it only once the input confirms below-cost selling.
        var policy=N(company,"BelgelerdeZararinaSatisUyarisiKontrolu");
        if(!InvoiceDocumentTypes.StockSale(input.Type)||policy<=0m)return;
        foreach(var line in input.Lines)
        {
            // The end bound is the day after the invoice date, so entries up to the end of the
            // invoice day count. Ordering by date and ID picks the latest one.
            var source=await Rows(c,t,"""SELECT TOP(1) * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND GirisCikisKodu=1 AND Turu IN(1,11,26,90) AND Tarih<@end ORDER BY Tarih DESC,ID DESC""",ct,("@company",menu.SirketNo),("@material",line.MaterialId),("@end",input.Date.Date.AddDays(1)));
            // Skips lines with no prior incoming entry or a zero quantity, which also avoids
            // dividing by zero below.
            var row=source.SingleOrDefault();if(row==null||N(row,"AnaMiktari")==0)continue;
            // Base unit cost is net over quantity. For example, Net 1000 and AnaMiktari 50 give
            // 20.
            var unit=N(row,"AnaMiktari");var cost=N(row,"Net")/unit;
            // The first three reflected amounts are added and the last is subtracted. Each uses
            // its per-unit price column when that is set, otherwise its net column divided by
            // quantity. For example, a null price with net 100 over quantity 50 adds 2, making
            // cost 22.
            foreach(var(price,net,sign)in new[]{("YansiyanAntrepoMasraflariFiyat","YansiyanAntrepoMasraflariNet",1),("YansiyanGiderlerNetFiyat","YansiyanGiderlerNet",1),("YansiyanDisTicaretMasraflariFiyat","YansiyanDisTicaretMasraflari",1),("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat","YansiyanFiyatFarkiHizmetBedeliGelirleri",-1)})
                cost+=sign*(row.GetValueOrDefault(price)is null or DBNull?N(row,net)/unit:N(row,price));
            // A price equal to cost passes.
            if(line.Price>=cost)continue;
            // Looks up the material in the supplied dictionary only to name it in the error.
            if(policy>=2m||!input.BelowCostConfirmed){var material=materials[line.MaterialId];var name=BusinessAuditText.RecordName(S(material,"Kodu"),S(material,"Adi"));throw new CardRuleException((policy>=2m?"Zararına satış engellendi.":"Maliyet altında satış var. Kontrol edip maliyet altı satış onayını verin.")+" Malzeme: "+name,409);}
        }
    }
    private async Task CreateAutomaticDispatch(SqlConnection c,SqlTransaction t,InvoiceEditInput input,Row company,Row customer,Row header,int invoiceId,string medium,List<Row>linked,CancellationToken ct)
    {
        // With several linked dispatches, each is processed alone by calling this method with a
        // one-element list. The totals check then follows and the method returns.
        if(linked.Count>1){foreach(var row in linked)await CreateAutomaticDispatch(c,t,input,company,customer,header,invoiceId,medium,new()
        {
            row
        },ct);
            // Linked dispatches are re-read after the per-dispatch updates, so the sums reflect
            // the written rows.
            var completeRows=await LinkedDispatches(c,t,invoiceId,ct);
            var groupRows=completeRows;
            // Each summed field is rounded to 2 places away from zero before comparing; for
            // example, 100.005 becomes 100.01. The whole check is skipped if any linked dispatch
            // is shared.
            foreach(var field in new[]{"Brut","Isk","Net","Kdv","GenelToplam"})
                if(!linked.Any(SharedDispatch)&&
                   Math.Round(groupRows.Sum(r=>N(r,field)),2,MidpointRounding.AwayFromZero)!=N(header,field))
                    throw new CardRuleException("İrsaliye grupları fatura toplamıyla uyuşmuyor. İşlem geri alındı: "+field,409);
            return;}
        var existing=linked.SingleOrDefault();
        // A shared dispatch only has its totals refreshed and is not rewritten from this invoice.
        if(existing!=null&&SharedDispatch(existing)){await RefreshDispatchTotals(c,t,existing,ct,true);return;}
        var dispatchTime=existing?.GetValueOrDefault("Tarih");DateTime dispatchDate=default;if(dispatchTime is DateTime d)dispatchDate=d;
        // The lock check applies only when an existing dispatch has a DateTime date. It rejects
        // dates covered by a lock row for module -1 or 3.
        if(dispatchTime is DateTime&&(await Rows(c,t,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,3) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",menu.SirketNo),("@date",dispatchDate))).Count>0)
            throw new CardRuleException("Bağlı irsaliyenin tarihi kilitli dönemdedir.",409);
        // When editing an invoice that has no dispatch, one is created only on an explicit create
        // action.
        if(input.Id>0&&existing==null&&input.DispatchChange?.Action!="create")return;
        // For a new invoice without an explicit create action, creation requires type 8 and the
        // company's per-invoice dispatch flag.
        if(existing==null&&input.DispatchChange?.Action!="create"&&!(input.Type==8&&Present(company.GetValueOrDefault("HerFaturaIcinIrsaiyeOlussun"))))return;
        var criterion=N(company,"OtomatikIrsaliyeOlusturmaKriteri");
        // Criterion 1 creates only for the "efatura" medium and 2 only for "earsiv". Criterion 0
        // applies no medium restriction.
        if(existing==null&&input.DispatchChange?.Action!="create"&&((criterion==1&&medium!="efatura")||(criterion==2&&medium!="earsiv")))return;
        // Only criteria outside 0–2 reach this point when creating, because a mismatch under 1 or
        // 2 has already returned.
        if(existing==null&&criterion!=0&&criterion!=1&&criterion!=2)
            throw new CardRuleException("Otomatik irsaliye kriteri tanınmıyor.",409);
        // A new dispatch is electronic if the customer or the company flag says so. An existing
        // one keeps its stored flag.
        var electronicDispatch=existing==null?(Present(customer.GetValueOrDefault("EIrsaliye"))||Present(company.GetValueOrDefault("TumIrsaliyelerEirsaliyeDuzenlenecek"))):Present(existing.GetValueOrDefault("Eirsaliye"));
        if(electronicDispatch&&!Present(company.GetValueOrDefault("EirsaliyeKullanicisi")

        ))throw new CardRuleException("Şirketin e-irsaliye kullanıcı ayarı ERP şirket tanımlarında etkinleştirilmelidir.",409);
        if(electronicDispatch)await ValidateElectronicDispatchTransport(c,t,input,header,ct);ErpNumberOption template=null;
        // The numbering scope is 16/10 for electronic dispatches, otherwise 3 and invoice type
        // plus 10. The user's own dynamic template is preferred, then a standard one.
        if(existing==null){var scope=new ErpNumberScope(menu.SirketNo,menu.AktifKullanici.Id,input.Department,electronicDispatch?16:3,electronicDispatch?10:input.Type+10);var options=await ErpNumbering.Read(c,t,scope,ct);template=options.FirstOrDefault(x=>x.Mode=="dynamic"&&x.UserId==scope.UserId)??options.FirstOrDefault(x=>x.Mode=="standard");
        if(template==null||string.IsNullOrEmpty(template.Preview))throw new CardRuleException(electronicDispatch?"Otomatik e-irsaliye için 16/10 numara şablonu tanımlayın.":"Otomatik satış irsaliyesi için 3/18 numara şablonu tanımlayın.",409);
        await ErpNumbering.Consume(c,t,scope,template.Mode,template.Id,template.Preview,ct);
        // Checks the consumed number against dispatches of type invoice type plus 10. UPDLOCK and
        // HOLDLOCK keep that key range locked for the transaction.
        var duplicateNumber=await Rows(c,t,"SELECT TOP(1) Id FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu=@dispatchType AND No=@no",ct,("@company",menu.SirketNo),("@no",template.Preview),("@dispatchType",input.Type+10));
        if(duplicateNumber.Count>0)throw new CardRuleException("Otomatik irsaliye numarası daha önce kullanılmış.",409);}
        // An existing dispatch keeps its own number.
        var number=existing==null?template!.Preview:S(existing,"No");
        // The number check runs only for newly created electronic dispatches.
        var numberWarning=existing==null&&electronicDispatch?await CheckDispatchNumber(c,t,number,input.Date,0,input.ElectronicDispatchNumberApproval,ct,true):null;
        // An existing dispatch keeps its type, date, description and document number, while the
        // other fields are taken from the current input. The currency set here is replaced later
        // by CurrencyValues.
        var dispatch=new Dictionary<string,object?>{["Turu"]=existing==null?input.Type+10:(int)N(existing,"Turu"),["Durumu"]=0,["BolumKodu"]=input.Department,["SirketKodu"]=menu.SirketNo,["CariId"]=input.CustomerId,["CariSubeId"]=0,["AmbarId"]=input.WarehouseId,["Tarih"]=existing?.GetValueOrDefault("Tarih")??input.Date,["Aciklama"]=existing?.GetValueOrDefault("Aciklama")??input.Description,["FaturaId"]=invoiceId,["GizliBelge"]=header.GetValueOrDefault("GizliBelge"),["No"]=number,["BelgeNo"]=existing?.GetValueOrDefault("BelgeNo")??input.DocumentNumber,["Ozelkod"]=input.SpecialCode,["DovizTuru"]=1,["DovizKuru"]=1m,["FaturadanOlusanIrsaiye"]=existing==null||Present(existing.GetValueOrDefault("FaturadanOlusanIrsaiye")),["Eirsaliye"]=electronicDispatch,["Tutar"]=header["Brut"]};foreach(var field in new[]{"TasiyiciFirmaId","TasiciPersonelId","TasiyiciPlaka","TasiyiciVkno","TasiyiciAdi","YabanciPlaka"})dispatch[field]=header.GetValueOrDefault(field);dispatch["SevkTarihi"]=input.Transport?.DispatchDate??input.Date;
        // The branch falls back to 0 when the header has none. The sent flag is reset only on
        // creation, so an existing electronic dispatch keeps its state.
        dispatch["CariSubeId"]=header.GetValueOrDefault("CariSubeId")??0;if(electronicDispatch){dispatch["EirsaliyeSenaryo"]=0;dispatch["EirsaliyeSenaryoText"]="TEMELIRSALIYE";dispatch["EirsaliyeTipi"]=0;dispatch["EirsaliyeTipiText"]="SEVK";if(existing==null)dispatch["GibeGonderildi"]=false;}dispatch["SoforAdi"]="";
        // Single throws if the driver does not exist in the active company.
        if(input.Transport?.DriverId>0){var driver=(await Rows(c,t,"SELECT Adi,Soyadi FROM dbo.TasiyiciPersoneller WHERE Id=@id AND SirketKodu=@company",ct,("@id",input.Transport.DriverId),("@company",menu.SirketNo))).Single();dispatch["SoforAdi"]=S(driver,"Adi")+" "+S(driver,"Soyadi");}
        // Header totals are copied first. Values returned by DispatchTotals later overwrite any of
        // the same keys.
        foreach(var field in new[]{"Brut","Isk","Net","Kdv","GenelToplam","DovizGenelToplam","MiktarNetKg","MiktarBrutKg","MiktarHacimDs"})dispatch[field]=header[field];
        dispatch["PlasiyerId"]=input.SalespersonId;dispatch["GenelIsk1"]=input.GeneralDiscount;dispatch["GenelIskTutar1"]=header.GetValueOrDefault("GenelIskTutar1");dispatch["TevfikatTutar"]=header.GetValueOrDefault("TevfikatTutar");
        dispatch["DuzeltenKullaniciId"]=menu.AktifKullanici.Id;dispatch["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App";dispatch["DuzeltmeZamani"]=DateTime.Now;
        // Creator fields are set only on insert, so an update keeps the original creator.
        if(existing==null){dispatch["EkleyenKullaniciId"]=menu.AktifKullanici.Id;dispatch["EkleyenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App";dispatch["EklemeZamani"]=DateTime.Now;}
        // Selects unassigned invoice lines and, for an existing dispatch, the lines already tied
        // to it. The rows stay locked until the transaction ends.
        var rows=await Rows(c,t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@invoice AND Turu=@type AND "+(existing==null?"ISNULL(IrsaliyeId,0)=0":"(IrsaliyeId=@dispatch OR ISNULL(IrsaliyeId,0)=0)"),ct,("@company",menu.SirketNo),("@invoice",invoiceId),("@type",input.Type),("@dispatch",existing==null?0:(int)N(existing,"Id")));
        if(rows.Count==0)throw new CardRuleException("İrsaliyeye bağlı fatura satırı kalmadı. İrsaliye Sil komutunu kullanın.",409);
        // Without an input currency, rate 1 with factor 1 is used.
        foreach(var total in DispatchTotals(rows))dispatch[total.Key]=total.Value;CurrencyValues(dispatch,input.Currency??new(1,1m),N(dispatch,"GenelToplam"));
        // Passing id 0 inserts a new row; a nonzero id updates that dispatch. The returned id is
        // used for linking and logging.
        var dispatchId=await Write(c,t,"MalzemeFisleri","Id",existing==null?0:(int)N(existing,"Id"),dispatch,ct);
        // Links only lines still unassigned. The update runs for a new dispatch or when exactly
        // one dispatch is linked.
        using var update=Command(c,t,"UPDATE dbo.BelgeDetaylari SET IrsaliyeId=@dispatch WHERE BelgeId=@invoice AND SirketKodu=@company AND Turu=@type AND ISNULL(IrsaliyeId,0)=0");update.Parameters.AddWithValue("@dispatch",dispatchId);update.Parameters.AddWithValue("@invoice",invoiceId);update.Parameters.AddWithValue("@company",menu.SirketNo);update.Parameters.AddWithValue("@type",input.Type);if(existing==null||linked.Count==1)await update.ExecuteNonQueryAsync(ct);
        // The log entry's add and change flags follow whether the dispatch was created or updated.
        if(numberWarning!=null)await LogDispatchNumber(c,t,dispatchId,numberWarning,ct);await Write(c,t,"Log","ID",0,new(){["Tarih"]=DateTime.Now,["Header"]=existing==null?"Web App · Faturadan otomatik irsaliye oluşturdu":"Web App · Faturaya bağlı irsaliyeyi güncelledi",["Details"]="Web App · İrsaliye No: "+number+" · Fatura No: "+input.Number,["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App",["ModuleNo"]=3,["ProgramNo"]=0,["KayitId"]=dispatchId,["SirketKodu"]=menu.SirketNo,["Ekleme"]=existing==null,["Degistirme"]=existing!=null,["Silme"]=false},ct);
    }

    private async Task<InvoiceWriteAuthority> CaptureWriteAuthority(string kind, bool editing, CancellationToken ct, string? importProgram = null)
    {
        // The menu must be loaded before the active user and company are read.
        await menu.YukleAsync(ct);
        var identity=await identities.FindAsync(menu.AktifKullanici.Id,ct)??throw new ErpAccessDeniedException();
        var companyNo=menu.SirketNo;var companyId=menu.AktifSirket.Id;
        if(!await identities.CanUseCompanyAsync(identity,companyNo,ct))throw new ErpAccessDeniedException();
        var authorityProgram=importProgram??Program(kind);
        // An import program must be in the fixed list or in GeneratedSalesPrograms, otherwise
        // access is denied.
        if(importProgram!=null&&importProgram is not("2-2-7-3"or"2-2-7-4"or"5-5-1"or"98-014-09"or"98-014-11"or"98-014-05"or"98-014-12"or"98-014-13"or"98-014-04"or"98-014-06")&&!GeneratedSalesPrograms.Contains(importProgram))throw new ErpAccessDeniedException();
        var access=await identities.CustomersAsync(identity,companyNo,ct,authorityProgram);
        // Requires "Duzenle" when editing or when the import program demands edit rights,
        // otherwise "Ekle".
        if(!await identities.CustomerPermission(identity,editing||GeneratedSalesPrograms.RequiresEdit(importProgram)?"Duzenle":"Ekle",ct,authorityProgram))throw new ErpAccessDeniedException();
        // Options are read over a separate system connection, disposed when the method ends.
        await using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);
        var options=await ErpUserCompanyOptionsReader.Read(system,identity.Id,companyId,settings.CommandTimeoutSeconds,ct);
        // Non-admin users whose price-field lock flag is true are denied.
        if(!identity.Admin&&options.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali")is bool locked&&locked)
            throw new ErpAccessDeniedException();
        var preferences=await new WebPreferencesStore(menu,settings,configuration).Read(ct);
        // Web preferences are stored into the company options before the version is computed, so
        // they are included in what Version receives.
        options.Company["WebInvoiceSplitPayments"]=preferences.Values.InvoiceSplitPayments;
        options.Company["WebInvoicePreferencesRevision"]=preferences.Revision;
        // The access version is the JSON serialization of the customer access result.
        return new(companyNo,companyId,identity,access,options.Company,options.User,CardRecordValues.Version(options.Company),CardRecordValues.Version(options.User),JsonSerializer.Serialize(access));
    }
    /// <summary>
    /// Recaptures authority with the same arguments and compares company, company id, user id and
    /// the three versions.
    /// </summary>
    internal async Task ReauthorizeWrite(InvoiceWriteAuthority expected,string kind,bool editing,CancellationToken ct,string? importProgram=null){var current=await CaptureWriteAuthority(kind,editing,ct,importProgram);if(current.Company!=expected.Company||current.CompanyId!=expected.CompanyId||current.User.Id!=expected.User.Id||current.CompanyVersion!=expected.CompanyVersion||current.UserVersion!=expected.UserVersion||current.AccessVersion!=expected.AccessVersion)throw new CardRuleException("Fatura kaydı sırasında kullanıcı/şirket yetkileri veya ayarları değişti. Formu yeniden açın.",409);}
    /// <summary>
    /// Exposes MaterialView internally with a fixed second argument of 5.
    /// </summary>
    internal object RequestMaterialView(Row row)=>MaterialView(row,5);
}
