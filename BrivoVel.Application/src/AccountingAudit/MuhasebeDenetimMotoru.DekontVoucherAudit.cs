/*
 * Audits the voucher records of one company over an inclusive date range. It first filters the
 * voucher headers, groups their line items by voucher id, and collects related current-account,
 * cash, bank and personnel movements into per-key summaries through HareketEkle. It then walks
 * each voucher. It checks that the voucher has lines, that its debit and credit totals agree in
 * TRY, and that every kind of line it contains has a matching movement summary. Each finding and
 * counter is recorded on a group and type bucket from GrupAl and TurAl.
 */
using System.Security.Cryptography;

namespace BrivoVel.Application.AccountingAudit;

public sealed partial class MuhasebeDenetimMotoru
{
    private void DekontFisleriniDenetle(AccountingAuditSnapshot erp, string sirket, DateTime bas, DateTime bit, HashSet<int> aylar, DenetimFiltre filtre)
    {
        Ilerle("Dekont fişleri okunuyor...");
        // Both date bounds are inclusive, and a header must also pass erp.Visible for the
        // "DekontFisleri" table.
        var dekontlar = erp.DekontFisleri.Where(f => f.SirketKodu == sirket && f.Tarih >= bas && f.Tarih <= bit && erp.Visible("DekontFisleri", f.Id)).ToList();
        dekontlar = dekontlar.Where(f => AyUygun(f.Tarih, aylar)).ToList();
        // Unless the filter asks to inspect cancelled records, only headers whose status is null
        // or 0 are kept.
        if (!filtre.IptalKayitlariniDaKontrolEt) dekontlar = dekontlar.Where(f => (f.Durumu ?? 0) == 0).ToList();

        // Lines are filtered by company and date only, not by visibility, month or status. Lines
        // of dropped headers stay in the dictionary but are never looked up.
        var dekontHareketHam = erp.DekontHareketleri
            .Where(d => d.SirketKodu == sirket && d.Tarih >= bas && d.Tarih <= bit)
            .Select(d => new { d.DekontId, d.KalemTuru, d.CariId, d.KasaId, d.BankaId, d.PersonelId, d.Tutar, d.Borc, d.Alacak, d.TryTutar, d.DovizKuru, d.MalzemeId })
            .ToList();
        var dekontSatirlar = new Dictionary<int, List<DekontSatirOzet>>();
        foreach (var d in dekontHareketHam)
        {
            // Lines with a null or non-positive DekontId cannot be tied to a header, so they are
            // skipped.
            if ((d.DekontId ?? 0) <= 0) continue;
            if (!dekontSatirlar.TryGetValue(d.DekontId!.Value, out var liste))
            {
                liste = new List<DekontSatirOzet>();
                dekontSatirlar[d.DekontId.Value] = liste;
            }
            liste.Add(new DekontSatirOzet { KalemTuru = d.KalemTuru, CariId = d.CariId, KasaId = d.KasaId, BankaId = d.BankaId, PersonelId = d.PersonelId, Borc = D(d.Borc), Alacak = D(d.Alacak), TryTutar = D(d.TryTutar), DovizKuru = D(d.DovizKuru) });
        }

        // Current-account movements are summarised under HareketBelgeId. They are later looked up
        // by the voucher Id, so a match depends on that field holding it.
        var cariHareketHam = erp.CariHareketleri
            .Where(h => h.SirketKodu == sirket && h.HareketModul == 38 && h.Tarih >= bas && h.Tarih <= bit)
            .Select(h => new { h.HareketBelgeId, h.Tutar, h.Borc, h.Alacak, h.CariId })
            .ToList();
        var cariHareketler = new Dictionary<int, HareketOzet>();
        foreach (var h in cariHareketHam) HareketEkle(cariHareketler, h.HareketBelgeId, D(h.Tutar), D(h.Borc), D(h.Alacak), h.CariId);

        var dogrudanBanka = erp.BankaHareketleri
            .Where(h => h.SirketKodu == sirket && h.HareketModul == 38 && h.Tarih >= bas && h.Tarih <= bit)
            .Select(h => new { h.HareketBelgeId, h.Tutar, h.Borc, h.Alacak })
            .ToList();
        var bankaHareketler3 = new Dictionary<int, HareketOzet>();
        foreach (var h in dogrudanBanka) HareketEkle(bankaHareketler3, h.HareketBelgeId, D(h.Tutar), D(h.Borc), D(h.Alacak));

        // Cash slips are keyed by their own DekontId. The amount is Toplam when non-zero,
        // otherwise Borc plus Alacak, e.g. Toplam 0, Borc 150, Alacak 0 gives 150.
        var kasaKaynakHam = erp.KasaFisleri
            .Where(h => h.SirketKodu == sirket && h.DekontId > 0 && h.Tarih >= bas && h.Tarih <= bit)
            .Select(h => new { h.DekontId, h.Toplam, h.Borc, h.Alacak })
            .ToList();
        var kasaHareketler = new Dictionary<int, HareketOzet>();
        foreach (var h in kasaKaynakHam)
            HareketEkle(kasaHareketler, h.DekontId, D(h.Toplam) != 0 ? D(h.Toplam) : D(h.Borc) + D(h.Alacak), D(h.Borc), D(h.Alacak));

        var personelHareketHam = erp.PersonelHareketleri
            .Where(h => h.SirketKodu == sirket && (h.HareketModul == 38 || (h.DekontId ?? 0) > 0) && h.Tarih >= bas && h.Tarih <= bit)
            .Select(h => new { h.HareketBelgeId, h.DekontId, h.Tutar, h.Borc, h.Alacak })
            .ToList();
        var personelHareketler = new Dictionary<int, HareketOzet>();
        foreach (var h in personelHareketHam)
        {
            // DekontId wins when positive; otherwise HareketBelgeId is used, falling back to 0
            // when it is null.
            var key = (h.DekontId ?? 0) > 0 ? h.DekontId!.Value : h.HareketBelgeId ?? 0;
            HareketEkle(personelHareketler, key, D(h.Tutar), D(h.Borc), D(h.Alacak));
        }

        var grup = GrupAl("DEKONT", "Dekont Fişleri");
        Ilerle($"Dekont fişleri denetleniyor ({dekontlar.Count} kayıt)...");
        foreach (var d in dekontlar)
        {
            NotKaydet("DEKONT", d.Id, d.DenetimNotu);
            // A null Turu is treated as 1. For example, Turu 3 gives the type key "D3" and the
            // label "3 - Tür 3", while Turu 1 gives "1 - Standart Dekont".
            var turAdi = (d.Turu ?? 1) == 1 ? "Standart Dekont" : $"Tür {(d.Turu ?? (short)1)}"; var tur = TurAl(grup, "D" + (d.Turu ?? (short)1), $"{(d.Turu ?? (short)1)} - {turAdi}", d.Turu); int hata = 0, uyari = 0; decimal tutar = D(d.Tutar); bool iptal = (d.Durumu ?? 0) != 0; int satirSayisi = dekontSatirlar.TryGetValue(d.Id, out var dSatirlar) ? dSatirlar.Count : 0;
            // Cancelled vouchers only reach this point when the filter includes them. They are
            // counted with their amount but get no checks.
            if (iptal) { KayitSay(grup, tur, tutar, hata, uyari); continue; }
            // A voucher without lines is an error, and every linkage check below is skipped for
            // it.
            if (satirSayisi == 0) { hata++; tur.DetaySorun++; BulguEkle(grup, tur, "DETAY", "Dekont kalemleri", DenetimSeviye.Hata, d.Tarih, d.No, d.BelgeNo, "", tutar, 0, "Dekont fişinin kalem satırı yok.", d.Id, 38, "DEKONT", d.Turu); }
            else
            {
                tur.DetayBagli++;
                decimal borcToplam = 0m, alacakToplam = 0m;
                foreach (var s in dSatirlar!)
                {
                    // The rate falls back to 1 when not positive. A positive TryTutar is used as
                    // is; otherwise (Borc + Alacak) * rate is used. Example: Borc 100, rate 30,
                    // TryTutar 0 gives 3000 on the debit side.
                    decimal kur = s.DovizKuru > 0 ? s.DovizKuru : 1m;
                    decimal sTl = s.TryTutar > 0 ? s.TryTutar : (s.Borc + s.Alacak) * kur;
                    // Any line whose Borc is not positive, including an all-zero line, is added to
                    // the credit total.
                    if (s.Borc > 0) borcToplam += sTl;
                    else alacakToplam += sTl;
                }
                if (!TutarUyumlu(borcToplam, alacakToplam)) { hata++; tur.DetaySorun++; BulguEkle(grup, tur, "DETAY", "Dekont kalemleri", DenetimSeviye.Hata, d.Tarih, d.No, d.BelgeNo, "", borcToplam, alacakToplam, $"Dekont borç-alacak toplamı TRY karşılığında eşit değil. Borç: {borcToplam:N2}  Alacak: {alacakToplam:N2}", d.Id, 38, "DEKONT", d.Turu); }
                int cariSatir = 0, kasaSatir = 0, bankaSatir = 0, personelSatir = 0;
                // A single line can count toward several categories, e.g. kind code 0 with a
                // positive BankaId counts as both a current-account line and a bank line.
                foreach (var s2 in dSatirlar)
                {
                    var turKod = s2.KalemTuru ?? -1;
                    if (turKod == 0 || (s2.CariId ?? 0) > 0) cariSatir++;
                    if (turKod == 1 || (s2.KasaId ?? 0) > 0) kasaSatir++;
                    if (turKod == 2 || (s2.BankaId ?? 0) > 0) bankaSatir++;
                    if (turKod == 6 || (s2.PersonelId ?? 0) > 0) personelSatir++;
                }
                if (cariSatir > 0)
                {
                    tur.CariBagli++;
                    // The check fails when no summary exists under this voucher Id or its Adet is
                    // 0. The result is recorded through KontrolSonuc either way.
                    var h = HareketGetir(cariHareketler, d.Id); int e = 0;
                    if (h is null || h.Adet == 0) { e++; tur.CariSorun++; BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata, d.Tarih, d.No, d.BelgeNo, "", tutar, 0, $"Cari kalemli dekontun cari hareketi yok. Cari satır: {cariSatir}", d.Id, 38, "DEKONT", d.Turu); }
                    hata += e; KontrolSonuc(tur, "CARI", "Cari hareket", true, e, 0);
                }
                if (kasaSatir > 0)
                {
                    tur.KasaBagli++;
                    // Uses the cash dictionary keyed by the slip's DekontId, unlike the
                    // current-account and bank lookups.
                    var h = HareketGetir(kasaHareketler, d.Id); int e = 0;
                    if (h is null || h.Adet == 0) { e++; tur.KasaSorun++; BulguEkle(grup, tur, "KASA", "Kasa hareket", DenetimSeviye.Hata, d.Tarih, d.No, d.BelgeNo, "", tutar, 0, $"Kasa kalemli dekontun kasa fişi yok. Kasa satır: {kasaSatir}", d.Id, 38, "DEKONT", d.Turu); }
                    hata += e; KontrolSonuc(tur, "KASA", "Kasa hareket", true, e, 0);
                }
                if (bankaSatir > 0)
                {
                    tur.BankaBagli++;
                    var h = HareketGetir(bankaHareketler3, d.Id); int e = 0;
                    if (h is null || h.Adet == 0) { e++; tur.BankaSorun++; BulguEkle(grup, tur, "BANKA", "Banka hareket", DenetimSeviye.Hata, d.Tarih, d.No, d.BelgeNo, "", tutar, 0, $"Banka kalemli dekontun banka hareketi yok. Banka satır: {bankaSatir}", d.Id, 38, "DEKONT", d.Turu); }
                    hata += e; KontrolSonuc(tur, "BANKA", "Banka hareket", true, e, 0);
                }
                if (personelSatir > 0)
                {
                    tur.PersonelBagli++;
                    var h = HareketGetir(personelHareketler, d.Id); int e = 0;
                    if (h is null || h.Adet == 0) { e++; tur.PersonelSorun++; BulguEkle(grup, tur, "PERSONEL", "Personel hareket", DenetimSeviye.Hata, d.Tarih, d.No, d.BelgeNo, "", tutar, 0, "Personel kalemli dekontun personel hareketi yok.", d.Id, 38, "DEKONT", d.Turu); }
                    hata += e; KontrolSonuc(tur, "PERSONEL", "Personel hareket", true, e, 0);
                }
            }
            // The line-presence check is recorded for every non-cancelled voucher, with 1 error
            // only when it had no lines.
            KontrolSonuc(tur, "DETAY", "Dekont kalemleri", true, satirSayisi == 0 ? 1 : 0, 0);
            // hata sums the balance error and each failed linkage; uyari is never raised here, so
            // it stays 0.
            KayitSay(grup, tur, tutar, hata, uyari);
        }
    }
}
