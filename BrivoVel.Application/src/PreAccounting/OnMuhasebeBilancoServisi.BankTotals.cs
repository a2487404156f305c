/*
 * Builds the bank part of the pre-accounting balance. Bank movements are filtered by the
 * hidden-document setting, then summed per company account of the listed types, counting only
 * movements dated strictly before the end date. Each account with a nonzero TRY total is valued at
 * its currency's end-date rate and added to the shared collector and the detail rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.PreAccounting;

public static partial class OnMuhasebeBilancoServisi
{
    private static void BankaTicariTopla(
        BalanceSnapshot erp,
        DateTime bitis,
        OnMuhasebeBilancoKurlar kurlar,
        KalemDovizToplayici hedef,
        List<DovizDetaySatir> dovizDetay,
        int gizliBelgeFiltre)
    {
        // Filtering once here means every per-account sum below applies the same hidden-document
        // rule.
        var bankaHareketleri = GizliBelgeFiltrele(erp.BankaHareketleri, gizliBelgeFiltre, b => b.GizliBelge);
        var satirlar = erp.BankaHesaplari
            .Where(k => k.SirketKodu == erp.Company &&
                (k.HesapTuru == BalanceBankAccountType.Vadesiz ||
                 k.HesapTuru == BalanceBankAccountType.Mevduat ||
                 k.HesapTuru == BalanceBankAccountType.Tahsilde ||
                 k.HesapTuru == BalanceBankAccountType.Odemede ||
                 k.HesapTuru == BalanceBankAccountType.Teminat ||
                 k.HesapTuru == BalanceBankAccountType.Kredi))
            .Select(k => new
            {
                k.HesapKodu,
                k.HesapAdi,
                k.DovizTuru,
                Bakiye = bankaHareketleri.Where(b => b.BankaId == k.ID && b.Tarih < bitis).Sum(BalanceBankEffects.Try),
                DovizBakiye = k.DovizTuru > (int)BalanceCurrency.Try
                    ? bankaHareketleri.Where(b => b.BankaId == k.ID && b.Tarih < bitis).Sum(BalanceBankEffects.Foreign)
                    : bankaHareketleri.Where(b => b.BankaId == k.ID && b.Tarih < bitis).Sum(BalanceBankEffects.Try)
            })
            .ToList();

        foreach (var k in satirlar)
        {
            var kaynak = k.Bakiye ?? 0m;
            // This check looks only at the TRY total. An account whose TRY effects net to zero is
            // skipped even when its foreign total is nonzero.
            if (kaynak == 0) continue;
            var kur = KurGetir(erp, (int?)k.DovizTuru, bitis, kurlar);
            var cins = DovizCinsiGetir(erp, (int?)k.DovizTuru);
            var doviz = k.DovizTuru > (int)BalanceCurrency.Try ? (k.DovizBakiye ?? 0m) : kaynak;
            var tryBakiye = TryCevir(doviz, kur, (int?)k.DovizTuru);
            var hareketDegerlemeTryToplam = HareketTryHesapla(
                (int?)k.DovizTuru,
                doviz,
                kaynak,
                null,
                tryBakiye);

            // The collector and the detail row get the same values, so the two stay consistent for
            // each account.
            TutarEkle(hedef, (int?)k.DovizTuru, cins, doviz, kur, tryBakiye, hareketDegerlemeTryToplam);
            DovizDetayKaydet(dovizDetay, "Banka", $"{k.HesapKodu} - {k.HesapAdi}", (int?)k.DovizTuru, cins, doviz, kur, tryBakiye, hareketDegerlemeTryToplam);
        }
    }
}
