/*
 * Computes, for an end date `bitis`, the cheque and promissory-note balances and the per-warehouse
 * stock values for the pre-accounting balance. Customer items have their status at `bitis` rebuilt
 * from movement history and are routed into three collectors by that status. `CekSenetTopla`
 * instead sums customer or debt items into a single collector by their current `Durumu`. Every
 * cheque or note amount passes through `CekSenetTutarEkle`, which adds it both to a
 * `KalemDovizToplayici` and to the `dovizDetay` list. Stock values come from
 * `FinancialStockValuation.LastPurchase` and yield one `AltKalem` per warehouse code.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.PreAccounting
{
    public static partial class OnMuhasebeBilancoServisi
    {

        /// <summary>
        /// The `cek` flag picks `Cekler` or `Senetler` and the matching three module labels.
        /// Candidates are company items with `Tur` 1 and an entry date that is null or before
        /// `bitis`. Items whose current `Durumu` is 0, 2, 3 or 6 pass whatever their exit date. Any
        /// other status passes only when the exit date is null or on or after `bitis`.
        /// </summary>
        private static void MusteriCekSenetTopla(BalanceSnapshot erp, DateTime bitis, OnMuhasebeBilancoKurlar kurlar, KalemDovizToplayici portfoyHedef, KalemDovizToplayici tahsileHedef, KalemDovizToplayici teminatHedef, List<DovizDetaySatir> dovizDetay, bool cek, int gizliBelgeFiltre)
        {
            const string portfoyModul = "Müşteri Çekleri";
            const string tahsileModul = "Tahsildeki Çekler";
            const string teminatModul = "Teminattaki Çekler";
            const string portfoyModulSenet = "Müşteri Senetleri";
            const string tahsileModulSenet = "Tahsildeki Senetler";
            const string teminatModulSenet = "Teminattaki Senetler";

            List<int> adayIds;
            string modulPortfoy;
            string modulTahsile;
            string modulTeminat;

            if (cek)
            {
                modulPortfoy = portfoyModul;
                modulTahsile = tahsileModul;
                modulTeminat = teminatModul;
                adayIds = GizliBelgeFiltrele(erp.Cekler, gizliBelgeFiltre, x => x.GizliBelge)
                    .Where(k => k.SirketKodu == erp.Company
                        && k.Tur == 1
                        && (k.SabitGirisTarihi == null || k.SabitGirisTarihi < bitis)
                        && (k.Durumu == 0 || k.Durumu == 2 || k.Durumu == 3 || k.Durumu == 6 || k.SabitCikisTarihi == null || k.SabitCikisTarihi >= bitis))
                    .Select(k => k.Id)
                    .ToList();
            }
            else
            {
                modulPortfoy = portfoyModulSenet;
                modulTahsile = tahsileModulSenet;
                modulTeminat = teminatModulSenet;
                adayIds = GizliBelgeFiltrele(erp.Senetler, gizliBelgeFiltre, x => x.GizliBelge)
                    .Where(k => k.SirketKodu == erp.Company
                        && k.Tur == 1
                        && (k.SabitGirisTarihi == null || k.SabitGirisTarihi < bitis)
                        && (k.Durumu == 0 || k.Durumu == 2 || k.Durumu == 3 || k.Durumu == 6 || k.SabitCikisTarihi == null || k.SabitCikisTarihi >= bitis))
                    .Select(k => k.Id)
                    .ToList();
            }

            // Returning here skips both movement queries when no item qualifies.
            if (adayIds.Count == 0)
                return;

            // Only movements dated before `bitis` and flagged for the same kind (cheque or note)
            // count. For each item, the stored `SonrakiDurumu` comes from the latest movement,
            // with equal dates broken by the higher `Id`. For example, two movements on the same
            // date with `Id` 10 and 12 keep the state set by 12.
            var kv = erp.CekSenetHareketleri
                .Where(h => h.CekSenetId != null && adayIds.Contains(h.CekSenetId.Value) && h.Tarih < bitis && (cek ? h.Cek == true : h.Senet == true));
            var hareketGruplari = kv
                .Select(h => new { h.CekSenetId, h.Tarih, h.SonrakiDurumu, h.Id })
                .ToList()
                .GroupBy(h => (int)h.CekSenetId!)
                .ToDictionary(g => g.Key, g => new CekSenetHareketOzet
                {
                    SonrakiDurumu = g.OrderByDescending(x => x.Tarih)
                        .ThenByDescending(x => x.Id)
                        .First().SonrakiDurumu
                });

            // This query has no date limit, so each item's earliest movement date is kept. That
            // date serves as the entry date when `SabitGirisTarihi` is null.
            var pk = erp.CekSenetHareketleri
                .Where(h => h.CekSenetId != null && adayIds.Contains(h.CekSenetId.Value) && (cek ? h.Cek == true : h.Senet == true));
            var portfoyGirisTarihleri = pk
                .Select(h => new { h.CekSenetId, h.Tarih })
                .ToList()
                .GroupBy(h => (int)h.CekSenetId!)
            .ToDictionary(g => g.Key, g => g.Min(x => x.Tarih));

            if (cek)
            {
                foreach (var k in erp.Cekler.Where(x => adayIds.Contains(x.Id)))
                {
                    // An item is skipped when it has no entry date before `bitis` or its status at
                    // that date is not 0, 2, 3 or 6.
                    if (!MusteriCekSenetDurumAl(k.Id, k.SabitGirisTarihi, k.Durumu, bitis, hareketGruplari, portfoyGirisTarihleri, out var durumTarihte))
                        continue;

                    MusteriCekSenetDurumaGoreEkle(erp, bitis, kurlar, portfoyHedef, tahsileHedef, teminatHedef, dovizDetay, modulPortfoy, modulTahsile, modulTeminat, durumTarihte, k.No, k.BorcluAdi, k.DovizTuru, k.DovizTutari, k.Tutar, k.DovizKuru);
                }
            }
            else
            {
                foreach (var k in erp.Senetler.Where(x => adayIds.Contains(x.Id)))
                {
                    if (!MusteriCekSenetDurumAl(k.Id, k.SabitGirisTarihi, k.Durumu, bitis, hareketGruplari, portfoyGirisTarihleri, out var durumTarihte))
                        continue;

                    MusteriCekSenetDurumaGoreEkle(erp, bitis, kurlar, portfoyHedef, tahsileHedef, teminatHedef, dovizDetay, modulPortfoy, modulTahsile, modulTeminat, durumTarihte, k.No, k.BorcluAdi, k.DovizTuru, k.DovizTutari, k.Tutar, k.DovizKuru);
                }
            }
        }

        /// <summary>
        /// Status 0 goes to `portfoyHedef`, 3 and 6 to `tahsileHedef`, and 2 to `teminatHedef`,
        /// each with its own module label. Any other value adds nothing.
        /// </summary>
        private static void MusteriCekSenetDurumaGoreEkle(BalanceSnapshot erp, DateTime bitis, OnMuhasebeBilancoKurlar kurlar, KalemDovizToplayici portfoyHedef, KalemDovizToplayici tahsileHedef, KalemDovizToplayici teminatHedef, List<DovizDetaySatir> dovizDetay, string portfoyModul, string tahsileModul, string teminatModul, short? durum, string? no, string? borcluAdi, int? dovizTuru, decimal? dovizTutari, decimal? tutar, decimal? dovizKuru)
        {
            if (durum == 0)
                CekSenetTutarEkle(erp, bitis, kurlar, portfoyHedef, dovizDetay, portfoyModul, no, borcluAdi, dovizTuru, dovizTutari, tutar, dovizKuru);
            else if (durum == 3 || durum == 6)
                CekSenetTutarEkle(erp, bitis, kurlar, tahsileHedef, dovizDetay, tahsileModul, no, borcluAdi, dovizTuru, dovizTutari, tutar, dovizKuru);
            else if (durum == 2)
                CekSenetTutarEkle(erp, bitis, kurlar, teminatHedef, dovizDetay, teminatModul, no, borcluAdi, dovizTuru, dovizTutari, tutar, dovizKuru);
        }

        /// <summary>
        /// Returns false and leaves `durumTarihte` null when no entry date can be found or the
        /// entry date is on or after `bitis`. The fixed entry date wins over the earliest movement.
        /// For example, a null `SabitGirisTarihi` whose first movement falls after `bitis` excludes
        /// the item. Otherwise the status is taken at `bitis`, and true is returned only for 0, 2,
        /// 3 or 6.
        /// </summary>
        private static bool MusteriCekSenetDurumAl(int cekSenetId, DateTime? sabitGirisTarihi, short? guncelDurum, DateTime bitis, Dictionary<int, CekSenetHareketOzet> hareketGruplari, Dictionary<int, DateTime?> portfoyGirisTarihleri, out short? durumTarihte)
        {
            durumTarihte = null;

            var portfoyGirisTarihi = sabitGirisTarihi;
            if (portfoyGirisTarihi == null && portfoyGirisTarihleri.ContainsKey(cekSenetId))
                portfoyGirisTarihi = portfoyGirisTarihleri[cekSenetId];

            if (portfoyGirisTarihi == null || portfoyGirisTarihi >= bitis)
                return false;

            // With no movement before `bitis`, the item's current status is used as its status at
            // that date.
            durumTarihte = guncelDurum;
            if (hareketGruplari.TryGetValue(cekSenetId, out var hareket))
                durumTarihte = hareket.SonrakiDurumu;

            return durumTarihte == 0 || durumTarihte == 2 || durumTarihte == 3 || durumTarihte == 6;
        }

        /// <summary>
        /// A null `dovizTuru` is treated as 1. Values above 1 take `DovizTutari` as the currency
        /// amount and convert it to TRY with the end-date rate `kur`. Otherwise `Tutar` is used for
        /// both, so `dovizTuru` null with `Tutar` 500 gives `paraBirimi` 500 and `tryTutar` 500.
        /// Null amounts count as zero. `hareketTry` is derived separately, passing the record's own
        /// `DovizKuru`.
        /// </summary>
        private static void CekSenetTutarEkle(BalanceSnapshot erp, DateTime bitis, OnMuhasebeBilancoKurlar kurlar, KalemDovizToplayici hedef, List<DovizDetaySatir> dovizDetay, string modul, string? no, string? borcluAdi, int? dovizTuru, decimal? dovizTutari, decimal? tutar, decimal? dovizKuru)
        {
            var kur = KurGetir(erp, dovizTuru, bitis, kurlar);
            var dovizCinsi = DovizCinsiGetir(erp, dovizTuru);
            var paraBirimi = (dovizTuru ?? 1) > 1 ? (dovizTutari ?? 0m) : (tutar ?? 0m);
            var tryTutar = (dovizTuru ?? 1) > 1 ? TryCevir(paraBirimi, kur, dovizTuru) : (tutar ?? 0m);
            var hareketTry = HareketTryHesapla(dovizTuru, paraBirimi, tutar, dovizKuru, tryTutar);

            TutarEkle(hedef, dovizTuru, dovizCinsi, paraBirimi, kur, tryTutar, hareketTry);
            // The detail label is number and debtor joined by " - ", with nulls turned into empty
            // text. A null number with debtor "X" gives " - X".
            DovizDetayKaydet(dovizDetay, modul, (no ?? "") + " - " + (borcluAdi ?? ""), dovizTuru, dovizCinsi, paraBirimi, kur, tryTutar, hareketTry);
        }

        /// <summary>
        /// `musteri` selects `Tur` 1 or 2 and the module label, and `cek` selects cheques or notes.
        /// Unlike `MusteriCekSenetTopla`, no movement history is read. An item counts when its
        /// current `Durumu` is 0 to 3, its entry date is null or before `bitis`, and its exit date
        /// is null or on or after `bitis`. Every match is added to the single `hedef`.
        /// </summary>
        private static void CekSenetTopla(BalanceSnapshot erp, DateTime bitis, OnMuhasebeBilancoKurlar kurlar, KalemDovizToplayici hedef, List<DovizDetaySatir> dovizDetay, bool musteri, bool cek, int gizliBelgeFiltre)
        {
            var tur = (short)(musteri ? 1 : 2);
            var modul = cek ? (musteri ? "Müşteri Çekleri" : "Borç Çekleri") : (musteri ? "Müşteri Senetleri" : "Borç Senetleri");

            if (cek)
            {
                foreach (var k in GizliBelgeFiltrele(erp.Cekler, gizliBelgeFiltre, x => x.GizliBelge)
                    .Where(k => k.SirketKodu == erp.Company
                        && k.Tur == tur
                        && (k.Durumu == 0 || k.Durumu == 1 || k.Durumu == 2 || k.Durumu == 3)
                        && (k.SabitGirisTarihi == null || k.SabitGirisTarihi < bitis)
                        && (k.SabitCikisTarihi == null || k.SabitCikisTarihi >= bitis)))
                {
                    CekSenetTutarEkle(erp, bitis, kurlar, hedef, dovizDetay, modul, k.No, k.BorcluAdi, k.DovizTuru, k.DovizTutari, k.Tutar, k.DovizKuru);
                }
            }
            else
            {
                foreach (var k in GizliBelgeFiltrele(erp.Senetler, gizliBelgeFiltre, x => x.GizliBelge)
                    .Where(k => k.SirketKodu == erp.Company
                        && k.Tur == tur
                        && (k.Durumu == 0 || k.Durumu == 1 || k.Durumu == 2 || k.Durumu == 3)
                        && (k.SabitGirisTarihi == null || k.SabitGirisTarihi < bitis)
                        && (k.SabitCikisTarihi == null || k.SabitCikisTarihi >= bitis)))
                {
                    CekSenetTutarEkle(erp, bitis, kurlar, hedef, dovizDetay, modul, k.No, k.BorcluAdi, k.DovizTuru, k.DovizTutari, k.Tutar, k.DovizKuru);
                }
            }
        }

        private static List<AltKalem> StokAmbarlaraGoreTopla(BalanceSnapshot erp, DateTime bitis, List<DovizDetaySatir> dovizDetay, int gizliBelgeFiltre)
        {
            var altlar = new List<AltKalem>();
            // Warehouses with a null `RehberSira` sort as 9999, after numbered ones, then by code.
            var ambarlar = erp.MalzemeAmbarlari
                .Where(a => a.SirketKodu == erp.Company)
                .OrderBy(a => a.RehberSira ?? 9999)
                .ThenBy(a => a.AmbarKodu)
                .Select(a => new { a.AmbarKodu, Adi = a.Adi })
                .ToList();

            var aktifHareketler = GizliBelgeFiltrele(erp.BelgeDetaylari, gizliBelgeFiltre, d => d.GizliBelge);

            // Movements are cut off at `stockEnd`, inclusive. When `bitis` falls on the first of
            // January, movements at exactly `bitis` are included. On any other date the cut-off is
            // one tick earlier, so a movement stamped exactly at `bitis` is left out.
            var stockEnd = bitis.Month == 1 && bitis.Day == 1 ? bitis : bitis.AddTicks(-1);
            var lastPurchase = FinancialStockValuation.LastPurchase(
                erp.Malzemeler
                    .Where(m => m.SirketKodu == erp.Company)
                    .Select(m => new StockValuationCard(m.MalzemeId, m.Turu, m.FiyatM1, m.FiyatDovizliMaliyet1, m.FiyatDovizliMaliyet1DovizTuru)),
                aktifHareketler
                    .Where(d => d.SirketKodu == erp.Company && d.Tarih <= stockEnd)
                    .Select(d => new StockValuationMovement(d.MalzemeId, d.AmbarKodu, d.Tarih, d.Turu, d.GirisCikisKodu, d.AnaMiktari, d.Net)));

            // The output order is built here. First come the company's warehouse codes in the
            // sorted order, skipping empty codes and duplicates. Then come codes that appear only
            // among the `lastPurchase` keys, in ascending order.
            var objectAmbarlari = new List<string>();
            foreach (var a in ambarlar)
            {
                if (!string.IsNullOrEmpty(a.AmbarKodu) && !objectAmbarlari.Contains(a.AmbarKodu))
                    objectAmbarlari.Add(a.AmbarKodu);
            }

            foreach (var kodu in lastPurchase.Keys.OrderBy(k => k))
            {
                if (!objectAmbarlari.Contains(kodu))
                    objectAmbarlari.Add(kodu);
            }

            foreach (var ambarKodu in objectAmbarlari)
            {
                // Codes with no computed value or a value of exactly zero produce no row.
                if (!lastPurchase.TryGetValue(ambarKodu, out var lastPriceTry) || lastPriceTry == 0m)
                    continue;

                // `ambarKod` receives the warehouse's `Adi` when the code matches a listed
                // warehouse, and stays null otherwise.
                string ambarKod = null;
                var ambarBilgi = ambarlar.FirstOrDefault(a => a.AmbarKodu == ambarKodu);
                if (ambarBilgi != null)
                    ambarKod = ambarBilgi.Adi;

                // Code and name are joined as "code - name" when both are non-blank and differ.
                // Otherwise the non-blank name is used, then the code, then the literal "Ambar".
                // For example, code "A1" with name "A1" gives just "A1".
                string etiket;
                if (!string.IsNullOrWhiteSpace(ambarKod) && !string.IsNullOrWhiteSpace(ambarKodu) && ambarKod != ambarKodu)
                    etiket = ambarKodu + " - " + ambarKod;
                else if (!string.IsNullOrWhiteSpace(ambarKod))
                    etiket = ambarKod;
                else if (!string.IsNullOrWhiteSpace(ambarKodu))
                    etiket = ambarKodu;
                else
                    etiket = "Ambar";

                // Each warehouse gets its own collector. The value is recorded as currency type 1
                // "TRY" at rate 1, with the same amount as currency, TRY and movement TRY. The
                // detail row repeats these figures under the "Stok" module.
                var toplamTryValue = new KalemDovizToplayici();
                toplamTryValue.Ekle(1, "TRY", lastPriceTry, 1m, lastPriceTry, lastPriceTry);
                altlar.Add(new AltKalem(etiket, toplamTryValue));
                DovizDetayKaydet(dovizDetay, "Stok", etiket, 1, "TRY", lastPriceTry, 1m, lastPriceTry, lastPriceTry);
            }

            return altlar;
        }
    }
}
