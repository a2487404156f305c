/*
 * Changes an invoice's trader flags (the fields in InvoiceTraderRules.Fields) inside the caller's
 * connection and transaction, following input.Action. The invoice is validated first: type and
 * status, posting, installments, serials, linked-data blockers, line consistency, document date
 * locks, cancellation references and stock. Then customer rows are deleted or created when the
 * customer effect changes. Finally the new flags go into values for the caller to save, and every
 * line and serial row gets its stock direction rewritten.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    private async Task ApplyTrader(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, InvoiceContextCommand input, Dictionary<string, object?> company, Dictionary<string, object?> values, CancellationToken ct)
    {
        Dictionary<string, object?> h = state.Header;
        int id = (int)N(h, "BelgeId"), type = (int)N(h, "Turu");
        if (type is not (1 or 3 or 4 or 6 or 8 or 9) || N(h, "Durumu") != 0m) throw new CardRuleException("Bu fatura türü/durumunun tüccar dönüşümü henüz web kapsamında değil.");
        if (HasPosting(h)) throw new CardRuleException("Önce Muhasebe Fişi Sil veya muhasebe bağlantısını kaldır komutunu uygulayın.");
        // Each flag records whether the matching header field is present; the array follows the
        // order of Fields, as next does.
        bool[] flags = InvoiceTraderRules.Fields.Select(f => Present(h.GetValueOrDefault(f))).ToArray();
        bool[] next = InvoiceTraderRules.Apply(input.Action, flags);
        // A transition that leaves every flag unchanged is rejected instead of rewriting the rows.
        if (flags.SequenceEqual(next)) throw new CardRuleException("Fatura zaten seçilen tüccar durumunda.");
        if (Present(h.GetValueOrDefault("Taksitlendirildi"))) throw new CardRuleException("Tüccar dönüşümü için taksitleri iptal edin.");
        ValidateCancellationSerials(state);
        // The copies keep state's header and lines unchanged. The blocker check sees the header
        // without the trader fields, and lines with TeknikServisMalzemeId and MalzemeSeriGuid
        // reset.
        var stockHeader = new Dictionary<string, object?>(h);
        foreach (string f in InvoiceTraderRules.Fields) stockHeader.Remove(f);
        var stockLines = state.Lines.Select(l => new Dictionary<string, object?>(l) { ["TeknikServisMalzemeId"]=0, ["MalzemeSeriGuid"]="" }).ToList();
        var blockers = StandardBlockers(stockHeader, stockLines, state.Linked, false, false);
        if (N(h, "CariSubeId") > 0 || N(h, "IlkProjeId") > 0 || state.Lines.Any(l => N(l, "ProjeId") > 0)) blockers.Add("Şube/proje bazında cari hareket dönüşümü");
        if (state.Lines.Any(l => N(l, "LotId") > 0 || N(l, "LotHareketId") > 0)) blockers.Add("Lot bağlantılı tüccar dönüşümü");
        // Distinct keeps a blocker reported by several sources from appearing twice in the
        // message.
        if (blockers.Count > 0) throw new CardRuleException("Tüccar dönüşümünde henüz aktarılmamış bağlı veri var: " + string.Join(", ", blockers.Distinct()));
        // Each line must match the company, the invoice type and the direction implied by the
        // current flags. That direction is Direction(type) when the stock effect is on and 0 when
        // it is off. An invoice with no lines is rejected too.
        if (state.Lines.Count == 0 || state.Lines.Any(l => S(l, "SirketKodu") != menu.SirketNo || N(l, "Turu") != type || N(l, "GirisCikisKodu") != (InvoiceTraderRules.Stock(flags) ? DocumentLotRules.Direction(type) : 0))) throw new CardRuleException("Fatura kalemleri şirket/tür/stok etkisiyle uyuşmuyor.");
        // Every linked row needs a DateTime Tarih; a null or non-date value stops the conversion
        // before any date lock is demanded.
        foreach (Dictionary<string, object?> l in state.Linked) { object? value=l.GetValueOrDefault("Tarih"); if(value is not DateTime returnDate) throw new CardRuleException("Bağlı irsaliye tarihi geçersiz."); await ErpDocumentDateLock.Demand(c,t,menu.SirketNo,3,returnDate,"Bağlı irsaliye",settings.CommandTimeoutSeconds,ct);}
        if (InvoiceTraderRules.Customer(flags)) await ValidateCancellationEntries(c, t, state, ct);
        else if (state.Movements.Count > 0 || state.Plans.Count > 0) throw new CardRuleException("Cari etkisiz faturada cari/ödeme hareketi bulundu. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.");
        await ValidateCancellationReferences(c, t, state, ct);
        // Stock is checked only when the stock effect flips; 0 is passed when stock is being
        // gained and 1 when it is lost.
        if (InvoiceTraderRules.Stock(flags) != InvoiceTraderRules.Stock(next)) await ValidateCancellationStock(c, t, state, InvoiceTraderRules.Stock(next) ? 0 : 1, input.StockWarningConfirmed, ct);
        DateTime now = DateTime.Now; string actor = menu.AktifKullanici.DisplayName + " · Web App";
        if (InvoiceTraderRules.Customer(flags) && !InvoiceTraderRules.Customer(next)) {
            // Plans are removed before movements; the creation branch builds each plan with its
            // movement's id.
            foreach (Dictionary<string, object?> r in state.Plans) await DeleteCancellationRow(c, t, "OdemeHareketleri", (int)N(r, "ID"), ct);
            foreach (Dictionary<string, object?> l in state.Movements) await DeleteCancellationRow(c, t, "CariHareketleri", (int)N(l, "ID"), ct);
        } else if (!InvoiceTraderRules.Customer(flags) && InvoiceTraderRules.Customer(next)) {
            // UPDLOCK with HOLDLOCK keeps the customer row locked until the transaction ends;
            // Single throws unless exactly one row matches.
            Dictionary<string,object?> card=(await Rows(c,t,"SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company",ct,("@id", (int)N(h,"CariId")),("@company",menu.SirketNo))).Single();
            // Only an explicit false blocks; a null or non-bool Aktif value passes.
            object? active=card.GetValueOrDefault("Aktif"); if(active is bool isActive && !isActive) throw new CardRuleException("Pasif cariyle hareket oluşturulamaz.");
            // An input with no lines is built from the header so the existing risk check can run
            // against GenelToplam.
            var invoice=new InvoiceEditInput("sales",id,"",type,S(h,"No"),(DateTime)h["Tarih"],(int)N(h,"CariId"),S(h,"BolumKodu"),(int)N(h,"AmbarId"),(int)N(h,"PlasiyerId"),(DateTime)h["Vade"],S(h,"Aciklama"),S(h,"GizliAciklama"),S(h,"BelgeNo"),S(h,"Ozelkod"),S(h,"YetkiKodu"),N(h,"GenelIsk1"),false,Array.Empty<InvoiceLineInput>(),null,"manual",0,false,false,false,null,input.RiskLimitConfirmed,null,false,false,null,null,null,null,null,null,CurrencyOf(h),null,true);
            await ValidateCustomerRisk(c,t,invoice,N(h,"GenelToplam"),card,null,ct);
            // The suffix is added only once, so "X" becomes "X · Web App" while "X · Web App"
            // stays as it is. Write with id 0 returns the new row's id, which the payment plan
            // then uses.
            var movement=CustomerMovement(h,id,now,actor); movement["KayitTarihi"]=h.GetValueOrDefault("EklemeZamani")??now; string creator=S(h,"EkleyenKullaniciAdiSoyadi"); if(creator.Length==0) creator=menu.AktifKullanici.DisplayName; movement["KaydedenKullanici"]=creator.EndsWith(" · Web App",StringComparison.Ordinal)?creator:creator+" · Web App"; movement["ProjeId"]=0; int movementId=await Write(c,t,"CariHareketleri","ID",0,movement,ct);
            await Write(c,t,"OdemeHareketleri","ID",0,CustomerPaymentPlan(h,id,movementId,N(h,"GenelToplam")),ct);
        }
        // Only the first three entries of Fields are copied into values.
        for(int n=0;n<3;n++)values[InvoiceTraderRules.Fields[n]]=next[n];
        // The direction is recomputed from the new flags, so turning stock off writes 0 to every
        // line and serial.
        int direction=InvoiceTraderRules.Stock(next)?DocumentLotRules.Direction(type):0;
        foreach(Dictionary<string,object?> line in state.Lines)await Write(c,t,"BelgeDetaylari","ID",(int)N(line,"ID"),new Dictionary<string,object?>{["GirisCikisKodu"]=direction,["DuzeltmeZamani"]=now,["DuzeltenKullaniciId"]=menu.AktifKullanici.Id,["DuzeltenKullaniciAdiSoyadi"]=actor},ct);
        foreach(Dictionary<string,object?> serial in state.Serials)await Write(c,t,"BelgeDetaySeriler","Id",(int)N(serial,"Id"),new Dictionary<string,object?>{["GirisCikisKodu"]=direction},ct);
    }
}
