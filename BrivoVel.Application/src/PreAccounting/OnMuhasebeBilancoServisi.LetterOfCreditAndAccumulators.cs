/*
 * Computes the outstanding amount of each open letter of credit for the snapshot's company and
 * adds it, converted to TRY, to a per-currency accumulator and to a list of detail rows.
 * KalemDovizToplayici keeps one running row per currency type, folds null or non-positive types
 * into a single TRY row, and can merge several accumulators through the same add logic. AltKalem
 * pairs a name with such an accumulator, and DovizDetaySatir records each individual contribution.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.PreAccounting;

public static partial class OnMuhasebeBilancoServisi
{
    private static void AkreditifBorcTopla(
        BalanceSnapshot erp,
        DateTime bitis,
        OnMuhasebeBilancoKurlar kurlar,
        KalemDovizToplayici hedef,
        List<DovizDetaySatir> dovizDetay)
    {
        // Only letters with Durumu 1 or 2 count, and an undated letter is treated as falling
        // inside the period.
        foreach (var a in erp.Akreditifler.Where(a =>
                     a.SirketKodu == erp.Company &&
                     a.Durumu != null &&
                     (a.Durumu == 1 || a.Durumu == 2) &&
                     (a.Tarih == null || a.Tarih < bitis)))
        {
            // Sums the unpaid part of the installments due before bitis, with undated installments
            // included. For example, installments of 100 (40 paid) and 50 (none paid) give 110.
            // The decimal? cast makes an empty plan return null, which becomes 0.
            var oplanKalan = erp.AkreditifOdemePlani
                .Where(p => p.AkreditifId == a.Id &&
                            (p.Vade == null || p.Vade < bitis))
                .Sum(p => (decimal?)((p.TaksitTutari ?? 0m) - (p.OdenenTutar ?? 0m))) ?? 0m;

            if (oplanKalan <= 0)
            {
                // Fallback when the due installments show nothing unpaid: take DovizTutari, else
                // Tutar, and subtract everything paid on the plan regardless of due date. For
                // example, 500 with 200 paid gives 300.
                var kalanTutar = a.DovizTutari ?? a.Tutar ?? 0m;
                var odemeToplam = erp.AkreditifOdemePlani
                    .Where(p => p.AkreditifId == a.Id)
                    .Sum(p => (decimal?)p.OdenenTutar) ?? 0m;
                oplanKalan = kalanTutar - odemeToplam;
            }

            if (oplanKalan <= 0)
                continue;

            var kur = KurGetir(erp, a.DovizTuru, bitis, kurlar);
            var cins = DovizCinsiGetir(erp, a.DovizTuru);
            var artisTryKarsi = TryCevir(oplanKalan, kur, a.DovizTuru);
            // A null rate compares false with > 0, so it falls through. If neither stored rate is
            // positive, the rate is derived from Tutar/DovizTutari; for example, 34000 / 1000
            // gives 34.
            var hareketKur = a.OnayDovizKuru > 0 ? a.OnayDovizKuru : a.CariHesapYansKuru > 0 ? a.CariHesapYansKuru : (decimal?)null;
            if (hareketKur == null && a.DovizTutari.GetValueOrDefault() != 0 && a.Tutar.GetValueOrDefault() != 0)
                hareketKur = a.Tutar.Value / a.DovizTutari.Value;
            var artisHareketTryKarsi = HareketTryHesapla(a.DovizTuru, oplanKalan, null, hareketKur, artisTryKarsi);

            TutarEkle(hedef, a.DovizTuru, cins, oplanKalan, kur, artisTryKarsi, artisHareketTryKarsi);
            // Each contributing letter also gets its own detail row labelled "No - Aciklama".
            DovizDetayKaydet(dovizDetay, "Akreditif", $"{a.No} - {a.Aciklama}", a.DovizTuru, cins, oplanKalan, kur, artisTryKarsi, artisHareketTryKarsi);
        }
    }

    /// <summary>
    /// Its properties have private setters, so the name and accumulator are fixed at construction.
    /// </summary>
    private sealed class AltKalem
    {
        public string Ad { get; private set; }
        public KalemDovizToplayici Veri { get; private set; }

        public AltKalem(string ad, KalemDovizToplayici veri)
        {
            Ad = ad;
            Veri = veri;
        }
    }

    private sealed class KalemDovizToplayici
    {
        private readonly Dictionary<int, DovizBirikim> _satirlar = new Dictionary<int, DovizBirikim>();

        /// <summary>
        /// Totals are recomputed from the rows on every read, so they always reflect the latest
        /// Ekle calls.
        /// </summary>
        public decimal ToplamTry => _satirlar.Values.Sum(x => x.TryTutar);
        public decimal ToplamHareketTry => _satirlar.Values.Sum(x => x.HareketTryTutar);
        public IEnumerable<DovizBirikim> Satirlar => _satirlar.Values.OrderBy(x => x.DovizTuru);

        public void Ekle(int? dovizTuru, string dovizCinsi, decimal dovizTutar, decimal kur, decimal tryTutar, decimal hareketTryTutar)
        {
            // Amounts with no TRY value on either side are ignored, so no empty row is ever
            // created.
            if (tryTutar == 0 && hareketTryTutar == 0) return;

            var tur = dovizTuru ?? 1;
            // A null, 0 or 1 type goes to row 1 as TRY. A missing TRY side is copied from the
            // other side, and the currency amount equals the TRY amount at rate 1. For example, 0
            // and 250 become 250 and 250.
            if (tur <= 1)
            {
                tur = 1;
                dovizCinsi = "TRY";
                if (tryTutar == 0) tryTutar = hareketTryTutar;
                if (hareketTryTutar == 0) hareketTryTutar = tryTutar;
                dovizTutar = tryTutar;
                kur = 1m;
            }

            // The first contribution fixes the row's currency name, falling back to "TRY", and
            // sets its starting rate.
            if (!_satirlar.ContainsKey(tur))
            {
                _satirlar[tur] = new DovizBirikim
                {
                    DovizTuru = tur,
                    DovizCinsi = dovizCinsi ?? "TRY",
                    Kur = kur
                };
            }

            var satir = _satirlar[tur];
            satir.DovizTutar += dovizTutar;
            satir.TryTutar += tryTutar;
            satir.HareketTryTutar += hareketTryTutar;

            // A foreign row keeps the latest positive rate it was given, not a weighted average of
            // all rates.
            if (tur > 1 && kur > 0)
                satir.Kur = kur;
        }

        /// <summary>
        /// Null arrays and null sources are skipped. Rows are re-added through Ekle, so the merged
        /// result follows the same TRY folding and rate overwrite rules.
        /// </summary>
        public static KalemDovizToplayici Birlestir(params KalemDovizToplayici[] kaynaklar)
        {
            var sonuc = new KalemDovizToplayici();
            if (kaynaklar == null) return sonuc;

            foreach (var kaynak in kaynaklar)
            {
                if (kaynak == null) continue;
                foreach (var satir in kaynak.Satirlar)
                    sonuc.Ekle(satir.DovizTuru, satir.DovizCinsi, satir.DovizTutar, satir.Kur, satir.TryTutar, satir.HareketTryTutar);
            }

            return sonuc;
        }
    }

    private sealed class DovizBirikim
    {
        public int DovizTuru { get; set; }
        public string DovizCinsi { get; set; }
        public decimal DovizTutar { get; set; }
        public decimal Kur { get; set; }
        public decimal TryTutar { get; set; }
        public decimal HareketTryTutar { get; set; }
    }

    private sealed class CekSenetHareketOzet
    {
        public short? SonrakiDurumu { get; set; }
    }

    /// <summary>
    /// Unlike DovizBirikim, one is recorded per contribution, so several letters in the same
    /// currency each keep their own row.
    /// </summary>
    private sealed class DovizDetaySatir
    {
        public string Modul { get; set; }
        public string Aciklama { get; set; }
        public int DovizTuru { get; set; }
        public string DovizCinsi { get; set; }
        public decimal DovizTutar { get; set; }
        public decimal Kur { get; set; }
        public decimal TryTutar { get; set; }
        public decimal HareketTryTutar { get; set; }
    }
}
