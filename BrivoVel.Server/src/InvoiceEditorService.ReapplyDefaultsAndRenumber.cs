/*
 * Rebuilds the prices and defaults of an invoice draft's lines from ERP data, gives a saved sales
 * invoice a new number and today's date, and decides whether a retail header field may be edited.
 * ReapplyDefaults checks the draft against the session and loads the customer, material cards,
 * warehouse and company. It then walks each line to set price, currency, payment, extra tax and
 * withholding, caching lookups that repeat. It returns the rebuilt draft, its calculated amounts
 * and per-line display rows. RenumberInvoice runs inside the caller's transaction: it reserves a
 * template number under locks and writes the number and date onto matching detail and account
 * movement rows.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Globalization;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Guards run before any database work: confirmation, demo mode, a scope string of the form
    /// "userId:companyId" that must match the session, and incoming invoices, whose source line
    /// values are kept.
    /// </summary>
    async Task<object>ReapplyDefaults(InvoiceLineCommandInput command,CancellationToken ct){
        if(!command.Confirmed)throw new ArgumentException("Fiyat ve kalem varsayılanlarını yeniden atamak için onay gereklidir.");
        if(Demo)throw new CardRuleException("Örnek ortamda ERP fiyat ve malzeme tanımları bulunmuyor.",409);
        var draft=command.Draft;
        if(draft.Scope!=$"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}")throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Faturayı yeniden açın.",409);
        if(draft.Incoming is not null)throw new CardRuleException("Gelen faturanın kaynak kalem değerleri korunur.",409);
        // A draft needs 1 to 99999 lines, a year from 1900 to 9998, and a non-negative customer
        // id, where 0 means no customer. Each line needs a positive material id and exactly six
        // discount slots.
        if(draft.Lines is null||draft.Lines.Length is<1 or>99999||draft.Date.Year is<1900 or>=9999||draft.CustomerId<0||draft.Lines.Any(l=>l is null or{MaterialId:<=0}or{Discounts:null}or{Discounts.Length:not 6}))throw new ArgumentException("Yeniden atanacak kalemleri, cari ve tarihi kontrol edin.");
        // Access is resolved for the program tied to the draft kind. The read store and
        // EnsureRecordAccess check customer and material reads against it.
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,Program(draft.Kind));
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var store=new InvoiceReapplyReadStore(c,menu.SirketNo,settings.CommandTimeoutSeconds);
        // A positive Id means a saved invoice. If its header can no longer be read, the draft is
        // stale and is rejected with 409.
        var saved=draft.Id>0?await store.Header(draft.Id,ct):null;if(draft.Id>0&&saved is null)throw new CardRuleException("Fatura değişti. Yeniden açın.",409);
        var hidden=saved is not null&&Present(saved.GetValueOrDefault("GizliBelge"));
        var reader=new OrderCommandReadStore(c,menu.SirketNo,access,settings.CommandTimeoutSeconds);
        Dictionary<string,object>? customer=null;if(draft.CustomerId>0){customer=await reader.Customer(draft.CustomerId,ct);EnsureRecordAccess(customer,access,true);}
        var cards=new Dictionary<int,Dictionary<string,object>>();
        // Each distinct material is read and access-checked once. Lines that repeat a material
        // share one card.
        foreach(var id in draft.Lines.Select(l=>l.MaterialId).Distinct()){var card=await reader.Material(id,ct);EnsureRecordAccess(card,access,false);cards[id]=card;}
        var warehouse=await store.Warehouse(draft.WarehouseId,ct)??throw new ErpAccessDeniedException();
        // The company row comes from the system connection, and its company code must equal the
        // active company number.
        using var system=menu.SistemBaglantisiOlustur();await system.OpenAsync(ct);var company=await store.Company(system,menu.AktifSirket.Id,ct)??throw new ErpAccessDeniedException();
        if(S(company,"SirketKodu")!=menu.SirketNo)throw new ErpAccessDeniedException();
        // A new draft has no recorded lines, so payment resolution gets an empty list.
        var recorded=draft.Id>0?await store.RecordedLines(draft.Id,ct):new();
        var recordedPackages=recorded.Where(row=>Present(row.GetValueOrDefault("KarmaKoliKalemi"))).ToDictionary(row=>(int)N(row,"ID"));
        draft=draft with{Lines=[.. draft.Lines.Select(line=>line with{Description=SqlInvoiceReadStore.DescriptionNote(line.Description)})]};
        draft=(await ResolvePaymentInput(c,null,draft,recorded,ct)).Input;
        var sales=InvoiceReapplyRules.Sales(draft.Type);var kind=sales?"sales":"purchases";
        var scale=await PriceScale(c,ct);var pricing=new ErpPricingService(c,menu.SirketNo,settings.CommandTimeoutSeconds);
        var conditions=new ErpOrderConditions(c,menu.SirketNo,settings.CommandTimeoutSeconds);
        // Quotes are keyed by material and unit sequence because the quoted price depends on the
        // unit factor. Conditions are keyed by material only. Tax definitions are cached even when
        // none is found, so a missing code is queried once.
        var quoteCache=new Dictionary<(int M,int F),ErpPriceQuote>();var conditionCache=new Dictionary<int,ErpOrderConditionResult>();
        var taxDefinitions=new Dictionary<string,Dictionary<string,object>?>(StringComparer.Ordinal);
        var catalog=await SqlInvoiceExtraTaxCatalog.Read(c,null,settings.CommandTimeoutSeconds,ct);
        var lines=new List<InvoiceLineInput>();var values=new List<Dictionary<string,object>?>();
        foreach(var line in draft.Lines){
            // Component lines get a zero price, six zero discounts and no payment, tax,
            // withholding or currency. Their values entry is null, so values stays index-aligned
            // with lines.
            if(InvoiceReapplyRules.Component(line)){lines.Add(InvoiceReapplyRules.Apply(draft,line,cards[line.MaterialId],company,new(0,new decimal[6],null,null,null,null,false)));values.Add(null);continue;}
            var card=cards[line.MaterialId];
            var unit=InvoiceReapplyRules.Unit(card,line);
            // For types 3 and 6, a positive card price is scaled by the unit factor. For example,
            // a card price of 10 with factor 12 gives 120. Other cases use the pricing quote.
            var direct=N(card,draft.Type==3?"FiyatSI1":draft.Type==6?"FiyatAI1":"");
            var currency=line.Currency;
            decimal price;
            if(draft.Type is 3 or 6&&direct>0)price=direct*unit.Factor;
            else{
                var key=(line.MaterialId,unit.Sequence);
                if(!quoteCache.TryGetValue(key,out var quote)){quote=await pricing.Quote(card,customer,company,kind,draft.Date,unit.Factor,scale,ct);quoteCache[key]=quote;}
                // The quote's default currency fills the currency only when the line did not set
                // one.
                price=quote.Price;currency??=quote.DefaultCurrency;
            }
            currency??=await DocumentCurrencyDefaults.Read(c,null,menu.SirketNo,company,kind,draft.Date,settings.CommandTimeoutSeconds,ct);
            if(!conditionCache.TryGetValue(line.MaterialId,out var condition)){condition=await conditions.ReadResult(kind,draft.Date,card,customer,ct,false);conditionCache[line.MaterialId]=condition;}
            // The payment code is chosen in this order: the condition's code, then the customer's
            // OdemeKodu, then the card's. An empty code leaves the payment id null.
            var paymentCode=!string.IsNullOrEmpty(condition.Payment)?condition.Payment:customer is not null&&S(customer,"OdemeKodu")!=""?S(customer,"OdemeKodu"):S(card,"OdemeKodu");
            var payment=paymentCode==""?null:await reader.Payment(paymentCode,ct);
            var taxCode=S(card,"EkVergiKodu");var taxRate=N(card,sales?"EkVergiOrani":"EkVergiOraniAlis");
            Dictionary<string,object>?taxDefinition=null;
            if(taxCode!=""){
                if(!taxDefinitions.TryGetValue(taxCode,out taxDefinition)){
                    var matches=await SqlInvoiceExtraTaxCatalog.Read(c,null,settings.CommandTimeoutSeconds,ct,taxCode);
                    // More than one catalog match is an error. No match keeps the card's code and
                    // uses a VAT rate of 0.
                    if(matches.Count>1)throw new CardRuleException("Ek vergi kodunun birden fazla katalog tanımı var. Vergi tanımını kontrol edin.",409);
                    taxDefinition=matches.SingleOrDefault();taxDefinitions[taxCode]=taxDefinition;
                }
                if(taxDefinition is not null)taxCode=S(taxDefinition,"Kodu");
            }
            // An extra tax is built only when a code or a non-zero rate exists. An empty code with
            // rate 0 gives null.
            var tax=taxCode==""&&taxRate==0?null:new InvoiceExtraTax(taxCode,taxRate,0m,taxDefinition is null?0:N(taxDefinition,"KdvOrani"),taxDefinition is not null&&Present(taxDefinition.GetValueOrDefault("Stopaj")));
            var withholdingCode=S(card,"TevkifatKodu").Trim();
            // The withholding definition is read again for every line, not cached.
            var withholdingDefinition=withholdingCode==""?null:await store.Withholding(withholdingCode,ct);
            var old=draft;var input=line;var own=card;var pay=company;var unitPrice=price;var raw=condition.Discounts;int? paymentId=payment is null?null:(int)N(payment,"ID");
            var next=InvoiceReapplyRules.Apply(old,input,own,pay,new(unitPrice,raw,paymentId,tax,InvoiceReapplyRules.Withholding(line,card,sales,withholdingDefinition),currency,hidden));
            lines.Add(next);
            var barcode=await store.Barcode(line.MaterialId,unit.Sequence,ct);
            // The barcode is looked up by material and unit sequence, and the warehouse code is
            // the same for every row.
            values.Add(ReappliedValues(next,card,S(warehouse,"AmbarKodu"),barcode));
        }
        // Amounts are computed from the rebuilt lines, not from the incoming ones.
        var result=draft with{Lines=[.. lines]};var amounts=await Calculate(result,ct);
        // ExtraTaxes lists the whole catalog read before the loop. Prices and UnitFactors are
        // formatted with the invariant culture.
        return new{command.Action,Draft=result,Amounts=amounts,Values=values,
            ExtraTaxes=catalog.Select(r=>new{Code=S(r,"Kodu"),Name=S(r,"Adi"),Rate=N(r,"Oran"),VatRate=N(r,"KdvOrani"),Stopaj=Present(r.GetValueOrDefault("Stopaj"))}),
            Prices=result.Lines.Select(l=>l.Price.ToString(CultureInfo.InvariantCulture)).ToArray(),
            UnitFactors=result.Lines.Select(l=>l.UnitFactor?.ToString(CultureInfo.InvariantCulture)).ToArray()};
    }
    /// <summary>
    /// All decimals become invariant strings, and a missing unit factor counts as 1. AnaMiktari is
    /// quantity times factor, for example 5 × 12 = 60.
    /// </summary>
    static Dictionary<string,object> ReappliedValues(InvoiceLineInput line,Dictionary<string,object> card,string warehouse,string barcode)
    {
        static string D(decimal value)=>value.ToString(CultureInfo.InvariantCulture);
        var extra=line.Extra;
        var row=new Dictionary<string,object>
        {
            ["Kodu"]=S(card,"Kodu"),["MalzemeAdi"]=S(card,"Adi"),["Brm"]=line.Unit,["BrmSira"]=line.UnitSequence,
            ["BrmCarpani"]=D(line.UnitFactor??1),["Miktar"]=D(line.Quantity),["AnaMiktari"]=D(line.Quantity*(line.UnitFactor??1)),
            ["Barkod"]=barcode,["AmbarKodu"]=warehouse,["ProjeId"]=extra.ProjectId,["GtipKodu"]=extra.GtipCode,
            ["TevkifatKodu"]=extra.WithholdingCode,["TevfikatPay"]=D(extra.WithholdingPay),["TevfikatPayda"]=D(extra.WithholdingDenominator),
            ["EkVergiKodu"]=line.ExtraTax?.Code??"",["EkVergiOrani"]=D(line.ExtraTax?.Rate??0),["Stopajli"]=line.ExtraTax?.Stopaj??false
        };
        // Measurement keys are added last, so a key that matches a fixed column overwrites it.
        // Null measurements stay null.
        if(extra.Measurements is not null)foreach(var measurement in extra.Measurements)row[measurement.Key]=measurement.Value is null?null:D(measurement.Value.Value);
        return row;
    }
    /// <summary>
    /// Only sales types 7, 8 and 9 qualify, and only when the invoice is neither posted nor sent to
    /// GİB. The date lock for the current time is checked before any number is taken.
    /// </summary>
    async Task RenumberInvoice(SqlConnection c,SqlTransaction t,InvoiceCancellationState state,Dictionary<string,object> company,Dictionary<string,object> values,CancellationToken ct)
    {
        var header=state.Header;var type=(int)N(header,"Turu");
        if(type is not(7 or 8 or 9))throw new CardRuleException("Tarih ve yeni numara işlemi yalnız satış faturalarında uygulanır.",409);
        if(HasPosting(header))throw new CardRuleException("Muhasebeleşmiş faturanın tarihi ve numarası değiştirilemez.",409);
        if(Present(header.GetValueOrDefault("GibeGonderildi")))throw new CardRuleException("GİB'e gönderilmiş faturanın tarihi ve numarası değiştirilemez.",409);
        var now=DateTime.Now;await ErpDocumentDateLock.Demand(c,t,menu.SirketNo,3,now,"Yeni fatura tarihi",settings.CommandTimeoutSeconds,ct);
        // The invoice counts as electronic when it has a customer and is either an e-invoice or
        // belongs to an e-archive company.
        var electronic=N(header,"CariId")>0&&(Present(header.GetValueOrDefault("Efatura"))||Present(company.GetValueOrDefault("EarsivKullanicisi")));
        var number=S(header,"No");
        // Hidden electronic invoices keep their current number and only get the new date.
        if(!electronic||!Present(header.GetValueOrDefault("GizliBelge"))){
            // Electronic numbering uses series 16 with subtype 1 for e-invoice and 2 for
            // e-archive. Other invoices use series 3 with the invoice type.
            var scope=new ErpNumberScope(menu.SirketNo,menu.AktifKullanici.Id,S(header,"BolumKodu"),electronic?16:3,electronic&&Present(header.GetValueOrDefault("Efatura"))?1:electronic?2:type);
            var options=await ErpNumbering.Read(c,t,scope,ct,true);var option=options.FirstOrDefault(o=>o.Mode=="standard");
            if(option is null||string.IsNullOrWhiteSpace(option.Preview))throw new CardRuleException("Bu işlem için geçerli standart numara şablonu bulunamadı.",409);
            number=option.Preview;
            // UPDLOCK and HOLDLOCK hold the range until the transaction ends, so no other writer
            // can take this number between the check and Consume. Electronic numbers clash across
            // all types above 5; other numbers clash only within the same type.
            var inUse=await Rows(c,t,"SELECT TOP(1) BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND BelgeId<>@id AND ((@electronic=1 AND Turu>5) OR Turu=@type)",ct,("@company",menu.SirketNo),("@number",number),("@id",(int)N(header,"BelgeId")),("@electronic",electronic?1:0),("@type",type));
            if(inUse.Count>0)throw new CardRuleException("Yeni numara başka bir faturada kullanılıyor. Numara şablonunu kontrol edin.",409);
            await ErpNumbering.Consume(c,t,scope,option.Mode,option.Id,number,ct);
        }
        // The caller's values dictionary receives the new number and date for the header.
        values["No"]=number;values["Tarih"]=now;
        foreach(var line in state.Lines.Where(l=>N(l,"Turu")==type))await Write(c,t,"BelgeDetaylari","ID",(int)N(line,"ID"),new(){["No"]=number,["Tarih"]=now},ct);
        // Movements are matched by type plus 20, so a type 7 invoice updates movements of type 27.
        foreach(var movement in state.Movements.Where(m=>N(m,"Turu")==type+20))await Write(c,t,"CariHareketleri","ID",(int)N(movement,"ID"),new(){["No"]=number,["Tarih"]=now},ct);
    }
    /// <summary>
    /// Only type 7 headers with listed fields qualify. EmanetStokEtkisi is editable only on
    /// non-Emanet invoices whose value is -1. KomisyonKdvOrani is editable only when both
    /// commission amounts are zero.
    /// </summary>
    private static bool SupportedRetailField(Dictionary<string,object> header,string field)=>N(header,"Turu")==7m&&RetailHeaderFields.Contains(field)&&(field switch{"EmanetStokEtkisi"=>!Present(header.GetValueOrDefault("Emanet"))&&N(header,field)==-1,"KomisyonKdvOrani"=>N(header,"KomisyonTutari")==0&&N(header,"KomisyonKdvTutari")==0,_=>true});
}
