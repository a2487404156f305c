/*
 * Audits bank vouchers for one company and date range. It loads the vouchers that pass the
 * filters, then sums their bank movement rows per voucher into summaries, commission totals and
 * lists of customer-linked rows. It also collects which bank movement ids have a customer-account
 * movement from the bank module. Each voucher is then checked against these lookups and its
 * findings and counters go into the "BANKA" group. Cancelled vouchers get only the
 * leftover-movement check.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingAudit;

public sealed partial class MuhasebeDenetimMotoru
{
    // ============================================================ BANKA FİŞLERİ
    private void BankaFisleriniDenetle(AccountingAuditSnapshot erp, string sirket, DateTime bas, DateTime bit, HashSet<int> aylar, DenetimFiltre filtre)
    {
        // Vouchers flagged as belonging to the invoice module are left out, and null counts as not
        // flagged. Both date bounds are inclusive.
        Ilerle("Banka fişleri okunuyor...");
        var baflar = erp.BankaFisleri.Where(f => f.SirketKodu == sirket && f.Tarih >= bas && f.Tarih <= bit && f.FaturaModulu != true)
            .Where(x=>erp.Visible("BankaFisleri",x.ID))
            .ToList();
        // The month filter runs after the query is materialized, because AyUygun is a local
        // method.
        baflar = baflar.Where(f => AyUygun(f.Tarih, aylar)).ToList();
        // By default only vouchers with Durumu 0 (null counts as 0) are kept, so the
        // cancelled-voucher branch below only runs when this option is on.
        if (!filtre.IptalKayitlariniDaKontrolEt)
            baflar = baflar.Where(f => f.Durumu.GetValueOrDefault() == 0).ToList();

        // Rows with no voucher id or a non-positive one are dropped here. So the later
        // `BankaFisId.Value` accesses never hit null.
        var kv = erp.BankaHareketleri.Where(h => h.SirketKodu == sirket && h.Tarih >= bas && h.Tarih <= bit && h.BankaFisId > 0)
                .Select(h => new { h.ID, h.BankaFisId, Tutar = D(h.Tutar), Borc = D(h.Borc), Alacak = D(h.Alacak), h.CariId, Virman = h.VirmanSatirHareketi == true, Komisyon = D(h.Komisyon) })
                .ToList();
        // These lookups are all keyed by voucher id and are filled in a single pass over the
        // movement rows.
        var hareketOzeti = new Dictionary<int, HareketOzet>();
        var virmanKomisyon = new Dictionary<int, decimal>();  // fiş bazlı toplam Eft/havale komisyonu (VirmanSatirHareketi=1)
        var fisKomisyon = new Dictionary<int, decimal>();      // fiş bazlı toplam komisyon gideri (virman OLMAYAN)
        var hareketCariBaglari = new Dictionary<int, List<int>>(); // banka fiş Id -> cari bağlı banka hareket Id'leri
        foreach (var h in kv)
        {
            HareketEkle(hareketOzeti, h.BankaFisId, h.Tutar, h.Borc, h.Alacak, h.CariId, h.Virman);
            // Commission goes to one of two totals by the row's transfer flag. This lets the
            // voucher check prefer non-transfer commission and fall back to the transfer total.
            var komisyon = D(h.Komisyon);
            if (komisyon != 0 && h.BankaFisId.HasValue)
            {
                var kaynak = h.Virman ? virmanKomisyon : fisKomisyon;
                kaynak.TryGetValue(h.BankaFisId.Value, out var mevcut);
                kaynak[h.BankaFisId.Value] = mevcut + komisyon;
            }
            // Only rows with a positive customer id are listed. The voucher loop later expects a
            // customer-account movement for each of them.
            if (h.CariId.GetValueOrDefault() > 0)
            {
                if (!hareketCariBaglari.TryGetValue(h.BankaFisId.Value, out var liste))
                    hareketCariBaglari[h.BankaFisId.Value] = liste = new List<int>();
                liste.Add(h.ID);
            }
        }
        // cari tarafında banka modülüne (7) ait hareketler
        var cariHareketRows = erp.CariHareketleri.Where(h => h.SirketKodu == sirket && h.HareketModul == 7 && h.Tarih >= bas && h.Tarih <= bit)
            .Select(h => new { h.HareketBelgeId, Tutar = D(h.Tutar), Borc = D(h.Borc), Alacak = D(h.Alacak) })
                .ToList();
        // Each customer-account movement of module 7 points back to a bank movement through
        // HareketBelgeId. This set is matched against the bank movement ids gathered above.
        var virmanCariIdleri = new HashSet<int>(cariHareketRows.Where(x => x.HareketBelgeId.HasValue).Select(x => x.HareketBelgeId!.Value));
        var virmanCariOzeti = new Dictionary<int, HareketOzet>();
        foreach (var h in cariHareketRows)
            HareketEkle(virmanCariOzeti, h.HareketBelgeId, h.Tutar, h.Borc, h.Alacak, null, false);

        // ---- GRUP I — BANKA FİŞLERİ
        var grp = GrupAl("BANKA", "Banka Fişleri");
        string bnk = "Banka fişleri denetleniyor ("; int bnkn = baflar.Count; Ilerle(bnk + bnkn + " kayıt)...");
        foreach (var b in baflar)
        {
            // The voucher's audit note is stored before any check, so cancelled vouchers keep
            // their note too.
            NotKaydet("BANKA", b.ID, b.DenetimNotu);
            var turSoz = AccountingAuditNames.BankaFisi_Turu_SozelGetir(b.Turu.GetValueOrDefault());
            // If no label exists for the type code, a generic one with the raw number is used,
            // e.g. "Tür 4". Types are grouped under keys like "B4".
            if (string.IsNullOrEmpty(turSoz)) turSoz = "Tür " + b.Turu.GetValueOrDefault();
            var tur = TurAl(grp, "B" + b.Turu.GetValueOrDefault(), b.Turu.GetValueOrDefault() + " - " + turSoz, b.Turu);
            int sor = 0, hata = 0; decimal toplam = D(b.Tutar);
            var oz = HareketGetir(hareketOzeti, b.ID);
            // A cancelled voucher is a problem only if it still has movement rows. It is counted
            // and then skipped, so no amount or customer checks run on it.
            if (b.Durumu.GetValueOrDefault() != 0)
            {
                // iptal banka fişi: hareketi kalmamalı
                if (oz != null && oz.Adet > 0)
                { sor++; BulguEkle(grp, tur, "BANKA", "Banka hareket", DenetimSeviye.Sorun, b.Tarih, b.No, b.BelgeNo, "", toplam, oz.Tutar, "İptal banka fişinin hareketi duruyor.", b.ID, 7, "BANKA", b.Turu, true, false, false); }
                KayitSay(grp, tur, toplam, sor, hata);
                continue;
            }
            // The non-transfer commission wins. The transfer total is used only when the first is
            // missing or zero.
            fisKomisyon.TryGetValue(b.ID, out var virmanKomisyonu);
            if (virmanKomisyonu == 0)
                virmanKomisyon.TryGetValue(b.ID, out virmanKomisyonu);
            int bsor = 0;
            if (oz == null || oz.Adet == 0)
            {
                bsor++;
                tur.BankaSorun++;
                BulguEkle(grp, tur, "BANKA", "Banka hareket", DenetimSeviye.Sorun, b.Tarih, b.No, b.BelgeNo, "", toplam, 0, "Banka fişinin banka hareket satırı yok.", b.ID, 7, "BANKA", b.Turu, false, false, false);
            }
            else
            {
                tur.BankaBagli++;
                // The rows' Tutar sum is used for comparison, or debit plus credit when that sum
                // is zero.
                var kendiyle = oz.Tutar != 0 ? oz.Tutar : oz.Borc + oz.Alacak;
                if (VirmanIslemiMi(b.Turu, oz))
                {
                    // A transfer needs at least two rows before debit and credit are compared,
                    // with the commission as allowed difference.
                    if (oz.Adet >= 2 && !TutarKomisyonlaUyumlu(oz.Borc, oz.Alacak, virmanKomisyonu))
                    {
                        bsor++;
                        tur.BankaSorun++;
                        BulguEkle(grp, tur, "BANKA", "Banka hareket", DenetimSeviye.Sorun, b.Tarih, b.No, b.BelgeNo, "", oz.Borc, oz.Alacak, "Virman fişinde borç-alacak dengesi bozulmuş. Borç: " + oz.Borc.ToString("N2") + "  Alacak: " + oz.Alacak.ToString("N2"), b.ID, 7, "BANKA", b.Turu, false, false, false);
                    }
                    else if (!VirmanFisTutarUyumlu(toplam, oz)
                        && !VirmanFisTutarUyumlu(toplam - virmanKomisyonu, oz)
                        && !VirmanFisTutarUyumlu(toplam + virmanKomisyonu, oz))
                    {
                        // Reached when the voucher amount matches no side even after adjusting for
                        // commission. For example, a 1000 voucher with 5 commission is tried as
                        // 1000, 995 and 1005.
                        bsor++;
                        tur.BankaSorun++;
                        BulguEkle(grp, tur, "BANKA", "Banka hareket", DenetimSeviye.Sorun, b.Tarih, b.No, b.BelgeNo, "", toplam, oz.Borc, "Virman fiş tutarı borç/alacak tarafı ile uyuşmuyor. Fiş: " + toplam.ToString("N2") + "  Borç: " + oz.Borc.ToString("N2") + "  Alacak: " + oz.Alacak.ToString("N2"), b.ID, 7, "BANKA", b.Turu, false, false, false);
                    }
                }
                else if (toplam > 0 && !TutarKomisyonlaUyumlu(kendiyle, toplam, virmanKomisyonu) && !TutarKomisyonlaUyumlu(oz.Borc + oz.Alacak, toplam, virmanKomisyonu))
                {
                    // Non-transfer vouchers with a zero or negative amount skip the amount check.
                    // Others fail only if both candidate sums miss the amount within the
                    // commission.
                    bsor++;
                    tur.BankaSorun++;
                    BulguEkle(grp, tur, "BANKA", "Banka hareket", DenetimSeviye.Sorun, b.Tarih, b.No, b.BelgeNo, "", toplam, kendiyle, "Banka hareket toplamı fiş tutarı ile uyuşmuyor.", b.ID, 7, "BANKA", b.Turu, false, false, false);
                }
            }
            // The bank-side result is recorded even when it is zero, so each voucher that reaches
            // here counts as checked.
            sor += bsor; KontrolSonuc(tur, "BANKA", "Banka hareket", true, bsor, 0);
            // cari bağı
            if (hareketCariBaglari.TryGetValue(b.ID, out var baglar) && baglar.Count > 0)
            {
                tur.CariBagli++;
                int csor = 0;
                foreach (var hid in baglar)
                {
                    // A linked row with a matching customer-account movement passes. Each
                    // unmatched row gives its own finding, but the type's customer problem counter
                    // goes up at most once per voucher.
                    if (virmanCariIdleri.Contains(hid)) continue;
                    csor++;
                    BulguEkle(grp, tur, "CARI", "Cari hareket", DenetimSeviye.Sorun, b.Tarih, b.No, b.BelgeNo, CariAdi(oz?.CariId), toplam, 0, "Cari bağlı banka satırının cari hareketi yok (hareket Id: " + hid + ").", b.ID, 7, "BANKA", b.Turu, false, false, false);
                }
                if (csor > 0) tur.CariSorun++;
                sor += csor; KontrolSonuc(tur, "CARI", "Cari hareket", true, csor, 0);
            }
            // Problem counts from the bank and customer checks both add into this voucher's total.
            KayitSay(grp, tur, toplam, sor, hata);
        }
    }
}
