/*
 * Turns a cash-box exchange-difference slip into a balanced two-line entry and hands it to
 * MuhasebeFisiKaydetKasa. It also builds cheque and note payroll posting plans: PostCheque clears
 * postingPlan, loads settings and runs CekSenetBordrolariMuhasebelestirDetay, which is expected to
 * set postingPlan. The cheque and note save methods both forward to ChequePostingPlan, which
 * checks the lines, adds currency data and stores the plan in the shared postingPlan field. Two
 * helpers pick a bank account by fallback order and a row number from a cheque or note.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes;

public sealed partial class DocumentAccountingProjection
{
    /// <summary>
    /// Each failed check writes one message through HataYaz and returns without posting anything,
    /// so a slip either posts in full or not at all.
    /// </summary>
    void KasaKurFarkiMuhasebelestir(KasaFisi belgem)
    {
        if (belgem.Tarih == null)
        {
            HataYaz(belgem.No + " numaralı kasa kur farkı fişinde tarih yok.");
            return;
        }

        // The sign of Toplam gives the direction and its magnitude gives the amount. For example,
        // Toplam = -150 gives tutar 150 and kazanc false. A null or zero Toplam gives 0 and stops
        // with an error.
        decimal tutar = Math.Abs(belgem.Toplam ?? 0m);

        if (tutar <= 0m)
        {
            HataYaz(belgem.No + " numaralı kasa kur farkı fişinde tutar yok.");
            return;
        }

        bool kazanc = (belgem.Toplam ?? 0m) > 0m;

        KasaKarti? kasa = erp.KasaKartlari
            .Where(kasa => kasa.ID == belgem.KasaId)
            .FirstOrDefault();

        MuhasebeHesapPlani? kasaHesap = null;

        // An account id set on the slip wins. The cash card's MuhasebeKodu is looked up within the
        // current company only when no account was found by id.
        if (belgem.MuhasebeHesapId != null &&
            belgem.MuhasebeHesapId > 0)
        {
            int kasaHesapId = belgem.MuhasebeHesapId.Value;

            kasaHesap = erp.MuhasebeHesapPlani
                .Where(p => p.Id == kasaHesapId)
                .FirstOrDefault();
        }

        if (kasaHesap == null &&
            kasa != null &&
            !string.IsNullOrWhiteSpace(kasa.MuhasebeKodu))
        {
            string kasaMuhasebeKodu = kasa.MuhasebeKodu;

            kasaHesap = erp.MuhasebeHesapPlani
                .Where(p => StringEqual(p.Kod, kasaMuhasebeKodu, "Kod"))
                .Where(p => StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"))
                .FirstOrDefault();
        }

        // Both the gain and the loss accounts must exist in the company's chart even though a slip
        // uses only one of them. The check below rejects the slip if either is missing.
        MuhasebeHesapPlani? kurFarkiKariHesap = erp.MuhasebeHesapPlani
            .Where(p => StringEqual(p.Kod, company.KurFarkiKariMuhasebeHesabi, "Kod"))
            .Where(p => StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"))
            .FirstOrDefault();

        MuhasebeHesapPlani? kurFarkiZararHesap = erp.MuhasebeHesapPlani
            .Where(p => StringEqual(p.Kod, company.KurFarkiZarariMuhasebeHesabi, "Kod"))
            .Where(p => StringEqual(p.SirketKodu, company.SirketKodu, "SirketKodu"))
            .FirstOrDefault();

        if (kasaHesap == null)
        {
            string kasaKodu = kasa == null ? "" : kasa.KasaKodu;

            HataYaz(
                belgem.No +
                " numaralı kasa kur farkı fişinde kasa muhasebe kodu eksik. Kasa : " +
                kasaKodu);

            return;
        }

        if (kurFarkiKariHesap == null || kurFarkiZararHesap == null)
        {
            HataYaz(
                belgem.No +
                " numaralı kasa kur farkı fişinde şirket tanımlarında kur farkı kambiyo kar ve zarar muhasebe hesapları seçilmemiş.");

            return;
        }

        // On a gain the cash account is debited and the gain account credited. On a loss it is the
        // reverse: Toplam = -150 credits cash 150 and debits the loss account 150.
        MuhasebeHesapPlani karsiHesap = kazanc
            ? kurFarkiKariHesap
            : kurFarkiZararHesap;

        List<MuhasebeFisDetayi> lines = new();

        MuhasebeFisDetayi kasaSatir = new();
        MuhasebeFisDetayi farkSatir = new();

        if (kazanc)
        {
            kasaSatir.Borc = tutar;
            kasaSatir.Alacak = 0m;

            farkSatir.Borc = 0m;
            farkSatir.Alacak = tutar;
        }
        else
        {
            kasaSatir.Borc = 0m;
            kasaSatir.Alacak = tutar;

            farkSatir.Borc = tutar;
            farkSatir.Alacak = 0m;
        }

        // Each line names the other line's account as its counter-account, so the two lines point
        // at each other.
        kasaSatir.HesapId = kasaHesap.Id;
        kasaSatir.KarsiHesapId = karsiHesap.Id;

        farkSatir.HesapId = karsiHesap.Id;
        farkSatir.KarsiHesapId = kasaHesap.Id;

        // The currency type and rate are copied from the slip and DovizTutari is zeroed on both
        // lines. Any exception in these assignments is ignored, and the lines are still posted.
        try
        {
            kasaSatir.DovizTuru = belgem.DovizTuru;
            farkSatir.DovizTuru = belgem.DovizTuru;

            kasaSatir.DovizKuru = belgem.DovizKuru;
            farkSatir.DovizKuru = belgem.DovizKuru;

            kasaSatir.DovizTutari = 0m;
            farkSatir.DovizTutari = 0m;
        }
        catch
        {
        }

        lines.Add(kasaSatir);
        lines.Add(farkSatir);

        // The boolean result decides only whether a success log or an error message is written.
        if (MuhasebeFisiKaydetKasa(
            belgem.Tarih.Value,
            belgem.ID,
            " Kasa Kur Farkı Fişi",
            lines,
            belgem.GizliBelge))
        {
            LogYaz(
                belgem.No +
                " Numaralı Kasa Kur Farkı Fişi Muhasebeleştirilidi.");
        }
        else
        {
            HataYaz(
                belgem.No +
                " Numaralı Kasa Kur Farkı Fişi Muhasebeleştirilemedi!!!!.");
        }
    }

    /// <summary>
    /// Clearing postingPlan first keeps a plan from an earlier call from being returned. If the
    /// detail run leaves it null, an ArgumentException is thrown.
    /// </summary>
    public InvoicePostingPlan PostCheque(int id)
    {
        postingPlan = null;
        MuhasebelestirmeAyarlariniYukle();
        CekSenetBordrolariMuhasebelestirDetay(id);
        return postingPlan ?? throw new ArgumentException("Çek/senet bordrosundan muhasebe fişi üretilemedi.");
    }

    /// <summary>
    /// Forwards to ChequePostingPlan, which either returns true or throws, so callers never see
    /// false.
    /// </summary>
    bool MuhasebeFisiKaydetCekBordrosu(
        DateTime date,
        int id,
        string description,
        List<MuhasebeFisDetayi> lines,
        bool? hidden,
        int? movement = null)
    {
        return ChequePostingPlan(
            id,
            description,
            lines,
            movement);
    }

    bool MuhasebeFisiKaydetSenetBordrosu(
        DateTime date,
        int id,
        string description,
        List<MuhasebeFisDetayi> lines,
        bool? hidden,
        int? movement = null)
    {
        return ChequePostingPlan(
            id,
            description,
            lines,
            movement);
    }

    bool ChequePostingPlan(
        int id,
        string description,
        List<MuhasebeFisDetayi> lines,
        int? movement)
    {
        // Every line's HesapId must match an account of the current company. One unknown account
        // aborts the whole plan.
        foreach (var line in lines)
        {
            if (!erp.MuhasebeHesapPlani.Any(a => a.Id == line.HesapId && StringEqual(a.SirketKodu, company.SirketKodu, nameof(a.SirketKodu))))
            {
                throw new ArgumentException("Çek/senet muhasebe hesabı eksik.");
            }
        }

        // Debits and credits must balance within 0.005 to allow for rounding. Debits 100.000 and
        // credits 99.996 differ by 0.004 and pass; a difference of 0.01 throws.
        if (Math.Abs(lines.Sum(l => l.Borc - l.Alacak)) > 0.005m)
        {
            throw new ArgumentException("Çek/senet muhasebe fişinde fark var.");
        }
        // Currency data is attached before zero lines are filtered, so the filter sees the lines
        // after any changes made here.
        CekSenetDetaylaraDovizBilgisiAta(id, lines, movement);
        // When the option is checked, only lines where both Borc and Alacak are zero are dropped.
        if (checkEditSifirTutarliSatirlarAktarilmasin.Checked)
        {
            lines = lines.Where(l => l.Borc != 0m || l.Alacak != 0m).ToList();
        }
        // Single throws if no payroll, or more than one, has this id.
        CekSenetBordrolari bordroItem = erp.CekSenetBordrolari.Single(h => h.ID == id);
        // The plan description joins the number, receipt type, payroll text and description with
        // commas and is cut to its first 500 characters.
        var fisAck = bordroItem.No + "," + ChequeWorkspaceRules.ReceiptType(bordroItem.Turu.GetValueOrDefault()) + "," + bordroItem.Aciklama + "," + description;
        postingPlan = new InvoicePostingPlan(fisAck.Length > 500 ? fisAck.Substring(0, 500) : fisAck, "", lines);
        return true;
    }

    /// <summary>
    /// Tries the collection bank id, then the movement's bank, then the payroll's bank. Null or
    /// non-positive ids are skipped, and null is returned if none matches.
    /// </summary>
    BankaHesaplari? CekSenetBordroBankaHesabiGetir(
        AccountingCodeSnapshot erp, CekSenetBordrolari? belgem, CekSenetHareketleri? hareket, int? tahsileCikilanBankaHesapId)
    {
        BankaHesaplari? bankaHesap = null;
        if (tahsileCikilanBankaHesapId.HasValue && tahsileCikilanBankaHesapId.Value > 0)
        {
            bankaHesap = erp.BankaHesaplari
                .Where(b => b.ID == tahsileCikilanBankaHesapId.Value)
                .FirstOrDefault();
        }
        if (bankaHesap == null && hareket != null)
        {
            if (hareket.BankaId.HasValue)
            {
                if (hareket.BankaId.Value > 0)
                {
                    bankaHesap = erp.BankaHesaplari
                            .Where(b => b.ID == hareket.BankaId.Value)
                            .FirstOrDefault();
                }
            }
        }
        if (bankaHesap == null && belgem != null)
        {
            if (belgem.BankaId.HasValue)
            {
                if (belgem.BankaId.Value > 0)
                {
                    bankaHesap = erp.BankaHesaplari
                        .Where(b => b.ID == belgem.BankaId.Value)
                        .FirstOrDefault();
                }
            }
        }
        return bankaHesap;
    }
    /// <summary>
    /// A cheque number is preferred over a note number, and blank or whitespace-only numbers are
    /// skipped. The empty string is returned when neither has one.
    /// </summary>
    string CekSenetBordroSatirNoGetir(Cekler? cek, Senetler? senet)
    {
        if (cek != null && !string.IsNullOrWhiteSpace(cek.No))
        {
            return cek.No;
        }
        if (senet != null && !string.IsNullOrWhiteSpace(senet.No))
        {
            return senet.No;
        }

        return "";
    }
}
