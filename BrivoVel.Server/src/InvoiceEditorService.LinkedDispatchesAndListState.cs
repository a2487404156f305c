/*
 * Handles the dispatch documents linked to an invoice and small state changes on invoice headers.
 * ValidateLineWarehouseStock groups invoice lines by warehouse, runs stock validation on each
 * group, and merges any confirmation warnings into one 409 error. LinkedDispatches loads the
 * dispatches tied to an invoice and adds a count of foreign detail rows to each, plus a line
 * fingerprint for shared ones. LinkedDispatchIssues checks those rows against the invoice header.
 * DispatchTotals and RefreshDispatchTotals rebuild a dispatch's header totals from its detail
 * rows. ListState hands out the header Version token, and SetPrintedState requires that token back
 * before it changes the print counter.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Index i of warehouses belongs to input.Lines[i], so it needs at least as many entries as
    /// there are lines; a null include checks every line.
    /// </summary>
    private async Task ValidateLineWarehouseStock(SqlConnection c, SqlTransaction t, InvoiceEditInput input,
        Dictionary<string,object?>[] warehouses, Dictionary<int,Dictionary<string,object?>> materials,
        CancellationToken ct, Func<InvoiceLineInput,bool>? include = null)
    {
        var warnings=new List<string>();
        foreach(var group in input.Lines.Select((line,index)=>(line,warehouse:warehouses[index]))
            .Where(p=>include?.Invoke(p.line)??true).GroupBy(p=>(warehouse:(int)N(p.warehouse,"ID"),name:S(p.warehouse,"AmbarKodu"))))
        {
            var entity=group.First().warehouse;
            // Each group is validated as if the user had not confirmed, so its confirmation
            // message is collected here; the caller's confirmation is applied once, at the end.
            // Any other CardRuleException ends the loop.
            try{await ValidateStock(c,t,input with{WarehouseId=group.Key.warehouse,Lines=[.. group.Select(p=>p.line)],StockWarningConfirmed=false},entity,materials,ct);}
            catch(CardRuleException ex) when(ex.Message.StartsWith("Stok seviyesi için onay gerekiyor.",StringComparison.Ordinal))
            {warnings.Add("Ambar: "+group.Key.name+ex.Message["Stok seviyesi için onay gerekiyor.".Length..]);}
        }
        // Once the user has confirmed, the collected warnings are dropped and no error is raised.
        if(warnings.Count>0 && !input.StockWarningConfirmed)
            throw new CardRuleException("Stok seviyesi için onay gerekiyor.\n"+string.Join("\n",warnings),409);
    }
    /// <summary>
    /// With a transaction, UPDLOCK and HOLDLOCK hold the dispatch and detail rows until the caller
    /// commits; with null, the reads take no lock hint.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> LinkedDispatches(SqlConnection c,SqlTransaction? t,int invoiceId,
        CancellationToken ct)
    {
        // A new or unsaved invoice id returns an empty list without querying.
        if(invoiceId<=0) return [];
        var hint=t is null?"":"WITH(UPDLOCK,HOLDLOCK) ";
        // Read dispatches pointing to the invoice as well as those named by its link rows.
        var rows=await Rows(c,t,"SELECT * FROM dbo.MalzemeFisleri "+hint+
            "WHERE SirketKodu=@company AND (FaturaId=@id OR Id IN"+
            "(SELECT IrsaliyeId FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND BelgeId=@id AND Turu<10 AND ISNULL(IrsaliyeId,0)>0)) ORDER BY Id",
            ct,("@company",menu.SirketNo),("@id",invoiceId));
        // Dispatches that ConsignmentDocumentReferences reports as non-invoice headers are removed
        // from the result before any checks.
        var nonInvoice=await new ConsignmentDocumentReferences(c,t,settings.CommandTimeoutSeconds).NonInvoiceHeaders(invoiceId,ct);
        rows.RemoveAll(f=>nonInvoice.Contains((int)N(f,"Id")));
        foreach(var row in rows)
        {
            // Counts detail rows that reference this dispatch but belong to another document,
            // another company, or a type other than the invoice type derived from the dispatch
            // type. LinkedDispatchIssues reads the count as WebOtherDispatchDetails.
            var g=await Rows(c,t,"SELECT COUNT(*) N FROM dbo.BelgeDetaylari "+hint+"WHERE IrsaliyeId=@dispatch AND (ISNULL(BelgeId,0)<>@invoice OR ISNULL(Turu,0)<>@type OR ISNULL(SirketKodu,'')<>@company)",ct,
                ("@dispatch",(int)N(row,"Id")),("@invoice",invoiceId),("@type",DispatchDocumentTypes.InvoiceType((int)N(row,"Turu"))),("@company",menu.SirketNo));
            row["WebOtherDispatchDetails"]=g.Single()["N"];
        }
        // Scope is checked only when dispatches exist. One dispatch outside the user's customer
        // scope rejects the whole read.
        if(rows.Count>0){var access=await identities.CustomerScopeAsync(menu.AktifKullanici,menu.SirketNo,ct);
            if(rows.Any(i=>!RecordInScope(access,i))) throw new ErpAccessDeniedException();}
        // Only shared dispatches get a fingerprint, taken from every line that references them or
        // belongs to their header.
        foreach(var row in rows.Where(SharedDispatch))
        {
            var l=await Rows(c,t,"SELECT * FROM dbo.BelgeDetaylari "+hint+"WHERE IrsaliyeId=@dispatch OR (BelgeId=@dispatch AND Turu=@type) ORDER BY ID",ct,
                ("@dispatch",(int)N(row,"Id")),("@type",(int)N(row,"Turu")));
            row["WebDispatchLinesFingerprint"]=Version(new(),l,null,null);
        }
        return rows;
    }
    /// <summary>
    /// A dispatch is shared when it has no FaturaId and FaturadanOlusanIrsaiye is not set.
    /// </summary>
    private static bool SharedDispatch(Dictionary<string,object?> row)
        =>N(row,"FaturaId")==0 && !Present(row.GetValueOrDefault("FaturadanOlusanIrsaiye"));
    /// <summary>
    /// Returns distinct messages; an empty list means no mismatch was found.
    /// </summary>
    private static List<string> LinkedDispatchIssues(Dictionary<string,object?> invoice,
        List<Dictionary<string,object?>> lines,List<Dictionary<string,object?>> linked)
    {
        var issues=new List<string>();
        // With no linked dispatches, the only possible issue is a line that still points to a
        // dispatch.
        if(linked.Count==0)
        {
            if(lines.Any(l=>N(l,"IrsaliyeId")>0)) issues.Add("Satırın bağlı irsaliyesi bu şirkette bulunamadı");
            return issues;
        }
        foreach(var row in linked)
        {
            // count holds the invoice lines that use this dispatch; a dispatch that no line uses
            // is a mismatch.
            var id=N(row,"Id"); var count=lines.Where(l=>N(l,"IrsaliyeId")==id).ToList();
            // The invoice Turu must be 1, 3, 6 or 8, and it must equal the invoice type derived
            // from the dispatch type. A non-shared dispatch must also point back to this invoice.
            if(N(invoice,"Turu") is not (1m or 3m or 6m or 8m) ||
                !DispatchCalculations.Editable((int)N(row,"Turu")) ||
                (decimal)DispatchDocumentTypes.InvoiceType((int)N(row,"Turu"))!=N(invoice,"Turu") ||
                (!SharedDispatch(row) && N(row,"FaturaId")!=N(invoice,"BelgeId")) || count.Count==0)
                issues.Add("İrsaliye ilişkisi otomatik fatura irsaliyesiyle uyuşmuyor");
            // Foreign detail rows matter only for non-shared dispatches.
            if(!SharedDispatch(row) && N(row,"WebOtherDispatchDetails")>0) issues.Add("İrsaliyeye başka belge/stok satırları da bağlı");
            if(N(row,"CariSubeId")!=N(invoice,"CariSubeId")) issues.Add("Fatura ve irsaliyenin sevk şubeleri uyuşmuyor");
            if(N(row,"Durumu")!=0 || !InvoiceCurrencyRules.Valid(CurrencyOf(row)) || N(row,"DovizTuru")!=N(invoice,"DovizTuru") || N(row,"DovizKuru")!=N(invoice,"DovizKuru"))
                issues.Add("Bağlı irsaliye iptal/geçersiz veya fatura döviz türü/kuru uyuşmuyor");
            if(N(row,"CariId")!=N(invoice,"CariId") || N(row,"AmbarId")!=N(invoice,"AmbarId") || S(row,"BolumKodu")!=S(invoice,"BolumKodu"))
                issues.Add("Fatura ve irsaliyenin cari/ambar/bölüm ilişkisi değişmiş");
            if(Present(row.GetValueOrDefault("Eirsaliye")) && (N(row,"EirsaliyeSenaryo")!=0 || N(row,"EirsaliyeTipi")!=0))
                issues.Add("Bağlı e-irsaliye özel senaryo/tip içeriyor");
            // Any column outside SafeLinkedDispatch that holds a value is reported by its column
            // name.
            foreach(var item in row.Where(p=>!SafeLinkedDispatch.Contains(p.Key) && Present(p.Value)))
                issues.Add("Bağlı irsaliye · "+item.Key);
        }
        // Catches lines whose dispatch id is missing from the loaded list, for example one removed
        // as a non-invoice header.
        if(lines.Any(l=>N(l,"IrsaliyeId")>0 && !linked.Any(d=>N(d,"Id")==N(l,"IrsaliyeId"))))
            issues.Add("Satırın bağlı irsaliyesi bulunamadı");
        // Distinct collapses messages repeated across several dispatches.
        return issues.Distinct().ToList();
    }
    /// <summary>
    /// Each header column is the sum of one detail column; Tutar and Brut both sum Brut.
    /// </summary>
    private static Dictionary<string,object?> DispatchTotals(List<Dictionary<string,object?>> lines)
    {
        var values=new Dictionary<string,object?>();
        foreach(var pair in new[]{("Brut","Brut"),("Tutar","Brut"),("Isk","IskTutari"),("Net","Net"),("Kdv","Kdv"),
            ("GenelToplam","GenelTutar"),("DovizGenelToplam","DovizGenelTutar"),("GenelIskTutar1","GenelIskTutar1"),
            ("TevfikatTutar","TevfikatTutar"),("MiktarNetKg","MiktarNetKg"),("MiktarBrutKg","MiktarBrutKg"),("MiktarHacimDs","MiktarHacimDs")})
            values[pair.Item1]=lines.Sum(l=>N(l,pair.Item2));
        // Isk is overwritten to exclude the general discount. For example, IskTutari 10 and
        // GenelIskTutar1 4 on a line add 6.
        values["Isk"]=lines.Sum(l=>N(l,"IskTutari")-N(l,"GenelIskTutar1"));
        return values;
    }
    /// <summary>
    /// forBilling lets a dispatch already sent (GibeGonderildi) be updated. Cancelled (Durumu not
    /// 0) or accounted dispatches are always rejected.
    /// </summary>
    private async Task RefreshDispatchTotals(SqlConnection c,SqlTransaction t,Dictionary<string,object?> dispatch,
        CancellationToken ct,bool forBilling=false)
    {
        var id=(int)N(dispatch,"Id");var type=(int)N(dispatch,"Turu");
        if(N(dispatch,"Durumu")!=0 || (!forBilling && Present(dispatch.GetValueOrDefault("GibeGonderildi"))) || Present(dispatch.GetValueOrDefault("Muhasebelesti")))
            throw new CardRuleException("Bağlı irsaliye iptal, gönderilmiş veya muhasebeleşmiş; toplamları değiştirilemez.",409);
        // Tarih must be present, since the cast throws on null before the period check runs.
        await DispatchPeriod(c,t,(DateTime)dispatch["Tarih"]!,ct);
        // Detail rows are locked so that the totals match the rows the transaction commits.
        var lines=await Rows(c,t,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE IrsaliyeId=@dispatch OR (BelgeId=@dispatch AND Turu=@type)",
            ct,("@dispatch",id),("@type",type));
        // Every line must match the company, and each line must either be a dispatch-type line
        // under this header or carry the derived invoice type. An empty set is also rejected.
        if(lines.Count==0 || lines.Any(l=>S(l,"SirketKodu")!=menu.SirketNo || (N(l,"Turu")!=type &&
            N(l,"Turu")!=DispatchDocumentTypes.InvoiceType(type)) || (N(l,"Turu")==type && N(l,"BelgeId")!=id)))
            throw new CardRuleException("İrsaliye kalemlerinin şirket/tür/başlık ilişkisi uyuşmuyor. Kayıt geri alındı.",409);
        var values=DispatchTotals(lines);
        values["DuzeltenKullaniciId"]=menu.AktifKullanici.Id;
        values["DuzeltenKullaniciAdiSoyadi"]=menu.AktifKullanici.DisplayName+" · Web App";
        values["DuzeltmeZamani"]=DateTime.Now;
        // Header totals and editor fields are written before the log entry, within the same
        // transaction.
        await Write(c,t,"MalzemeFisleri","Id",id,values,ct);
        await DispatchLog(c,t,id,"faturaya bağlı toplamları güncelledi",dispatch,lines,ct);
    }
    /// <summary>
    /// Returns MuhasebeFisId only when the invoice is marked accounted and the id is positive;
    /// otherwise it throws a 409.
    /// </summary>
    internal async Task<int> RelatedAccountingVoucher(string kind,int id,CancellationToken ct)
    {
        if(id<=0) throw new ArgumentException("Fatura seçin.");
        if(Demo) throw new CardRuleException("Örnek ortamda bağlı muhasebe fişi bulunmuyor.",409);
        await Scope(kind,id,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        // The serializable transaction with HOLDLOCK keeps the header stable while it is checked,
        // and it is committed without writes.
        using var t=c.BeginTransaction(IsolationLevel.Serializable);
        var header=(await Rows(c,t,"SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id "+
            "AND SirketKodu=@company",ct,("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
        await ValidateInvoiceSnapshotScope(c,t,kind,header,ct);
        if(!Present(header.GetValueOrDefault("Muhasebelesti"))) throw new CardRuleException("Fatura muhasebeleşmemiş.",409);
        var voucher=(int)N(header,"MuhasebeFisId");
        if(voucher<=0) throw new CardRuleException("Fatura muhasebeleşti olarak işaretli; bağlı muhasebe fişi bulunamadı.",409);
        await t.CommitAsync(ct);return voucher;
    }
    /// <summary>
    /// "printed" raises the counter by one, and "unprinted" sets it to 0 and clears YazdirmaZamani.
    /// </summary>
    internal async Task<object> SetPrintedState(string kind,int id,InvoiceListStateInput input,CancellationToken ct)
    {
        if(id<=0 || string.IsNullOrEmpty(input.Version) || input.Action is not "printed" and not "unprinted")
            throw new ArgumentException("Geçerli fatura, yazdırma işlemi ve güncel sürüm gerekir.");
        await Authorize(kind,true,ct); if(Demo) throw new CardRuleException("Örnek ortamda yazdırma durumu değiştirilmez.",409);
        // Verify runs before the transaction and again just before commit.
        await Scope(kind,id,ct);InvoiceLifecycleSourceRules.Verify();
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        using var t=c.BeginTransaction(IsolationLevel.Serializable);
        var header=(await Rows(c,t,"SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company",ct,
            ("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
        await ValidateInvoiceSnapshotScope(c,t,kind,header,ct);
        // The token must equal the one ListState returned; any change to the header since then
        // gives a 409 asking for a list refresh.
        if(Version(header,[],null,null)!=input.Version) throw new CardRuleException("Fatura başka bir işlemle değişti. Listeyi yenileyin.",409);
        if(header.GetValueOrDefault("Tarih") is not DateTime date) throw new CardRuleException("Fatura tarihi geçersiz.",409);
        // A ModulKitleme row for module -1 or 3 whose date range covers the invoice date blocks
        // the change.
        if((await Rows(c,t,"SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company "+
            "AND KitlenenModul IN(-1,3) AND Baslangic<=@date AND Bitis>=@date",ct,("@company",menu.SirketNo),("@date",date))).Count>0)
            throw new CardRuleException("Fatura tarihi kilitli dönemdedir.",409);
        var old=N(header,"YazdirlimaSayisi");
        // The counter must be a whole, non-negative number below int.MaxValue so that old + 1
        // still fits an int. For example, 2 becomes 3 on printed.
        if(old<0 || old!=decimal.Truncate(old) || old>=int.MaxValue)throw new CardRuleException("Yazdırma sayacı geçersiz veya sınırı aşmış.",409);
        var now=DateTime.Now;var user=menu.AktifKullanici;var username=user.DisplayName+" · Web App";
        var count=input.Action=="printed"?(int)old+1:0;
        await Write(c,t,"Belgeler","BelgeId",id,new(){["YazdirlimaSayisi"]=count,
            ["YazdirmaZamani"]=count>0?now:null,["DuzeltmeZamani"]=now,["DuzeltenKullaniciId"]=user.Id,["DuzeltenKullaniciAdiSoyadi"]=username},ct);
        // The log records the old and new counts, flagged as a change with no insert or delete.
        await Write(c,t,"Log","ID",0,new(){["Tarih"]=now,["Header"]="Web App · Fatura "+(count>0?"Yazdırıldı Yap":"Yazdırılmadı Yap"),
            ["Details"]=$"Web App · Fatura ID: {id} · Yazdırma sayısı: {old} -> {count}",["KullaniciId"]=user.Id,["KullaniciAdiSoyadi"]=username,
            ["ModuleNo"]=3,["ProgramNo"]=0,["KayitId"]=id,["SirketKodu"]=menu.SirketNo,
            ["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false},ct);
        InvoiceLifecycleSourceRules.Verify();
        await t.CommitAsync(ct);return new{Ok=true,Copies=count};
    }
    /// <summary>
    /// Reads the header without a transaction or locks, and returns the Version token for
    /// SetPrintedState along with the user's Admin flag.
    /// </summary>
    internal async Task<object> ListState(string kind,int id,CancellationToken ct)
    {
        Program(kind); if(id<=0) throw new ArgumentException("Fatura seçin.");
        if(Demo) throw new CardRuleException("Örnek faturaların durumu değiştirilemez.",409);
        await menu.YukleAsync(ct);await Scope(kind,id,ct);
        using var c=menu.SirketBaglantisiOlustur();await c.OpenAsync(ct);
        var header=(await Rows(c,null,"SELECT * FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company",ct,
            ("@id",id),("@company",menu.SirketNo))).SingleOrDefault()??throw new ErpAccessDeniedException();
        return new{Version=Version(header,[],null,null),Admin=menu.AktifKullanici.Admin};
    }
}
