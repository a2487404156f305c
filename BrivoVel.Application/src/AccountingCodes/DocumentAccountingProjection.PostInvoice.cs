using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes;

public sealed partial class DocumentAccountingProjection
{
    /// <summary>
    /// Builds the journal entry of one invoice from its projected rows (the lines the accounting
    /// codes screen shows) and passes them through MuhasebeFisiKaydet, which adds the rounding and
    /// card payment lines, checks the accounts and the balance, and sets the plan.
    /// </summary>
    public InvoicePostingPlan PostInvoice(int id)
    {
        // The plan is cleared so a plan left from an earlier call is never returned.
        postingPlan = null;
        MuhasebelestirmeAyarlariniYukle();
        Belgeler belgem = erp.Belgeler.FirstOrDefault(b => b.BelgeId == id) ?? throw new ArgumentException("Fatura bulunamadı.");
        Cari cari = erp.Cariler.FirstOrDefault(c => c.CariId == (belgem.ResmiFaturaFarkli == true && belgem.ResmiFaturaCariId > 0 ? belgem.ResmiFaturaCariId : belgem.CariId));
        string description = belgem.No + "," + InvoicePostingTitle(belgem.Turu ?? 0) + "," + cari?.Adi;
        // Goods lines (KalemTuru 0) are the ones a remaining rounding difference may be put on.
        List<MuhasebeFisDetayi> lines = Invoice(id).Select(r => new MuhasebeFisDetayi
        {
            HesapId = r.HesapId, Borc = r.Borc, Alacak = r.Alacak,
            Aciklama = checkEditsatirAciklamalariAktar.Checked ? r.Aciklama : description,
            MasrafMerkeziId = r.MasrafMerkeziId ?? 0, ProjeKoduId = r.ProjeKoduId ?? 0,
            DovizTuru = int.TryParse(r.DovizTuru, out int doviz) ? doviz : null, DovizTutari = r.DovizTutari, DovizKuru = r.DovizKuru,
            YuvarlamaUygulanabilir = r.KalemTuru == 0
        }).ToList();
        MuhasebeFisiKaydet(belgem.Tarih ?? DateTime.Today, id, description, lines, belgem.AmbarKodu ?? "", belgem.GizliBelge);
        return postingPlan ?? throw new ArgumentException("Faturadan muhasebe fişi üretilemedi.");
    }
}
