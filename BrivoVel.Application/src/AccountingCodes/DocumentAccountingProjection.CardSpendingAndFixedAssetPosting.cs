/*
 * Turns a credit-card spending record into balanced two-line accounting vouchers, and builds
 * fixed-asset voucher plans in memory. CariKrediKartiHarcamaMuhasebelestirDetay loads the spending
 * and skips it when it is already posted or handled by a bank movement. Otherwise it resolves a
 * cash-side account and a counter account for each voucher and hands each voucher to
 * MuhasebeFisiKaydetCariFisKrediKartiIleOdeme. PostFixedAsset clears the shared fixedAssetPlan
 * field, runs the detail or depreciation routine and returns that field. CaptureFixedAsset,
 * reached through the two MuhasebeFisiKaydetDemirbas wrappers, validates accounts and balance,
 * applies the merge and zero-line options, and then sets the field.
 */
using System.Data;

namespace BrivoVel.Application.AccountingCodes;

public sealed partial class DocumentAccountingProjection
{
    /// <summary>
    /// Posts one credit-card spending, looked up by HarcamaId, and reports every failure through
    /// HataYaz instead of throwing. Passing kapaliFaturaOtomatikCagrisi as true lets a spending
    /// that a document references through PesinKartHarcamaId be posted even when
    /// KapaliFaturadaKrediKartiOtomatikMuhasebelesmesinMi returns false.
    /// </summary>
    private void CariKrediKartiHarcamaMuhasebelestirDetay(int BelgeId, bool kapaliFaturaOtomatikCagrisi = false)
    {
        // Exchange rate written on both lines of the single-account path, where the currency type
        // is fixed to 1.
        int Me_Cari_KK_Harcama_Dovuz_Kur = 1;
        try
        {
            KrediKartHarcama belgem = (
                from bankaislem in erp.KrediKartHarcama
                where bankaislem.HarcamaId == BelgeId
                select bankaislem).FirstOrDefault();
            if (belgem == null)
            {
                return;
            }

            // On a normal call, a spending tied to a document through PesinKartHarcamaId is
            // skipped unless the setting check returns true. The automatic call bypasses this
            // guard.
            if (!kapaliFaturaOtomatikCagrisi && erp.Belgeler.Any(b => b.PesinKartHarcamaId == belgem.HarcamaId) && !KapaliFaturadaKrediKartiOtomatikMuhasebelesmesinMi())
            {
                return;
            }

            // A bank movement of module 38 that points at this spending, by BankaHareketId or
            // KrediKartiHarcamaFisId, makes the method return without posting.
            if (erp.BankaHareketleri.Any(bh => bh.HareketModul == 38 && (bh.ID == belgem.BankaHareketId || bh.KrediKartiHarcamaFisId == belgem.HarcamaId)))
            {
                return;
            }

            // Muhasebelesti is compared with true, so a null value counts as not yet posted.
            if (belgem.Muhasebelesti == true)
            {
                return;
            }

            // Current-account movements of module 8 and type 11 linked to this spending. When any
            // exist, each one gets its own voucher. When none exist, the spending's own account
            // fields are used instead.
            IEnumerable<CariHareketleri> cariHar = from b in erp.CariHareketleri
                where b.HareketBelgeId == belgem.HarcamaId && b.HareketModul == 8 && b.Turu == 11
                select b;

            if (cariHar.Count() > 0)
            {
                bool HataVar = false;
                // Vouchers are collected first and saved only after every movement has resolved,
                // so one faulty movement blocks them all.
                List<Tuple<string, List<MuhasebeFisDetayi>>> MuhasebeFisleriListesiCari = new List<Tuple<string, List<MuhasebeFisDetayi>>>();

                foreach (CariHareketleri carihar in cariHar)
                {
                    Cari carim = (from cari in erp.Cariler
                        where cari.CariId == carihar.CariId
                        select cari).FirstOrDefault();
                    KrediKartlari krediKart = (from p in erp.KrediKartlari
                        where p.Id == carihar.KrediKartId
                        select p).FirstOrDefault();

                    // Stays 0 when the card is not found or has no bank account, because the
                    // exception is swallowed. The bank lookup then searches for ID 0.
                    int BankaKartId = 0;
                    try
                    {
                        BankaKartId = krediKart.BankaHesapId.Value;
                    }
                    catch
                    {
                    }

                    BankaHesaplari bankaHesabi = (from bank in erp.BankaHesaplari
                        where bank.ID == BankaKartId
                        select bank).FirstOrDefault();
                    Dovizturleri dovuz = (from dov in erp.Dovizturleri
                        where dov.DovizTuru == carihar.DovizTuru
                        select dov).FirstOrDefault();

                    // If no bank account row matched, this dereference throws and the outer catch
                    // logs the spending id.
                    string bankaMuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                    string AciklamaKey = bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu;

                    // The cash-side account is the movement's own MuhasebeHesapId first, then the
                    // bank's MuhasebeKoduNakit code. Both lookups are limited to the current
                    // company.
                    MuhasebeHesapPlani nakitMuhasebeHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => p.Id == carihar.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu)));

                    if (nakitMuhasebeHesabi == null)
                    {
                        nakitMuhasebeHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => StringEqual(p.Kod, bankaMuhasebekodu, nameof(MuhasebeHesapPlani.Kod)) && StringEqual(p.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu)));
                    }

                    // The counter account is MuhasebeHesapId2 first, then the current account's
                    // MuhasebeKodu.
                    MuhasebeHesapPlani cariHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => p.Id == carihar.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu)));
                    if (cariHesabi == null)
                    {
                        cariHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => StringEqual(p.Kod, carim.MuhasebeKodu, nameof(MuhasebeHesapPlani.Kod)) && StringEqual(p.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu)));
                    }

                    List<MuhasebeFisDetayi> MuhasebeFisleriListesiNakit = new List<MuhasebeFisDetayi>();
                    MuhasebeFisDetayi borc = new MuhasebeFisDetayi();
                    // A missing counter account marks the run as failed but the loop moves on, so
                    // every faulty movement gets logged.
                    if (cariHesabi == null)
                    {
                        HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var  Cari Hesabı. Cari :" + carim.Adi);
                        HataVar = true;
                        continue;
                    }

                    // Worked example: Tutar 250 gives a cash line with Borc 0 and Alacak 250 and a
                    // counter line with Borc 250 and Alacak 0. Each line names the other's account
                    // as KarsiHesapId, so the voucher balances.
                    if (nakitMuhasebeHesabi != null)
                    {
                        borc.Borc = 0.0m;
                        borc.Alacak = carihar.Tutar.Value;
                        borc.HesapId = nakitMuhasebeHesabi.Id;
                        borc.KarsiHesapId = cariHesabi.Id;

                        // If ProjeId is null, .Value throws and the catch leaves ProjeKoduId at
                        // its default.
                        try
                        {
                            borc.ProjeKoduId = carihar.ProjeId.Value;
                        }
                        catch
                        {
                        }

                        try
                        {
                            borc.DovizTuru = carihar.DovizTuru;
                        }
                        catch
                        {
                        }

                        try
                        {
                            borc.DovizKuru = carihar.DovizKuru;
                        }
                        catch
                        {
                        }

                        try
                        {
                            borc.DovizTutari = carihar.DovizTutar;
                        }
                        catch
                        {
                        }

                        MuhasebeFisleriListesiNakit.Add(borc);

                        MuhasebeFisDetayi alacak = new MuhasebeFisDetayi();

                        alacak.Borc = carihar.Tutar.Value;
                        alacak.Alacak = 0.0m;

                        alacak.HesapId = cariHesabi.Id;
                        alacak.KarsiHesapId = nakitMuhasebeHesabi.Id;

                        try
                        {
                            alacak.ProjeKoduId = carihar.ProjeId.Value;
                        }
                        catch
                        {
                        }

                        try
                        {
                            alacak.DovizTuru = carihar.DovizTuru;
                        }
                        catch
                        {
                        }

                        try
                        {
                            alacak.DovizKuru = carihar.DovizKuru;
                        }
                        catch
                        {
                        }

                        try
                        {
                            alacak.DovizTutari = carihar.DovizTutar;
                        }
                        catch
                        {
                        }

                        MuhasebeFisleriListesiNakit.Add(alacak);

                        // The description carries the bank account name and code, so each voucher
                        // shows which bank account paid.
                        MuhasebeFisleriListesiCari.Add(Tuple.Create(" Cari Hareket Fişi Kredi Kart İle Ödeme ," + AciklamaKey, MuhasebeFisleriListesiNakit));
                    }
                    else
                    {
                        // A missing cash-side account also fails the whole run, and nothing is
                        // added for this movement.
                        HataYaz(belgem.No + " Numaralı Cari Hareket Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + bankaHesabi.HesapAdi);
                        HataVar = true;
                    }
                }

                // Returning here means none of the collected vouchers are saved, including those
                // that resolved.
                if (HataVar)
                {
                    return;
                }

                foreach (var fis in MuhasebeFisleriListesiCari)
                {
                    // Each voucher is saved separately with the spending's date and id. A failure
                    // is logged and the loop continues with the next voucher.
                    if (MuhasebeFisiKaydetCariFisKrediKartiIleOdeme(belgem.Tarih.Value, belgem.HarcamaId, fis.Item1, fis.Item2, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Cari Hareket Fişi Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı Cari Hareket Fişi Muhasebeleştirilemedi!!!!.");
                    }
                }
            }
            else if (belgem.IslemFisiMuhasebeHesapId > 0)
            {
                // This single-account path is reached only when there are no matching movements
                // and IslemFisiMuhasebeHesapId is positive. Otherwise the method ends without
                // posting or logging.
                KrediKartlari krediKart = (from p in erp.KrediKartlari
                    where p.Id == belgem.KrediKartId
                    select p).FirstOrDefault();
                int BankaKartId = 0;
                try
                {
                    BankaKartId = krediKart.BankaHesapId.Value;
                }
                catch
                {
                }

                BankaHesaplari bankaHesabi = (from bank in erp.BankaHesaplari
                    where bank.ID == BankaKartId
                    select bank).FirstOrDefault();
                Dovizturleri dovuz = (from dov in erp.Dovizturleri
                    where dov.DovizTuru == 1
                    select dov).FirstOrDefault();

                string bankaMuhasebekodu = bankaHesabi.MuhasebeKoduNakit;
                string AciklamaKey = bankaHesabi.HesapAdi + "," + bankaHesabi.HesapKodu;

                // The cash-side account comes from the spending's MuhasebeHesapId, or else from
                // the bank's cash code.
                MuhasebeHesapPlani nakitMuhasebeHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu)));
                if (nakitMuhasebeHesabi == null)
                {
                    nakitMuhasebeHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => StringEqual(p.Kod, bankaMuhasebekodu, nameof(MuhasebeHesapPlani.Kod)) && StringEqual(p.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu)));
                }

                MuhasebeHesapPlani cariHesabi = null;
                // MuhasebeHesapId2 is used only when it is set and positive. Otherwise the counter
                // account falls back to IslemFisiMuhasebeHesapId.
                if (belgem.MuhasebeHesapId2 != null)
                {
                    if (belgem.MuhasebeHesapId2 > 0)
                    {
                        cariHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => p.Id == belgem.MuhasebeHesapId2 && StringEqual(p.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu)));
                    }
                }

                if (cariHesabi == null)
                {
                    cariHesabi = erp.MuhasebeHesapPlani.FirstOrDefault(p => p.Id == belgem.IslemFisiMuhasebeHesapId && StringEqual(p.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu)));
                }

                List<MuhasebeFisDetayi> MuhasebeFisleriListesiNakit = new List<MuhasebeFisDetayi>();
                MuhasebeFisDetayi borc = new MuhasebeFisDetayi();
                // Here a missing counter account ends the method at once, because there is only
                // one voucher.
                if (cariHesabi == null)
                {
                    HataYaz(belgem.No + " Numaralı Kredi Kartı Fişinde Muhasebe Kodu Eksik Satırları Var  Muhtelif Fiş Muhasebe Hesabı. ");
                    return;
                }

                if (nakitMuhasebeHesabi != null)
                {
                    borc.Borc = 0.0m;
                    borc.Alacak = belgem.Tutar.Value;
                    borc.HesapId = nakitMuhasebeHesabi.Id;
                    borc.KarsiHesapId = cariHesabi.Id;

                    try
                    {
                        borc.ProjeKoduId = belgem.ProjeId.Value;
                    }
                    catch
                    {
                    }

                    try
                    {
                        // Both lines use currency type 1 at rate 1, with DovizTutari equal to
                        // Tutar. For example, Tutar 80 gives DovizTutari 80.
                        borc.DovizTuru = 1;
                    }
                    catch
                    {
                    }

                    try
                    {
                        borc.DovizKuru = Me_Cari_KK_Harcama_Dovuz_Kur;
                    }
                    catch
                    {
                    }

                    try
                    {
                        borc.DovizTutari = belgem.Tutar;
                    }
                    catch
                    {
                    }

                    MuhasebeFisleriListesiNakit.Add(borc);

                    MuhasebeFisDetayi alacak = new MuhasebeFisDetayi();

                    alacak.Borc = belgem.Tutar.Value;
                    alacak.Alacak = 0.0m;

                    alacak.HesapId = cariHesabi.Id;
                    alacak.KarsiHesapId = nakitMuhasebeHesabi.Id;

                    try
                    {
                        alacak.ProjeKoduId = belgem.ProjeId.Value;
                    }
                    catch
                    {
                    }

                    try
                    {
                        alacak.DovizTuru = 1;
                    }
                    catch
                    {
                    }

                    try
                    {
                        alacak.DovizKuru = Me_Cari_KK_Harcama_Dovuz_Kur;
                    }
                    catch
                    {
                    }

                    try
                    {
                        alacak.DovizTutari = belgem.Tutar;
                    }
                    catch
                    {
                    }

                    MuhasebeFisleriListesiNakit.Add(alacak);

                    // The spending is saved as one voucher, under the same description format as
                    // the movement path.
                    if (MuhasebeFisiKaydetCariFisKrediKartiIleOdeme(belgem.Tarih.Value, belgem.HarcamaId, " Cari Hareket Fişi Kredi Kart İle Ödeme ," + AciklamaKey, MuhasebeFisleriListesiNakit, belgem.GizliBelge))
                    {
                        LogYaz(belgem.No + " Numaralı Kredi Kartı Fişi Muhasebeleştirilidi.");
                    }
                    else
                    {
                        HataYaz(belgem.No + " Numaralı  Kredi Kartı Fişi Muhasebeleştirilemedi!!!!.");
                    }
                }
                else
                {
                    HataYaz(belgem.No + " Numaralı   Kredi Kartı Fişinde Muhasebe Kodu Eksik Satırları Var  Banka  Hesabı. Banka :" + bankaHesabi.HesapAdi);
                }
            }
        }
        catch (Exception ex)
        {
            // Any exception, including a dereference after a lookup returned null, lands here. It
            // is logged with the id that was passed in, because belgem may not be set.
            HataYaz(BelgeId + " Id li CariKrediKartiHarcama Fişi Muhasebeleştirilemedi!!!!.Hata " + ex.Message);
        }
    }

    /// <summary>
    /// null! only silences the nullable warning; the property holds null until a caller assigns it.
    /// </summary>
    public FixedAssetPostingSnapshot AssetSource { get; set; } = null!;

    /// <summary>
    /// Returns the last calendar day of the given month; for month 2 of a leap year that is day 29.
    /// A month outside 1 to 12 makes DaysInMonth throw ArgumentOutOfRangeException.
    /// </summary>
    private static DateTime FixedAssetMonthEnd(int month, int year)
    {
        return new DateTime(year, month, DateTime.DaysInMonth(year, month));
    }

    /// <summary>
    /// Builds, without saving, the voucher plan for a fixed asset. Setting depreciation to true
    /// selects the depreciation routine; otherwise the detail routine runs.
    /// </summary>
    public FixedAssetPostingPlan PostFixedAsset(int id, bool depreciation = false)
    {
        // Cleared first, so a plan left by an earlier call is never returned for this id.
        fixedAssetPlan = null;
        MuhasebelestirmeAyarlariniYukle();
        if (depreciation)
        {
            DemirbasMuhasebelestirAmortisman(id);
        }
        else
        {
            DemirbasMuhasebelestirDetay(id);
        }

        // If no plan was stored, for example because rounding failed in CaptureFixedAsset, an
        // ArgumentException is thrown instead of returning null.
        return fixedAssetPlan ?? throw new ArgumentException("Demirbaş için muhasebe fişi üretilemedi.");
    }

    private bool MuhasebeFisiKaydetDemirbasBelgesi(DateTime date, int id, string description, List<MuhasebeFisDetayi> lines, bool? hidden)
    {
        // Asset-document voucher: year and asset are passed as 0 and rounding is applied.
        return CaptureFixedAsset(date, 0, 0, description, lines, true);
    }

    private bool MuhasebeFisiKaydetDemirbasAmortisman(DateTime date, int year, int asset, string description, List<MuhasebeFisDetayi> lines, bool? hidden)
    {
        // Depreciation voucher: year and asset are kept in the plan and no rounding is applied.
        return CaptureFixedAsset(date, year, asset, description, lines, false);
    }

    /// <summary>
    /// Validates the lines and stores them as fixedAssetPlan instead of writing a voucher. Returns
    /// false only when rounding fails, and throws when an account is unknown or the lines do not
    /// balance.
    /// </summary>
    private bool CaptureFixedAsset(DateTime date, int year, int asset, string description, List<MuhasebeFisDetayi> lines, bool round)
    {
        // FaturaYuvarlamaFarkiniUygula runs before validation, so the balance check sees the lines
        // as that call leaves them.
        if (round && !FaturaYuvarlamaFarkiniUygula(lines))
        {
            return false;
        }

        foreach (MuhasebeFisDetayi line in lines)
        {
            // Every line's HesapId must exist in the current company's chart of accounts.
            if (!erp.MuhasebeHesapPlani.Any(a => a.Id == line.HesapId && StringEqual(a.SirketKodu, company.SirketKodu, nameof(MuhasebeHesapPlani.SirketKodu))))
            {
                throw new ArgumentException("Demirbaş muhasebe hesabı bulunamadı.");
            }
        }

        // Tolerance of 0.05: debits of 1000.03 against credits of 1000.00 give a gap of 0.03 and
        // pass, while a gap of 0.06 throws.
        if (Math.Abs(lines.Sum(l => l.Borc - l.Alacak)) > 0.05m)
        {
            throw new ArgumentException("Demirbaş muhasebe fişinin borç/alacak toplamlarında fark var.");
        }

        // Merging and zero-line removal run after the checks, so the checks apply to the unmerged
        // lines.
        if (checkEditKalemBirlesitir.Checked)
        {
            lines = DetaylariBirlestir(lines);
        }

        if (checkEditSifirTutarliSatirlarAktarilmasin.Checked)
        {
            // Only lines with a non-zero Borc or Alacak are kept. A line whose amounts are zero on
            // both sides is dropped.
            lines = lines.Where(l => l.Borc != 0 || l.Alacak != 0).ToList();
        }

        // The plan holds the lines after any merging and filtering; PostFixedAsset returns it.
        fixedAssetPlan = new FixedAssetPostingPlan(date, year, asset, description, lines);
        return true;
    }
}
