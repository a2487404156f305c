/*
 * Supports invoice editing: it picks the legacy retail status during a cancellation, runs line
 * commands and their stock or cost context, recalculates amounts, and checks line removals, line
 * warehouses, extra dimensions, withholding and VAT exemption codes against the company database.
 * The validators take a connection and an optional transaction so a save can run them inside its
 * own unit of work, and several of their reads use HOLDLOCK so the checked rows stay locked until
 * that transaction ends. Rule failures surface as ArgumentException, CardRuleException or
 * ErpAccessDeniedException.
 */
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Xml;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns null unless the header has Turu 7, PerakendeDurumu 2 and a legacy restore. The
    /// status is preset to 1 when the restore carries an existing payment or the settlement has at
    /// least one retail header; otherwise it stays null so the user must choose.
    /// </summary>
    static InvoiceLegacyRetailState? ReadLegacyRetail(InvoiceCancellationState state)
    {
        if(N(state.Header,"Turu")!=7||N(state.Header,"PerakendeDurumu")!=2||state.LegacyRestore is not{} restore)return null;
        var settled=state.Settlement?.Retail?.Headers is{Count:>0};
        return new InvoiceLegacyRetailState(restore.ExistingPayment||settled?(int?)1:null,restore.ExistingPayment,restore.RetainedPlan);
    }
    /// <summary>
    /// An explicit status is accepted only for the "restore" action on a state with legacy retail
    /// data, and the user's choice overrides the preset. Example: preset 1 with input 0 throws;
    /// preset null with no input asks the user to choose; only 0 or 1 pass.
    /// </summary>
    static int? LegacyRetailSelection(InvoiceCancellationState state,InvoiceCancellationInput input)
    {
        if(input.LegacyRetailStatus.HasValue&&(state.LegacyRetail==null||input.Action!="restore"))throw new ArgumentException("Bu işlemde eski perakende durumu eşlemesi kullanılamaz.");
        var legacy=state.LegacyRetail;
        if(legacy==null)return null;
        var selected=input.LegacyRetailStatus??legacy.Selected;
        if(!selected.HasValue)throw new CardRuleException("Eski perakende fişinin teslim/ödeme durumunu seçin: Bekliyor veya Teslim Edildi ve Ödemesi Kapandı.");
        if(selected is not(0 or 1)||(legacy.Selected.HasValue&&selected!=legacy.Selected))throw new ArgumentException("Eski perakende durumu geçersiz veya kapalı adisyon/ödeme kanıtıyla uyuşmuyor.");
        return selected;
    }
    internal async Task<object> LineCommand(InvoiceLineCommandInput input,CancellationToken ct)
    {
        // Numeric overflow in price arithmetic reaches the caller as an input error, not a server
        // fault.
        try{return await RunAsync(input,ct);}
        catch(OverflowException){throw new ArgumentException("Fatura fiyat hesabı sayısal sınırı aşıyor.");}
    }
    internal async Task<object> LineCommandContext(string kind,int materialId,string action,CancellationToken ct,OrderEditorService? orders=null)
    {
        if(materialId<=0||action is not("stock"or"costs"or"order-movements"))throw new ArgumentException("Kalem komut bağlamı geçersiz.");
        // Authorization runs before the demo check, so an unauthorized demo user gets the
        // authorization failure, not the demo message.
        await AuthorizeLookup(kind,ct,null);
        if(Demo)throw new ArgumentException("Örnek ortamda ERP stok verisi bulunmuyor.");
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,Program(kind));
        using var c=menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var reader=new OrderCommandReadStore(c,menu.SirketNo,access,settings.CommandTimeoutSeconds);
        var material=await reader.Material(materialId,ct);
        // The material must lie in the user's customer scope before any stock, cost or order data
        // is read.
        if(!RecordInScope(access,material))throw new ErpAccessDeniedException();
        // Order movements come from the order service, which the caller must pass in; the other
        // two actions are read directly.
        if(action=="order-movements")return await (orders??throw new ArgumentException("Sipariş hizmeti bulunamadı.")).CommandContext(kind,materialId,action,0,ct);
        return await reader.Read(action,materialId,ct);
    }
    internal async Task<InvoiceAmounts> Calculate(InvoiceEditInput input,CancellationToken ct)
    {
        // Computed first from the raw input so demo mode still returns amounts; in live mode it is
        // computed again after measurements are resolved, because resolution can change the input.
        var result=InvoiceCalculations.Calculate(input);
        if(input.Incoming?.Target=="assets")await AuthorizeProgram("12-2-1",ct);else await Permissions(input.Kind,ct);
        if(!Demo)
        {
            using var c=menu.SirketBaglantisiOlustur();
            await c.OpenAsync(ct);
            var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,input.Incoming?.Target=="assets"?"12-2-1":Program(input.Kind));
            input=await ResolveMeasurements(c,null,input,access,ct);
            result=InvoiceCalculations.Calculate(input);
            // Currency and extra checks run after the recalculation, so invalid input throws
            // instead of returning amounts.
            await ValidateCurrencies(c,null,input,ct);
            await ValidateExtras(c,null,input,ct,input.Incoming?.Target=="assets"?"12-2-1":null);
        }
        return MeasurementAmounts(input,result);
    }
    async Task ValidateLineRemovalLinks(SqlConnection c,SqlTransaction? t,int[] ids,CancellationToken ct,bool allowLots=false,bool preserveDispatchLoadingLinks=false,bool allowSerials=false)
    {
        if(ids.Length==0)return;
        // Finds at runtime every dbo column that looks like a line link (name ending in
        // BelgeDetayId or FaturaDetayId, or EmanetSevkId) plus every foreign key column that
        // references BelgeDetaylari; UNION removes pairs found both ways.
        var columns=await Rows(c,t,"SELECT DISTINCT t.name [Table],c.name [Field] FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name='dbo' AND (c.name LIKE '%BelgeDetayId' OR c.name LIKE '%FaturaDetayId' OR c.name='EmanetSevkId')\r\n        UNION SELECT t.name,c.name FROM sys.foreign_key_columns f JOIN sys.tables t ON t.object_id=f.parent_object_id JOIN sys.columns c ON c.object_id=t.object_id AND c.column_id=f.parent_column_id JOIN sys.schemas s ON s.schema_id=t.schema_id WHERE s.name='dbo' AND f.referenced_object_id=OBJECT_ID('dbo.BelgeDetaylari')",ct);
        // The ids travel as one XML parameter that is reused by every probe query.
        var parameters=new[]{("@lineIds",(object?)SqlXmlList.Serialize(ids))};var values="SELECT CONVERT(int,value) FROM "+SqlXmlList.Rows("@lineIds");var issues=new List<string>();
        foreach(var link in columns)
        {
            // Each flag exempts one specific table and column pair that the caller handles itself.
            if(allowSerials&&S(link,"Table")=="BelgeDetaySeriler"&&S(link,"Field")=="BelgeDetayId")continue;
            if(allowLots&&S(link,"Table")=="TBL_DEPO_LOTHAREKET"&&S(link,"Field")=="BelgeDetayId")continue;
            if(preserveDispatchLoadingLinks&&S(link,"Table")=="YuklemeemirDetaylari"&&S(link,"Field")=="BelgeDetayId")continue;
            // Table and column names come from the catalog and pass through Identifier; HOLDLOCK
            // keeps the probed range locked for the transaction, so no new link can appear before
            // the delete, and TOP(1) is enough to detect a link.
            var linked=await Rows(c,t,"SELECT TOP(1) "+Identifier(S(link,"Field"))+" ID FROM dbo."+Identifier(S(link,"Table"))+" WITH(HOLDLOCK) WHERE "+Identifier(S(link,"Field"))+" IN("+values+")",ct,parameters);
            if(linked.Count>0)issues.Add(S(link,"Table"));
        }
        // All linked tables are collected before throwing; Distinct is needed because one table
        // can match through several columns.
        if(issues.Count>0)throw new CardRuleException("Silinecek fatura kalemi başka kayıtlara bağlı: "+string.Join(", ",issues.Distinct())+". Bağlantılı kayıtlar silinmedi.");
    }
    async Task DeleteInvoiceLines(SqlConnection c,SqlTransaction? t,InvoiceEditInput input,int[] ids,CancellationToken ct)
    {
        if(ids.Length==0)return;
        // The delete is limited to this invoice and company, and the batch returns the affected
        // row count.
        var list=SqlXmlList.Serialize(ids);using var cmd=Command(c,t,"SET NOCOUNT ON; "+SqlXmlList.Materialize("@ids")+"DELETE dbo.BelgeDetaylari WHERE BelgeId=@invoice AND SirketKodu=@company AND ID IN(SELECT CONVERT(int,value) FROM "+SqlXmlList.Rows("@ids")+");SELECT @@ROWCOUNT;");
        cmd.Parameters.Add("@ids",System.Data.SqlDbType.Xml).Value=list.Xml;cmd.Parameters.AddWithValue("@invoice",input.Id);cmd.Parameters.AddWithValue("@company",menu.SirketNo);
        var deleted=Convert.ToInt32(await cmd.ExecuteScalarAsync(ct));
        // Example: three ids where one belongs to another invoice or was already removed gives a
        // count of 2, so the call throws.
        if(deleted!=ids.Length)throw new CardRuleException("Fatura kalemleri değişti. İşlem geri alındı.");
    }
    async Task<Dictionary<string,object?>[]> LineWarehouses(SqlConnection c,SqlTransaction? t,InvoiceEditInput input,List<Dictionary<string,object?>> previous,Dictionary<string,object?> header,int[]? imported,Dictionary<int,Dictionary<string,object?>>? imports,CancellationToken ct,IReadOnlyDictionary<int,Dictionary<string,object?>>? appended=null)
    {
        // Imported invoices take their warehouse rows from the import map, in the order of the
        // imported ids.
        if(imported!=null)return imported.Select(id=>imports![id]).ToArray();
        var old=previous.ToDictionary(r=>(int)N(r,"ID"));var cache=new Dictionary<string,Dictionary<string,object?>>(StringComparer.Ordinal);var result=new List<Dictionary<string,object?>>();
        for(int index=0;index<input.Lines.Length;index++)
        {
            var line=input.Lines[index];Dictionary<string,object?>? row=null;
            // A line keeps the header warehouse unless it is an appended row at this index or an
            // existing line linked to an order or quote (SiparisId or TeklifId above 0); the
            // result stays aligned one to one with input.Lines.
            if(appended?.TryGetValue(index,out row)!=true&&(!old.TryGetValue(line.Id,out row)||(N(row,"SiparisId")<=0&&N(row,"TeklifId")<=0))){result.Add(header);continue;}
            // Warehouse profiles are cached per code. When MalzemeAmbarlari has no row, the line
            // gets a placeholder with ID 0 that still carries the code.
            var code=S(row,"AmbarKodu");if(!cache.TryGetValue(code,out var profile)){var records=await Rows(c,t,"SELECT TOP(1) * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company AND AmbarKodu=@code ORDER BY ID",ct,("@company",menu.SirketNo),("@code",code));profile=records.SingleOrDefault() is{} found?new(found){["AmbarKodu"]=code}:new()
{["ID"]=0,["AmbarKodu"]=code};cache[code]=profile;}result.Add(profile);
        }
        return result.ToArray();
    }
    async Task<object> ExtraOptions(SqlConnection c,decimal threshold,string kind,CancellationToken ct,string? contextProgram=null)
    {
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,contextProgram??Program(kind));
        var lookups=new Dictionary<string,object?>();
        foreach(var definition in ExtraTables)
        {
            var rows=await Rows(c,null,"SELECT * FROM dbo."+definition.Table+" WHERE SirketKodu=@company"+(definition.OnlyActive?" AND Durumu=0":"")+" ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Kodu",ct,("@company",menu.SirketNo));
            // A row is offered when access is unrestricted, or when both its department and
            // authority code are empty or granted to the user.
            lookups[definition.Key]=rows.Where(r=>access.Unrestricted||(string.IsNullOrEmpty(S(r,"BolumKodu"))||access.Departments.Contains(S(r,"BolumKodu")))&&(string.IsNullOrEmpty(S(r,"YetkiKodu"))||access.Codes.Contains(S(r,"YetkiKodu")))).Select(r=>new{Value=(object?)N(r,"ID"),Code=(object?)S(r,"Kodu"),Name=(object?)S(r,"Adi")}).ToArray();
        }
        var payments=await Rows(c,null,"SELECT ID,OdemeKodu,Aciklama,Gun,SabitGun,Taksitli FROM dbo.OdemeTipleri WHERE SirketKodu=@company ORDER BY OdemeKodu,ID",ct,("@company",menu.SirketNo));
        lookups["PaymentId"]=payments.Select(r=>new{Value=(int)N(r,"ID"),Code=S(r,"OdemeKodu"),Name=S(r,"Aciklama"),Days=(object?)N(r,"Gun"),Fixed=(object?)Convert.ToInt32(N(r,"SabitGun")),Installment=Convert.ToInt32(N(r,"Taksitli"))==1}).ToArray();
        // Only fractions with 0 < Pay <= Payda are listed; company rows sort ahead of shared ones,
        // so the later GroupBy with First keeps the company version of a duplicated code.
        var codes=await Rows(c,null,"SELECT Kodu,Adi,Pay,Payda,SirketKodu FROM dbo.TevkifatKodlari WHERE (SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu='') AND Pay>0 AND Payda>0 AND Pay<=Payda ORDER BY CASE WHEN SirketKodu=@company THEN 0 ELSE 1 END,Kodu",ct,("@company",menu.SirketNo));
        var exemptions=await Rows(c,null,"SELECT Kodu,Adi FROM dbo.KdvIstisnaKodlari WHERE ISNULL(IhracKayitli,0)=0 AND ISNULL(OzelMatrah,0)=0 ORDER BY Kodu",ct);
        var preferences=(await new WebPreferencesStore(menu,settings,configuration).Read(ct)).Values;
        var extraTaxes=await SqlInvoiceExtraTaxCatalog.Read(c,null,settings.CommandTimeoutSeconds,ct);
        var scale=await SqlInvoiceExtraTaxCatalog.RateScale(c,settings.CommandTimeoutSeconds,ct);
        return new{VatIncluded=new{Sales=preferences.SalesPriceVatIncluded,Purchase=preferences.PurchasePriceVatIncluded},Lookups=lookups,RateScale=scale,ExtraTaxes=extraTaxes.Select(r=>new{Code=S(r,"Kodu"),Name=S(r,"Adi"),Rate=N(r,"Oran"),Whole=N(r,"OranIstasyonDegeri"),Internal=Convert.ToInt32(N(r,"Kullanim"))==3}),Exemptions=exemptions.Select(r=>new{Code=S(r,"Kodu"),Name=S(r,"Adi")}),Withholdings=codes.GroupBy(r=>S(r,"Kodu")).Select(g=>g.First()).Select(r=>new{Code=S(r,"Kodu"),Name=r["Adi"],Pay=(object?)N(r,"Pay"),Payda=(object?)N(r,"Payda")}),Threshold=threshold};
    }
    async Task ValidateExtras(SqlConnection c,SqlTransaction? t,InvoiceEditInput input,CancellationToken ct,string? contextProgram=null)
    {
        var access=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,contextProgram??Program(input.Kind));
        foreach(var definition in ExtraTables)
        {
            // Reads the id matching the table key, falling back to BudgetId for any other key;
            // zero or missing ids are skipped and each distinct id is checked once.
            var ids=input.Lines.Select(l=>definition.Key switch{"ProjectId"=>l.Extra?.ProjectId??0,"JobId"=>l.Extra?.JobId??0,"CostCenterId"=>l.Extra?.CostCenterId??0,_=>l.Extra?.BudgetId??0}).Where(i=>i>0).Distinct();
            // A missing, inactive, foreign-company or out-of-scope row all raise the same
            // access-denied error.
            foreach(var id in ids){var rows=await Rows(c,t,"SELECT * FROM dbo."+definition.Table+" WHERE Id=@id AND SirketKodu=@company"+(definition.OnlyActive?" AND Durumu=0":""),ct,("@id",id),("@company",menu.SirketNo));var row=rows.SingleOrDefault();if(row==null||!access.Unrestricted&&((!string.IsNullOrEmpty(S(row,"BolumKodu"))&&!access.Departments.Contains(S(row,"BolumKodu")))||(!string.IsNullOrEmpty(S(row,"YetkiKodu"))&&!access.Codes.Contains(S(row,"YetkiKodu")))))throw new ErpAccessDeniedException();}
        }
        await ValidateExtraTaxes(c,t,input,ct);
        // Lines are grouped by withholding code so the catalog is read once per code, and every
        // line's Pay and Payda must equal the current definition.
        foreach(var group in input.Lines.Where(l=>!string.IsNullOrEmpty(l.Extra?.WithholdingCode)).GroupBy(l=>l.Extra!.WithholdingCode!))
        {
            var row=await SqlInvoiceWithholdingCatalog.Read(c,t,menu.SirketNo,settings.CommandTimeoutSeconds,group.Key,ct);
            if(row==null||N(row,"Pay")<=0||N(row,"Payda")<=0||N(row,"Pay")>N(row,"Payda")||group.Any(l=>l.Extra!.WithholdingPay!=N(row,"Pay")||l.Extra.WithholdingDenominator!=N(row,"Payda")))throw new ArgumentException("Tevkifat tanımı veya oranı değişti. Kodu yeniden seçin.");
        }
    }
    async Task ValidateLineExemptions(SqlConnection c,SqlTransaction? t,InvoiceEditInput input,List<Dictionary<string,object?>> oldLines,CancellationToken ct,IReadOnlyList<string>? sourceCodes=null)
    {
        // Incoming invoices skip this check entirely.
        if(input.Incoming!=null)return;
        for(int index=0;index<input.Lines.Length;index++)
        {
            var line=input.Lines[index];
            var code=line.Extra?.VatExemptionCode??"";
            if(code.Length==0)continue;
            var old=oldLines.SingleOrDefault(r=>N(r,"ID")==line.Id);
            // Codes that are unchanged from the stored line or from the source code at the same
            // index are not rechecked, so only newly chosen codes must exist in the filtered
            // catalog.
            if(old!=null&&code==S(old,"KdvMuafiyetKodu"))continue;
            // sourceCodes is indexed by line position, so it must be at least as long as
            // input.Lines.
            if(sourceCodes!=null&&code==sourceCodes[index])continue;
            var rows=await Rows(c,t,"SELECT Kodu FROM dbo.KdvIstisnaKodlari WITH(HOLDLOCK) WHERE Kodu=@code AND ISNULL(IhracKayitli,0)=0 AND ISNULL(OzelMatrah,0)=0",ct,("@code",code));
            if(rows.Count!=1)throw new ArgumentException("Kalem KDV muafiyet kodu ERP istisna kataloğunda bulunamadı.");
        }
    }
}
