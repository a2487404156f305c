/*
 * Sums open account balances up to an end date into two collectors, alacakHedef and borcHedef, and
 * adds a detail row for each balance. Movements are filtered by the hidden-document setting and
 * joined to accounts of the snapshot's company. They are grouped per account and currency, and
 * currency codes below 2 are merged into 1. Each non-zero balance is valued with the rate from
 * KurGetir and goes to one side by its sign.
 */
using System.Linq;

namespace BrivoVel.Application.PreAccounting;

public static partial class OnMuhasebeBilancoServisi
{
    private static void CariBorcAlacakTopla(
    BalanceSnapshot erp,
    DateTime bitis,
    OnMuhasebeBilancoKurlar kurlar,
    KalemDovizToplayici alacakHedef,
    KalemDovizToplayici borcHedef,
    List<DovizDetaySatir> dovizDetay,
    int gizliBelgeFiltre)
    {
        // Movements dated on or after bitis are left out, since the test is strictly less than. A
        // null exemption flag counts as not exempt.
        var cariCari = from h in GizliBelgeFiltrele(erp.CariHareketleri, gizliBelgeFiltre, d => d.GizliBelge)
                       join c in erp.Cariler on h.CariId equals c.CariId
                       where h.SirketKodu == erp.Company
                             && c.SirketKodu == erp.Company
                             && h.Tarih < bitis
                             && h.CariId != null
                             && (c.OnMuhasebeBilancoHesabindanMuaf == null || c.OnMuhasebeBilancoHesabindanMuaf == false)
                       select new { h, c };

        var cariDoviz = from x in cariCari
                        group x.h by new { x.h.CariId, x.c.Kodu, x.c.Adi, x.h.DovizTuru } into g
                        select new
                        {
                            g.Key.CariId,
                            g.Key.Kodu,
                            g.Key.Adi,
                            g.Key.DovizTuru,
                            TryBakiye = g.Sum(x => (decimal?)(x.Borc - x.Alacak)),
                            DovizBakiye = g.Sum(x => (decimal?)((x.Alacak > 0 ? -1 : 1) * x.DovizTutar))
                        };

        // ToList runs the query, so the normalization and second grouping happen in memory.
        var cariDovizNormalize = cariDoviz.ToList().Select(x =>
        {
            var dt = x.DovizTuru ?? 1;
            // A null currency becomes 1, and any code below 2 also becomes 1, so these groups
            // merge with the base currency.
            var dt24 = dt < 2 ? 1 : dt;
            return new
            {
                x.CariId,
                x.Kodu,
                x.Adi,
                DovizTuru = dt24,
                x.TryBakiye,
                x.DovizBakiye
            };
        }).GroupBy(x => new
        {
            x.CariId,
            x.Kodu,
            x.Adi,
            x.DovizTuru
        }).Select(g => new
        {
            g.Key.CariId,
            g.Key.Kodu,
            g.Key.Adi,
            g.Key.DovizTuru,
            TryBakiye = g.Sum(x => x.TryBakiye ?? 0),
            DovizBakiye = g.Sum(x => x.DovizBakiye ?? 0)
        }).ToList();

        var dovizCinsiCache = new Dictionary<int, string>();
        foreach (var x in cariDovizNormalize)
        {
            var dt = x.DovizTuru;
            var bakiye = dt <= 1 ? x.TryBakiye : x.DovizBakiye;
            if (bakiye == 0m && x.TryBakiye == 0m)
                continue;

            // A foreign currency whose currency balance is zero falls back to TryBakiye, so that
            // sign picks the side.
            var bakiyeDevam = dt <= 1 ? x.TryBakiye : (bakiye != 0m ? bakiye : x.TryBakiye);
            if (bakiyeDevam == 0m)
                continue;

            var kur = KurGetir(erp, dt, bitis, kurlar);
            // Caches DovizCinsiGetir per currency code, so each code is looked up only once.
            if (!dovizCinsiCache.TryGetValue(dt, out var dc))
            {
                dc = DovizCinsiGetir(erp, dt);
                dovizCinsiCache[dt] = dc;
            }

            var dovizBakiye = dt <= 1 ? x.TryBakiye : bakiye;
            if (dt > 1 && dovizBakiye == 0 && x.TryBakiye != 0m)
                dovizBakiye = x.TryBakiye;

            var absDoviz = Math.Abs(dovizBakiye);
            // For example, a currency balance of -200 at rate 30 gives absDoviz 200 and
            // absTryDoviz 6000.
            var absTryDoviz = dt <= 1 ? Math.Abs(x.TryBakiye) : absDoviz * kur;
            var absTry = dt <= 1
                ? Math.Abs(x.TryBakiye)
                : Math.Abs(HareketTryHesapla(dt, absDoviz, x.TryBakiye, null, absTryDoviz));
            var kayitAdi = $"{x.Kodu} - {x.Adi}";

            // Zero was skipped earlier, so positive balances go to alacakHedef and negative ones
            // to borcHedef.
            if (bakiyeDevam > 0)
            {
                TutarEkle(alacakHedef, dt, dc, absDoviz, kur, absTryDoviz, absTry);
                DovizDetayKaydet(dovizDetay, "Cari Alacak", kayitAdi, dt, dc, absDoviz, kur, absTryDoviz, absTry);
            }
            else
            {
                TutarEkle(borcHedef, dt, dc, absDoviz, kur, absTryDoviz, absTry);
                DovizDetayKaydet(dovizDetay, "Cari Borç", kayitAdi, dt, dc, absDoviz, kur, absTryDoviz, absTry);
            }
        }
    }
}
