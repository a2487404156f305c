/*
 * Turns one or more dispatch notes into a single invoice. DispatchBillingDraft reads the selected
 * dispatches through ReadDispatchBilling and returns an unsaved invoice editor payload. Its header
 * comes from the lowest-id dispatch, and its lines copy every dispatch line, each stamped with its
 * source line id. The payload carries a version per dispatch. On save, PrepareDispatchBilling
 * rereads the same dispatches inside the transaction, rejects any changed version, grouping value,
 * line set or quantity, and reduces or closes each source line. DispatchBillingRisk and
 * DispatchBillingValues then build the summed header totals and the per-line values for the
 * invoice.
 */
using Microsoft.Data.SqlClient;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BrivoVel.Application;
namespace BrivoVel.Server;
sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Builds a draft only and writes nothing. Versions are passed empty so ReadDispatchBilling
    /// skips the change check, and the versions it computes are returned in dispatchBilling for the
    /// save to compare.
    /// </summary>
    internal async Task<object> DispatchBillingDraft(string kind,int[] ids,CancellationToken ct,bool partial=false)
    {
        if(ids is null or {Length:<1 or >100})throw new ArgumentException("1–100 irsaliye seçin.");await DispatchAuthorize(kind,"edit",ct);if(Demo)throw new CardRuleException("Örnek ortamda irsaliye faturalanmaz.",409);
        await using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);var plan=await ReadDispatchBilling(c,null,new DispatchBillingReference(kind,ids.Select(id=>new DispatchBillingSource(id,"")).ToArray(),partial),ct);var first=plan.Sources[0].Header;
        // A credit dispatch is billed through the sales invoice editor, and the invoice type is
        // mapped from the first dispatch's type.
        var invoiceKind=kind=="credit"?"sales":kind;var type=DispatchDocumentTypes.InvoiceType((int)N(first,"Turu"));await Authorize(invoiceKind,false,ct);
        // Opening with id 0 gives an empty invoice, serialized with web (camelCase) options so
        // header fields can be overwritten as JSON nodes.
        var data=JsonSerializer.SerializeToNode(await Open(invoiceKind,0,type,ct),new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();var header=data["header"]!.AsObject();
        // Fields absent from the dispatch header keep the blank invoice's values.
        foreach(var f in HeaderFields.Concat(["DovizTuru","DovizKuru","DovizGenelToplam","CariSubeId"]))if(first.TryGetValue(f,out var v))header[f]=JsonSerializer.SerializeToNode(v);
        // The number stays blank and the date is now. A missing due date, or one before year 1900,
        // falls back to today.
        header["Turu"]=type;header["No"]="";header["Tarih"]=DateTime.Now;header["Vade"]=first.GetValueOrDefault("Vade") is DateTime due&&due.Year>=1900?due:DateTime.Today;
        var lines=new List<Dictionary<string,object>>();var materials=new List<object>();var seen=new HashSet<int>();
        // Each draft line zeroes ID and BelgeId so it saves as a new row, and records the source
        // line id and its full quantity as the most that can be billed. Materials load once per
        // distinct MalzemeId, and Single throws unless exactly one company row matches.
        foreach(var source in plan.Sources)foreach(var line in source.Lines){var draft=new Dictionary<string,object>(line){["ID"]=0,["BelgeId"]=0,["Turu"]=type,["WebDispatchSourceId"]=(int)N(line,"ID"),["WebDispatchAvailableQuantity"]=N(line,"Miktar")};lines.Add(draft);var materialId=(int)N(line,"MalzemeId");if(seen.Add(materialId)){var material=(await Rows(c,null,"SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company",ct,("@id",materialId),("@company",menu.SirketNo))).Single();materials.Add(MaterialView(material,await PriceScale(c,ct)));}}
        data["lines"]=JsonSerializer.SerializeToNode(lines);data["materials"]=JsonSerializer.SerializeToNode(materials);
        data["customer"]=JsonSerializer.SerializeToNode((await Rows(c,null,"SELECT CariId id,Kodu code,Adi name FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company",ct,("@id",(int)N(first,"CariId")),("@company",menu.SirketNo))).Single());
        // These versions come from the records just read, so a save fails if a dispatch changes
        // between draft and save.
        data["dispatchBilling"]=JsonSerializer.SerializeToNode(new DispatchBillingReference(kind,plan.Sources.Select(s=>new DispatchBillingSource((int)N(s.Header,"Id"),s.Version)).ToArray(),partial),new JsonSerializerOptions(JsonSerializerDefaults.Web));data["dispatchBillingNumbers"]=JsonSerializer.SerializeToNode(plan.Sources.Select(s=>S(s.Header,"No")).ToArray());data["dispatchBillingInvoiceKind"]=invoiceKind;return data;
    }
    /// <summary>
    /// Returns null when the input has no dispatch reference. Otherwise it validates the input
    /// against a fresh read and writes the unbilled remainder back to each source line on
    /// transaction t, the same transaction used for the reads.
    /// </summary>
    private async Task<DispatchBillingPlan> PrepareDispatchBilling(SqlConnection c,SqlTransaction t,InvoiceEditInput input,CancellationToken ct)
    {
        if(input.DispatchBilling is not null)DispatchSourceRules.Verify();
        var reference=input.DispatchBilling;
        if(reference is null){
            // Lines tagged with a dispatch source cannot be saved without the reference that
            // covers them.
            if(input.Lines.Any(line=>line.DispatchSourceId!=0))throw new ArgumentException("İrsaliye satır kaynağı olmadan faturalama yapılamaz.");
            return null!;
        }
        // Only a brand-new standard invoice of type 1, 3, 6 or 8, whose lines are all new, may
        // bill dispatches.
        if(input.Id!=0||input.Incoming is not null||input.DispatchChange is not null||input.Type is not (1 or 3 or 6 or 8)||input.Lines.Any(line=>line.Id!=0))throw new ArgumentException("İrsaliye faturalaştırması yeni standart faturada yapılır.");
        var plan=await ReadDispatchBilling(c,t,reference,ct);var first=plan.Sources[0].Header;
        // The read above skips empty versions, so they are rejected here; every source must carry
        // the draft's version.
        if(reference.Sources.Any(source=>string.IsNullOrWhiteSpace(source.Version)))throw new ArgumentException("İrsaliye sürüm bilgisi eksik.");
        // A missing currency counts as type 1 at rate 1.
        if((input.Currency?.Type??1)!=(int)N(first,"DovizTuru")||(input.Currency?.Rate??1M)!=N(first,"DovizKuru"))throw new CardRuleException("Kaynak irsaliyenin döviz türü/kuru faturalaştırma taslağında değiştirilemez.",409);
        // A null shipping branch compares as 0.
        if(input.Kind!=(reference.Kind=="credit"?"sales":reference.Kind)||input.Type!=DispatchDocumentTypes.InvoiceType((int)N(first,"Turu"))||input.CustomerId!=(int)N(first,"CariId")||input.Department!=S(first,"BolumKodu")||input.WarehouseId!=(int)N(first,"AmbarId")||input.ShippingBranchId.GetValueOrDefault()!=(int)N(first,"CariSubeId")||input.GeneralDiscount!=N(first,"GenelIsk1"))throw new CardRuleException("Faturalama sırasında kaynak cari/bölüm/ambar/sevk şubesi veya genel iskonto değiştirilemez.",409);
        var sourceIds=plan.Sources.SelectMany(s=>s.Lines).Select(l=>(int)N(l,"ID")).ToHashSet();
        if((!reference.Partial&&input.Lines.Length!=sourceIds.Count)||input.Lines.Length==0||input.Lines.Select(l=>l.DispatchSourceId).Distinct().Count()!=input.Lines.Length||(reference.Partial?!input.Lines.All(line=>sourceIds.Contains(line.DispatchSourceId)):!input.Lines.Select(line=>line.DispatchSourceId).ToHashSet().SetEquals(sourceIds)))throw new CardRuleException("Faturalama taslağındaki kaynak kalemler eksik veya yinelenmiş. Taslağı yeniden açın.",409);
        foreach(var source in plan.Sources){
            // Checks the period of the header date and of each distinct line date.
            await DispatchPeriod(c,t,(DateTime)source.Header["Tarih"],ct);foreach(var date in source.Lines.Select(line=>line.GetValueOrDefault("Tarih")).OfType<DateTime>().Distinct())await DispatchPeriod(c,t,date,ct);
            await ValidateLineRemovalLinks(c,t,source.Lines.Select(line=>(int)N(line,"ID")).ToArray(),ct,true,true);
            await new LotDocumentGraphStore(c,t,menu.SirketNo,settings.CommandTimeoutSeconds,3).Read(source.Lines,ct);
        }
        foreach(var line in input.Lines){
            var source=plan.Sources.Single(s=>s.Lines.Any(l=>N(l,"ID")==line.DispatchSourceId));var row=source.Lines.Single(l=>N(l,"ID")==line.DispatchSourceId);var total=N(row,"Miktar");
            // Partial billing allows 0 < quantity ≤ remaining; full billing requires exactly the
            // remaining quantity.
            if(line.Quantity<=0||line.Quantity>total||(!reference.Partial&&line.Quantity!=total))throw new CardRuleException("Faturalanacak miktar sıfırdan büyük ve kalan miktarı aşmayacak şekilde girilmelidir.",409);
            if(line.MaterialId!=N(row,"MalzemeId")||line.Unit!=S(row,"Brm")||line.UnitSequence!=N(row,"BrmSira")||line.UnitFactor!=N(row,"BrmCarpani"))throw new CardRuleException("Kaynak malzeme ve birim bilgileri faturalaştırmada değiştirilemez.",409);
            var remainder=new Dictionary<string,object>();
            // A fully billed source line gets GirisCikisKodu 0, and its quantity is left
            // unchanged.
            if(line.Quantity==total)remainder["GirisCikisKodu"]=0;
            else{foreach(var field in PartialProportionalFields.Where(row.ContainsKey))remainder[field]=PartialDispatchBilling.Remainder(N(row,field),total,line.Quantity);remainder["Miktar"]=total-line.Quantity;remainder["AnaMiktari"]=(total-line.Quantity)*N(row,"BrmCarpani");}
            // Audit fields mark the source line as edited by the current user before it is written
            // back by ID.
            remainder["DuzeltenKullaniciId"]=menu.AktifKullanici.Id;remainder["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App";remainder["DuzeltmeZamani"]=DateTime.Now;await Write(c,t,"BelgeDetaylari","ID",line.DispatchSourceId,remainder,ct);
        }
        // ReadDispatchBilling leaves Selections null; here it receives the accepted input lines.
        return plan with{Selections=input.Lines};
    }
    /// <summary>
    /// Reads and checks each referenced dispatch in ascending id order, so the first snapshot,
    /// which serves as header template and grouping reference, is the lowest id.
    /// </summary>
    private async Task<DispatchBillingPlan> ReadDispatchBilling(SqlConnection c,SqlTransaction t,DispatchBillingReference reference,CancellationToken ct)
    {
        if(reference.Sources is null or {Length:<1 or >100}||reference.Sources.Any(s=>s is null||s.Id<=0)||reference.Sources.Select(s=>s.Id).Distinct().Count()!=reference.Sources.Length)throw new ArgumentException("1–100 farklı irsaliye seçin.");
        var access=await DispatchAuthorize(reference.Kind,"edit",ct);var sources=new List<DispatchBillingSnapshot>();
        foreach(var item in reference.Sources.OrderBy(s=>s.Id)){
            // The version is computed from the full record before any partial filtering, and an
            // empty version skips the comparison.
            var (header,lines)=await DispatchRecord(c,t,reference.Kind,item.Id,access,ct);if(!string.IsNullOrEmpty(item.Version)&&Version(header,lines)!=item.Version)throw new CardRuleException("İrsaliye veya kalemleri değişmiş. Faturalaştırmayı yeniden açın.",409);var version=Version(header,lines);
            var warehouse=lines.Any(l=>N(l,"Turu")<10);
            // In partial mode, lines with Turu below 10 must carry this dispatch's invoice type
            // and point back to it through IrsaliyeId.
            if(reference.Partial&&lines.Any(l=>N(l,"Turu")<10&&(N(l,"Turu")!=DispatchDocumentTypes.InvoiceType((int)N(header,"Turu"))||N(l,"IrsaliyeId")!=N(header,"Id"))))throw new CardRuleException("İrsaliyenin önceki fatura kalemlerinde ilişki tutarsızlığı var.",409);
            // Partial mode then keeps only the dispatch's own lines: those of the header's type
            // whose BelgeId is the dispatch id.
            if(reference.Partial)lines=lines.Where(l=>N(l,"Turu")==N(header,"Turu")&&N(l,"BelgeId")==N(header,"Id")).ToList();
            // All problems are gathered and reported together in one 409 error, prefixed with the
            // dispatch number.
            var issues=DispatchIssues(header,lines,false,true);if(!DispatchCalculations.Editable((int)N(header,"Turu")))issues.Add("Bu irsaliye türünün fatura kayıt akışı henüz desteklenmiyor");
            if(Present(header.GetValueOrDefault("FaturalanmayacakSevkAmacli")))issues.Add("Sevk amaçlı irsaliye faturalanamaz");
            if(lines.Count==0)issues.Add("İrsaliye kalemi yok");
            // Each line needs positive Miktar and BrmCarpani, and the stock direction that
            // Direction gives for the dispatch type.
            if(lines.Any(l=>N(l,"Miktar")<=0||N(l,"BrmCarpani")<=0||N(l,"GirisCikisKodu")!=DispatchCalculations.Direction((int)N(header,"Turu"))))issues.Add("Kaynak miktar, birim veya stok yönü geçersiz");
            if(issues.Count>0)throw new CardRuleException(S(header,"No")+" · "+string.Join(" · ",issues),409);
            sources.Add(new(header,lines,version,warehouse));
        }
        // Every later dispatch must match the first on each grouping field, compared through
        // RecordAuditHtml.Value.
        var first=sources[0].Header;foreach(var other in sources.Skip(1))foreach(var field in DispatchGroupingFields)if(RecordAuditHtml.Value(first.GetValueOrDefault(field))!=RecordAuditHtml.Value(other.Header.GetValueOrDefault(field)))throw new CardRuleException("Tek faturada birleştirilecek irsaliyelerin cari, tür, bölüm, ambar, sevk şubesi, döviz ve genel iskontosu aynı olmalıdır.",409);
        // Caps the combined line count across all dispatches at 500.
        if(sources.Sum(s=>s.Lines.Count)>500)throw new CardRuleException("Toplam 500 kalem sınırı aşılıyor.",409);
        return new(reference,sources,null!);
    }
    /// <summary>
    /// Copies the first dispatch header and replaces its totals with sums over all dispatches. A
    /// missing total falls back to GenelTutar or DovizGenelTutar, then to 0. Example: totals of 100
    /// and 250 give GenelToplam 350.
    /// </summary>
    private static Dictionary<string,object> DispatchBillingRisk(DispatchBillingPlan plan)=>new(plan.Sources[0].Header){
        ["GenelToplam"]=plan.Sources.Sum(s=>Convert.ToDecimal(s.Header.GetValueOrDefault("GenelToplam")??s.Header.GetValueOrDefault("GenelTutar")??0)),
        ["DovizGenelToplam"]=plan.Sources.Sum(s=>Convert.ToDecimal(s.Header.GetValueOrDefault("DovizGenelToplam")??s.Header.GetValueOrDefault("DovizGenelTutar")??0))};
    /// <summary>
    /// Builds invoice line values from the source row without its ID, overlaid by the calculated
    /// values and linked to the dispatch through IrsaliyeId. Partial billing keeps the source row's
    /// Tarih.
    /// </summary>
    private static (int, Dictionary<string, object>) DispatchBillingValues(DispatchBillingPlan plan, InvoiceLineInput line, Dictionary<string, object> calculated)
    {
        var source=plan.Sources.Single(s=>s.Lines.Any(l=>N(l,"ID")==line.DispatchSourceId));var row=source.Lines.Single(l=>N(l,"ID")==line.DispatchSourceId);
        var values=new Dictionary<string,object>(row);values.Remove("ID");foreach(var pair in calculated)values[pair.Key]=pair.Value;values["IrsaliyeId"]=(int)N(source.Header,"Id");if(plan.Reference.Partial)values["Tarih"]=row["Tarih"];
        // Returns the source line id only when the whole remaining quantity is billed. Example:
        // Miktar 10 billed in full gives the id, while billing 4 gives 0.
        return(line.Quantity==N(row,"Miktar")?line.DispatchSourceId:0,values);
    }
}
