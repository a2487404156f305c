
/*
 * Sums each of the company's cash registers' balances from cash vouchers dated before the end
 * date, after the hidden-document filter. Each non-zero balance is converted with the end-date
 * rate, added to the target accumulator and recorded as a "Kasa" currency detail row.
 */
namespace BrivoVel.Application.PreAccounting;

public static partial class OnMuhasebeBilancoServisi
{
    private static void KasaTopla(BalanceSnapshot erp, DateTime bitis, OnMuhasebeBilancoKurlar kurlar, KalemDovizToplayici hedef, List<DovizDetaySatir> dovizDetay, int gizliBelgeFiltre)
    {
        var kasaFisleri = GizliBelgeFiltrele(erp.KasaFisleri, gizliBelgeFiltre, b => b.GizliBelge);
        // The balance is debit minus credit over the register's vouchers dated strictly before
        // bitis. For DovizTuru above 1, the currency balance adds DovizToplami when Borc is
        // positive and subtracts it when Alacak is positive, e.g. Borc 100 with DovizToplami 3
        // gives +3.
        var kasalar = erp.KasaKartlari
            .Where(k => k.SirketKodu == erp.Company)
            .Select(k => new
            {
                k.KasaKodu,
                k.Adi,
                k.DovizTuru,
                Bakiye = (decimal?)kasaFisleri
                    .Where(b => b.KasaId == k.ID && b.Tarih < bitis)
                    .Sum(s => (decimal?)(s.Borc - s.Alacak)),
                DovizBakiye = k.DovizTuru > 1
                    ? (decimal?)kasaFisleri
                        .Where(b => b.KasaId == k.ID && b.Tarih < bitis)
                        .Sum(s => (decimal?)((s.Borc > 0 ? s.DovizToplami : 0) - (s.Alacak > 0 ? s.DovizToplami : 0)))
                    : (decimal?)kasaFisleri
                        .Where(b => b.KasaId == k.ID && b.Tarih < bitis)
                        .Sum(s => (decimal?)(s.Borc - s.Alacak))
            });
        foreach (var k in kasalar)
        {
            var bakiye = k.Bakiye ?? 0;
            // Registers with no vouchers get a null sum, treated as zero and skipped, so they
            // produce no detail row.
            if (bakiye == 0)
                continue;

            var kurDegeri = KurGetir(erp, k.DovizTuru, bitis, kurlar);
            var dovizCinsi = DovizCinsiGetir(erp, k.DovizTuru);
            // For local currency (DovizTuru 1 or lower) the debit-minus-credit balance doubles as
            // the currency amount.
            var dovizBakiyeYer = k.DovizTuru > 1 ? k.DovizBakiye ?? 0 : bakiye;
            var dovizBakiye = dovizBakiyeYer;
            var balanceTry = TryCevir(dovizBakiye, kurDegeri, k.DovizTuru);
            var hareketTry = HareketTryHesapla(k.DovizTuru, dovizBakiyeYer, bakiye, null, balanceTry);
            TutarEkle(hedef, k.DovizTuru, dovizCinsi, dovizBakiyeYer, kurDegeri, balanceTry, hareketTry);
            DovizDetayKaydet(dovizDetay, "Kasa", k.KasaKodu + " - " + k.Adi, k.DovizTuru, dovizCinsi, dovizBakiyeYer, kurDegeri, balanceTry, hareketTry);
        }
    }
}
