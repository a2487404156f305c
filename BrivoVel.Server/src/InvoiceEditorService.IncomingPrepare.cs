/*
 * Turns a received e-invoice into a prepared purchase document, then checks it again and records
 * it when it is saved. PrepareIncoming loads the stored incoming invoice and parses its UBL. It
 * checks the version, status, supplier tax ID and catalog codes, then fills a blank purchase
 * document with header and line values built from the UBL lines and the materials chosen by the
 * user. When that document is saved, ValidateIncoming repeats the checks inside the save
 * transaction and returns the parsed document. CompleteIncoming then stores the
 * supplier-code-to-material mappings, marks the incoming row as recorded and writes a log entry.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    private Task ValidateImportedStock(SqlConnection c, SqlTransaction t, InvoiceEditInput input, int[] ids, Dictionary<int,Dictionary<string,object?>> warehouses, Dictionary<int,Dictionary<string,object?>> materials, CancellationToken ct)
    {
        // Looks up each id in the warehouses dictionary, so an id with no entry throws before any
        // stock check runs; the result keeps the order of ids.
        return ValidateLineWarehouseStock(c, t, input, ids.Select(id => warehouses[id]).ToArray(), materials, ct);
    }
    /// <summary>
    /// Builds a new incoming-invoice service on each call from the same menu, identity, settings
    /// and configuration dependencies.
    /// </summary>
    private IncomingInvoiceService Incoming() => new(menu, identities, settings, configuration);
    private async Task ValidateIncomingExtraTax(SqlConnection c,SqlTransaction? t,InvoiceExtraTax tax,CancellationToken ct)
    {
        // The catalog is filtered by the tax code and read within the caller's transaction, which
        // may be null.
        var rows=await SqlInvoiceExtraTaxCatalog.Read(c,t,settings.CommandTimeoutSeconds,ct,tax.Code);
        // The match fails when the code does not resolve to exactly one row, when the catalog rate
        // is non-zero and differs from the UBL rate, when the catalog carries a VAT rate, or when
        // a withholding value is present. A catalog rate of zero therefore accepts any UBL rate.
        if(rows.Count!=1||N(rows[0],"Oran")!=0m&&N(rows[0],"Oran")!=tax.Rate||N(rows[0],"KdvOrani")!=0m||Present(rows[0].GetValueOrDefault("Stopaj")))throw new CardRuleException("UBL ÖİV kodu ve oranı ERP ek vergi kataloğuyla uyuşmuyor. 4081 tanımı, oranı ve ek vergi KDV/stopaj ayarlarını kontrol edin.",409);
    }
    private async Task<int> IncomingCurrencyType(SqlConnection c,SqlTransaction? t,IncomingInvoiceDocument document,CancellationToken ct)
    {
        // Checking the rate here also covers the later divisions by ExchangeRate, because both
        // prepare and validate call this method before those values are built.
        if(document.ExchangeRate<=0m)throw new ArgumentException("UBL döviz kuru pozitif olmalıdır.");
        return await ErpCurrencyCatalog.Resolve(c,t,document.Currency,settings.CommandTimeoutSeconds,ct);
    }
    /// <summary>
    /// Checks one UBL line's exemption, extra-tax and withholding codes against the ERP catalogs
    /// and copies the accepted values into seed. ValidateIncoming passes a throwaway dictionary, so
    /// there the method only validates.
    /// </summary>
    private async Task IncomingLineSeed(SqlConnection c,SqlTransaction? t,IncomingInvoiceLine source,Dictionary<string,object?> seed,CancellationToken ct)
    {
        // An exemption code must exist in the catalog and the line's VAT must be zero. HOLDLOCK
        // keeps the matched catalog row stable until the caller's transaction ends.
        if(source.ExemptionCode!=""){var ex=await Rows(c,t,"SELECT Kodu FROM dbo.KdvIstisnaKodlari WITH(HOLDLOCK) WHERE Kodu=@code",ct,("@code",source.ExemptionCode));if(ex.Count!=1||source.Vat!=0)throw new CardRuleException("UBL KDV istisna kodu ERP kataloğuyla veya sıfır KDV oranıyla uyuşmuyor.",409);}
        if(source.ExtraTax is {} tax){await ValidateIncomingExtraTax(c,t,tax,ct);seed["EkVergiKodu"]=tax.Code;seed["EkVergiOrani"]=tax.Rate;seed["EkVergiTutari"]=tax.Amount;}
        if(source.WithholdingCode=="")return;
        // A row for the current company is preferred over a shared row with a null or empty
        // company, and ties go to the lowest Id.
        var ws=await Rows(c,t,"SELECT TOP(1) Pay,Payda FROM dbo.TevkifatKodlari WITH(HOLDLOCK) WHERE Kodu=@code AND (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Id",ct,("@code",source.WithholdingCode),("@company",menu.SirketNo));
        // The catalog fraction must give exactly the UBL percentage: Pay 9 and Payda 10 give
        // 9/10*100 = 90, so the line must state 90. A zero or negative Payda is rejected before
        // the division.
        if(ws.Count!=1||N(ws[0],"Payda")<=0m||N(ws[0],"Pay")/N(ws[0],"Payda")*100m!=source.WithholdingRate)throw new CardRuleException("UBL tevkifat kodu ve oranı ERP kataloğuyla uyuşmuyor: "+source.WithholdingCode,409);
        seed["TevkifatKodu"]=source.WithholdingCode;seed["TevfikatPay"]=N(ws[0],"Pay");seed["TevfikatPayda"]=N(ws[0],"Payda");
    }
    private static void IncomingHeaderValues(IncomingInvoiceDocument? document,Dictionary<string,object?> values)
    {
        // Array.IndexOf yields -1 when the UBL type is not in InvoiceElectronicRules.Types, and
        // that -1 is stored as the type number.
        if(document is null)return;values["EFaturaTipiText"]=document.Type;values["EFaturaTipi"]=Array.IndexOf(InvoiceElectronicRules.Types,document.Type);values["EfaturaSenaryoText"]=document.Profile;
        // The flag is set when any line has an exemption code, but a header code is stored only
        // when there is exactly one distinct code. Lines coded with two different codes give true
        // and an empty code.
        var codes=document.Lines.Select(l=>l.ExemptionCode).Where(c=>c!="").Distinct().ToArray();values["KdvMuafiyetVar"]=codes.Length>0;values["KdvMuafiyetKodu"]=codes.Length==1?codes[0]:"";
    }
    private static void IncomingLineValues(IncomingInvoiceDocument? document,int index,int currencyType,InvoiceLineAmounts amount,Dictionary<string,object?> values)
    {
        // With an extra tax, GenelTutar leaves that tax out of the line total. A total of 1100
        // with 100 extra tax stores 1000.
        if(document is null)return;var source=document.Lines[index];if(source.ExtraTax is {} extra){values["EkVergiKodu"]=extra.Code;values["EkVergiOrani"]=extra.Rate;values["EkVergiTutari"]=extra.Amount;values["EkVergiKdvOrani"]=0m;values["GenelTutar"]=amount.Total-amount.ExtraTax;}
        // The foreign-currency total is derived back from the local total. A total of 3200 at rate
        // 32 gives 100.
        values["KdvMuafiyetKodu"]=source.ExemptionCode;values["DovizTuru"]=currencyType;values["DovizKuru"]=document.ExchangeRate;values["DovizBirimFiyat"]=source.Price;values["DovizGenelTutar"]=amount.Total/document.ExchangeRate;
    }
    internal async Task<object?> PrepareIncoming(IncomingPrepareInput mapping, CancellationToken ct)
    {
        // Fixed-asset imports take a separate path before the type and line checks below.
        if(mapping.Assets)return await PrepareAssetIncoming(mapping,ct);
        // Only purchase types 1, 3 and 4 are accepted, with between 1 and 500 mapped lines.
        if(mapping.Type is not 1 and not 3 and not 4 || mapping.Lines is null || mapping.Lines.Length is < 1 or > 500)throw new ArgumentException("Alım türü ve kalem eşleştirmelerini kontrol edin.");
        var service=Incoming();await service.Authorize(ct);
        // A blank purchase document of the requested type comes from Open, and only type 3 also
        // passes the "3-2-1" argument. Its JSON form is then filled in place and returned.
        var created=await Open("purchases",0,mapping.Type,ct,false,mapping.Type==3?"3-2-1":null);
        var data=JsonSerializer.SerializeToNode(created,new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // The version the user mapped against must still match the stored row, so a changed
        // invoice forces a reopen. No transaction is used here because nothing is written.
        var row=await service.Row(c,null,mapping.Id,ct);if(IncomingInvoiceService.Version(row)!=mapping.Version)throw new CardRuleException("Gelen fatura değişti; yeniden açın.",409);
        if(Present(row.GetValueOrDefault("Kaydedildi"))||string.Equals(S(row,"YanitTuru").Trim(),"RED",StringComparison.OrdinalIgnoreCase)||Present(row.GetValueOrDefault("HariciYollaIptalEdildi")))throw new CardRuleException("Kaydedilmiş, reddedilmiş veya iptal edilmiş gelen fatura yeniden içeri alınamaz.",409);
        var document=IncomingInvoiceUbl.Parse(IncomingInvoiceService.Bytes(row));
        // Return-type UBL documents can only be imported as type 3.
        if(document.Type is "IADE" or "TEVKIFATIADE"&&mapping.Type!=3)throw new ArgumentException("İade e-faturası toptan satış iade belgesi olarak alınmalıdır.");
        if(document.Blockers.Length!=0)throw new CardRuleException(string.Join(" ",document.Blockers),409);
        // Mapped lines pair with UBL lines by position, so their counts must be equal.
        if(document.Lines.Length!=mapping.Lines.Length)throw new ArgumentException("Tüm UBL kalemleri eşleştirilmelidir.");
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,"3-2-1");
        // An unknown, inactive or other-company customer raises the same access error as a
        // customer the user may not see.
        var customer=(await Rows(c,null,"SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1",ct,("@id",mapping.CustomerId),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
        // Unrestricted users skip the check. Otherwise a non-empty department or authority code
        // must be in the user's lists, and the customer type must not be hidden.
        if(!access.Unrestricted && ((!string.IsNullOrEmpty(S(customer,"BolumKodu"))&&!access.Departments.Contains(S(customer,"BolumKodu")))||(!string.IsNullOrEmpty(S(customer,"YetkiKodu"))&&!access.Codes.Contains(S(customer,"YetkiKodu")))||access.HiddenTypes.Contains((short)N(customer,"Turu"))))throw new ErpAccessDeniedException();
        // The UBL sender must match either the customer's tax number or national ID after
        // trimming, and an empty sender ID always fails.
        if(document.SupplierTaxId.Length==0||(S(customer,"VergiNo").Trim()!=document.SupplierTaxId&&S(customer,"TckNo").Trim()!=document.SupplierTaxId))throw new CardRuleException("Cari VKN/TCK bilgisi UBL göndereniyle uyuşmuyor.",409);
        // The resolved currency type is not used here; the call only rejects an unknown currency
        // or a non-positive rate before lines are built.
        await IncomingCurrencyType(c,null,document,ct);
        var scale=await PriceScale(c,ct);var lines=new List<Dictionary<string,object?>>();var materials=new List<object?>();
        for(var i=0;i<mapping.Lines.Length;i++)
        {
            var selected=mapping.Lines[i];
            // A material is rejected when it is missing, inactive, belongs to another company or
            // has type 5.
            var material=(await Rows(c,null,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company AND ISNULL(Aktif,1)=1 AND Turu<>5",ct,("@id",selected.MaterialId),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
            if(!access.Unrestricted && ((!string.IsNullOrEmpty(S(material,"BolumKodu"))&&!access.Departments.Contains(S(material,"BolumKodu")))||(!string.IsNullOrEmpty(S(material,"YetkiKodu"))&&!access.Codes.Contains(S(material,"YetkiKodu")))))throw new ErpAccessDeniedException();
            // The chosen unit must be one of the material's units by sequence. Its factor turns
            // the UBL quantity into the base quantity: 3 boxes with factor 12 give 36.
            var unit=InvoiceUnits.Read(material).SingleOrDefault(u=>u.Sequence==selected.UnitSequence)??throw new ArgumentException($"{i+1}. kalemin ERP birimini seçin.");
            // The UBL price is converted to local currency and rounded half away from zero to the
            // price scale, capped at 28, the largest scale decimal allows. Price 1.2345 at rate
            // 32.5 gives 40.12125, or 40.12 at scale 2.
            var source=document.Lines[i];var line=new Dictionary<string,object?>{["ID"]=0,["MalzemeId"]=selected.MaterialId,["Brm"]=unit.Name,["BrmSira"]=unit.Sequence,["BrmCarpani"]=unit.Factor,["Miktar"]=source.Quantity,["AnaMiktari"]=source.Quantity*unit.Factor,["BrmFiyati"]=decimal.Round(source.Price*document.ExchangeRate,Math.Min(scale,28),MidpointRounding.AwayFromZero),["KdvOran"]=source.Vat,["OzelMusteriKodu"]=source.Code,["Aciklama"]=IncomingInvoiceUbl.LineDescription(source)};
            // Discount slots 0 to 5 fill Isk1 to Isk6, so Discounts must hold at least six
            // entries.
            for(var discount=0;discount<6;discount++)line["Isk"+(discount+1)]=source.Discounts[discount];
            await IncomingLineSeed(c,null,source,line,ct);lines.Add(line);materials.Add(MaterialView(material,scale));
        }
        // The UBL number fills both No and BelgeNo, and the UBL date fills both the date and the
        // due date.
        var header=data["header"]!.AsObject();header["EkVergiTutari"]=document.OtherTaxes;header["No"]=document.Number;header["Tarih"]=document.Date;header["Vade"]=document.Date;header["CariId"]=mapping.CustomerId;header["BelgeNo"]=document.Number;header["Ozelkod"]="EfaturaKayıt";header["Aciklama"]="Gelen e-Fatura · "+document.Uuid;
        header["PlasiyerId"]=(int)N(customer,"PlasiyerId");data["lines"]=JsonSerializer.SerializeToNode(lines);data["materials"]=JsonSerializer.SerializeToNode(materials,new JsonSerializerOptions(JsonSerializerDefaults.Web));data["customer"]=JsonSerializer.SerializeToNode(new{Id=mapping.CustomerId,Code=S(customer,"Kodu"),Name=S(customer,"Adi")});
        // The reference carries the version and the archive flag, and its "stock" target is
        // checked again by ValidateIncoming at save time.
        data["incoming"]=JsonSerializer.SerializeToNode(new IncomingInvoiceReference(mapping.Id,mapping.Version,mapping.Archive,"stock"),new JsonSerializerOptions(JsonSerializerDefaults.Web));
        data["incomingSource"]=JsonSerializer.SerializeToNode(new{Currency=document.Currency,ExchangeRate=document.ExchangeRate,Type=document.Type,Profile=document.Profile},new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return data;
    }
    private async Task<IncomingInvoiceDocument?> ValidateIncoming(SqlConnection c,SqlTransaction t,InvoiceEditInput input,InvoiceAmounts amounts,Dictionary<string,object?> customer,CancellationToken ct,bool assets=false)
    {
        // No reference means an ordinary purchase invoice, and null tells the caller there is
        // nothing to complete. The target must match the saving service, stock or assets.
        var reference=input.Incoming;if(reference is null)return null;if(reference.Target!=(assets?"assets":"stock"))throw new ArgumentException("Demirbaş alımı kendi kayıt servisi üzerinden kaydedilmelidir.");
        // Archiving on save needs its own permission on top of the basic incoming-invoice
        // permission.
        var service=Incoming();await service.Authorize(ct);if(reference.Archive)await service.AuthorizeArchive(ct);
        // Unlike prepare, the row is read in the save transaction, so the checks below run against
        // the state being committed.
        var row=await service.Row(c,t,reference.Id,ct);if(IncomingInvoiceService.Version(row)!=reference.Version)throw new CardRuleException("Gelen fatura değişti. Eşleştirme ekranını yeniden açın.",409);
        if(Present(row.GetValueOrDefault("Kaydedildi")))throw new CardRuleException("Bu gelen fatura daha önce kaydedilmiş. Alım Faturaları listesinden düzenleyin.",409);
        if(string.Equals(S(row,"YanitTuru").Trim(),"RED",StringComparison.OrdinalIgnoreCase)||Present(row.GetValueOrDefault("HariciYollaIptalEdildi")))throw new CardRuleException("Reddedilmiş veya haricen iptal edilmiş fatura içeri alınamaz.",409);
        var document=IncomingInvoiceUbl.Parse(IncomingInvoiceService.Bytes(row));
        if(document.SupplierTaxId.Length==0||(S(customer,"VergiNo").Trim()!=document.SupplierTaxId&&S(customer,"TckNo").Trim()!=document.SupplierTaxId))throw new CardRuleException("Seçilen carinin VKN/TCK bilgisi UBL göndereniyle uyuşmuyor.",409);
        // The stored invoice number and UUID must match the parsed UBL, which binds the row to its
        // own XML.
        if(S(row,"FaturaNo")!=document.Number||S(row,"UUID")!=document.Uuid)throw new CardRuleException("ERP gelen fatura başlığı ile UBL kimliği uyuşmuyor.",409);
        // The currency result is again discarded; the call only repeats the currency and rate
        // checks under the transaction.
        IncomingInvoiceUbl.ValidateTransfer(document,input,amounts);await IncomingCurrencyType(c,t,document,ct);
        // The catalog checks run again for every line, so a catalog change since preparation
        // blocks the save.
        foreach(var source in document.Lines)await IncomingLineSeed(c,t,source,new(),ct);
        // UPDLOCK with HOLDLOCK locks the searched range, so a second save with the same number
        // waits until this transaction ends. Stock purchases are matched by customer and number
        // for types up to 5. Asset documents are matched only by number with type 1.
        var existing=await Rows(c,t,assets?"SELECT TOP(1) BelgeId FROM dbo.DemirbasBelgeleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND Turu=1":"SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND No=@number AND Turu<=5",ct,("@company",menu.SirketNo),("@customer",input.CustomerId),("@number",input.Number));if(existing.Count>0)throw new CardRuleException("Aynı cari ve numarayla bir alım faturası zaten var. Alım Faturaları listesinden açın.",409);return document;
    }
    private async Task CompleteIncoming(SqlConnection c,SqlTransaction t,InvoiceEditInput input,IncomingInvoiceDocument? document,int invoiceId,string username,DateTime now,CancellationToken ct,bool assets=false)
    {
        // Runs only for an imported invoice, after the purchase document has been written and its
        // id is known.
        var reference=input.Incoming;if(reference is null||document is null)return;
        for(var i=0;i<document.Lines.Length;i++)
        {
            // input.Lines is indexed by the UBL line position, so input line i is taken as the
            // mapping for UBL line i.
            var code=document.Lines[i].Code;
            if(string.IsNullOrWhiteSpace(code))continue;
            // Mappings are kept per company, supplier, asset flag and supplier product code, and
            // are locked until commit.
            var matches=await Rows(c,t,"SELECT * FROM dbo.EfaturaMalzemeEsleme WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND CariId=@customer AND ISNULL(Demirbas,0)=@assets AND MusteriUrunKodu=@code",ct,("@company",menu.SirketNo),("@customer",input.CustomerId),("@code",code),("@assets",assets));
            if(matches.Count>1)throw new CardRuleException("Aynı tedarikçi ürün kodunun birden fazla ERP eşleştirmesi var.",409);
            // When several UBL lines share a supplier code, every one must map to the same
            // material, because only one mapping per code is stored.
            if(document.Lines.Select((l,j)=>(l,j)).Any(x=>x.l.Code==code&&input.Lines[x.j].MaterialId!=input.Lines[i].MaterialId))throw new CardRuleException("Aynı tedarikçi koduna farklı ERP malzemeleri seçilemez.",409);
            var target=assets?"DemirbasId":"MalzemeId";
            // The column name comes only from the two literals above. The update-then-insert
            // pattern relies on the locks taken by the select above to keep the pair atomic.
            using var command=Command(c,t,"UPDATE dbo.EfaturaMalzemeEsleme SET ["+target+"]=@material WHERE SirketKodu=@company AND CariId=@customer AND ISNULL(Demirbas,0)=@assets AND MusteriUrunKodu=@code; IF @@ROWCOUNT=0 INSERT dbo.EfaturaMalzemeEsleme(SirketKodu,CariId,MusteriUrunKodu,Demirbas,["+target+"]) VALUES(@company,@customer,@code,@assets,@material)");
            command.Parameters.AddWithValue("@assets",assets);command.Parameters.AddWithValue("@company",menu.SirketNo);command.Parameters.AddWithValue("@customer",input.CustomerId);command.Parameters.AddWithValue("@code",code);command.Parameters.AddWithValue("@material",input.Lines[i].MaterialId);await command.ExecuteNonQueryAsync(ct);
        }
        // Only a row not yet recorded is updated, and archive fields change only when archiving
        // was requested.
        using var mark=Command(c,t,"UPDATE dbo.EfaturalarGelen SET Kaydedildi=1,Okundu=1,Arsivlendi=CASE WHEN @archive=1 THEN 1 ELSE Arsivlendi END,ArsivZamani=CASE WHEN @archive=1 THEN @now ELSE ArsivZamani END,ArsivleyenKullanici=CASE WHEN @archive=1 THEN @user ELSE ArsivleyenKullanici END WHERE Id=@id AND (SirketKodu=@company OR SirketKodu IS NULL) AND ISNULL(Kaydedildi,0)=0");
        mark.Parameters.AddWithValue("@archive",reference.Archive);mark.Parameters.AddWithValue("@now",now);mark.Parameters.AddWithValue("@user",username);mark.Parameters.AddWithValue("@id",reference.Id);mark.Parameters.AddWithValue("@company",menu.SirketNo);
        // Anything other than exactly one updated row means the invoice was recorded elsewhere, so
        // the whole transaction fails.
        var marked=await mark.ExecuteNonQueryAsync(ct);if(marked!=1)throw new CardRuleException("Gelen fatura başka bir işlem tarafından kaydedildi.",409);
        // The log entry is written as a change to the incoming invoice's record and links the
        // incoming id, the new invoice id and the ETTN.
        await Write(c,t,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=now,["Header"]="Web App · Gelen e-faturayı alım faturası olarak kaydetti",["Details"]="Web App · Gelen ID: "+reference.Id+" · Fatura ID: "+invoiceId+" · ETTN: "+document.Uuid,["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=username,["ModuleNo"]=16,["ProgramNo"]=1,["KayitId"]=reference.Id,["SirketKodu"]=menu.SirketNo,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false},ct);
    }
}
