/*
 * Audits one company's cash vouchers in a date window against the current-account and bank
 * movements posted from the cash module. Vouchers are filtered by company, date, visibility and
 * month set, and cancelled ones are dropped unless the filter asks to check them. Movements are
 * summarised per HareketBelgeId, and each voucher looks up its summary by its own ID. Each voucher
 * is then grouped under a per-type entry, gets its linked-movement and cash-card checks, and has
 * its problem and warning counts tallied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using KasaFisi = BrivoVel.Application.AccountingControl.KasaFisi;

namespace BrivoVel.Application.AccountingAudit
{
    public sealed partial class MuhasebeDenetimMotoru
    {
        private void KasaFisleriniDenetle(AccountingAuditSnapshot erp, string sirket, DateTime bas, DateTime bit, HashSet<int> aylar, DenetimFiltre filtre)
        {
            Ilerle("Kasa fişleri okunuyor...");

            List<KasaFisi> fisler = erp.KasaFisleri
                .Where(f => f.SirketKodu == sirket && f.Tarih.HasValue && f.Tarih.Value >= bas && f.Tarih.Value <= bit)
                .Where(x => erp.Visible("KasaFisleri", x.ID)).ToList();

            // The month set narrows the date-range result further through AyUygun.
            fisler = fisler.Where(f => AyUygun(f.Tarih, aylar)).ToList();

            // With the flag off, only vouchers whose Durumu is null or 0 are kept, so the
            // cancelled branch below runs only when the flag is on.
            if (!filtre.IptalKayitlariniDaKontrolEt)
                fisler = fisler.Where(f => (f.Durumu ?? 0) == 0).ToList();

            // Movements use the same company and date window as the vouchers, limited to the cash
            // module. A movement dated outside the window is not found even when its voucher is
            // inside it.
            var cHareketler = erp.CariHareketleri
                .Where(h => h.SirketKodu == sirket && (h.HareketModul ?? 0) == (short)CariBankaHareketModul.Kasa && h.Tarih.HasValue && h.Tarih.Value >= bas && h.Tarih.Value <= bit)
                .Select(h => new { h.HareketBelgeId, h.Tutar, h.Borc, h.Alacak, h.CariId }).ToList();

            // Summaries are keyed by HareketBelgeId, which the loop matches against the voucher
            // ID.
            var cari = new Dictionary<int, HareketOzet>();
            foreach (var h in cHareketler)
                HareketEkle(cari, h.HareketBelgeId, D(h.Tutar), D(h.Borc), D(h.Alacak), h.CariId, false);

            var bHareketler = erp.BankaHareketleri
                .Where(h => h.SirketKodu == sirket && (h.HareketModul ?? 0) == (short)CariBankaHareketModul.Kasa && h.Tarih.HasValue && h.Tarih.Value >= bas && h.Tarih.Value <= bit)
                .Select(h => new { h.HareketBelgeId, h.Tutar, h.Borc, h.Alacak }).ToList();

            // The bank summaries are built the same way but carry no current-account id.
            var banka = new Dictionary<int, HareketOzet>();
            foreach (var h in bHareketler)
                HareketEkle(banka, h.HareketBelgeId, D(h.Tutar), D(h.Borc), D(h.Alacak), null, false);

            DenetimGrupOzet grup = GrupAl("KASA", "Kasa Fişleri");
            Ilerle("Kasa fişleri denetleniyor (" + fisler.Count + " kayıt)...");

            foreach (KasaFisi f in fisler)
            {
                NotKaydet("KASA", f.ID, f.DenetimNotu);
                string tur = AccountingAuditNames.KasaFisi_Turu_SozelGetir(f.Turu ?? 0);
                if (string.IsNullOrEmpty(tur)) tur = "Tür " + (f.Turu ?? 0).ToString();

                // A voucher with no type is grouped under key "K0" but passes null as its type
                // value.
                DenetimTurOzet t = TurAl(grup, "K" + (f.Turu ?? 0).ToString(), (f.Turu ?? 0).ToString() + " - " + tur, f.Turu.HasValue ? (int?)f.Turu.Value : null);
                // r counts Sorun findings and s counts Dikkat findings, and both are handed to
                // KayitSay.
                int r = 0, s = 0;
                // Falls back to debit plus credit when Toplam is zero, e.g. Toplam 0, Borc 150,
                // Alacak 0 gives 150.
                decimal tutar = D(f.Toplam) != 0 ? D(f.Toplam) : D(f.Borc) + D(f.Alacak);
                bool iptal = (f.Durumu ?? 0) != 0;
                string cariAdi = CariAdi(f.CariId);
                // Only types 1 and 2 with a positive CariId need a current-account movement, and
                // only types 70 and 71 with a bank account need a bank movement.
                bool cariBagli = (f.Turu == 1 || f.Turu == 2) && (f.CariId ?? 0) > 0;
                bool bankaBagli = (f.Turu == 70 || f.Turu == 71) && (f.BankaHesapId ?? 0) > 0;

                // For a cancelled voucher, the only finding is a current-account movement that
                // still exists. The voucher is counted and all other checks are skipped.
                if (iptal)
                {
                    HareketOzet h = HareketGetir(cari, f.ID);
                    if (h != null && h.Adet > 0) { r++; BulguEkle(grup, t, "CARI", "Cari hareket", DenetimSeviye.Sorun, f.Tarih, f.No, f.BelgeNo, cariAdi, tutar, h.Tutar, "İptal kasa fişinin cari hareketi duruyor.", f.ID, (int)CariBankaHareketModul.Kasa, "KASA", f.Turu.HasValue ? (int?)f.Turu.Value : null, true, false, false); }
                    KayitSay(grup, t, tutar, r, s);
                    continue;
                }

                if (cariBagli)
                {
                    t.CariBagli++;
                    HareketOzet h = HareketGetir(cari, f.ID);
                    int kr = 0, ks = 0;
                    if (h == null || h.Adet == 0)
                    {
                        kr++; t.CariSorun++; BulguEkle(grup, t, "CARI", "Cari hareket", DenetimSeviye.Sorun, f.Tarih, f.No, f.BelgeNo, cariAdi, tutar, 0m, "Cari bağlı kasa fişinin cari hareketi yok.", f.ID, (int)CariBankaHareketModul.Kasa, "KASA", f.Turu.HasValue ? (int?)f.Turu.Value : null, false, false, false);
                    }
                    else
                    {
                        // Uses the same fallback as the voucher amount, so the two totals compare
                        // like with like.
                        decimal ht = h.Tutar != 0 ? h.Tutar : h.Borc + h.Alacak;
                        if (!TutarUyumlu(ht, tutar)) { kr++; t.CariSorun++; BulguEkle(grup, t, "CARI", "Cari hareket", DenetimSeviye.Sorun, f.Tarih, f.No, f.BelgeNo, cariAdi, tutar, ht, "Kasa fişi ile cari hareket tutarı uyuşmuyor.", f.ID, (int)CariBankaHareketModul.Kasa, "KASA", f.Turu.HasValue ? (int?)f.Turu.Value : null, false, false, false); }
                    }
                    r += kr; s += ks;
                    KontrolSonuc(t, "CARI", "Cari hareket", true, kr, ks);
                }
                else if ((f.Turu == 1 || f.Turu == 2) && (f.CariId ?? 0) <= 0)
                {
                    // Types 1 and 2 without a current account only get a warning, and no check
                    // result is recorded for them.
                    s++; BulguEkle(grup, t, "CARI", "Cari hareket", DenetimSeviye.Dikkat, f.Tarih, f.No, f.BelgeNo, "", tutar, 0m, "Tahsilat/ödeme fişinde cari seçilmemiş.", f.ID, (int)CariBankaHareketModul.Kasa, "KASA", f.Turu.HasValue ? (int?)f.Turu.Value : null, false, false, false);
                }

                if (bankaBagli)
                {
                    t.BankaBagli++;
                    HareketOzet h = HareketGetir(banka, f.ID);
                    int kr = 0;
                    // Only a missing bank movement is reported; bank amounts are not compared.
                    if (h == null || h.Adet == 0)
                    {
                        kr++; t.BankaSorun++; BulguEkle(grup, t, "BANKA", "Banka hareket", DenetimSeviye.Sorun, f.Tarih, f.No, f.BelgeNo, cariAdi, tutar, 0m, "Banka bağlı kasa fişinin banka hareketi yok.", f.ID, (int)CariBankaHareketModul.Kasa, "KASA", f.Turu.HasValue ? (int?)f.Turu.Value : null, false, false, false);
                    }
                    r += kr;
                    KontrolSonuc(t, "BANKA", "Banka hareket", true, kr, 0);
                }

                // A missing cash card is a warning for every type except 91.
                if ((f.KasaId ?? 0) <= 0 && f.Turu != 91)
                {
                    s++; BulguEkle(grup, t, "KASA", "Kasa kartı", DenetimSeviye.Dikkat, f.Tarih, f.No, f.BelgeNo, cariAdi, tutar, 0m, "Kasa fişinde kasa kartı seçilmemiş.", f.ID, (int)CariBankaHareketModul.Kasa, "KASA", f.Turu.HasValue ? (int?)f.Turu.Value : null, false, false, false);
                }

                // Every non-cancelled voucher is tallied here once with its amount and its counts.
                KayitSay(grup, t, tutar, r, s);
            }
        }
    }
}
