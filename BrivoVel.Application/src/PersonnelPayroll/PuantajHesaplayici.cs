/*
 * Computes one employee's monthly payroll: from a gross wage and optional extras it derives the
 * social-security base and premiums, cumulative income tax with the minimum-wage exemption, stamp
 * tax, net pay and employer cost. TamBordroHesapla is the main entry point. It loads the period
 * constants, the employee's insurance code and SSK group, overtime hours and allowance totals,
 * builds a rate set and an insurance rule, then passes everything to TamBordroHesaplaInternal.
 * NettenBrutTutarGetir runs the same internal calculation repeatedly to find the gross that gives
 * a requested net. Lookups open their own context from PersonelDbContextFactory, filter constants
 * by FormMenu.SirketNo, and fall back to built-in defaults when a row or value is missing or a
 * query throws.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BrivoVel.Application.PersonnelPayrollModel;





namespace BrivoVel.Application.PersonnelPayroll
{
    /// <summary>
    /// Static payroll helpers. Each database read opens its own context, so calls share state only
    /// through PayrollScope.Current and FormMenu.SirketNo.
    /// </summary>
    public class PuantajHesaplayici
    {
       
        /// <summary>
        /// Prices overtime from the hourly wage, which is the gross divided by the monthly hours.
        /// Weekday hours use the working-day premium; weekend and holiday hours both use the
        /// holiday premium. A premium of 50 gives a factor of 1.5, and a non-positive premium falls
        /// back to 1.5 or 2.0. Example: 33030 over 225 hours is 146.80 an hour, so 10 weekday hours
        /// at 50 percent pay 146.80 × 10 × 1.5 = 2202.00.
        /// </summary>
        private static decimal HesaplaToplamFazlaMesaiUcreti(
        decimal brutUcret,
        decimal normalMesaiSaati,
        decimal haftaSonuMesaiSaati,
        decimal bayramMesaiSaati,
        int aylikCalismaSaati,
        decimal calismaGunuYuzdesi,
        decimal tatilGunuYuzdesi)
        {
            // Zero or negative monthly hours would divide by zero, so no overtime is paid.
            if (aylikCalismaSaati <= 0) return 0m;

            decimal saatlikUcret = brutUcret / aylikCalismaSaati;

            decimal normalOrani = calismaGunuYuzdesi > 0 ? 1m + (calismaGunuYuzdesi / 100m) : 1.5m;  
            decimal tatilOrani = tatilGunuYuzdesi > 0 ? 1m + (tatilGunuYuzdesi / 100m) : 2.0m;        

            decimal toplamNormalFazlaMesai = saatlikUcret * normalMesaiSaati * normalOrani;
            decimal toplamHaftaSonuFazlaMesai = saatlikUcret * haftaSonuMesaiSaati * tatilOrani;
            decimal toplamBayramFazlaMesai = saatlikUcret * bayramMesaiSaati * tatilOrani;

            // Rounding is applied once to the sum, not to each category.
            return Math.Round(toplamNormalFazlaMesai + toplamHaftaSonuFazlaMesai + toplamBayramFazlaMesai, 2);
        }

        /// <summary>
        /// Core calculation shared by TamBordroHesapla and the net-to-gross search. It reads only a
        /// few values from the database itself: deduction flags, the disability amount and the
        /// year-to-date tax base. Failures inside the try block are caught. The result then keeps
        /// the fields computed so far and carries the error text in HesaplamaAciklamasi.
        /// </summary>
        private static BordroHesaplamaSonucu TamBordroHesaplaInternal(
            int personelId,
            int ay,
            int yil,
            decimal brutUcret,
            int calismaSaati,
            decimal normalMesaiSaati,
            decimal haftaSonuMesaiSaati,
            decimal bayramMesaiSaati,
            decimal prim,
            decimal ikramiye,
            decimal yemekYardimi,
            decimal yolYardimi,
            int aktifPuantajId,
            int kanunId,
            string sigortaKodu,
            string sskGrupKodu,
            SigortaOranParametreleri oranlar,
            SigortaHesapKurali sigortaKurali,
            decimal gvOrani,
            decimal asgariUcretIstisnasi,
            decimal damgaVergiOrani,
            decimal damgaAsgariBrut,
            decimal calismaGunuYuzdesi,
            decimal tatilGunuYuzdesi,
            HarcirahToplam harcirah,
            decimal ekSgk = 0m,
            decimal ekGv = 0m,
            decimal ekDamga = 0m,
            decimal matrahDisiEkKazanc = 0m,
            decimal besKesinti = 0m)
        {
            BordroHesaplamaSonucu sonuc = new BordroHesaplamaSonucu();
            // BrutKazanc holds the wage alone. Overtime, bonuses and allowances are kept in their
            // own fields and only joined in the bases below.
            sonuc.BrutKazanc = brutUcret;
            // Gun sayisi: calisma saati / 7.5 saat (225 saat = 30 gun).
            sonuc.TopGun = (decimal)calismaSaati / 7.5m;
            // This hourly wage is for display; zero hours give zero instead of dividing by zero.
            sonuc.SaatUcret = calismaSaati > 0 ? brutUcret / calismaSaati : 0m;
            sonuc.FazlaMesaiSaati = normalMesaiSaati + haftaSonuMesaiSaati + bayramMesaiSaati;
            sonuc.Prim = prim;
            // ikramiye is added together with only the largest of the three manual base entries,
            // not their sum. Example: ekSgk 1000, ekGv 1200, ekDamga 0 adds 1200.
            sonuc.DigerOdemeBrut = ikramiye + Math.Max(ekSgk, Math.Max(ekGv, ekDamga)); 
            // Net-side payments hold the full meal and transport amounts, including any part later
            // found taxable.
            sonuc.DigerOdemeNet = yemekYardimi + yolYardimi + matrahDisiEkKazanc;
            // A negative pension deduction counts as zero.
            sonuc.BesKesinti = Math.Max(0m, besKesinti);
            sonuc.KanunId = kanunId;
            sonuc.KanunAdi = KanunBazliOranlar.GetKanunAdi(kanunId);
            try
            {
                // Overtime is priced only when at least one hour category is positive; otherwise
                // FazlaMesaiUcretleri keeps its initial value.
                if (normalMesaiSaati > 0 || haftaSonuMesaiSaati > 0 || bayramMesaiSaati > 0)
                {
                    sonuc.FazlaMesaiUcretleri = HesaplaToplamFazlaMesaiUcreti(
                        brutUcret, 
                        normalMesaiSaati, 
                        haftaSonuMesaiSaati, 
                        bayramMesaiSaati, 
                        calismaSaati, 
                        calismaGunuYuzdesi, 
                        tatilGunuYuzdesi);
                }

                // A null harcirah counts as zero in both parts. The exempt part goes to net
                // payments. The taxable part goes to gross payments and into every tax base
                // through sosyalMuafHaricBaz.
                decimal muafHarcirah = harcirah?.MuafTutar ?? 0m;
                decimal vergiyeTabiHarcirah = harcirah?.VergiyeTabiTutar ?? 0m;
                if (muafHarcirah > 0)
                    sonuc.DigerOdemeNet = sonuc.DigerOdemeNet + muafHarcirah;
                if (vergiyeTabiHarcirah > 0)
                    sonuc.DigerOdemeBrut = sonuc.DigerOdemeBrut + vergiyeTabiHarcirah;

                // Sosyal yardımları (yemek/yol) eemeklilik/SGK ve GV matrahından ayır.
                // Yemek için limit: 330 TL × gün, Yol için: aylık 4.400 TL.
                int calismaGunu = (int)Math.Round(Math.Max(0m, sonuc.TopGun), MidpointRounding.AwayFromZero);
                // The meal limit uses the rounded day count, and zero or negative days fall back
                // to a full month of 30. Example: 30 days allow 330 × 30 = 9900 exempt, so a 12000
                // meal payment leaves 2100 taxable.
                if (calismaGunu <= 0) calismaGunu = 30;
                const decimal yemekNetMuafGun = 330m;
                decimal yemekMuaf = Math.Min(Math.Max(0m, yemekYardimi), yemekNetMuafGun * calismaGunu);
                decimal yemekAsan = Math.Max(0m, yemekYardimi - yemekMuaf);
                const decimal yolNetMuafAylik = 4400m;
                // Transport has a flat monthly cap whatever the day count. Example: 5000 gives
                // 4400 exempt and 600 over the cap.
                decimal yolMuaf = Math.Min(Math.Max(0m, yolYardimi), yolNetMuafAylik);
                decimal yolAsan = Math.Max(0m, yolYardimi - yolMuaf);

                // Common base for all three taxes: wage, overtime, prim and taxable travel, each
                // floored at zero. ikramiye, the manual entries and the meal and transport excess
                // are added separately for each tax below.
                decimal sosyalMuafHaricBaz = 
                    Math.Max(0m, brutUcret) 
                    + Math.Max(0m, sonuc.FazlaMesaiUcretleri) 
                    + Math.Max(0m, prim) 
                    + Math.Max(0m, vergiyeTabiHarcirah);

                // Bordro grid kolonundan elle değer girildiyse (ekSgk/ekGv/ekDamga)
                // bu değer üzerinden matrah hesaplanır, yoksa ikramiye alanı matraha dahil edilir.
                bool elleMatrahGirildi = ekSgk > 0m || ekGv > 0m || ekDamga > 0m;
                // The SGK base leaves out the meal and transport excess, while the income and
                // stamp bases include it. When any manual entry is positive, each tax uses only
                // its own manual value and ikramiye is dropped from all three. Example: ikramiye
                // 5000 with only ekGv 3000 puts 3000 into the income base and nothing into the SGK
                // or stamp base.
                decimal sgkMatrahBazi = sosyalMuafHaricBaz + (elleMatrahGirildi ? Math.Max(0m, ekSgk) : Math.Max(0m, ikramiye));
                decimal gvMatrahBazi = sosyalMuafHaricBaz + (elleMatrahGirildi ? Math.Max(0m, ekGv) : Math.Max(0m, ikramiye)) + yemekAsan + yolAsan;
                decimal damgaMatrahBazi = sosyalMuafHaricBaz + (elleMatrahGirildi ? Math.Max(0m, ekDamga) : Math.Max(0m, ikramiye)) + yemekAsan + yolAsan;
                // ikramiyeKayit is the bonus counted into net earnings. With no ikramiye but
                // positive manual entries, the largest manual entry stands in for it.
                decimal ikramiyeKayit = Math.Max(0m, ikramiye);
                if (ikramiyeKayit <= 0m && elleMatrahGirildi)
                {
                    ikramiyeKayit = Math.Max(Math.Max(ekSgk, ekGv), ekDamga);
                }
                // FiiliHizmetZammiGun is set only by ApplySskGrupKurali, and here it only adds a
                // tag to the description text.
                if (sigortaKurali.FiiliHizmetZammiGun > 0)
                {
                    sonuc.HesaplamaAciklamasi += $" FHZ:{sigortaKurali.FiiliHizmetZammiGun}g";
                }

                // The SGK base is built from sgkMatrahBazi, not the bare wage, and
                // HesaplaSgkMatrahi clamps it by the rule's floor, ceiling and fixed multiples.
                // The premiums are percentages of that base and are not rounded here.
                sonuc.SgkMatrahi = HesaplaSgkMatrahi(sgkMatrahBazi, sonuc.TopGun, oranlar, sigortaKurali);
                sonuc.IsciSgkPrimi = sonuc.SgkMatrahi * (sigortaKurali.IsciSgkOrani / 100m);
                sonuc.IsciIssizlikPrimi = sonuc.SgkMatrahi * (sigortaKurali.IsciIssizlikOrani / 100m);
                sonuc.SskIsverenPayiToplami = sonuc.SgkMatrahi * (sigortaKurali.IsverenSgkOrani / 100m);

                // The five-point employer incentive applies only when all of these hold: kanun is
                // not 657, the employee pays unemployment premium, insurance code is not 8, SSK
                // group is not 02, the employer rate is at least 5, and the personel id is
                // positive.
                bool besPuanUygulanir = kanunId != 657
                    && sigortaKurali.IsciIssizlikOrani > 0m
                    && sigortaKurali.SigortaKodu != "8"
                    && (sigortaKurali.SskGrupKodu ?? "") != "02"
                    && sigortaKurali.IsverenSgkOrani >= 5m
                    && PersonelIsyeriBesPuanUygulanir(personelId);
                if (besPuanUygulanir)
                {
                    // Five percent of the SGK base comes off the employer share, which is floored
                    // at zero. Example: a base of 33030 gives 1651.50.
                    sonuc.TesvikIsverenTutari = Math.Round(sonuc.SgkMatrahi * 0.05m, 2);
                    sonuc.SskIsverenPayiToplami = Math.Max(0m, sonuc.SskIsverenPayiToplami - sonuc.TesvikIsverenTutari);
                }

                // Employer unemployment rate: the configured value when positive, else 2 when the
                // employee pays unemployment premium. It is forced to zero whenever the employee
                // rate is zero, so groups exempt from that premium also drop the employer part.
                decimal issizlikIsverenOrani = oranlar.IssizlikIsveren > 0m
                    ? oranlar.IssizlikIsveren
                    : (sigortaKurali.IsciIssizlikOrani > 0m ? 2m : 0m);
                if (sigortaKurali.IsciIssizlikOrani <= 0m) issizlikIsverenOrani = 0m;
                sonuc.IsverenIssizlikPrimi = Math.Round(sonuc.SgkMatrahi * (issizlikIsverenOrani / 100m), 2);

                // Personel bazli kesinti flag'leri (Luca Personeller.SSK/Issizlik/Gelir/Damga)
                bool ssKKesilir = true, issKKesilir = true, gvKesilir = true, damgaKesilir = true;
                // Only an explicit false on the Personel row disables a deduction. A null value, a
                // missing row or a failed query keeps all four deductions on. The SGK and
                // unemployment flags zero the employee premiums after they were computed; the
                // employer amounts stay unchanged.
                try
                {
                    using (var contextPf = PersonelDbContextFactory.Create())
                    {
                        var per = contextPf.Personel.FirstOrDefault(x => x.PersonelId == personelId);
                        if (per != null)
                        {
                            if (per.SSK.HasValue && per.SSK == false) ssKKesilir = false;
                            if (per.Issizlik.HasValue && per.Issizlik == false) issKKesilir = false;
                            if (per.Gelir.HasValue && per.Gelir == false) gvKesilir = false;
                            if (per.Damga.HasValue && per.Damga == false) damgaKesilir = false;
                        }
                    }
                }
                catch { }

                if (!ssKKesilir) sonuc.IsciSgkPrimi = 0m;
                if (!issKKesilir) sonuc.IsciIssizlikPrimi = 0m;

                // Income tax base: the income-side base minus the employee premiums actually
                // withheld and the pension deduction, floored at zero. The disability deduction
                // for the employee's degree is then subtracted, again floored at zero.
                sonuc.GelirVergisiMatrah = gvMatrahBazi - (sonuc.IsciSgkPrimi + sonuc.IsciIssizlikPrimi) - sonuc.BesKesinti;
                if (sonuc.GelirVergisiMatrah < 0) sonuc.GelirVergisiMatrah = 0m;

                // Constants row for the period; it feeds the disability amounts, exemption base,
                // tax brackets and stamp minimum. When it is null, the disability deduction is
                // zero and HesaplaKumulatifGelirVergisi returns no tax.
                var sabitlerForInd = GetBordroSabitleri(ay, yil);
                decimal sakatlikIndirim = GetSakatlikIndirimTutari(personelId, sabitlerForInd);
                if (sakatlikIndirim > 0m)
                {
                    sonuc.GelirVergisiMatrah = Math.Max(0m, sonuc.GelirVergisiMatrah - sakatlikIndirim);
                }

                decimal gvYtd = 0m;
                // Cumulative taxation needs the year-to-date base. When the employee's method text
                // contains "Ayl" in any case, the year-to-date base stays zero and each month is
                // taxed as if it were the first of the year.
                var gvYontemRawForYtd = GetPersonelGelirVergiYontemi(personelId);
                if (string.IsNullOrWhiteSpace(gvYontemRawForYtd) ||gvYontemRawForYtd.IndexOf("Ayl", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    gvYtd = GelirVergisiToplamiGetir(yil, ay, personelId, aktifPuantajId);
                }

                // The exemption base is the period minimum gross minus the rule's employee premium
                // percentages. It is prorated for partial months, so 15 days halve it.
                decimal istisnaMatrahAy = GetAsgariUcretGvMatrahi(sabitlerForInd, sigortaKurali);
                if (sonuc.TopGun > 0m && sonuc.TopGun < 30m)
                {
                    istisnaMatrahAy *= (sonuc.TopGun / 30m);
                }

                // GelirVergisiOrani records this month's effective rate even when the gvKesilir
                // flag suppresses the tax itself.
                var gvSonuc = HesaplaKumulatifGelirVergisi(gvYtd, sonuc.GelirVergisiMatrah, istisnaMatrahAy, sabitlerForInd);
                sonuc.GelirVergisiOrani = gvSonuc.EfektifOranYuzde;
                sonuc.GelirVergisi = gvKesilir ? gvSonuc.BuAyVergi : 0m;
                // Set to zero explicitly; this calculation applies the minimum-wage exemption
                // instead of that allowance.
                sonuc.AgiTutari = 0m;

                // The stamp exemption uses the period minimum gross, which falls back to
                // damgaAsgariBrut only when the row is null or its values are not positive. It is
                // prorated for partial months like the income tax exemption.
                decimal m_domDamga = GetDonemAsgariBrut(sabitlerForInd, damgaAsgariBrut);
                if (sonuc.TopGun > 0m && sonuc.TopGun < 30m)
                    m_domDamga = m_domDamga * (sonuc.TopGun / 30m);

                // Damga matrahi: muaf sosyal yardimlar (yemek/yol) haric.
                // 2022+ icin donem asgari brut matrahtan dusulur,
                // bu yuzden asgari brut matraha KATILMAZ (cift indirimden kacinma).
                decimal damgaMatrahi = damgaMatrahBazi;
                // For years from the threshold on, the prorated minimum gross is subtracted from
                // the stamp base, floored at zero; earlier years tax the whole base. Example:
                // 40000 − 33030 = 6970, and 6970 × 0.00759 = 52.90.
                if (yil >= 2022)
                {
                    damgaMatrahi = Math.Max(0m, damgaMatrahBazi - m_domDamga);
                }
                // The rate goes through NormalizeDamgaOranCarpani because stored rates come in
                // several formats.
                sonuc.DamgaVergisi = damgaKesilir
                    ? Math.Round(damgaMatrahi * NormalizeDamgaOranCarpani(damgaVergiOrani), 2)
                    : 0m;

                // Display total of other payments; the net pay below does not use it.
                sonuc.DigerOdemeToplami = sonuc.Prim + sonuc.DigerOdemeBrut + sonuc.DigerOdemeNet + sonuc.FazlaMesaiUcretleri;
                // Holds employee-side deductions only; the pension deduction is subtracted
                // separately.
                sonuc.KesintilerToplami = sonuc.IsciSgkPrimi + sonuc.IsciIssizlikPrimi + sonuc.GelirVergisi + sonuc.DamgaVergisi;

                // Net = Brut kazançlar + vergi/prim harç HARİCİ sossyal yardımlar - Kesintiler - BES
                decimal netKazanclarToplam = sosyalMuafHaricBaz + ikramiyeKayit
                    + Math.Max(0m, yemekYardimi)
                    + Math.Max(0m, yolYardimi)
                    + Math.Max(0m, matrahDisiEkKazanc)
                    + Math.Max(0m, muafHarcirah);
                // A result below zero is clamped to zero. The payable amount is likewise floored
                // after whatever Avans and Icra hold on the result is subtracted.
                sonuc.NetUcret = netKazanclarToplam - sonuc.KesintilerToplami - sonuc.BesKesinti;
                if (sonuc.NetUcret < 0) sonuc.NetUcret = 0m;
                sonuc.OdenecekTutar = sonuc.NetUcret - sonuc.Avans - sonuc.Icra;
                if (sonuc.OdenecekTutar < 0) sonuc.OdenecekTutar = 0m;

                // İşveren Maliyeti: kazançlar toplamı + işveren SGK + işveren işsizlik
                sonuc.IsciMaliyeti = netKazanclarToplam + sonuc.SskIsverenPayiToplami + sonuc.IsverenIssizlikPrimi;
                // Replaces the description with a summary of the bases and amounts on success.
                sonuc.HesaplamaAciklamasi =
                    $"Bordro (Luca matrah). Kanun: {sonuc.KanunAdi}, " +
                    $"SgkBaz: {sgkMatrahBazi:N2}, GvBaz: {gvMatrahBazi:N2}, " +
                    $"SGK: {sonuc.SgkMatrahi:N2}, GV: {sonuc.GelirVergisi:N2}, Damga: {sonuc.DamgaVergisi:N2}, " +
                    $"IsvIssizlik: {sonuc.IsverenIssizlikPrimi:N2}, Tesvik5p: {sonuc.TesvikIsverenTutari:N2}, " +
                    $"BES: {sonuc.BesKesinti:N2}, YemekAsan: {yemekAsan:N2}, YolAsan: {yolAsan:N2}";
            }
            catch (Exception ex)
            {
                // The result keeps the values assigned before the failure, and the exception does
                // not reach the caller.
                sonuc.HesaplamaAciklamasi = $"Hata: {ex.Message}";
            }
            return sonuc;
        }

        // DB'de bazı dönemlerde `DamgaVerOran` "7.59" gibi binde cinsinden kayıtlı.
        // Bu metot binde, yüzde ve ondalık oran formatlarını ondalık orana çevirir.
        // Ayrıca hatalı 0 / negatif girdilere karşı %0,759 varsayılanını uygular.
        private static decimal NormalizeDamgaOranCarpani(decimal value)
        {
            if (value <= 0m) return 0.00759m;
            // Ham oran (0.00759): direkt kullan
            if (value < 0.05m) return value;
            // 0,05..1 arası yüzde kabul edilir: 100'e böl
            if (value < 1m) return value / 100m;
            // 1..10 arası binde kabul edilir (örn. 7.59): 1000'e böl
            if (value <= 10m) return value / 1000m;
            // Values above 10 are read as percentages. Example: 15 becomes 0.15, while 7.59 became
            // 0.00759 in the branch above.
            return value / 100m;
        }

      
        /// <summary>
        /// Public entry point: gathers every input for one employee and period, then runs
        /// TamBordroHesaplaInternal. The caller's fazlaMesaiSaati counts as weekday overtime. It is
        /// used only when the matching puantaj row is missing, has zero weekday hours, or the
        /// lookup fails. Weekend and holiday hours come only from that row. Failures in the lookups
        /// are swallowed and the defaults remain.
        /// </summary>
        public static BordroHesaplamaSonucu TamBordroHesapla(
            int personelId,
            int ay,
            int yil,
            decimal brutUcret,
            int calismaSaati = 225,
            decimal fazlaMesaiSaati = 0m,
            decimal prim = 0m,
            decimal ikramiye = 0m,
            decimal yemekYardimi = 0m,
            decimal yolYardimi = 0m,
            int aktifPuantajId = 0,
            int kanunId = 0,
            decimal ekSgk = 0m,
            decimal ekGv = 0m,
            decimal ekDamga = 0m,
            decimal matrahDisiEkKazanc = 0m,
            decimal besKesinti = 0m)
        {
            // The kanun id is normalized first because the rate, insurance-rule and stamp lookups
            // that follow all key on it.
            kanunId = KanunBazliOranlar.NormalizeKanunId(kanunId);
            // Sets a flag on the shared PayrollScope.Current before GetHarcirahToplamlari reads
            // Allowances from the same scope. The flag stays set after this call returns.
            PayrollScope.Current.UseRecalculatedAllowances = true;
            string sigortaKodu = GetPersonelSigortaKodu(personelId);
            string sskGrupKodu = GetPersonelSskGrupKodu(personelId);
            SigortaOranParametreleri oranlar = GetSigortaOranParametreleri(ay, yil, kanunId);
            // The insurance rule starts from the insurance code and is then adjusted by the SSK
            // group. The group step runs second so its overrides win, except for code 8.
            SigortaHesapKurali sigortaKurali = GetSigortaHesapKurali(sigortaKodu, sskGrupKodu, kanunId, oranlar);
            sigortaKurali = ApplySskGrupKurali(sigortaKurali, sskGrupKodu, oranlar);
            decimal gvOrani = GelirVergisiOraniGetir(yil, ay, personelId, aktifPuantajId, kanunId);
            decimal asgariUcretIstisnasi = AsgariUcretIstisnasıHesapla(ay, yil, kanunId);
            // The stamp rate comes from the kanun table and is replaced by the period row's
            // DamgaVerOran when present. The minimum gross stays at 33030 when no row exists.
            decimal damgaVergiOrani = KanunBazliOranlar.GetDamgaVergisiOrani(kanunId);
            decimal damgaAsgariBrut = 33030m;
            try
            {
                var sabitler = GetBordroSabitleri(ay, yil);
                if (sabitler != null)
                {
                    if (sabitler.DamgaVerOran.HasValue)
                        damgaVergiOrani = sabitler.DamgaVerOran.Value;
                    damgaAsgariBrut = GetDonemAsgariBrut(sabitler, damgaAsgariBrut);
                }
            }
            catch { }

            decimal normalMesaiSaati = fazlaMesaiSaati;
            decimal haftaSonuMesaiSaati = 0m;
            decimal bayramMesaiSaati = 0m;

            // Overtime premiums default to 50 and 100 percent. The lookup below reads the first
            // constants row for the period and company, whatever its kanun id.
            decimal calismaGunuYuzdesi = 50m;
            decimal tatilGunuYuzdesi = 100m;

            try
            {
                using (var context = PersonelDbContextFactory.Create())
                {
                    var sabitlerFm = context.PersonelBordroSabitleri
                        .FirstOrDefault(x => x.Ay == ay && x.Yil == yil && x.SirketKodu == FormMenu.SirketNo);

                    if (sabitlerFm != null)
                    {
                        calismaGunuYuzdesi = sabitlerFm.FazlaMesaiUcretiYuzdesiCalismaGunu ?? 50m;
                        tatilGunuYuzdesi = sabitlerFm.FazlaMesaiUcretiYuzdesiTatilGunu ?? 100m;
                    }

                    // The puantaj row must match both the employee and the active puantaj id. With
                    // the default id of 0, only a row stored with id 0 matches.
                    var puantaj = context.PersonelPuantaj
                        .FirstOrDefault(x => x.PersonelId == personelId && x.PuantajKaydiId == aktifPuantajId);

                    if (puantaj != null)
                    {
                        haftaSonuMesaiSaati = puantaj.HaftaSonuFazlaMesaiSaati ?? 0m;
                        bayramMesaiSaati = puantaj.BayramFazlaMesaiSaati ?? 0m;
                        normalMesaiSaati = puantaj.FazlaMesaiSaati ?? 0m;

                        // Mesai saati 0 ise UI'dan gelen değeri fallback olarak kullan
                        if (normalMesaiSaati == 0m && fazlaMesaiSaati > 0m)
                        {
                            normalMesaiSaati = fazlaMesaiSaati;
                        }
                    }
                }
            }
            catch
            {
                // Hata olursa varsayılan değerler kullanılır ve UI'taki fazlaMesaiSaati'ni kullan
            }

            // Allowance totals come from the ambient PayrollScope, not from a query.
            var harcirah = GetHarcirahToplamlari(personelId, ay, yil);

            return TamBordroHesaplaInternal(
                personelId,
                ay,
                yil,
                brutUcret,
                calismaSaati,
                normalMesaiSaati,
                haftaSonuMesaiSaati,
                bayramMesaiSaati,
                prim,
                ikramiye,
                yemekYardimi,
                yolYardimi,
                aktifPuantajId,
                kanunId,
                sigortaKodu,
                sskGrupKodu,
                oranlar,
                sigortaKurali,
                gvOrani,
                asgariUcretIstisnasi,
                damgaVergiOrani,
                damgaAsgariBrut,
                calismaGunuYuzdesi,
                tatilGunuYuzdesi,
                harcirah,
                ekSgk,
                ekGv,
                ekDamga,
                matrahDisiEkKazanc,
                besKesinti);
        }

        /// <summary>
        /// Maps the three-item Allowances tuple of PayrollScope.Current to the exempt, taxable and
        /// total amounts. It reads that scope rather than querying by employee or period.
        /// </summary>
        private static HarcirahToplam GetHarcirahToplamlari(int personelId, int ay, int yil)
        {
            var alw = PayrollScope.Current.Allowances;
            return new HarcirahToplam
            {
                MuafTutar = alw.Item1,
                VergiyeTabiTutar = alw.Item2,
                ToplamTutar = alw.Item3
            };
        }

        /// <summary>
        /// Left-joins the employee to the insurance-code table, so an employee without a code
        /// yields null and returns an empty string. A query error also returns an empty string,
        /// which GetSigortaHesapKurali treats as code "0", the general rule.
        /// </summary>
        private static string GetPersonelSigortaKodu(int personelId)
        {
            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    var rec = context.Personel
                        .GroupJoin(
                            context.PersonelSigortaKodlari,
                            p => p.SigortaId,
                            s => (int?)s.Id,
                            (p, sigortaJoin) => new { p, sigortaJoin })
                        .SelectMany(
                            a => a.sigortaJoin.DefaultIfEmpty(),
                            (a, s) => new { a.p, s })
                        .Where(a => a.p.PersonelId == personelId)
                        .Select(a => a.s.SigortaKodu)
                        .FirstOrDefault();

                    return (rec ?? "").Trim();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Same left-join pattern for the SSK group code. An empty result later becomes group "01",
        /// which ApplySskGrupKurali leaves unchanged.
        /// </summary>
        private static string GetPersonelSskGrupKodu(int personelId)
        {
            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    var rec = context.Personel
                        .GroupJoin(
                            context.PersonelSSKGrupKodlari,
                            p => p.SSKGrupId,
                            s => (int?)s.Id,
                            (p, grupJoin) => new { p, grupJoin })
                        .SelectMany(
                            a => a.grupJoin.DefaultIfEmpty(),
                            (a, s) => new { a.p, s })
                        .Where(a => a.p.PersonelId == personelId)
                        .Select(a => a.s.SSKGrupKodu)
                        .FirstOrDefault();

                    return (rec ?? "").Trim();
                }
            }
            catch
            {
                return "";
            }
        }

      
        /// <summary>
        /// Starts from built-in percentages and amounts, where kanun 657 has its own SGK rates and
        /// no unemployment or short-term premiums. Values from the period constants row are then
        /// laid over them. Row choice: a row whose KanunId matches, else one with KanunId 0, else
        /// any row for the period and company. Missing database values keep the defaults, and a
        /// failed query returns the defaults unchanged.
        /// </summary>
        private static SigortaOranParametreleri GetSigortaOranParametreleri(int ay, int yil , int kanunId)
        {
            var oranlar = new SigortaOranParametreleri
            {
                GenelSaglikIsci = 5m,
                MaluliyetIsci = kanunId == 657 ? KanunBazliOranlar.GetSgkIsciOrani(kanunId) : 9m,
                IssizlikIsci = kanunId == 657 ? 0m : 1m,
                IssizlikIsveren = kanunId == 657 ? 0m : 2m,
                DestekIsci = 7.5m,
                GenelSaglikIsveren = 7.5m,
                MaluliyetIsveren = kanunId == 657 ? KanunBazliOranlar.GetSgkIsverenOrani(kanunId) : 12m,
                KisaVadeIsveren = kanunId == 657 ? 0m : 2.25m,
                DestekIsveren = 23.5m,
                AsgariUcret = 33030m,
                SgkTabanMatrah = 33030m,
                SgkTavanMatrah = 247725m
            };

            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    var sabitlerList = context.PersonelBordroSabitleri
                        .Where(x => x.Ay == ay && x.Yil == yil && x.SirketKodu == FormMenu.SirketNo)
                        .ToList();

                    // KanunId is read by reflection. If the row type lacks that property, every
                    // row reads as 0 and the first row wins.
                    var sabitler = sabitlerList.FirstOrDefault(x => GetPropertyValueInt(x, "KanunId").GetValueOrDefault() == kanunId);
                    if (sabitler == null && kanunId != 0)
                        sabitler = sabitlerList.FirstOrDefault(x => GetPropertyValueInt(x, "KanunId").GetValueOrDefault() == 0);
                    if (sabitler == null)
                        sabitler = sabitlerList.FirstOrDefault();

                    if (sabitler == null) return oranlar;

                    oranlar.GenelSaglikIsci = sabitler.SigortaPrimOranGenelSaglikIsci ?? oranlar.GenelSaglikIsci;
                    oranlar.MaluliyetIsci = sabitler.SigortaPrimOranMalYaslilikVeOlumIsci ?? oranlar.MaluliyetIsci;
                    oranlar.IssizlikIsci = sabitler.SigortaPrimOranIssizlikSigortaIsci ?? oranlar.IssizlikIsci;
                    oranlar.IssizlikIsveren = sabitler.SigortaPrimOranIssizlikSigortaIsveren ?? oranlar.IssizlikIsveren;
                    oranlar.GenelSaglikIsveren = sabitler.SigortaPrimOranGenelSaglikIsveren ?? oranlar.GenelSaglikIsveren;
                    oranlar.MaluliyetIsveren = sabitler.SigortaPrimOranMalYaslilikVeOlumIsveren ?? oranlar.MaluliyetIsveren;
                    // The short-term rate may be stored under any of three property names; the
                    // first one present with a value wins.
                    oranlar.KisaVadeIsveren = GetPropertyValueDecimal(sabitler, "SigortaPrimOranKisaVadeIsveren")
    ?? GetPropertyValueDecimal(sabitler, "SigortaPrimOranKisaVadeliIsveren")
    ?? GetPropertyValueDecimal(sabitler, "SigortaPrimOranKisaVadeliSigorta")
    ?? oranlar.KisaVadeIsveren;

                    decimal? destekIsci = sabitler.SigortaPrimOranSosyalGuvenlikDestekIsci;
                    decimal? destekIsveren = sabitler.SigortaPrimOranSosyalGuvenlikDestekIsveren;
                    // Support-premium rates are replaced only by positive values; a stored zero
                    // keeps the default.
                    if (destekIsci.HasValue && destekIsci.Value > 0m) oranlar.DestekIsci = destekIsci.Value;
                    if (destekIsveren.HasValue && destekIsveren.Value > 0m) oranlar.DestekIsveren = destekIsveren.Value;
                    oranlar.AsgariUcret = sabitler.AsgariUcret16YasBuyukler ?? oranlar.AsgariUcret;
                    // When the floor is missing, the period minimum wage is used instead.
                    oranlar.SgkTabanMatrah = sabitler.AsgariUcretTabanMatrah ?? oranlar.AsgariUcret;
                    oranlar.SgkTavanMatrah = sabitler.AsgariUcretTavanMatrah ?? oranlar.SgkTavanMatrah;
                }
            }
            catch
            {
                // Sabit parametre okunamazsa kod tarafındaki varsayılanlar kullanılır
            }

            // A non-positive floor falls back to the minimum wage, and a non-positive ceiling to
            // 7.5 times it. Example: 33030 gives a ceiling of 247725.
            if (oranlar.SgkTabanMatrah <= 0m) oranlar.SgkTabanMatrah = oranlar.AsgariUcret;
            if (oranlar.SgkTavanMatrah <= 0m) oranlar.SgkTavanMatrah = oranlar.AsgariUcret * 7.5m;
            return oranlar;
        }

        /// <summary>
        /// Picks the base rule from the insurance code. For kanun 657 both sides use the kanun
        /// table totals. Otherwise the employee side is GenelSaglikIsci + MaluliyetIsci (5 + 9 = 14
        /// with defaults). The employer side adds GenelSaglikIsveren, MaluliyetIsveren and
        /// KisaVadeIsveren (7.5 + 12 + 2.25 = 21.75). A blank code means "0" and a blank group
        /// means "01"; unknown codes get the general rule.
        /// </summary>
        private static SigortaHesapKurali GetSigortaHesapKurali(string sigortaKodu, string sskGrupKodu, int kanunId, SigortaOranParametreleri oranlar)
        {
            string kod = string.IsNullOrWhiteSpace(sigortaKodu) ? "0" : sigortaKodu.Trim();
            string sskGrup = string.IsNullOrWhiteSpace(sskGrupKodu) ? "01" : sskGrupKodu.Trim();

            decimal genelSaglikIsci = kanunId == 657
                ? KanunBazliOranlar.GetSgkIsciOrani(kanunId)
                : oranlar.GenelSaglikIsci + oranlar.MaluliyetIsci;
            decimal genelSaglikIsveren = kanunId == 657
                ? KanunBazliOranlar.GetSgkIsverenOrani(kanunId)
                : oranlar.GenelSaglikIsveren + oranlar.MaluliyetIsveren + oranlar.KisaVadeIsveren;

            switch (kod)
            {
                // Code 2 keeps the general rates but caps the SGK base at three times the minimum
                // wage through AzamiMatrahCarpani.
                case "2":
                    return new SigortaHesapKurali
                    {
                        SigortaKodu = kod,
                        SskGrupKodu = sskGrup,
                        IsciSgkOrani = genelSaglikIsci,
                        IsciIssizlikOrani = kanunId == 657 ? 0m : oranlar.IssizlikIsci,
                        IsverenSgkOrani = genelSaglikIsveren,
                        AzamiMatrahCarpani = 3m,
                        Aciklama = "Yurtdisi sigortali - 3 kat PEK tavani"
                    };

                // Code 7 has no employee premiums. The employer pays the short-term and health
                // rates on a fixed base of half the minimum wage.
                case "7":
                    return new SigortaHesapKurali
                    {
                        SigortaKodu = kod,
                        SskGrupKodu = sskGrup,
                        IsciSgkOrani = 0m,
                        IsciIssizlikOrani = 0m,
                        IsverenSgkOrani = oranlar.KisaVadeIsveren + oranlar.GenelSaglikIsveren,
                        SabitMatrahCarpani = 0.5m,
                        Aciklama = "Cirak / mesleki egitim - yarim asgari PEK"
                    };

                // Code 8 uses the support-premium rates on both sides and has no unemployment
                // premium.
                case "8":
                    return new SigortaHesapKurali
                    {
                        SigortaKodu = kod,
                        SskGrupKodu = sskGrup,
                        IsciSgkOrani = oranlar.DestekIsci,
                        IsciIssizlikOrani = 0m,
                        IsverenSgkOrani = oranlar.DestekIsveren,
                        Aciklama = "Sosyal guvenlik destek primi"
                    };
                // These codes have no employee premiums and use a fixed base of one full minimum
                // wage.
                case "16":
                case "18":
                case "19":
                case "24":
                case "32":
                case "37":
                    return new SigortaHesapKurali
                    {
                        SigortaKodu = kod,
                        SskGrupKodu = sskGrup,
                        IsciSgkOrani = 0m,
                        IsciIssizlikOrani = 0m,
                        IsverenSgkOrani = oranlar.KisaVadeIsveren + oranlar.GenelSaglikIsveren,
                        SabitMatrahCarpani = 1m,
                        Aciklama = "Ogrenci / kursiyer / bursiyer ozel PEK"
                    };

                default:
                    return new SigortaHesapKurali
                    {
                        SigortaKodu = kod,
                        SskGrupKodu = sskGrup,
                        IsciSgkOrani = genelSaglikIsci,
                        IsciIssizlikOrani = kanunId == 657 ? 0m : oranlar.IssizlikIsci,
                        IsverenSgkOrani = genelSaglikIsveren,
                        Aciklama = "Genel sigorta kurali"
                    };
            }
        }

        /// <summary>
        /// Changes and returns the same rule object, laying group-specific settings over the
        /// insurance-code rule. Groups not listed leave it unchanged apart from SskGrupKodu. Code 8
        /// returns early, so its support-premium rates survive whatever the group.
        /// </summary>
        private static SigortaHesapKurali ApplySskGrupKurali(SigortaHesapKurali kural, string sskGrupKodu, SigortaOranParametreleri oranlar)
        {
            string grup = string.IsNullOrWhiteSpace(sskGrupKodu) ? "01" : sskGrupKodu.Trim();
            kural.SskGrupKodu = grup;

            if (kural.SigortaKodu == "8")
            {
                kural.IsciSgkOrani = oranlar.DestekIsci;
                kural.IsciIssizlikOrani = 0m;
                kural.IsverenSgkOrani = oranlar.DestekIsveren;
                kural.Aciklama = "Sigorta kodu 8 - SGDP (SSK grup " + grup + " bilgisi korundu)";
                return kural;
            }

            // Group values overwrite rates set by the insurance code. For example, group 02 turns
            // any code into the support-premium rule.
            switch (grup)
            {
                case "02":
                    kural.IsciSgkOrani = oranlar.DestekIsci;
                    kural.IsciIssizlikOrani = 0m;
                    kural.IsverenSgkOrani = oranlar.DestekIsveren;
                    kural.Aciklama = "SSK grup 02 - SGDP";
                    break;
                case "42":
                case "07":
                    kural.IsciSgkOrani = 0m;
                    kural.IsciIssizlikOrani = 0m;
                    kural.IsverenSgkOrani = oranlar.KisaVadeIsveren + oranlar.GenelSaglikIsveren;
                    kural.SabitMatrahCarpani = 0.5m;
                    kural.Aciklama = "SSK grup cırak / aday cırak";
                    break;
                case "22":
                case "25":
                case "43":
                case "44":
                    kural.IsciSgkOrani = 0m;
                    kural.IsciIssizlikOrani = 0m;
                    kural.IsverenSgkOrani = oranlar.KisaVadeIsveren + oranlar.GenelSaglikIsveren;
                    kural.SabitMatrahCarpani = 1m;
                    kural.Aciklama = "SSK grup ogrenci / kursiyer";
                    break;
                // Only the employee unemployment rate is removed. That also zeroes the employer
                // unemployment rate later in TamBordroHesaplaInternal.
                case "13":
                case "33":
                case "30":
                case "36":
                    kural.IsciIssizlikOrani = 0m;
                    kural.Aciklama = "SSK grup issizlik primi kesilmez";
                    break;
                case "14":
                case "20":
                case "21":
                    kural.AzamiMatrahCarpani = 3m;
                    kural.Aciklama = "SSK grup yurtdisi / ozel yurt disi";
                    break;
                case "23":
                    kural.IsciSgkOrani = 0m;
                    kural.IsciIssizlikOrani = 0m;
                    kural.IsverenSgkOrani = oranlar.KisaVadeIsveren;
                    kural.SabitMatrahCarpani = 1m;
                    kural.Aciklama = "SSK grup 23 - sadece kisa vade";
                    break;
                case "24":
                    kural.IsciIssizlikOrani = 0m;
                    kural.Aciklama = "SSK grup 24 - harp malulu";
                    break;
                case "28":
                    kural.IsciIssizlikOrani = 0m;
                    kural.Aciklama = "SSK grup 28 - is kaybi tazminati";
                    break;
                // These service-credit days only reach the description text.
                case "31":
                case "91":
                case "29":
                    kural.FiiliHizmetZammiGun = 60;
                    kural.Aciklama = "SSK grup 60 gun fiili hizmet";
                    break;
                case "32":
                case "92":
                case "34":
                    kural.FiiliHizmetZammiGun = 90;
                    kural.Aciklama = "SSK grup 90 gun fiili hizmet";
                    break;
                case "37":
                case "35":
                case "90":
                    kural.FiiliHizmetZammiGun = 180;
                    kural.Aciklama = "SSK grup 180 gun fiili hizmet";
                    break;
                // Group 39 keeps only GenelSaglikIsci for the employee, dropping the MaluliyetIsci
                // part.
                case "39":
                    kural.IsciSgkOrani = oranlar.GenelSaglikIsci;
                    kural.IsciIssizlikOrani = 0m;
                    kural.IsverenSgkOrani = oranlar.GenelSaglikIsveren + oranlar.KisaVadeIsveren;
                    kural.Aciklama = "SSK grup 39 - uzun vade uygulanmaz";
                    break;
                // All three rates are zero, so no premium is charged, though the SGK base is still
                // computed.
                case "41":
                    kural.IsciSgkOrani = 0m;
                    kural.IsciIssizlikOrani = 0m;
                    kural.IsverenSgkOrani = 0m;
                    kural.Aciklama = "SSK grup 41 - is akdi askida";
                    break;
            }

            return kural;
        }

        /// <summary>
        /// Computes the SGK base for the day count, where non-positive days count as 30. With a
        /// fixed multiple, the base is minimum wage × multiple ÷ 30 × days. Otherwise the incoming
        /// base is raised to the prorated floor and cut to the prorated ceiling. AzamiMatrahCarpani
        /// then caps either result. Example: 20000 over 30 days with a 33030 floor becomes 33030,
        /// and over 15 days the floor is 16515. The result is rounded to two decimals and never
        /// negative.
        /// </summary>
        private static decimal HesaplaSgkMatrahi(decimal brutUcret, decimal topGun, SigortaOranParametreleri oranlar, SigortaHesapKurali kural)
        {
            decimal gun = topGun > 0 ? topGun : 30m;
            decimal matrah;
            // A fixed multiple ignores the actual earnings entirely.
            if (kural.SabitMatrahCarpani > 0m)
            {
                decimal pek = oranlar.AsgariUcret > 0 ? oranlar.AsgariUcret : oranlar.SgkTabanMatrah;
                matrah = pek * kural.SabitMatrahCarpani / 30m * gun;
            }
            else
            {
                matrah = brutUcret;

                if (oranlar.SgkTabanMatrah > 0)
                {
                    decimal tabanGunluk = (oranlar.SgkTabanMatrah / 30m) * gun;
                    matrah = Math.Max(matrah, tabanGunluk);
                }
                if (oranlar.SgkTavanMatrah > 0)
                {
                    decimal tavanGunluk = (oranlar.SgkTavanMatrah / 30m) * gun;
                    matrah = Math.Min(matrah, tavanGunluk);
                }
            }

            if (kural.AzamiMatrahCarpani.HasValue && oranlar.AsgariUcret > 0m)
            {
                decimal azami = oranlar.AsgariUcret * kural.AzamiMatrahCarpani.Value / 30m * gun;
                matrah = Math.Min(matrah, azami);
            }

            return Math.Max(0m, decimal.Round(matrah, 2));
        }

        /// <summary>
        /// Builds a minimal rule from the kanun's employee SGK rate and an unemployment rate of 0
        /// for kanun 657, else 1. It returns the resulting exemption base, or the fixed 4211 if
        /// anything throws.
        /// </summary>
        private static decimal AsgariUcretIstisnasıHesapla(int ay, int yil, int kanunId)
        {
            try
            {
                var sabitler = GetBordroSabitleri(ay, yil);
                var defaultKural = new SigortaHesapKurali
                {
                    IsciSgkOrani = KanunBazliOranlar.GetSgkIsciOrani(kanunId),
                    IsciIssizlikOrani = kanunId == 657 ? 0m : 1m
                };
                return GetAsgariUcretGvMatrahi(sabitler, defaultKural);
            }
            catch
            {
                return 4211m;
            }
        }

        /// <summary>
        /// Reads an int property by name through reflection. Returns null when the object or
        /// property is missing, the property is unreadable, the value is null, or the value cannot
        /// be converted.
        /// </summary>
        private static int? GetPropertyValueInt(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;
                var prop = obj.GetType().GetProperty(propName);
                if (prop == null || !prop.CanRead) return null;
                object value = prop.GetValue(obj, null);
                return value == null ? (int?)null : Convert.ToInt32(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Decimal version of GetPropertyValueInt, with the same null rules.
        /// </summary>
        private static decimal? GetPropertyValueDecimal(object obj, string propName)
        {
            try
            {
                if (obj == null) return null;
                var prop = obj.GetType().GetProperty(propName);
                if (prop == null || !prop.CanRead) return null;
                object value = prop.GetValue(obj, null);
                return value == null ? (decimal?)null : Convert.ToDecimal(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Standalone employee SGK amount: gross times the sum of the health, unemployment and
        /// MalYaslilik rates from the constants row, chosen in the same order as
        /// GetSigortaOranParametreleri. Without a row, or on failure, the kanun table rate is used.
        /// No floor, ceiling or rounding is applied. Example: 5 + 1 + 9 = 15 percent of 30000 gives
        /// 4500.
        /// </summary>
        public static decimal SGKIsciPayiHesapla(decimal brutUcret, int ay, int yil, int kanunId = 0)
        {
            decimal oran = 0m;
            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    var sabitlerList = context.PersonelBordroSabitleri
                        .Where(x => x.Ay == ay && x.Yil == yil && x.SirketKodu == FormMenu.SirketNo)
                        .ToList();

                    var sabitler = sabitlerList.FirstOrDefault(x => GetPropertyValueInt(x, "KanunId").GetValueOrDefault() == kanunId);
                    if (sabitler == null && kanunId != 0)
                        sabitler = sabitlerList.FirstOrDefault(x => GetPropertyValueInt(x, "KanunId").GetValueOrDefault() == 0);
                    if (sabitler == null)
                        sabitler = sabitlerList.FirstOrDefault();

                    if (sabitler != null)
                    {
                        decimal genelSaglik = sabitler.SigortaPrimOranGenelSaglikIsci ?? 5m;
                        decimal issizlik = sabitler.SigortaPrimOranIssizlikSigortaIsci ?? 1m;
                        decimal malYaslilik = sabitler.SigortaPrimOranMalYaslilikVeOlumIsci ?? 9m;
                        oran = (genelSaglik + issizlik + malYaslilik) / 100m;
                    }
                    else
                    {
                        oran = KanunBazliOranlar.GetSgkIsciOrani(kanunId) / 100m;
                    }
                }
            }
            catch
            {
                oran = KanunBazliOranlar.GetSgkIsciOrani(kanunId) / 100m;
            }

            return brutUcret * oran;
        }

        /// <summary>
        /// Employer version: health, MalYaslilik, short-term and support rates summed. Missing
        /// values default to 7.5, 12, 2.25 and 0, giving 21.75 percent.
        /// </summary>
        public static decimal SGKIsverenPayiHesapla(decimal brutUcret, int ay, int yil, int kanunId = 0)
        {
            decimal oran = 0m;
            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    var sabitlerList = context.PersonelBordroSabitleri
                        .Where(x => x.Ay == ay && x.Yil == yil && x.SirketKodu == FormMenu.SirketNo)
                        .ToList();

                    var sabitler = sabitlerList.FirstOrDefault(x => GetPropertyValueInt(x, "KanunId").GetValueOrDefault() == kanunId);
                    if (sabitler == null && kanunId != 0)
                        sabitler = sabitlerList.FirstOrDefault(x => GetPropertyValueInt(x, "KanunId").GetValueOrDefault() == 0);
                    if (sabitler == null)
                        sabitler = sabitlerList.FirstOrDefault();

                    if (sabitler != null)
                    {
                        decimal genelSaglik = sabitler.SigortaPrimOranGenelSaglikIsveren ?? 7.5m;
                        decimal malYaslilik = sabitler.SigortaPrimOranMalYaslilikVeOlumIsveren ?? 12m;
                        decimal kisaVade = GetPropertyValueDecimal(sabitler,"SigortaPrimOranKisaVadeIsveren") ?? GetPropertyValueDecimal(sabitler, "SigortaPrimOranKisaVadeliIsveren") ?? GetPropertyValueDecimal(sabitler, "SigortaPrimOranKisaVadeliSigorta") ?? 2.25m;
                        decimal destek = sabitler.SigortaPrimOranSosyalGuvenlikDestekIsveren ?? 0m;

                        oran = (genelSaglik + malYaslilik + kisaVade + destek) / 100m;
                    }
                    else
                    {
                        oran = KanunBazliOranlar.GetSgkIsverenOrani(kanunId) / 100m;
                    }
                }
            }
            catch
            {
                oran = KanunBazliOranlar.GetSgkIsverenOrani(kanunId) / 100m;
            }

            return brutUcret * oran;
        }

        /// <summary>
        /// Year-to-date income tax base: a carried-over base from the Personel row, plus
        /// GelirVergisiMatrah of every puantaj row of the same year with an earlier month. The
        /// carried-over base counts only when GecmisGVMatrahiKullan is true and the amount is
        /// positive. Query failures propagate to the caller, except those while reading the
        /// carried-over fields. For month 1, only the carried-over amount counts.
        /// </summary>
        public static decimal GelirVergisiToplamiGetir(int aktifYil, int aktifAy, int personelId, int aktifPuantajId)
        {
            decimal toplamMatrah = 0m;

            using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
            {
                var personel = context.Personel.FirstOrDefault(p => p.PersonelId == personelId);
                if (personel != null)
                {
                    try
                    {
                        if (personel.GecmisGVMatrahiKullan == true && personel.GecmisGelirVMatrahi.HasValue && personel.GecmisGelirVMatrahi > 0m)
                        {
                            toplamMatrah += personel.GecmisGelirVMatrahi.Value;
                        }
                    }
                    catch { }
                }

                var oncekiPuantajlar = context.PersonelPuantaj
                    .Where(puant => puant.PersonelId == personelId &&
                                    puant.Ay < aktifAy &&
                                    puant.Yil == aktifYil)
                    .ToList();

                foreach (var puant in oncekiPuantajlar)
                {
                    toplamMatrah += puant.GelirVergisiMatrah ?? 0m;
                }
            }

            return toplamMatrah;
        }

        /// <summary>
        /// Progressive tax on a cumulative base, using four configurable brackets plus an open 40
        /// percent top bracket; each limit is a cumulative upper bound. Example with defaults:
        /// 150000 pays 110000 × 0.15 = 16500 plus 40000 × 0.20 = 8000, a total of 24500. A
        /// non-positive base or null constants give zero.
        /// </summary>
        public static decimal HesaplaVergiFonksiyonu(decimal kumulatifMatrah, PersonelBordroSabitleri sabitler)
        {
            if (kumulatifMatrah <= 0 || sabitler == null) return 0m;

            var dilimler = new (decimal Tavan, decimal Oran)[]
            {
                (sabitler.GelirVergi1DilimTutar ?? 110000m, PercentToRate(sabitler.GelirVergi1DilimOran ?? 15m)),
                (sabitler.GelirVergi2DilimTutar ?? 230000m, PercentToRate(sabitler.GelirVergi2DilimOran ?? 20m)),
                (sabitler.GelirVergi3DilimTutar ?? 580000m, PercentToRate(sabitler.GelirVergi3DilimOran ?? 27m)),
                (sabitler.GelirVergi4DilimTutar ?? 3000000m, PercentToRate(sabitler.GelirVergi4DilimOran ?? 35m)),
                (decimal.MaxValue, 0.40m)
            };

            decimal vergi = 0m;
            decimal kalanMatrah = kumulatifMatrah;
            decimal oncekiTavan = 0m;

            foreach (var d in dilimler)
            {
                if (kalanMatrah <= 0) break;

                decimal dilimKapasitesi = d.Tavan - oncekiTavan;
                // A limit not above the previous one makes an empty bracket; it is skipped and the
                // previous limit moves up to it.
                if (dilimKapasitesi <= 0 && d.Tavan != decimal.MaxValue)
                {
                    oncekiTavan = d.Tavan;
                    continue;
                }

                decimal bu_dilimde_islenecek = Math.Min(kalanMatrah, dilimKapasitesi);
                if (bu_dilimde_islenecek > 0)
                {
                    vergi += bu_dilimde_islenecek * d.Oran;
                }

                kalanMatrah -= bu_dilimde_islenecek;
                oncekiTavan = d.Tavan;

                // Stops once the cumulative base fits under the current upper limit.
                if (kumulatifMatrah <= d.Tavan) break;
            }

            return vergi;
        }

        /// <summary>
        /// Accepts rates as percentages above 1 (27 becomes 0.27) or as fractions from 0 to 1,
        /// which are kept. Negatives become zero.
        /// </summary>
        private static decimal PercentToRate(decimal value)
        {
            if (value < 0m) return 0m;
            if (value > 1m) return value / 100m;
            return value;
        }

        /// <summary>
        /// This month's tax is the cumulative tax after this month minus the tax before it. From
        /// that it subtracts the extra tax the exemption base alone would cause on top of the
        /// year-to-date base. Example: year-to-date 0, month base 40000, exemption base 28000 gives
        /// 6000 − 4200 = 1800. A non-positive month base or null constants return zero tax with a
        /// 15 percent rate.
        /// </summary>
        private static KumulatifGvSonuc HesaplaKumulatifGelirVergisi(decimal ytdMatrah, decimal buAyMatrah, decimal asgariAyGvMatrah, PersonelBordroSabitleri sabitler)
        {
            decimal VergiyiHesapla(decimal m)
            {
                return HesaplaVergiFonksiyonu(m, sabitler);
            }

            var sonuc = new KumulatifGvSonuc();

            if (buAyMatrah <= 0 || sabitler == null)
            {
                sonuc.EfektifOranYuzde = 15m;
                return sonuc;
            }

            decimal yeniKumulatif = ytdMatrah + buAyMatrah;
            decimal yeniVergi = VergiyiHesapla(yeniKumulatif);
            decimal eskiVergi = VergiyiHesapla(ytdMatrah);
            decimal toplamAyVergi = yeniVergi - eskiVergi;

            if (toplamAyVergi < 0) toplamAyVergi = 0;

            // The exemption cannot exceed this month's base.
            decimal asgariMatrah = Math.Min(buAyMatrah, Math.Max(0m, asgariAyGvMatrah));
            decimal asgariVergiYufriesi = VergiyiHesapla(ytdMatrah + asgariMatrah);
            decimal asgariVergiParcasi = asgariVergiYufriesi - eskiVergi;
            if (asgariVergiParcasi < 0) asgariVergiParcasi = 0;
            sonuc.IstisnaTutari = Math.Round(asgariVergiParcasi, 2);

            decimal odenecekGvAy = toplamAyVergi - asgariVergiParcasi;
            sonuc.BuAyVergi = Math.Max(0m, Math.Round(odenecekGvAy, 2));

            // EfektifOranYuzde is the pre-exemption monthly tax as a percentage of this month's
            // base.
            sonuc.EfektifOranYuzde = buAyMatrah > 0 ? Math.Round((toplamAyVergi / buAyMatrah) * 100m, 2) : 15m;

            return sonuc;
        }

        /// <summary>
        /// First constants row for the period and company, ignoring kanun id. Returns null when
        /// there is none or on error.
        /// </summary>
        private static PersonelBordroSabitleri GetBordroSabitleri(int ay, int yil)
        {
            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    return context.PersonelBordroSabitleri.FirstOrDefault(
                        x => x.Ay == ay && x.Yil == yil && x.SirketKodu == FormMenu.SirketNo);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Period minimum gross: the first positive value among AsgariUcret16YasBuyukler,
        /// AsgariUcretTabanMatrah and AsgariGecimIndDonemBasiUcret, else the fallback.
        /// </summary>
        private static decimal GetDonemAsgariBrut(PersonelBordroSabitleri sabitler, decimal fallback = 33030m)
        {
            if (sabitler == null) return fallback;
            if (sabitler.AsgariUcret16YasBuyukler.GetValueOrDefault() > 0m)
                return sabitler.AsgariUcret16YasBuyukler.Value;
            if (sabitler.AsgariUcretTabanMatrah.GetValueOrDefault() > 0m)
                return sabitler.AsgariUcretTabanMatrah.Value;
            if (sabitler.AsgariGecimIndDonemBasiUcret.GetValueOrDefault() > 0m)
                return sabitler.AsgariGecimIndDonemBasiUcret.Value;
            return fallback;
        }

        /// <summary>
        /// Returns the trimmed method text, or an empty string when the employee or value is
        /// missing or the query fails.
        /// </summary>
        private static string GetPersonelGelirVergiYontemi(int personelId)
        {
            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    var per = context.Personel.FirstOrDefault(p => p.PersonelId == personelId);
                    return (per?.GelirVerYontemi ?? "").Trim();
                }
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns true for every positive personel id; it is the last condition of the incentive
        /// check.
        /// </summary>
        private static bool PersonelIsyeriBesPuanUygulanir(
    int personelId)
        {
            return personelId > 0;
        }
        /// <summary>
        /// Exemption base is the minimum gross minus the employee premium percentage of it; a null
        /// rule assumes 14 + 1. Example: 33030 × (1 − 0.15) = 28075.50.
        /// </summary>
        private static decimal GetAsgariUcretGvMatrahi(PersonelBordroSabitleri sabitler, SigortaHesapKurali kural)
        {
            decimal asgari = GetDonemAsgariBrut(sabitler, 33030m);

            decimal isciOranToplam = (kural?.IsciSgkOrani ?? 14m) + (kural?.IsciIssizlikOrani ?? 1m);
            decimal istisnaTutari = asgari - (asgari * isciOranToplam / 100m);

            return Math.Max(0m, istisnaTutari);
        }

        // Luca parity: PersonelBordroSabitleri.Sakatlik1derece/2derece/3derece kullanilir.
        // Personel.SakatlikIndUygYazi "Birinci Derece" / "Ikinci Derece" / "Ucuncu Derece" bazli karar verilir
        private static decimal GetSakatlikIndirimTutari(int personelId, PersonelBordroSabitleri sabitler)
        {
            // Returns zero when the constants or id are missing, the employee's SakatlikIndUyg is
            // not true, or on error. Text checks run in order, so any text containing "1" is first
            // degree.
            if (sabitler == null || personelId <= 0) return 0m;
            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    var per = context.Personel.FirstOrDefault(p => p.PersonelId == personelId);
                    if (per == null) return 0m;

                    if (!per.SakatlikIndUyg.GetValueOrDefault())
                        return 0m;

                    string yazi = (per.SakatlikIndUygYazi ?? "").Trim().ToLowerInvariant();

                    if (yazi.Contains("1") || yazi.Contains("birinci"))
                        return sabitler.Sakatlik1derece.GetValueOrDefault();
                    if (yazi.Contains("2") || yazi.Contains("ikinci"))
                        return sabitler.Sakatlik2derece.GetValueOrDefault();
                    if (yazi.Contains("3") || yazi.Contains("üçüncü") || yazi.Contains("ucuncu"))
                        return sabitler.Sakatlik3derece.GetValueOrDefault();

                    // Derece metni yoksa ama SakatlikIndUyg aktifse default birinci derece
                    return sabitler.Sakatlik1derece.GetValueOrDefault();
                }
            }
            catch
            {
                return 0m;
            }
        }

        /// <summary>
        /// Marginal bracket rate, as a percentage, for the year-to-date base; it is 15 when no
        /// constants row exists. For years from the threshold on, a year-to-date base of 4300000 or
        /// more gives 40 directly.
        /// </summary>
        public static decimal GelirVergisiOraniGetir(int aktifYil, int aktifAy, int personelId, int aktifPuantajId)
        {
            decimal gvOrani = 15m;

            using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
            {
                var sabitler = context.PersonelBordroSabitleri.Where(bordrosabit => bordrosabit.Ay == aktifAy && bordrosabit.Yil == aktifYil && bordrosabit.SirketKodu == FormMenu.SirketNo).FirstOrDefault();
                if (sabitler != null)
                {
                    decimal kumulatifMatrah = GelirVergisiToplamiGetir(aktifYil, aktifAy, personelId, aktifPuantajId);

                    if (aktifYil >= 2025 && kumulatifMatrah >= 4300000m)
                    {
                        gvOrani = 40m;
                    }
                    else if (kumulatifMatrah >= (sabitler.GelirVergi4DilimTutar ?? 1200000m))
                    {
                        gvOrani = sabitler.GelirVergi4DilimOran ?? 35m;
                    }
                    else if (kumulatifMatrah >= (sabitler.GelirVergi3DilimTutar ?? 330000m))
                    {
                        gvOrani = sabitler.GelirVergi3DilimOran ?? 27m;
                    }
                    else if (kumulatifMatrah >= (sabitler.GelirVergi2DilimTutar ?? 158000m))
                    {
                        gvOrani = sabitler.GelirVergi2DilimOran ?? 20m;
                    }
                    else
                    {
                        gvOrani = sabitler.GelirVergi1DilimOran ?? 15m;
                    }
                }
            }

            return gvOrani;
        }

        /// <summary>
        /// Overload taking a kanun id; the rate comes from the four-argument version.
        /// </summary>
        public static decimal GelirVergisiOraniGetir(int aktifYil, int aktifAy, int personelId, int aktifPuantajId, int kanunId)
        {
            return GelirVergisiOraniGetir(aktifYil, aktifAy, personelId, aktifPuantajId);
        }

        /// <summary>
        /// Finds the gross that yields the requested net by running TamBordroHesaplaInternal with
        /// no extras and 225 hours. Every input except the gross is loaded once up front, so each
        /// trial varies only the wage. It first grows an upper bound by 1.5 starting from three
        /// times the net, then bisects between the net and that bound. A non-positive net returns
        /// zero.
        /// </summary>
        public static decimal NettenBrutTutarGetir(decimal net, int aktifAy, int aktifYil, int personelId, int aktifPuantajId)
        {
            if (net <= 0) return 0m;

            int kanunId = 0;
            try
            {
                using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
                {
                    var personel = context.Personel.FirstOrDefault(p => p.PersonelId == personelId);
                    if (personel != null) 
                        kanunId = personel.KanunId ?? 0;
                }
            }
            catch { }
            // Here the kanun id comes from the Personel row; TamBordroHesapla receives it from its
            // caller.
            kanunId = KanunBazliOranlar.NormalizeKanunId(kanunId);

            string sigortaKodu = GetPersonelSigortaKodu(personelId);
            string sskGrupKodu = GetPersonelSskGrupKodu(personelId);
            SigortaOranParametreleri oranlar = GetSigortaOranParametreleri(aktifAy, aktifYil, kanunId);
            SigortaHesapKurali sigortaKurali = GetSigortaHesapKurali(sigortaKodu, sskGrupKodu, kanunId, oranlar);
            sigortaKurali = ApplySskGrupKurali(sigortaKurali, sskGrupKodu, oranlar);

            decimal gvOrani = GelirVergisiOraniGetir(aktifYil, aktifAy, personelId, aktifPuantajId, kanunId);
            decimal asgariUcretIstisnasi = AsgariUcretIstisnasıHesapla(aktifAy, aktifYil, kanunId);
            decimal damgaVergiOrani = KanunBazliOranlar.GetDamgaVergisiOrani(kanunId);
            decimal damgaAsgariBrut = 33030m;
            decimal calismaGunuYuzdesi = 50m;
            decimal tatilGunuYuzdesi = 100m;
            try
            {
                var sabitler = GetBordroSabitleri(aktifAy, aktifYil);
                if (sabitler != null)
                {
                    if (sabitler.DamgaVerOran.HasValue)
                        damgaVergiOrani = sabitler.DamgaVerOran.Value;
                    damgaAsgariBrut = GetDonemAsgariBrut(sabitler, damgaAsgariBrut);
                    calismaGunuYuzdesi = sabitler.FazlaMesaiUcretiYuzdesiCalismaGunu ?? 50m;
                    tatilGunuYuzdesi = sabitler.FazlaMesaiUcretiYuzdesiTatilGunu ?? 100m;
                }
            }
            catch { }

            var harcirah = GetHarcirahToplamlari(personelId, aktifAy, aktifYil);

            // Each trial still reads the database inside TamBordroHesaplaInternal for deduction
            // flags, disability and year-to-date base. One search can therefore issue dozens of
            // queries.
            Func<decimal, decimal> netBul = (brut) =>
            {
                var sonuc = TamBordroHesaplaInternal(
                    personelId,
                    aktifAy,
                    aktifYil,
                    brut,
                    225,
                    0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    0m,
                    aktifPuantajId,
                    kanunId,
                    sigortaKodu,
                    sskGrupKodu,
                    oranlar,
                    sigortaKurali,
                    gvOrani,
                    asgariUcretIstisnasi,
                    damgaVergiOrani,
                    damgaAsgariBrut,
                    calismaGunuYuzdesi,
                    tatilGunuYuzdesi,
                    harcirah);
                return sonuc.NetUcret;
            };

            // The lower bound is the net itself, so a gross below the net is never tried.
            decimal dusuk = Math.Max(0m, net);
            decimal yuksek = Math.Max(net * 3m, 1m);
            bool aralikBulundu = false;

            try
            {
                // At most 25 expansions; the loop also stops once the bound passes 10,000,000.
                for (int i = 0; i < 25; i++)
                {
                    decimal netYuksek = netBul(yuksek);
                    if (netYuksek >= net)
                    {
                        aralikBulundu = true;
                        break;
                    }

                    yuksek *= 1.5m;
                    // Çok yüksek brüt üretmemek için güvenlik sınırı
                    if (yuksek > 10000000m)
                    {
                        break;
                    }
                }
            }
            catch { }

            // Fallback: Tersine hesaplayamıyorsak yaklaşık %32 efektif kesinti oranıyla katsayı uygula
            if (!aralikBulundu || yuksek > 5000000m)
            {
                // The fallback gross is net ÷ 0.68. Example: a net of 10000 gives about 14705.88.
                decimal fallbackEfektifOran = 0.32m; 
                decimal brutFallback = net / (1m - fallbackEfektifOran);
                try
                {
                    decimal netDogrulama = netBul(brutFallback);
                    if (Math.Abs(netDogrulama - net) <= net * 0.05m)
                    {
                        return brutFallback;
                    }
                }
                catch { }
                return brutFallback;
            }

            // Up to 35 halvings. The search returns as soon as a trial net is within 0.01 of the
            // target; otherwise it returns the upper bound, whose net was at least the target. A
            // failing trial counts as net zero and raises the lower bound.
            for (int i = 0; i < 35; i++)
            {
                decimal ortalama = (dusuk + yuksek) / 2m;
                decimal netOrt;
                try
                {
                    netOrt = netBul(ortalama);
                }
                catch
                {
                    netOrt = 0m;
                }

                if (Math.Abs(netOrt - net) <= 0.01m)
                {
                    return ortalama;
                }

                if (netOrt < net)
                {
                    dusuk = ortalama;
                }
                else
                {
                    yuksek = ortalama;
                }
            }

            return yuksek;
        }

        /// <summary>
        /// Gross-to-net through the full TamBordroHesapla with kanun 0 and no extras. Overtime
        /// hours stored on the matching puantaj row still count, and the PayrollScope flag is set
        /// as a side effect.
        /// </summary>
        public static decimal BruttenNetTutarGetir(decimal brut, int aktifAy, int aktifYil, int personelId, int aktifPuantajId)
        {
            var sonuc = TamBordroHesapla(personelId, aktifAy, aktifYil, brut, 225, 0m, 0m, 0m, 0m, 0m, aktifPuantajId, 0, 0m, 0m, 0m, 0m, 0m);
            return sonuc.NetUcret;
        }

        /// <summary>
        /// Uses kanun 0.
        /// </summary>
        public static decimal DamgaVergisiHesapla(decimal brutUcret, int ay, int yil)
        {
            return DamgaVergisiHesapla(brutUcret, ay, yil, 0);
        }

        /// <summary>
        /// Stamp tax on a bare wage, with the same rate source, normalization and minimum-gross
        /// deduction as the full calculation, but without proration or allowances. Example: 50000 −
        /// 33030 = 16970, and 16970 × 0.00759 = 128.80.
        /// </summary>
        public static decimal DamgaVergisiHesapla(decimal brutUcret, int ay, int yil, int kanunId)
        {
            decimal oran = KanunBazliOranlar.GetDamgaVergisiOrani(kanunId);
            decimal damgaAsgariBrut = 33030m;
            try
            {
                var sabitler = GetBordroSabitleri(ay, yil);
                if (sabitler != null)
                {
                    if (sabitler.DamgaVerOran.HasValue)
                        oran = sabitler.DamgaVerOran.Value;
                    damgaAsgariBrut = GetDonemAsgariBrut(sabitler, damgaAsgariBrut);
                }
            }
            catch
            {
            }

            // Ham oran formatı serbest ("0,00759", "7.59" vb): ondalık orana normalize edilir, sıfır/negatifte %0,759 kullanılır.
            decimal oranCarpani = NormalizeDamgaOranCarpani(oran);
            decimal matrah = brutUcret;
            // 2022+ Damga matrahından donemsel asgari brut dusulerek asgari ucret dolayli damga dilimi engellenir.
            if (yil >= 2022)
            {
                matrah = Math.Max(0m, brutUcret - damgaAsgariBrut);
            }

            return Math.Round(matrah * oranCarpani, 2);
        }

        /// <summary>
        /// Simple overtime price with a fixed 50 percent premium; the full payroll uses
        /// configurable premiums instead. Example: 33030 over 225 hours with 10 hours gives
        /// 2202.00, unrounded.
        /// </summary>
        public static decimal FazlaMesaiHesapla(decimal brutUcret, decimal fazlaMesaiSaati, int aylikCalismaSaati = 225)
        {
            if (fazlaMesaiSaati <= 0 || aylikCalismaSaati <= 0)
            {
                return 0m;
            }

            // Fazla mesai ücreti, %50 zamla normal saatlik ücretin 1.5 katıdır.
            return (brutUcret / aylikCalismaSaati) * 1.5m * fazlaMesaiSaati;
        }

        /// <summary>
        /// Old allowance: zero for years from the threshold on and when no constants row exists.
        /// The percentage starts at 50, plus 10 for an entitled spouse. Entitled "Oğlu"/"Kızı"
        /// entries add 7.5, 15, 25 or 40 for one, two, three, or four or more. The amount is base
        /// wage × percentage × first-bracket rate, capped by AsgariGecimIndTavani. Example: 20000
        /// with a spouse and one child gives 67.5 percent, and 20000 × 0.675 × 0.15 = 2025.
        /// </summary>
        [Obsolete("AGİ 2022'den itibaren kaldırılmıştır. Yerine Asgari Ücret İstisnası kullanılmaktadır.")]
        public static decimal AgiTutariHesapla(int personelId, int aktifAy, int aktifYil)
        {
            if (aktifYil >= 2022) return 0m; // Kaldırıldı

            decimal agiOrani = 50m;
            decimal calisanAileBireyi = 0m;

            using (Erp_EntitiyEntities context = PersonelDbContextFactory.Create())
            {
                var sabitler = context.PersonelBordroSabitleri.FirstOrDefault(bordrosabit => bordrosabit.Ay == aktifAy && bordrosabit.Yil == aktifYil && bordrosabit.SirketKodu == FormMenu.SirketNo);
                if (sabitler == null) return 0m;

                var aileBilgileri = context.PersonelAile.Where(aile => aile.PersonelId == personelId).ToList();
                foreach (var aile in aileBilgileri)
                {
                    if (aile.Yakınligi == "Eşi" && aile.AgiTabii == true)
                    {
                        agiOrani += 10m;
                    }
                    if ((aile.Yakınligi == "Oğlu" || aile.Yakınligi == "Kızı") && aile.AgiTabii == true)
                    {
                        calisanAileBireyi++;
                    }
                }

                if (calisanAileBireyi >= 4) agiOrani += 40m;
                else if (calisanAileBireyi == 3) agiOrani += 25m;
                else if (calisanAileBireyi == 2) agiOrani += 15m;
                else if (calisanAileBireyi == 1) agiOrani += 7.5m;

                decimal dilimOrani = (sabitler.AsgariGecimIndDonemBasiUcret ?? 20000m) / 100m * agiOrani / 100m * (sabitler.DonemBasi1DilimGelirVergisi ?? 15m);

                decimal agiTutari = dilimOrani;
                if (agiTutari > (sabitler.AsgariGecimIndTavani ?? 10000m))
                {
                    agiTutari = (sabitler.AsgariGecimIndTavani ?? 10000m);
                }
                return agiTutari;
            }
}

        /// <summary>
        /// Premium percentages and amount limits for one period. Percentages are whole numbers,
        /// such as 5 for five percent, and amounts are currency values.
        /// </summary>
        private sealed class SigortaOranParametreleri
        {
            public decimal GenelSaglikIsci { get; set; }
            public decimal MaluliyetIsci { get; set; }
            public decimal IssizlikIsci { get; set; }
            public decimal IssizlikIsveren { get; set; }
            public decimal DestekIsci { get; set; }
            public decimal GenelSaglikIsveren { get; set; }
            public decimal MaluliyetIsveren { get; set; }
            public decimal KisaVadeIsveren { get; set; }
            public decimal DestekIsveren { get; set; }
            public decimal AsgariUcret { get; set; }
            public decimal SgkTabanMatrah { get; set; }
            public decimal SgkTavanMatrah { get; set; }
        }

        /// <summary>
        /// Insurance rule: percentage rates and SabitMatrahCarpani, where a positive value means a
        /// fixed base as a multiple of the minimum wage. It also holds an optional
        /// AzamiMatrahCarpani cap multiple and service-credit days, which only reach the
        /// description.
        /// </summary>
        private sealed class SigortaHesapKurali
        {
            public string SigortaKodu { get; set; }
            public string SskGrupKodu { get; set; }
            public decimal IsciSgkOrani { get; set; }
            public decimal IsciIssizlikOrani { get; set; }
            public decimal IsverenSgkOrani { get; set; }
            public decimal SabitMatrahCarpani { get; set; }
            public decimal? AzamiMatrahCarpani { get; set; }
            public int FiiliHizmetZammiGun { get; set; }
            public string Aciklama { get; set; }
        }

        /// <summary>
        /// Travel allowance totals, split into exempt and taxable parts.
        /// </summary>
        private sealed class HarcirahToplam
        {
            public decimal MuafTutar { get; set; }
            public decimal VergiyeTabiTutar { get; set; }
            public decimal ToplamTutar { get; set; }
        }

        /// <summary>
        /// Cumulative tax result: BuAyVergi is the tax payable after the exemption, IstisnaTutari
        /// the tax exempted, and EfektifOranYuzde the pre-exemption monthly rate.
        /// </summary>
        private sealed class KumulatifGvSonuc
        {
            public decimal BuAyVergi { get; set; }
            public decimal EfektifOranYuzde { get; set; }
            public decimal IstisnaTutari { get; set; }
        }
    }
}
