/*
 * Adds two kinds of blocked card amounts to the target currency collector and the detail list, as
 * of the end date. The first kind is positive balances of the company's bank accounts whose
 * account type is 3. The second is unresolved Visa POS movements, recorded as TRY. Both passes
 * read the same bank movements after the hidden-document filter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BrivoVel.Application.PreAccounting;

/// <summary>
/// Bilanço raporu için erp.* verilerini on muhasebe sayfalarına aktarır.
/// </summary>
public static partial class OnMuhasebeBilancoServisi
{
    static void VisaBlokajTopla(BalanceSnapshot erp, DateTime bitis, OnMuhasebeBilancoKurlar kurlar, KalemDovizToplayici hedef, List<DovizDetaySatir> dovizDetay, int gizliBelgeFiltre)
    {
        // Both the account balances and the POS totals use this filtered list, so the filter
        // affects each of them.
        var bankaHareketleri = GizliBelgeFiltrele(erp.BankaHareketleri, gizliBelgeFiltre, b => b.GizliBelge);

        // Her banka hesabı için bitiş tarihine kadarki hareket toplamı (Borç - Alacak)
        var bakiyeler = (from k in erp.BankaHesaplari
            where k.SirketKodu == erp.Company && k.HesapTuru == 3
            select new
            {
                HesapKodu = k.HesapKodu,
                HesapAdi = k.HesapAdi,
                DovizTuru = k.DovizTuru,
                Bakiye = bankaHareketleri
                    .Where(b => b.BankaId == k.ID && b.Tarih < bitis)
                    .Sum(s => (decimal?)(s.Borc - s.Alacak)),
                DovizBakiye = k.DovizTuru > 1
                    ? bankaHareketleri
                        .Where(b => b.BankaId == k.ID && b.Tarih < bitis)
                        .Sum(s => (decimal?)((s.Borc > 0 ? s.DovizTutar : 0) - (s.Alacak > 0 ? s.DovizTutar : 0)))
                    : bankaHareketleri
                        .Where(b => b.BankaId == k.ID && b.Tarih < bitis)
                        .Sum(s => (decimal?)(s.Borc - s.Alacak))
            }).Where(x => (x.Bakiye ?? 0) > 0);

        // Sadece bakiyesi sıfırdan büyük olanlar toplanır
        foreach (var b in bakiyeler)
        {
            var kur = KurGetir(erp, b.DovizTuru, bitis, kurlar);
            var dovizCinsi = DovizCinsiGetir(erp, b.DovizTuru);
            // Döviz bakiyesi: döviz türü <= 1 ise bakiye kullanılır
            var dovizTutar = (b.DovizTuru ?? 0) > 1 ? (b.DovizBakiye ?? 0) : (b.Bakiye ?? 0);
            // The converted balance is passed on as a ready value, and HareketTryHesapla receives
            // null for the argument between.
            var dovizBakiye = TryCevir(dovizTutar, kur, b.DovizTuru);
            var tryBakiye = HareketTryHesapla(b.DovizTuru, dovizTutar, b.Bakiye, null, dovizBakiye);
            // The collector and the detail row get identical values, so the detail lines add up to
            // the collected totals.
            TutarEkle(hedef, b.DovizTuru, dovizCinsi, dovizTutar, kur, dovizBakiye, tryBakiye);
            DovizDetayKaydet(dovizDetay, "Visa Blokaj", $"{b.HesapKodu} - {b.HesapAdi}", b.DovizTuru, dovizCinsi,
                dovizTutar, kur, dovizBakiye, tryBakiye);
        }

        // VISA POS — şirketin her POS'u için çözülmemiş hareketler toplanır
        foreach (var pos in erp.VisaPoslar.Where(p => p.SirketKodu == erp.Company))
        {
            var toplamPos = bankaHareketleri
                .Where(h => h.VisaPosId == pos.PosId
                            && h.Tarih < bitis
                            && h.VisaPosCozuldu != true)
                .Select(h => h.Tutar)
                .Sum();
            var tutar = toplamPos ?? 0m;
            if (tutar > 0)
            {
                // Currency 1, "TRY" and rate 1 make the currency, converted and TRY amounts all
                // equal.
                TutarEkle(hedef, 1, "TRY", tutar, 1, tutar, tutar);
                DovizDetayKaydet(dovizDetay, "Visa POS", pos.Adi, 1, "TRY", tutar, 1, tutar, tutar);
            }
        }
    }
}
