/*
 * Turns one bank slip's movements into balanced ledger lines and saves them as a single accounting
 * slip. For each movement it finds the bank's ledger account and pairs it with the company's
 * KurFarkiKariMuhasebeHesabi or KurFarkiZarariMuhasebeHesabi account. BankaKurFarkiSatiriEkle only
 * appends lines to the shared list. Nothing is saved unless every movement resolves. Errors go
 * through HataYaz and success through LogYaz.
 */
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingCodes
{
    public sealed partial class DocumentAccountingProjection
    {
        private void BankaKurFarkiMuhasebelestir(BankaFisleri belgem)
        {
           // The date is checked first because it is later passed with .Value to
           // MuhasebeFisiKaydetBanka.
           if (!belgem.Tarih.HasValue)
           {
                HataYaz(belgem.No + " numaralı banka kur farkı fişinde tarih yok.");
                return;
            }

            // If no movements match the slip ID, detaylar stays empty and the "tutar yok" error is
            // reported below.
            var hareketler = erp.BankaHareketleri
                .Where(h => h.BankaFisId == belgem.ID)
                .ToList();
            // Both accounts are matched on code and company code through StringEqual with
            // FirstOrDefault, so either can be null.
            var kurFarkiKariHesap = erp.MuhasebeHesapPlani
                .Where(p => StringEqual(p.Kod, company.KurFarkiKariMuhasebeHesabi, nameof(p.Kod)) &&
                            StringEqual(p.SirketKodu, company.SirketKodu, nameof(p.SirketKodu)))
                .FirstOrDefault();
            var kurFarkiZarariHesap = erp.MuhasebeHesapPlani
                .Where(p => StringEqual(p.Kod, company.KurFarkiZarariMuhasebeHesabi, nameof(p.Kod)) &&
                            StringEqual(p.SirketKodu, company.SirketKodu, nameof(p.SirketKodu)))
                .FirstOrDefault();
            // Both accounts are required even when the slip has only debit or only credit
            // movements.
            if (kurFarkiKariHesap == null || kurFarkiZarariHesap == null)
            {
                HataYaz(belgem.No + " numaralı banka kur farkı fişinde şirket tanımlarında kur farkı kambiyo kar ve zarar muhasebe hesapları seçilmemiş.");
                return;
            }

            var detaylar = new List<MuhasebeFisDetayi>();
            foreach (var hareket in hareketler)
            {
                 decimal borcTutar = hareket.Borc.GetValueOrDefault();
                decimal alacakTutar = hareket.Alacak.GetValueOrDefault();
                // A missing or non-positive amount counts as nothing; a movement with nothing on
                // either side adds no lines.
                if (borcTutar <= 0 && alacakTutar <= 0)
                {
                    continue;
                }

                var banka = erp.BankaHesaplari.FirstOrDefault(b => b.ID == hareket.BankaId);
                MuhasebeHesapPlani planbanka = null;
                // The movement's own positive MuhasebeHesapId takes priority; the bank's
                // MuhasebeKoduNakit within the company is only the fallback.
                if (hareket.MuhasebeHesapId.HasValue && hareket.MuhasebeHesapId.Value > 0)
                {
                    int hesapId = hareket.MuhasebeHesapId.Value;
                    planbanka = erp.MuhasebeHesapPlani.FirstOrDefault(p => p.Id == hesapId);
                }
                if (planbanka == null && banka != null && !string.IsNullOrWhiteSpace(banka.MuhasebeKoduNakit))
                {
                    string kod = banka.MuhasebeKoduNakit;
                    planbanka = erp.MuhasebeHesapPlani
                        .Where(p => StringEqual(p.Kod, kod, nameof(p.Kod)) &&
                                    StringEqual(p.SirketKodu, company.SirketKodu, nameof(p.SirketKodu)))
                        .FirstOrDefault();
                }
                // Returning here drops lines already built for earlier movements, so the whole
                // slip is left unsaved.
                if (planbanka == null)
                {
                    string bankaAdi = banka == null ? "" : banka.HesapKodu;
                    HataYaz(belgem.No + " numaralı banka kur farkı fişinde banka muhasebe kodu eksik. Banka : " + bankaAdi);
                    return;
                }

                // A movement with Borc 100 and Alacak 40 gives four lines: bank debit 100 against
                // the Kari account, then bank credit 40 against the Zarari account.
                if (borcTutar > 0)
                {
                    BankaKurFarkiSatiriEkle(detaylar, planbanka, kurFarkiKariHesap, borcTutar, true, hareket);
                }
                if (alacakTutar > 0)
                {
                    BankaKurFarkiSatiriEkle(detaylar, planbanka, kurFarkiZarariHesap, alacakTutar, false, hareket);
                }
            }

            if (detaylar.Count == 0)
            {
                HataYaz(belgem.No + " numaralı banka kur farkı fişinde tutar yok.");
                return;
            }

            // Only the boolean result of the save decides between the log message and the error.
            if (MuhasebeFisiKaydetBanka(
                belgem.Tarih.Value,
                belgem.ID,
                " Banka Kur Farkı Fişi",
                detaylar,
                0,
                belgem.GizliBelge))
            {
                LogYaz(belgem.No + " Numaralı Banka Kur Farkı Fişi Muhasebeleştirildi.");
            }
            else
            {
                HataYaz(belgem.No + " Numaralı Banka Kur Farkı Fişi Muhasebeleştirilemedi!!!!.");
            }
        }

        /// <summary>
        /// Adds a mirrored pair of lines for one amount, and each line's KarsiHesapId points to the
        /// other line's account. When gelir is true the bank is debited and the counter account
        /// credited; otherwise the sides swap.
        /// </summary>
        private static void BankaKurFarkiSatiriEkle(
            List<MuhasebeFisDetayi> detaylar,
            MuhasebeHesapPlani planbanka,
            MuhasebeHesapPlani karsiHesap,
            decimal tutar,
            bool gelir,
            BankaHareketleri hareket)
        {
            var satirBanka = new MuhasebeFisDetayi();
            var satirKarsi = new MuhasebeFisDetayi();

            if (gelir)
            {
                satirBanka.Borc = tutar;
                satirBanka.Alacak = 0;
                satirKarsi.Borc = 0;
                satirKarsi.Alacak = tutar;
            }
            else
            {
                satirBanka.Borc = 0;
                satirBanka.Alacak = tutar;
                satirKarsi.Borc = tutar;
                satirKarsi.Alacak = 0;
            }

            satirBanka.HesapId = planbanka.Id;
            satirBanka.KarsiHesapId = karsiHesap.Id;
            satirKarsi.HesapId = karsiHesap.Id;
            satirKarsi.KarsiHesapId = planbanka.Id;

            try
            {
                // The project is copied only when positive, and an exception here is swallowed so
                // the pair is still added.
                if (hareket.ProjeId.HasValue && hareket.ProjeId.Value > 0)
                {
                    satirBanka.ProjeKoduId = hareket.ProjeId.Value;
                    satirKarsi.ProjeKoduId = hareket.ProjeId.Value;
                }
            }
            catch
            {
            }

            try
            {
                // The currency type is cast to int only when present. DovizKuru is copied as given
                // and DovizTutari is set to zero on both lines.
                if (hareket.DovizTuru != null)
                {
                    satirBanka.DovizTuru = (int)hareket.DovizTuru.Value;
                    satirKarsi.DovizTuru = (int)hareket.DovizTuru.Value;
                }
                satirBanka.DovizKuru = hareket.DovizKuru;
                satirKarsi.DovizKuru = hareket.DovizKuru;
                satirBanka.DovizTutari = 0;
                satirKarsi.DovizTutari = 0;
            }
            catch
            {
            }

            // The bank line is always added before its counter line.
            detaylar.Add(satirBanka);
            detaylar.Add(satirKarsi);
        }
    }
}
