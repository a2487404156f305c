
/*
 * Totals three balance items from an ERP snapshot for the snapshot's company and adds them to a
 * per-currency collector. Fixed-asset amounts and overdue unpaid card spending are summed as
 * single TRY entries. Bank accounts of type 1 with a negative balance are added per account, with
 * foreign-currency conversion and a detail row.
 */
namespace BrivoVel.Application.PreAccounting;

public static partial class OnMuhasebeBilancoServisi
{
    private static void DemirbasTopla(BalanceSnapshot erp, DateTime bitis, KalemDovizToplayici hedef)
    {
        var toplam = 0m;
        foreach (var d in erp.Demirbaslar.Where(x => x.SirketKodu == erp.Company && x.Aktif == true))
        {
            // Prefers ReelOlmayanFinansmanMaliyeti when it is non-zero and otherwise falls back to
            // NetDegeri; for example, null and 500 gives 500.
            var tutar = (d.ReelOlmayanFinansmanMaliyeti ?? 0m) != 0m ? d.ReelOlmayanFinansmanMaliyeti.Value : d.NetDegeri ?? 0m;
            if (tutar > 0) toplam += tutar;
        }
        // A zero total adds nothing; otherwise one entry with code 1, "TRY" and rate 1 is added.
        if (toplam != 0m)
            hedef.Ekle(1, "TRY", toplam, 1m, toplam, toplam);
    }

    private static void KrediBorcTopla(BalanceSnapshot erp, DateTime bitis, OnMuhasebeBilancoKurlar kurlar,
        KalemDovizToplayici hedef, List<DovizDetaySatir> dovizDetay, int gizliBelgeFiltre)
    {
        var bankaHareketleri = GizliBelgeFiltrele(erp.BankaHareketleri, gizliBelgeFiltre, b => b.GizliBelge);
        // Only accounts whose TRY balance from movements before bitis is below zero are kept;
        // DovizBakiye holds the foreign sum when DovizTuru is above 1.
        var krediler = erp.BankaHesaplari
            .Where(k => k.SirketKodu == erp.Company && k.HesapTuru == 1)
            .Select(k => new
            {
                k.HesapKodu, k.HesapAdi, k.DovizTuru,
                Bakiye = bankaHareketleri.Where(b => b.BankaId == k.ID && b.Tarih < bitis).Sum(BalanceBankEffects.Try),
                DovizBakiye = k.DovizTuru > 1
                    ? bankaHareketleri.Where(b => b.BankaId == k.ID && b.Tarih < bitis).Sum(BalanceBankEffects.Foreign)
                    : bankaHareketleri.Where(b => b.BankaId == k.ID && b.Tarih < bitis).Sum(BalanceBankEffects.Try),
            })
            .Where(x => (x.Bakiye ?? 0) < 0);

        foreach (var k in krediler)
        {
            var kur = KurGetir(erp, k.DovizTuru, bitis, kurlar);
            var doviz = DovizCinsiGetir(erp, k.DovizTuru);
            // Takes the absolute value so the debt is positive; for example, a balance of -1000
            // becomes 1000.
            var dovizTutar = Math.Abs(k.DovizTuru > 1 ? (k.DovizBakiye ?? 0m) : (k.Bakiye ?? 0m));
            var yerel = TryCevir(dovizTutar, kur, k.DovizTuru);
            var finans = Math.Abs(HareketTryHesapla(k.DovizTuru, dovizTutar, k.Bakiye, null, yerel));
            TutarEkle(hedef, k.DovizTuru, doviz, dovizTutar, kur, yerel, finans);
            DovizDetayKaydet(dovizDetay, "Kredi", $"{k.HesapKodu} - {k.HesapAdi}", k.DovizTuru, doviz, dovizTutar, kur, yerel, finans);
        }
    }

    private static void KrediKartiBorcTopla(BalanceSnapshot erp, DateTime bitis, KalemDovizToplayici hedef)
    {
        var toplam = 0m;
        foreach (var kart in erp.KrediKartlari.Where(k => k.SirketKodu == erp.Company))
        {
            // An Odendi of null counts as unpaid, and the cast to decimal? lets an empty match sum
            // to 0.
            var borc = erp.KrediKartHarcamaDetay
                .Where(s => s.KrediKartId == kart.Id && s.Odendi != true && s.Vade < bitis)
                .Sum(s => (decimal?)s.Tutar) ?? 0m;
            if (borc > 0) toplam += borc;
        }
        if (toplam != 0m)
            hedef.Ekle(1, "TRY", toplam, 1m, toplam, toplam);
    }
}
