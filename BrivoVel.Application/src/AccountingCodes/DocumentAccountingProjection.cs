/*
 * Turns a cash voucher into an accounting posting plan. PostCash clears the previous plan, loads
 * the posting settings and runs the voucher detail step, then returns the plan stored in the
 * shared postingPlan field. MuhasebeFisiKaydetKasa is what sets that field in the code here. It
 * checks the lines and applies the merge and zero-line options before it builds the plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes;

public sealed partial class DocumentAccountingProjection
{
    private AccountingCodeSnapshot erp;

    private Sirketler company;

    private readonly List<FinancePostingPlan> financePlans = new List<FinancePostingPlan>();

    private FixedAssetPostingPlan fixedAssetPlan;

    private bool muhasebelestirmeAyarlarYuklendi;

    private InvoicePostingPlan postingPlan;

    private InvoicePostingBalanceException postingBalanceFailure;

    /// <summary>
    /// Option labels. They are fixed at construction and never change afterwards.
    /// </summary>
    private readonly PostingOption comboBoxEditBelgeAciklamaTuru1 = new PostingOption("Cari");

    private readonly PostingOption comboBoxEditBelgeAciklamaTuru2 = new PostingOption("Proje");

    private readonly PostingOption comboBoxEditBelgeAciklamaTuru3 = new PostingOption("Seri");

    private readonly PostingOption comboBoxEditBelgeAciklamaTuru4 = new PostingOption("Ödeme Türü");

    private readonly PostingOption comboBoxEditBelgeAciklamaTuru5 = new PostingOption("Fatura No");

    private readonly PostingOption checkEditBirebir = new PostingOption(isChecked: true);

    private readonly PostingOption checkEditsatirAciklamalariAktar = new PostingOption(isChecked: false);

    private readonly PostingOption checkEditGenelAciklamaAktar = new PostingOption(isChecked: false);

    private readonly PostingOption checkEditSifirTutarliSatirlarAktarilmasin = new PostingOption(isChecked: false);

    private readonly PostingOption checkEditKalemBirlesitir = new PostingOption(isChecked: false);

    private readonly PostingOption checkEditEksikMuhasebeKoduGuncelleme = new PostingOption(isChecked: false);

    private readonly PostingOption checkEditKdvHesaplarindaProjeMasMerAyrilmasin = new PostingOption(isChecked: false);

    /// <summary>
    /// Returns true only for type 90. A null type gives false.
    /// </summary>
    private static bool CashOpening(int? type)
    {
        if (type.HasValue)
        {
            return type == 90;
        }

        return false;
    }

    public InvoicePostingPlan PostCash(int id)
    {
        // Cleared first so that a plan from an earlier call is never returned if this run produces
        // none.
        postingPlan = null;
        MuhasebelestirmeAyarlariniYukle();
        KasaFisiMuhasebelestirDetay(id);
        return postingPlan ?? throw new ArgumentException("Kasa fişinden muhasebe fişi üretilemedi.");
    }

    private bool MuhasebeFisiKaydetKasa(DateTime date, int id, string description, List<MuhasebeFisDetayi> lines, bool? hidden)
    {
        foreach (var line in lines)
        {
            // Each line's account must exist in the chart of accounts under the current company's
            // code. Otherwise the whole voucher is rejected.
            if (!erp.MuhasebeHesapPlani.Any((MuhasebeHesapPlani a) => a.Id == line.HesapId && StringEqual(a.SirketKodu, company.SirketKodu, "SirketKodu")))
            {
                throw new ArgumentException("Kasa fişi muhasebe hesabı eksik.");
            }
            // The counter account is checked only when its id is above zero, so zero means none.
            if (line.KarsiHesapId > 0 && !erp.MuhasebeHesapPlani.Any((MuhasebeHesapPlani a) => a.Id == line.KarsiHesapId && StringEqual(a.SirketKodu, company.SirketKodu, "SirketKodu")))
            {
                throw new ArgumentException("Karşı hesap şirkete ait değil.");
            }
        }

        // Allows a rounding gap of up to 0.05. For example, debit 100.00 against credit 99.96
        // passes, but 99.90 throws. The check runs before any merging or filtering.
        if (Math.Abs(lines.Sum((MuhasebeFisDetayi l) => l.Borc - l.Alacak)) > 0.05m)
        {
            throw new ArgumentException("Kasa fişi muhasebe borç/alacak toplamlarında fark var.");
        }

        if (checkEditKalemBirlesitir.Checked)
        {
            lines = DetaylariBirlestir(lines);
        }

        if (checkEditSifirTutarliSatirlarAktarilmasin.Checked)
        {
            // This keeps only lines with a non-zero debit or credit, so lines with negative
            // amounts are kept too.
            lines = lines.Where((MuhasebeFisDetayi l) => l.Borc != 0m || l.Alacak != 0m).ToList();
        }

        // Single throws if no voucher, or more than one voucher, has this id.
        KasaFisi kasaFisi = erp.KasaFisleri.Single((KasaFisi h) => h.ID == id);
        // For example, a joined text of 520 characters is cut to its first 500.
        string text = kasaFisi.No + "," + kasaFisi.Aciklama + "," + description;
        postingPlan = new InvoicePostingPlan(
            text.Length > 500 ? text[..500] : text,
            "",
            lines);
        return true;
    }
}
