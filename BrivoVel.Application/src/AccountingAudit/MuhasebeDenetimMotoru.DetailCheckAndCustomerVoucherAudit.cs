/*
 * Audits invoice detail totals and customer-account vouchers, adding findings to group and type
 * summaries. DetayKontrol compares an invoice header with its aggregated detail lines and reports
 * through error and warning counters owned by its caller. CariFisleriniDenetle selects vouchers by
 * company, date range, visibility and month set, then indexes customer movements by document id.
 * It checks each voucher against its indexed movements, handling cancelled vouchers on a separate
 * path. Each voucher's counts are passed to KontrolSonuc and KayitSay.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingAudit;

public sealed partial class MuhasebeDenetimMotoru
{
    /// <summary>
    /// Increments the caller's hata and uyari through ref. A subtotal mismatch counts as an error
    /// and raises DetaySorun. A net mismatch counts only as a warning.
    /// </summary>
    private void DetayKontrol(DenetimGrupOzet grup, DenetimTurOzet tur,
        Belgeler belge, DetayOzet detay, decimal genel, string cariAdi,
        bool iptal, bool ihrac, bool tevk, ref int hata, ref int uyari)
    {
        // A null detail or a line count of zero records one error with detail amount 0. It then
        // returns early, so neither total comparison runs.
        if (detay == null || detay.Adet == 0)
        {
            hata++; tur.DetaySorun++;
            BulguEkle(grup, tur, "DETAY", "Belge detay bağlantısı",
                DenetimSeviye.Hata, belge.Tarih, belge.No, belge.BelgeNo, cariAdi,
                genel, 0, "Faturanın belge detay satırı yok.",
                belge.BelgeId, 3, "FATURA", belge.Turu, iptal, ihrac, tevk);
            return;
        }

        decimal yuvarlama = D(belge.YuvarlamaTutari);
        decimal istisna = IstisnaKdvTutari(belge);
        decimal baslik = genel;
        // A null Turu becomes 0, so an untyped document never takes the type 2 or type 5/10
        // branches.
        short belgeTuru = belge.Turu ?? 0;
        decimal stopaj = D(belge.GvStopajTutari);
        decimal stopajVeDigerKesintiler = 0;
        // Only type 2 sums the four deductions. For every other type the sum stays 0, which also
        // disables the third alternative of the subtotal check.
        if (belgeTuru == 2)
        {
            stopajVeDigerKesintiler = stopaj + D(belge.MeraFonuTutari) +
                D(belge.SgkPrimKesintisiTutari) + D(belge.BorsaTescilUcretTutari);
        }
        decimal detaySubtotalKdvli = detay.Genel + detay.EkVergi;
        decimal detaySubtotalKesintiSonra = detay.Genel - stopajVeDigerKesintiler;

        // Any of three figures may pass against the header: the raw detail total; the total plus
        // extra tax, only when extra tax is non-zero; or the total minus deductions, only when
        // deductions are non-zero. && binds tighter than ||, so the last pair is grouped. Example:
        // detail 1100 with deductions 100 offers 1000 for comparison with a header of 1000.
        bool subtotalUyumlu = KalemBaslikUyumlu(detay.Genel, baslik, yuvarlama, istisna)
            || (detay.EkVergi != 0 && KalemBaslikUyumlu(detaySubtotalKdvli, baslik, yuvarlama, istisna))
            || stopajVeDigerKesintiler != 0
                && KalemBaslikUyumlu(detaySubtotalKesintiSonra, baslik, yuvarlama, istisna);
        if (!subtotalUyumlu)
        {
            hata++; tur.DetaySorun++;
            // Extra-tax figures are added to the message only when extra tax is non-zero.
            // Deduction figures are appended after them.
            string ekVergiNotu = detay.EkVergi != 0
                ? "  Ek vergi: " + detay.EkVergi.ToString("N2") + "  Kalem+ek vergi: " + detaySubtotalKdvli.ToString("N2")
                : "";
            if (stopajVeDigerKesintiler != 0)
            {
                ekVergiNotu += "  Stopaj/SGK/mera/borsa: " + stopajVeDigerKesintiler.ToString("N2")
                    + "  Kalem-kesinti: " + detaySubtotalKesintiSonra.ToString("N2");
            }
            // The second amount is the after-deduction figure when deductions exist. Otherwise it
            // is the total plus extra tax, which equals detay.Genel when extra tax is zero.
            BulguEkle(grup, tur, "DETAY", "Belge detay bağlantısı",
                DenetimSeviye.Hata, belge.Tarih, belge.No, belge.BelgeNo, cariAdi,
                genel, stopajVeDigerKesintiler != 0 ? detaySubtotalKesintiSonra : detaySubtotalKdvli,
                "Kalem genel toplamı fatura başlığı ile uyuşmuyor. Başlık: " + genel.ToString("N2")
                + "  Kalem: " + detay.Genel.ToString("N2") + ekVergiNotu + "  (" + detay.Adet + " satır)",
                belge.BelgeId, 3, "FATURA", belge.Turu, iptal, ihrac, tevk);
        }

        // Net toplamı başlık ile detayın Net sütun toplamı karşılaştırılır
        decimal baslikNet = D(belge.Net);
        // For types 5 and 10 with non-zero withholding, a second try subtracts only GvStopaj, not
        // the type-2 deduction sum. Example: detail net 500 minus withholding 50 gives 450 for
        // comparison with a header net of 450.
        bool netUyumlu = TutarUyumlu(detay.Net, baslikNet);
        if (!netUyumlu && (belgeTuru == 5 || belgeTuru == 10) && stopaj != 0)
            netUyumlu = TutarUyumlu(detay.Net - stopaj, baslikNet);
        if (!netUyumlu)
        {
            uyari++;
            string ekNot = string.Empty;
            if ((belgeTuru == 5 || belgeTuru == 10) && stopaj != 0)
                ekNot = " Stopaj: " + stopaj.ToString("N2") + "  Kalem-stopaj: " + (detay.Net - stopaj).ToString("N2");
            BulguEkle(grup, tur, "DETAY", "Belge detay bağlantısı",
                DenetimSeviye.Uyari, belge.Tarih, belge.No, belge.BelgeNo, cariAdi,
                baslikNet, detay.Net, "Kalem net toplamı başlık net ile uyuşmuyor." + ekNot,
                belge.BelgeId, 3, "FATURA", belge.Turu, iptal, ihrac, tevk);
        }
    }

    /// <summary>
    /// Audits every selected customer-account voucher of one company. Findings go under the CARI
    /// group, one type entry per voucher type.
    /// </summary>
    private void CariFisleriniDenetle(AccountingAuditSnapshot erp, string sirket,
        DateTime bas, DateTime bit, HashSet<int> aylar, DenetimFiltre filtre)
    {
        Ilerle("Cari hesap fişleri okunuyor...");
        var fisler = erp.CariHareketFisleri
            .Where(f => f.SirketKodu == sirket && f.Tarih.HasValue && f.Tarih.Value >= bas && f.Tarih.Value <= bit)
            .Where(x => erp.Visible("CariHareketFisleri", x.ID))
            .Where(f => AyUygun(f.Tarih, aylar))
            .ToList();
        // Unless the filter includes cancelled records, only vouchers with a null or 0 Durumu
        // remain. The cancelled branch below is therefore reached only when that option is on.
        if (!filtre.IptalKayitlariniDaKontrolEt)
            fisler = fisler.Where(f => (f.Durumu ?? 0) == 0).ToList();

        // Movements are filtered only by company, module 2 and date range, not by visibility or
        // the month set.
        var hareketlerTam = erp.CariHareketleri
            .Where(h => h.SirketKodu == sirket && h.HareketModul == 2
                && h.Tarih.HasValue && h.Tarih.Value >= bas && h.Tarih.Value <= bit)
            .Select(h => new
            {
                h.HareketBelgeId,
                Tutar = h.Tutar,
                Borc = h.Borc,
                Alacak = h.Alacak,
                CariId = h.CariId
            })
            .ToList();

        // Entries are keyed by HareketBelgeId. The lookup below uses the voucher's ID, so the two
        // must match for a voucher to find its movements.
        var hareketIndex = new Dictionary<int, HareketOzet>();
        foreach (var h in hareketlerTam)
            HareketEkle(hareketIndex, h.HareketBelgeId, D(h.Tutar), D(h.Borc), D(h.Alacak), h.CariId, false);

        var grup = GrupAl("CARI", "Cari Hesap Fişleri");
        Ilerle("Cari hesap fişleri denetleniyor (" + fisler.Count + " kayıt)...");
        foreach (var f in fisler)
        {
            // Runs for every voucher, cancelled ones included, before any check.
            NotKaydet("CARI", f.ID, f.DenetimNotu);

            // When no name is returned, the label falls back to "Tür" plus the number. The type
            // key is "C" followed by the number.
            string turAdi = AccountingAuditNames.CariFisi_Turu_SozelGetir(f.Turu ?? 0);
            if (string.IsNullOrEmpty(turAdi)) turAdi = "Tür " + (f.Turu ?? 0);
            var tur = TurAl(grup, "C" + (f.Turu ?? 0), (f.Turu ?? 0) + " - " + turAdi, f.Turu);

            // Counters restart for each voucher.
            int hata = 0, uyari = 0;
            decimal fisTutari = D(f.Tutar);
            bool iptal = (f.Durumu ?? 0) != 0;
            var hareket = HareketGetir(hareketIndex, f.ID);
            string cariAdi = CariAdi(f.CariId);

            // A cancelled voucher is an error only if it still has movements. It is counted and
            // skipped, without raising CariBagli or calling KontrolSonuc.
            if (iptal)
            {
                if (hareket != null && hareket.Adet > 0)
                {
                    hata++;
                    BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata,
                        f.Tarih, f.No, f.BelgeNo, cariAdi, fisTutari, hareket.Tutar,
                        "İptal cari fişin hareketi duruyor.",
                        f.ID, 2, "CARI", f.Turu, true, false, false);
                }
                KayitSay(grup, tur, fisTutari, hata, uyari);
                continue;
            }

            tur.CariBagli++;
            if (hareket == null || hareket.Adet == 0)
            {
                hata++; tur.CariSorun++;
                BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata,
                    f.Tarih, f.No, f.BelgeNo, cariAdi, fisTutari, 0,
                    "Cari hesap fişinin cari hareketi yok.",
                    f.ID, 2, "CARI", f.Turu, false, false, false);
            }
            else
            {
                // When Tutar is 0, Borc plus Alacak is used instead. Example: Tutar 0, Borc 300,
                // Alacak 0 gives 300.
                decimal hareketTutari = hareket.Tutar != 0 ? hareket.Tutar : hareket.Borc + hareket.Alacak;
                // Types 6 and 16 are never treated as transfer vouchers.
                bool haricTur = f.Turu == 6 || f.Turu == 16;
                bool virmanFisi = !haricTur && VirmanIslemiMi(f.Turu, hareket);
                if (virmanFisi)
                {
                    // Transfer checks run in order: at least two movements, then debit/credit
                    // balance, then voucher amount. Only the first failure is reported.
                    if (hareket.Adet < 2)
                    {
                        hata++; tur.CariSorun++;
                        BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata,
                            f.Tarih, f.No, f.BelgeNo, cariAdi, fisTutari, hareket.Borc,
                            "Virman fişinde en az iki cari hareket beklenir. Kayıt: " + hareket.Adet,
                            f.ID, 2, "CARI", f.Turu, false, false, false);
                    }
                    else if (!TutarUyumlu(hareket.Borc, hareket.Alacak))
                    {
                        hata++; tur.CariSorun++;
                        BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata,
                            f.Tarih, f.No, f.BelgeNo, cariAdi, hareket.Borc, hareket.Alacak,
                            "Virman borç/alacak dengesi bozulmuş. Borç: " + hareket.Borc.ToString("N2")
                            + "  Alacak: " + hareket.Alacak.ToString("N2"),
                            f.ID, 2, "CARI", f.Turu, false, false, false);
                    }
                    else if (!VirmanFisTutarUyumlu(fisTutari, hareket))
                    {
                        hata++; tur.CariSorun++;
                        BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata,
                            f.Tarih, f.No, f.BelgeNo, cariAdi, fisTutari, hareket.Borc,
                            "Virman fiş tutarı borç/alacak tarafı ile uyuşmuyor. Fiş: " + fisTutari.ToString("N2")
                            + "  Borç: " + hareket.Borc.ToString("N2") + "  Alacak: " + hareket.Alacak.ToString("N2"),
                            f.ID, 2, "CARI", f.Turu, false, false, false);
                    }
                }
                else if (fisTutari > 0 && !TutarUyumlu(hareketTutari, fisTutari) && !TutarUyumlu(hareket.Borc + hareket.Alacak, fisTutari))
                {
                    hata++; tur.CariSorun++;
                    BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata,
                        f.Tarih, f.No, f.BelgeNo, cariAdi, fisTutari, hareketTutari,
                        "Cari hareket tutarı fiş tutarı ile uyuşmuyor.",
                        f.ID, 2, "CARI", f.Turu, false, false, false);
                }
            }

            // Passes the voucher's counts to KontrolSonuc before KayitSay adds the voucher amount
            // to the group and type.
            KontrolSonuc(tur, "CARI", "Cari hareket", true, hata, uyari);
            KayitSay(grup, tur, fisTutari, hata, uyari);
        }
    }
}
