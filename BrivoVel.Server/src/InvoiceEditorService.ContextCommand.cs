/*
 * Runs a right-menu command on one or more invoices inside one serializable transaction on the
 * company database. It validates the request, checks rights and scope for every item, then handles
 * each invoice in ascending Id order: it re-reads the invoice's state, compares the caller's
 * version, and lets the action's branch fill a dictionary of header column values. Each processed
 * invoice gets its header row written and a log row. Invoices that don't meet the action's
 * condition go to a skipped list instead of failing the request. Any thrown exception leaves the
 * transaction uncommitted, so none of the batch's writes are kept.
 */
using System.Data;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns an anonymous object with ok, items and skipped; each item carries the invoice id and
    /// a voucher id, or a warning for post-after-save.
    /// </summary>
    internal async Task<object> ContextCommand(string kind,InvoiceContextCommand input,CancellationToken ct)
    {
        if(input.Action=="electronic-check") throw new ArgumentException("E-fatura kontrolü sağlayıcı sorgulama akışından çalıştırılmalıdır.");
        // Maintenance actions, line-count and first-project accept up to 100000 items; any other
        // action allows 100, so a 101-item request for such an action is rejected on the next
        // line.
        int maximum=MaintenanceAction(input.Action)||input.Action is "line-count" or "first-project"?100000:100;
        // Ids must be positive and distinct, each item needs a non-empty version, and the caller
        // must set Confirmed; one message covers all these failures.
        if(input.Items==null||input.Items.Length<1||input.Items.Length>maximum||input.Items.Any(i=>i==null||i.Id<=0||string.IsNullOrEmpty(i.Version))||input.Items.Select(i=>i.Id).Distinct().Count()!=input.Items.Length||!input.Confirmed) throw new ArgumentException("İşlem için teknik sınır içinde tekil faturalar, güncel sürüm ve açık onay gerekir.");
        // Actions that BulkContextAction rejects take exactly one item, even when the request is
        // under the limit above.
        if(!BulkContextAction(input.Action)&&input.Items.Length!=1) throw new ArgumentException("Bu işlem tek fatura için uygulanır.");
        // The list's kind is authorized first, then each item's own kind; only first-project may
        // mix kinds, and an item without a kind uses the list's kind.
        await AuthorizeContext(kind,input.Action,ct);
        foreach(InvoiceContextItem item in input.Items)
        {
            string itemKind=item.Kind??kind;
            if(input.Action!="first-project"&&itemKind!=kind) throw new ArgumentException("Fatura liste bağlamı geçersiz.");
            await AuthorizeContext(itemKind,input.Action,ct);
            // Scope runs for every item before any connection is opened, so one out-of-scope id
            // fails the whole request before anything is written.
            await Scope(itemKind,item.Id,ct);
        }
        await using SqlConnection connection=menu.SirketBaglantisiOlustur(); await connection.OpenAsync(ct);
        // Serializable isolation keeps the rows read for the version check locked until commit.
        await using SqlTransaction transaction=connection.BeginTransaction(IsolationLevel.Serializable); await using SqlConnection system=menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        // The company row comes over a separate system connection with no transaction; Single
        // throws unless exactly one row matches the active company id.
        var company=(await Rows(system,null,"SELECT * FROM dbo.Sirketler WHERE ID=@id",ct,("@id",menu.AktifSirket.Id))).Single();
        List<object> results=new(); List<object> skipped=new();
        // Ascending Id order gives a fixed processing sequence whatever order the caller sent.
        foreach(InvoiceContextItem item in input.Items.OrderBy(i=>i.Id))
        {
            InvoiceCancellationState state=await ReadCancellation(connection,transaction,item.Id,ct,false); var h=state.Header;
            await ValidateInvoiceSnapshotScope(connection,transaction,item.Kind??kind,h,ct);
            // Recount, first-project and renumber require every line and movement to belong to the
            // active company.
            if(input.Action is "line-count" or "first-project"||input.Action=="renumber")
            {
                if(state.Lines.Any(l=>S(l,"SirketKodu")!=menu.SirketNo)||state.Movements.Any(m=>S(m,"SirketKodu")!=menu.SirketNo)) throw new ErpAccessDeniedException();
            }
            // The version is recomputed from the freshly read state; a mismatch means the invoice
            // or linked records changed since confirmation, and the whole batch fails with 409.
            string actualVersion=await ContextVersion(connection,transaction,state,ct,input.Action); if(item.Version!=actualVersion) throw new CardRuleException("Fatura veya bağlı kayıtları değişti. İşlem onayını yenileyin.",409);
            object rawDate=h.GetValueOrDefault("Tarih"); if(rawDate is not DateTime invoiceDate) throw new CardRuleException("Fatura tarihi geçersiz.",409);
            // The document date lock check is skipped for maintenance actions, first-project and
            // line-count.
            if(!MaintenanceAction(input.Action)&&input.Action is not "first-project" and not "line-count") await ErpDocumentDateLock.Demand(connection,transaction,menu.SirketNo,3,invoiceDate,"Fatura",settings.CommandTimeoutSeconds,ct);
            // post-selected skips invoices that are already posted or cancelled (Durumu 1),
            // whereas post and post-after-save throw on them below.
            if(input.Action=="post-selected"&&(HasPosting(h)||N(h,"Durumu")==1m)) {skipped.Add(new{id=item.Id,no=S(h,"No"),reason=HasPosting(h)?"Muhasebeleşmiş":"İptal edilmiş"});continue;}
            // oldVoucher starts as the current voucher id and becomes the new one after posting;
            // it is reported in the result and the log.
            int oldVoucher=(int)N(h,"MuhasebeFisId"); DateTime now=DateTime.Now; string performer=menu.AktifKullanici.DisplayName+" · Web App";
            Dictionary<string,object?> values=new(){["DuzeltmeZamani"]=now,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=performer};
            if(input.Action is "line-count" or "first-project")
            {
                // Example: a header of Turu 1 with lines of Turu 1, 1 and 2 gives KalemSayisi 2.
                if(input.Action=="line-count") values["KalemSayisi"]=state.Lines.Count(l=>N(l,"Turu")==N(h,"Turu"));
                else
                {
                    // Takes the lowest-ID detail line that has a project, under update and hold
                    // locks so it stays unchanged until commit.
                    var first=(await Rows(connection,transaction,"SELECT TOP(1) ProjeId,SirketKodu FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND ProjeId IS NOT NULL ORDER BY ID",ct,("@id",item.Id))).SingleOrDefault();
                    if(first!=null&&S(first,"SirketKodu")!=menu.SirketNo) throw new ErpAccessDeniedException();
                    if(first==null){skipped.Add(new{id=item.Id,no=S(h,"No"),reason="Proje tanımlı kalem yok"});continue;}
                    values["IlkProjeId"]=first["ProjeId"];
                }
            }
            else if(MaintenanceAction(input.Action))
            {
                bool applied=await ApplyMaintenance(connection,transaction,state,kind,input.Action,values,ct);
                // convert- actions on posted invoices get a reason pointing to the voucher; other
                // refusals share a generic reason.
                if(!applied) {skipped.Add(new{id=item.Id,no=S(h,"No"),posting=(int)N(h,"MuhasebeFisId"),reason=input.Action.StartsWith("convert-",StringComparison.Ordinal)&&HasPosting(h)?"Muhasebeleşmiş; ilgili muhasebe fişi incelenebilir":"Kaynak işlem koşuluna uymuyor"});continue;}
            }
            else if(input.Action=="renumber") await RenumberInvoice(connection,transaction,state,company,values,ct);
            else if(input.Action is "post" or "post-after-save" or "post-selected")
            {
                if(HasPosting(h)) throw new CardRuleException("Fatura zaten muhasebeleşmiş: "+S(h,"No"),409);
                if(N(h,"Durumu")!=0) throw new CardRuleException("İptal edilmiş fatura muhasebeleştirilemez.",409);
                if(Present(h.GetValueOrDefault("GizliBelge"))&&!Present(company.GetValueOrDefault("GizliBelgeMuhasebelestirilsin"))) throw new CardRuleException("Şirket ayarına göre gizli belge muhasebeleştirilemez.",409);
                if(accounting==null) throw new CardRuleException("Fatura muhasebeleştirme servisi yapılandırılmamış.",409);
                // The posting context carries the customer access the active user has for this
                // kind's program.
                CustomerAccess customers=await identities.CustomersAsync(menu.AktifKullanici,menu.SirketNo,ct,Program(kind)); BankContext ctx=new(menu.SirketNo,menu.AktifSirket.Id,menu.AktifKullanici.Id,menu.AktifKullanici.DisplayName,customers);
                if(input.Action=="post-after-save")
                {
                    if(!Present(company.GetValueOrDefault("MuhasebelestirmeAnlikYapilsin"))||Present(h.GetValueOrDefault("GizliBelge"))) throw new CardRuleException("Kayıt sonrası muhasebeleştirme koşulları değişti.",409);
                    // A warning from on-save posting is returned as that item's result, and the
                    // item skips the header write and the log.
                    var posted=await accounting.PostInvoiceOnSave(connection,transaction,ctx,item.Id,company,ct); if(posted.Warning!=null) {results.Add(new{id=item.Id,warning=posted.Warning});continue;} else oldVoucher=posted.VoucherId!.Value;
                }
                else oldVoucher=await accounting.PostInvoice(connection,transaction,ctx,item.Id,company,ct);
            }
            else if(input.Action=="mark")
            {
                if(oldVoucher>0) throw new CardRuleException("Faturanın bağlı muhasebe fişi var. İlgili Muhasebe Fişi komutuyla açın.",409);
                // Turning the mark on is refused for hidden documents; turning it off is always
                // allowed once no voucher is linked.
                bool on=Present(h.GetValueOrDefault("Muhasebelesti")); if(!on&&Present(h.GetValueOrDefault("GizliBelge"))) throw new CardRuleException("Gizli belgeye muhasebe işareti konamaz.",409);
                values["Muhasebelesti"]=!on; values["MuhasebeFisId"]=0;
            }
            else if(input.Action=="unlink")
            {
                if(!HasPosting(h)) throw new CardRuleException("Faturanın muhasebe bağlantısı yok.",409);
                // Only the invoice's link is cleared; the log line records that the voucher itself
                // is kept.
                values["Muhasebelesti"]=false; values["MuhasebeFisId"]=0;
            }
            else await ApplyTrader(connection,transaction,state,input,company,values,ct);
            // Maintenance values pass through InvoiceEfPrecision.Prepare before the Belgeler
            // write; other actions write the dictionary as built.
            await Write(connection,transaction,"Belgeler","BelgeId",item.Id,MaintenanceAction(input.Action)?InvoiceEfPrecision.Prepare("Belgeler",values):values,ct);
            // The log records the header's voucher id before the change and oldVoucher after it,
            // shown as 0 for unlink; OncekiHaliHtml is built from the header and lines read before
            // this item's changes.
            await Write(connection,transaction,"Log","ID",0,new Dictionary<string,object?>{["Tarih"]=now,["Header"]=$"Web App · Fatura sağ menü · {input.Action}",["Details"]=$"Web App · Fatura No: {S(h,"No")} · İşlem: {input.Action} · Önceki muhasebe fişi: {N(h,"MuhasebeFisId")} · Son muhasebe fişi: {(input.Action=="unlink"?0:oldVoucher)}"+(input.Action=="unlink"?" · Muhasebe fişi korunarak fatura bağlantısı kaldırıldı.":""),["KullaniciId"]=menu.AktifKullanici.Id,["KullaniciAdiSoyadi"]=performer,["ModuleNo"]=3,["ProgramNo"]=0,["KayitId"]=item.Id,["SirketKodu"]=menu.SirketNo,["Ekleme"]=false,["Degistirme"]=true,["Silme"]=false,["OncekiHaliHtml"]=RecordAuditHtml.Create("Fatura sağ menü · "+input.Action,h,state.Lines,menu.SirketNo,performer)},ct);
            results.Add(new{id=item.Id,voucherId=oldVoucher});
        }
        // The single commit happens after all items; skipped items don't prevent it.
        await transaction.CommitAsync(ct);
        return new{ok=true,items=results,skipped};
    }
}
