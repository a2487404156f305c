/*
 * Audits the sales and purchase invoices of one company over an inclusive date range and records
 * findings per invoice type. It first loads the invoices, then the account, bank, personnel and
 * cash records and the invoice lines for the same company and range, each summed into a
 * dictionary. Each invoice is then checked against its summaries, and every check reports its
 * error and warning counts through KontrolSonuc. Cancelled invoices get only a leftover-account
 * check and the line check. Every invoice's totals are closed with KayitSay.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.AccountingAudit
{
    /// <summary>
    /// Muhasebe denetimi.
    /// İptal = Durumu != 0 olarak doğrudan Durumu alanından okunur.
    /// </summary>
    public sealed partial class MuhasebeDenetimMotoru
    {
        /// <summary>
        /// Runs the whole invoice audit for one company. The invoice dates, and every related
        /// query's dates, must fall between bas and bit, inclusive at both ends. aylar narrows the
        /// invoices further by month, and filtre decides whether cancelled invoices are audited at
        /// all.
        /// </summary>
        private void FaturalariDenetle(AccountingAuditSnapshot erp, string sirket, DateTime bas, DateTime bit, HashSet<int> aylar, DenetimFiltre filtre)
        {
            Ilerle("Faturalar okunuyor...");
            // Keeps only headers of this company and range whose Turu is set and listed in
            // FaturaTurleri. Each kept header must also pass erp.Visible for the "Belgeler" table.
            var faturalar = erp.Belgeler
                .Where(b => b.SirketKodu == sirket
                         && b.Tarih >= bas && b.Tarih <= bit
                         && b.Turu != null && FaturaTurleri.Contains(b.Turu.Value))
                .Where(x => erp.Visible("Belgeler", x.BelgeId))
                .ToList();
            // The month filter is applied only to the invoices. The related records below are
            // still read for the whole bas–bit range.
            faturalar = faturalar.Where(b => AyUygun(b.Tarih, aylar)).ToList();
            // GetValueOrDefault turns a null Durumu into 0, so a header with no status counts as
            // active. When this flag is off, the cancelled branch further down is never reached.
            if (!filtre.IptalKayitlariniDaKontrolEt) faturalar = faturalar.Where(b => b.Durumu.GetValueOrDefault() == 0).ToList();

            Ilerle("Fatura hareketleri okunuyor...");
            // Account movements with HareketModul 3 in the range are projected to the fields the
            // checks need. They are summed per HareketBelgeId, and each invoice later finds its
            // own summary by its BelgeId.
            var cih = erp.CariHareketleri
                .Where(h => h.SirketKodu == sirket && h.HareketModul == 3 && h.Tarih >= bas && h.Tarih <= bit)
                .Select(h => new { HareketBelgeId = h.HareketBelgeId, h.Tutar, h.Borc, h.Alacak, h.CariId })
                .ToList();
            var cari = new Dictionary<int, HareketOzet>();
            foreach (var h in cih) HareketEkle(cari, h.HareketBelgeId, D(h.Tutar), D(h.Borc), D(h.Alacak), h.CariId, false);

            var bank = erp.BankaHareketleri.Where(h => h.SirketKodu == sirket && h.HareketModul == 3 && h.Tarih >= bas && h.Tarih <= bit)
                .Select(h => new { HareketBelgeId = h.HareketBelgeId, Id = h.ID, h.Tutar, h.Borc, h.Alacak })
                .ToList();
            // Bank movements are summed per HareketBelgeId, just like the account movements.
            var banka = new Dictionary<int, HareketOzet>();
            // Records every loaded bank movement ID, so an invoice whose BankaHareketId points at
            // one of them passes the link check even with no movement carrying its BelgeId.
            var bankaIdler = new Dictionary<int, bool>();
            foreach (var h in bank) { HareketEkle(banka, h.HareketBelgeId, D(h.Tutar), D(h.Borc), D(h.Alacak), null, false); bankaIdler[h.Id] = true; }

            var per = erp.PersonelHareketleri.Where(h => h.SirketKodu == sirket && h.HareketModul == 3 && h.Tarih >= bas && h.Tarih <= bit)
                .Select(h => new { HareketBelgeId = h.HareketBelgeId, Id = h.ID, h.Tutar, h.Borc, h.Alacak })
                .ToList();
            // Personnel movements are summed per HareketBelgeId. personelIdler plays the same role
            // for PersonelHareketId that bankaIdler plays for bank links.
            var personel = new Dictionary<int, HareketOzet>();
            var personelIdler = new Dictionary<int, bool>();
            foreach (var h in per) { HareketEkle(personel, h.HareketBelgeId, D(h.Tutar), D(h.Borc), D(h.Alacak), null, false); personelIdler[h.Id] = true; }

            // Cash slips are read with no HareketModul filter.
            var kasalar = erp.KasaFisleri.Where(h => h.SirketKodu == sirket && h.Tarih >= bas && h.Tarih <= bit)
                .Select(h => new { h.ID, h.Toplam, h.Borc, h.Alacak, h.CariId })
                .ToList();
            // The cash map is keyed by each slip's own ID, so it is searched with the invoice's
            // KasaHareketId, not with BelgeId.
            var kasa = new Dictionary<int, HareketOzet>();
            // The amount is Toplam, or Borc + Alacak when Toplam is zero. For example, Toplam 0,
            // Borc 150 and Alacak 0 give 150.
            foreach (var h in kasalar) HareketEkle(kasa, h.ID, D(h.Toplam) != 0m ? D(h.Toplam) : D(h.Borc) + D(h.Alacak), D(h.Borc), D(h.Alacak), h.CariId, false);

            Ilerle("Fatura kalemleri okunuyor...");
            // Invoice lines use the same company, range and type filter as the headers. Lines
            // whose AmbarFisAltSatiri is true are dropped, while null or false ones are kept.
            var kalemler = erp.BelgeDetaylari.Where(d => d.SirketKodu == sirket && d.Tarih >= bas && d.Tarih <= bit && d.Turu != null && FaturaTurleri.Contains(d.Turu.Value) && d.AmbarFisAltSatiri != true)
                .Select(d => new { d.BelgeId, d.Net, d.Kdv, d.GenelTutar, d.EkVergiTutari, d.TevfikatTutar, d.IhracKayitliKdv })
                .ToList();
            var detay = new Dictionary<int, DetayOzet>();
            foreach (var d in kalemler)
            {
                // Lines with no positive BelgeId cannot be tied to a header and are ignored.
                if (d.BelgeId == null || d.BelgeId <= 0) continue;
                // Creates the summary on the first line of each document, then adds up the line
                // count and every amount column.
                if (!detay.TryGetValue(d.BelgeId.Value, out var o)) { o = new DetayOzet(); detay[d.BelgeId.Value] = o; }
                o.Adet++; o.Net += D(d.Net); o.Kdv += D(d.Kdv); o.Genel += D(d.GenelTutar); o.EkVergi += D(d.EkVergiTutari); o.Tevkifat += D(d.TevfikatTutar); o.IhracKdv += D(d.IhracKayitliKdv);
            }

            // Every invoice goes into one of these two groups. Whatever is not a sales type lands
            // in the purchase group.
            var satisGrup = GrupAl("FATURA_SATIS", "Satış Faturaları");
            var alisGrup = GrupAl("FATURA_ALIS", "Alım Faturaları");

            Ilerle("Faturalar denetleniyor (" + faturalar.Count + " kayıt)...");
            foreach (var fatura in faturalar)
            {
                // The audit note is saved for every invoice, cancelled ones included, before any
                // check runs.
                NotKaydet("FATURA", fatura.BelgeId, fatura.DenetimNotu);

                var satis = fatura.Turu != null && SatisFaturaTurleri.Contains(fatura.Turu.Value);
                var grup = satis ? satisGrup : alisGrup;
                var turAd = AccountingAuditNames.Fatura_Turu_SozelGetir(fatura.Turu.GetValueOrDefault());
                // Falls back to a plain numbered label when the type has no name.
                if (string.IsNullOrEmpty(turAd)) turAd = "Tür " + fatura.Turu.GetValueOrDefault();
                // The type key is "F" plus the type number. Since headers without Turu were
                // filtered out, a null type does not reach this point.
                var tur = TurAl(grup, "F" + fatura.Turu.GetValueOrDefault(), fatura.Turu.GetValueOrDefault() + " - " + turAd, fatura.Turu != null ? (int?)fatura.Turu.Value : null);
                int hata = 0, uyari = 0;

                var genel = D(fatura.GenelToplam);
                var yuvarlama = D(fatura.YuvarlamaTutari);
                var idari = D(fatura.IhracKayitliKdv);
                var teskon = D(fatura.TevfikatTutar);
                // The account movement is expected to exclude the export-registered VAT. For
                // example, GenelToplam 1180 with IhracKayitliKdv 180 gives an expected 1000.
                var beklenenCari = genel - idari;

                var iptal = fatura.Durumu.GetValueOrDefault() != 0;
                var ytb = YtbIstisnaMi(fatura);
                var kdvMuaf = IstisnaKdvTutari(fatura);
                // An invoice counts as export-registered when it is flagged so, when it carries
                // that VAT, or when YtbIstisnaMi holds.
                var ihrac = (fatura.IhracKayitli == true || idari > 0m) || ytb;
                var tevkifat = teskon > 0m;
                // When this flag is set, the account check and the missing-account warning are
                // both skipped.
                var cariBagliYok = fatura.TuccarPlasiyerFaturasiCariEtkisiz == true;

                var cariAd = CariAdi(fatura.CariId);
                var cariOzet = HareketGetir(cari, fatura.BelgeId);
                var detayOzet = DetayGetir(detay, fatura.BelgeId);

                // These counters are raised for cancelled invoices too.
                if (ihrac) tur.IhracKayitliSayisi++;
                if (tevkifat) tur.TevkifatSayisi++;

                if (iptal)
                {
                    // A cancelled invoice that still has account movements is an error. Its bank,
                    // personnel and cash links are not checked.
                    if (cariOzet != null && cariOzet.Adet > 0)
                    {
                        hata++;
                        BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, cariOzet.Tutar, "İptal faturanın cari hareketi duruyor.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, true, ihrac, tevkifat);
                    }
                    // The line check is told the invoice is cancelled, and its counts go straight
                    // into the invoice totals.
                    DetayKontrol(grup, tur, fatura, detayOzet, genel, cariAd, iptal, ihrac, tevkifat, ref hata, ref uyari);
                    KayitSay(grup, tur, genel, hata, uyari);
                }
                else
                {
                    // Separate counters let DetaySorun count only invoices whose own line check
                    // found an error. DetayBagli counts only invoices that have line summaries.
                    int dHata = 0, dUyari = 0;
                    DetayKontrol(grup, tur, fatura, detayOzet, genel, cariAd, false, ihrac, tevkifat, ref dHata, ref dUyari);
                    hata += dHata; uyari += dUyari;
                    if (detayOzet != null) { tur.DetayBagli++; if (dHata > 0) tur.DetaySorun++; }
                    KontrolSonuc(tur, "DETAY", "Belge detay bağlantısı", true, dHata, dUyari);

                    int ihracHata = 0, ihracUyari = 0;
                    if (fatura.IhracKayitli == true)
                    {
                        // An invoice flagged as export with no export VAT but more than 0.05 of
                        // VAT is an error. The line sum is compared only when this error was not
                        // raised.
                        if (idari <= 0m && D(fatura.Kdv) > 0.05m) { ihracHata++; BulguEkle(grup, tur, "IHRAC", "İhraç kayıtlı KDV", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, idari, "İhraç kayıtlı işaretli fakat İhraç Kayıtlı KDV tutarı yok. Cari hareket KDV düşülmeden yazılmış olabilir.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, true, tevkifat); }
                        else if (detayOzet != null && !TutarUyumlu(detayOzet.IhracKdv, idari) && idari > 0m) { ihracUyari++; BulguEkle(grup, tur, "IHRAC", "İhraç kayıtlı KDV", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, idari, detayOzet.IhracKdv, "Başlık İhraç Kayıtlı KDV ile kalem toplamı uyuşmuyor. Başlık: " + idari.ToString("N2") + "  Kalem: " + detayOzet.IhracKdv.ToString("N2"), fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, true, tevkifat); }
                        // Belge KDV'siyle İhraç Kayıtlı KDV karşılaştırması.
                        if (D(fatura.Kdv) > 0m && idari > 0m && !TutarUyumlu(D(fatura.Kdv), idari)) { ihracUyari++; BulguEkle(grup, tur, "IHRAC", "İhraç kayıtlı KDV", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, D(fatura.Kdv), idari, "Belge KDV'si ile İhraç Kayıtlı KDV farklı. KDV: " + D(fatura.Kdv).ToString("N2") + "  İhraç KDV: " + idari.ToString("N2"), fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, true, tevkifat); }
                    }
                    else if (idari > 0.05m) { ihracUyari++; BulguEkle(grup, tur, "IHRAC", "İhraç kayıtlı KDV", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, idari, "İhraç Kayıtlı işareti kapalı fakat İhraç Kayıtlı KDV tutarı dolu.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, true, tevkifat); }
                    hata += ihracHata; uyari += ihracUyari;
                    // The export check counts as applicable whenever ihrac is true, even when the
                    // IhracKayitli flag itself is off.
                    KontrolSonuc(tur, "IHRAC", "İhraç kayıtlı", ihrac, ihracHata, ihracUyari);

                    int tevHata = 0, tevUyari = 0;
                    if (tevkifat)
                    {
                        // Only a mismatch between the header and the line withholding is reported,
                        // and only as a warning. It needs line summaries to exist.
                        if (detayOzet != null && !TutarUyumlu(detayOzet.Tevkifat, teskon)) { tevUyari++; BulguEkle(grup, tur, "TEVKIFAT", "Tevkifat", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, teskon, detayOzet.Tevkifat, "Başlık tevkifatı ile kalem tevkifat toplamı uyuşmuyor. Başlık: " + teskon.ToString("N2") + "  Kalem: " + detayOzet.Tevkifat.ToString("N2"), fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, true); }
                    }
                    hata += tevHata; uyari += tevUyari;
                    KontrolSonuc(tur, "TEVKIFAT", "Tevkifat", tevkifat, tevHata, tevUyari);

                    int cHata = 0, cUyari = 0;
                    // The account check applies only with a positive CariId and without the
                    // no-account-effect flag.
                    bool cariKontrol = fatura.CariId != null && fatura.CariId > 0 && !cariBagliYok;
                    if (cariKontrol)
                    {
                        tur.CariBagli++;
                        if (cariOzet == null || cariOzet.Adet == 0)
                        {
                            cHata++; tur.CariSorun++;
                            BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, beklenenCari, 0m, "Cari bağlı faturanın cari hareketi yok. Beklenen tutar: " + beklenenCari.ToString("N2") + (ihrac ? " (İhraç kayıtlı KDV düşülmüş)" : ""), fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat);
                        }
                        else
                        {
                            // When the summed Tutar is zero, Borc + Alacak stands in for it.
                            var cariTutar = cariOzet.Tutar != 0m ? cariOzet.Tutar : cariOzet.Borc + cariOzet.Alacak;
                            // TutarFarkAciklanir gets the rounding amount and the exempt VAT, so
                            // differences they can explain are not reported.
                            if (!TutarFarkAciklanir(beklenenCari, cariTutar, yuvarlama, kdvMuaf))
                            { cHata++; tur.CariSorun++; BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, beklenenCari, cariTutar, "Cari hareket tutarı belge ile uyuşmuyor. Belge (KDV/ihraç/YTB düşülmüş): " + beklenenCari.ToString("N2") + "  Cari: " + cariTutar.ToString("N2") + (idari > 0m ? "  İhraç KDV: " + idari.ToString("N2") : "") + (ytb ? "  YTB/istisna KDV: " + kdvMuaf.ToString("N2") : ""), fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat); }
                            else
                            {
                                bool satisYonu = SatisYonu(fatura.Turu);
                                // The direction check runs only when exactly one movement exists
                                // and the amounts already match. A sale with an expected 1000,
                                // Borc 0 and Alacak 1000 passes the amount check, but 0 + 0.05 <
                                // 1000, so it warns.
                                if (satisYonu && cariOzet.Adet == 1 && !TutarYuvarlamaIleUyumlu(cariOzet.Borc, beklenenCari, yuvarlama) && cariOzet.Borc + 0.05m < beklenenCari) { cUyari++; BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, beklenenCari, cariOzet.Borc, "Satış/iade yönünde borç beklenirdi. Borç: " + cariOzet.Borc.ToString("N2"), fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat); }
                                else if (!satisYonu && cariOzet.Adet == 1 && !TutarYuvarlamaIleUyumlu(cariOzet.Alacak, beklenenCari, yuvarlama) && cariOzet.Alacak + 0.05m < beklenenCari) { cUyari++; BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, beklenenCari, cariOzet.Alacak, "Alış yönünde alacak beklenirdi. Alacak: " + cariOzet.Alacak.ToString("N2"), fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat); }
                            }
                        }
                    }
                    else if (!cariBagliYok && (fatura.CariId == null || fatura.CariId <= 0) && genel > 0.05m)
                    {
                        cUyari++; BulguEkle(grup, tur, "CARI", "Cari hareket", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, "", genel, 0m, "Faturada cari hesap seçilmemiş.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat);
                    }
                    hata += cHata; uyari += cUyari;
                    // A missing-account warning makes the check count as applicable even though
                    // cariKontrol is false.
                    KontrolSonuc(tur, "CARI", "Cari hareket", (cariKontrol || cUyari > 0), cHata, cUyari);

                    int bHata = 0, bUyari = 0;
                    // A bank link can come from the Banka flag, a positive BankaId or a positive
                    // BankaHareketId.
                    bool bankaKontrol = fatura.Banka == true || (fatura.BankaId != null && fatura.BankaId > 0) || (fatura.BankaHareketId != null && fatura.BankaHareketId > 0);
                    if (bankaKontrol)
                    {
                        tur.BankaBagli++;
                        var bankaOzet = HareketGetir(banka, fatura.BelgeId);
                        var ref_bankaIdVar = fatura.BankaHareketId != null && fatura.BankaHareketId > 0 && bankaIdler.ContainsKey(fatura.BankaHareketId.Value);
                        // It is an error only when no movement carries this BelgeId and
                        // BankaHareketId matches no loaded movement.
                        if ((bankaOzet == null || bankaOzet.Adet == 0) && !ref_bankaIdVar)
                        {
                            bHata++; tur.BankaSorun++;
                            BulguEkle(grup, tur, "BANKA", "Banka hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, 0m, "Banka bağlantılı faturanın banka hareketi yok.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat);
                        }
                        else
                        {
                            decimal bankaTutar = bankaOzet != null ? (bankaOzet.Tutar != 0m ? bankaOzet.Tutar : bankaOzet.Borc + bankaOzet.Alacak) : 0m;
                            // The amount is compared with the gross total, not the expected
                            // account amount, and only when a summary exists. A link through
                            // BankaHareketId alone is accepted without any amount check.
                            if (bankaOzet != null && !TutarYuvarlamaIleUyumlu(bankaTutar, genel, yuvarlama)) { bHata++; tur.BankaSorun++; BulguEkle(grup, tur, "BANKA", "Banka hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, bankaTutar, "Banka hareket tutarı fatura genel toplamı ile uyuşmuyor.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat); }
                        }
                    }
                    hata += bHata; uyari += bUyari;
                    KontrolSonuc(tur, "BANKA", "Banka hareket", bankaKontrol, bHata, bUyari);

                    int pHata = 0, pUyari = 0;
                    // Personnel links are found and checked the same way as bank links, against
                    // the gross total.
                    bool personelKontrol = fatura.Personel == true || (fatura.PersonelId != null && fatura.PersonelId > 0) || (fatura.PersonelHareketId != null && fatura.PersonelHareketId > 0);
                    if (personelKontrol)
                    {
                        tur.PersonelBagli++;
                        var personelOzet = HareketGetir(personel, fatura.BelgeId);
                        var ref_personelIdVar = fatura.PersonelHareketId != null && fatura.PersonelHareketId > 0 && personelIdler.ContainsKey(fatura.PersonelHareketId.Value);
                        if ((personelOzet == null || personelOzet.Adet == 0) && !ref_personelIdVar)
                        {
                            pHata++; tur.PersonelSorun++;
                            BulguEkle(grup, tur, "PERSONEL", "Personel hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, 0m, "Personel bağlantılı faturanın personel hareketi yok.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat);
                        }
                        else if (personelOzet != null)
                        {
                            var personelTutar = personelOzet.Tutar != 0m ? personelOzet.Tutar : personelOzet.Borc + personelOzet.Alacak;
                            if (!TutarYuvarlamaIleUyumlu(personelTutar, genel, yuvarlama)) { pHata++; tur.PersonelSorun++; BulguEkle(grup, tur, "PERSONEL", "Personel hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, personelTutar, "Personel hareket tutarı fatura genel toplamı ile uyuşmuyor.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat); }
                        }
                    }
                    hata += pHata; uyari += pUyari;
                    KontrolSonuc(tur, "PERSONEL", "Personel hareket", personelKontrol, pHata, pUyari);

                    int kHata = 0, kUyari = 0;
                    // The cash check applies when the Pesin flag is set, or KasaHareketId or
                    // PesinKasaId is positive.
                    bool pesin = fatura.Pesin == true || (fatura.KasaHareketId != null && fatura.KasaHareketId > 0) || (fatura.PesinKasaId != null && fatura.PesinKasaId > 0);
                    if (pesin)
                    {
                        tur.KasaBagli++;
                        // The slip is looked up only through KasaHareketId. An invoice linked only
                        // by the flag or PesinKasaId therefore always gets the missing-slip error.
                        var kasaOzet = fatura.KasaHareketId != null && fatura.KasaHareketId > 0 ? HareketGetir(kasa, fatura.KasaHareketId.Value) : null;
                        if (kasaOzet == null)
                        {
                            kHata++; tur.KasaSorun++;
                            BulguEkle(grup, tur, "KASA", "Kasa (peşin) hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, 0m, "Peşin/kapalı faturanın kasa fişi yok.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat);
                        }
                        else if (!TutarYuvarlamaIleUyumlu(kasaOzet.Tutar, genel, yuvarlama) && !TutarYuvarlamaIleUyumlu(kasaOzet.Tutar, beklenenCari, yuvarlama)) { kHata++; tur.KasaSorun++; BulguEkle(grup, tur, "KASA", "Kasa (peşin) hareket", DenetimSeviye.Hata, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, kasaOzet.Tutar, "Peşin kasa fişi tutarı fatura ile uyuşmuyor.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat); }
                    }
                    hata += kHata; uyari += kUyari;
                    KontrolSonuc(tur, "KASA", "Kasa (peşin)", pesin, kHata, kUyari);

                    // The card and POS warnings go straight into the invoice's warning count and
                    // do not report through KontrolSonuc.
                    if (fatura.PesinKart == true && (fatura.PesinKartHarcamaId == null || fatura.PesinKartHarcamaId <= 0)) { uyari++; BulguEkle(grup, tur, "KART", "Kredi kartı", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, 0m, "Peşin kredi kartı işaretli fakat harcama kaydı bağlı değil.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat); }
                    if (fatura.PesinVisaPos == true && (fatura.PesinPosFisId == null || fatura.PesinPosFisId <= 0)) { uyari++; BulguEkle(grup, tur, "POS", "POS tahsilatı", DenetimSeviye.Uyari, fatura.Tarih, fatura.No, fatura.BelgeNo, cariAd, genel, 0m, "POS ile peşin işaretli fakat POS fişi bağlı değil.", fatura.BelgeId, 3, "FATURA", fatura.Turu != null ? (int?)fatura.Turu.Value : null, false, ihrac, tevkifat); }

                    // Closes the invoice with its gross total and the summed error and warning
                    // counts from every check above.
                    KayitSay(grup, tur, genel, hata, uyari);
                }
            }
        }
    }
}
