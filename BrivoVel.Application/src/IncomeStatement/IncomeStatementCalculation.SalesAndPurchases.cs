/*
 * Sums line amounts from document details joined to materials, each for one date range, and stores
 * values into monthly report slots. Every private sum restricts lines to the current company
 * (erp.Company), to a nonzero GirisCikisKodu, to an inclusive Tarih range and to a fixed set of
 * Turu codes. Most of them also restrict to materials whose Kategorikodu is in the shared
 * kategoriler collection. The sums differ in which Turu codes they accept and which amount column
 * they add: Brut, Net or IskTutari. VeriAta is the step that places a computed figure into a month
 * of a RaporVerisiGelirTablosu row.
 */
using System;
using System.Linq;

namespace BrivoVel.Application.IncomeStatement
{
    public sealed partial class IncomeStatementCalculation
    {

        /// <summary>
        /// Maps sira to a month slot: 1 sets Ay01 and 12 sets Ay12. For example, sira 3 with deger
        /// 150 sets Ay03 to 150. A sira of 0, a negative value or anything above 12 matches no
        /// branch, so verim comes back with no slot written.
        /// </summary>
        public RaporVerisiGelirTablosu VeriAta(RaporVerisiGelirTablosu verim, int sira, decimal deger)
        {
            if (sira == 1) { verim.Ay01 = deger; }
            else if (sira == 2) { verim.Ay02 = deger; }
            else if (sira == 3) { verim.Ay03 = deger; }
            else if (sira == 4) { verim.Ay04 = deger; }
            else if (sira == 5) { verim.Ay05 = deger; }
            else if (sira == 6) { verim.Ay06 = deger; }
            else if (sira == 7) { verim.Ay07 = deger; }
            else if (sira == 8) { verim.Ay08 = deger; }
            else if (sira == 9) { verim.Ay09 = deger; }
            else if (sira == 10) { verim.Ay10 = deger; }
            else if (sira == 11) { verim.Ay11 = deger; }
            else if (sira == 12) { verim.Ay12 = deger; }
            return verim;
        }

        /// <summary>
        /// Gross sales: adds Brut over lines whose Turu is 7 or 8 and whose material category is in
        /// kategoriler. Both date bounds are inclusive, so a line dated exactly at bitis is
        /// counted.
        /// </summary>
        private decimal SatisGetirBrut(DateTime baslangic, DateTime bitis)
        {
            decimal toplam = 0;
            int[] turler = new int[] { 7, 8 };
            // Copies kategoriler into an array so the query's Contains test runs against a fixed
            // set of codes.
            var kategoriKodlari = kategoriler.ToArray();

            //Satışlar Brüt ...
            var satislar = from bdet in erp.BelgeDetaylari
                           join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                           where bdet.SirketKodu == erp.Company
                           && bdet.GirisCikisKodu != 0
                           && kategoriKodlari.Contains(m.Kategorikodu)
                           && bdet.Tarih >= baslangic
                           && bdet.Tarih <= bitis
                           && bdet.Turu.HasValue && turler.Contains((int)bdet.Turu.Value)
                           select new { bdet.Brut };
            // A query or sum failure reaches the caller. A null line amount counts as zero, and an
            // empty result sums to 0.
            try { toplam = satislar.Sum(s => s.Brut ?? 0); } catch { throw; }
            // For example, matching lines with Brut 100, null and 50 give 150. With no matching
            // lines the result is 0.
            return toplam;
        }

        /// <summary>
        /// Uses the same Turu codes 7 and 8 and the same Brut column as SatisGetirBrut, but its
        /// where clause has no category test. It therefore sums every such line of the company in
        /// the range, whatever the material's category.
        /// </summary>
        private decimal ToplamSatisGetirBrut(DateTime baslangic, DateTime bitis)
        {
            decimal toplam = 0;
            var kategoriKodlari = kategoriler.ToArray();
            int[] turler = new int[] { 7, 8 };

            //Toplam Satışlar Brüt ...
            var toplamsatislar = from bdet in erp.BelgeDetaylari
                                 join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                 where bdet.SirketKodu == erp.Company
                                 && bdet.GirisCikisKodu != 0
                                 && bdet.Tarih >= baslangic
                                 && bdet.Tarih <= bitis
                                 && bdet.Turu.HasValue && turler.Contains((int)bdet.Turu.Value)
                                 select new { bdet.Brut };
            // Null Brut values count as zero, and any query failure propagates to the caller.
            try { toplam = toplamsatislar.Sum(s => s.Brut ?? 0); } catch { throw; }
            return toplam;
        }

        /// <summary>
        /// Adds Net rather than Brut over lines whose Turu is 9, limited to the category set.
        /// </summary>
        private decimal HizmetFarkGetirBrut(DateTime baslangic, DateTime bitis)
        {
            decimal toplam = 0;
            int[] turler = new int[] { 9 };
            var kategoriKodlari = kategoriler.ToArray();

            //Hizmet Faturalar...
            var dvsatislar = from bdet in erp.BelgeDetaylari
                             join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                             where bdet.SirketKodu == erp.Company
                             && bdet.GirisCikisKodu != 0
                             && kategoriKodlari.Contains(m.Kategorikodu)
                             && bdet.Tarih >= baslangic
                             && bdet.Tarih <= bitis
                             && bdet.Turu.HasValue && turler.Contains((int)bdet.Turu.Value)
                             select new { bdet.Net };
            // An empty match yields 0, and null Net values add nothing.
            try { toplam = dvsatislar.Sum(s => s.Net ?? 0); } catch { throw; }
            return toplam;
        }

        /// <summary>
        /// Discount total: adds IskTutari over the same lines SatisGetirBrut selects, with Turu 7
        /// or 8 and the category filter. The two results therefore cover identical rows.
        /// </summary>
        private decimal SatisGetirIsk(DateTime baslangic, DateTime bitis)
        {
            decimal toplam = 0;
            var kategoriKodlari = kategoriler.ToArray();
            int[] turler = new int[] { 7, 8 };

            //Satışlar İSK ...
            var iskSatislar = from bdet in erp.BelgeDetaylari
                              join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                              where bdet.SirketKodu == erp.Company
                              && bdet.GirisCikisKodu != 0
                              && kategoriKodlari.Contains(m.Kategorikodu)
                              && bdet.Tarih >= baslangic
                              && bdet.Tarih <= bitis
                              && bdet.Turu.HasValue && turler.Contains((int)bdet.Turu.Value)
                              select new { bdet.IskTutari };
            // Null IskTutari values count as zero, so lines without a discount leave the total
            // unchanged.
            try { toplam = iskSatislar.Sum(s => s.IskTutari ?? 0); } catch { throw; }
            return toplam;
        }

        /// <summary>
        /// Adds Net over lines whose Turu is 3, limited to the category set.
        /// </summary>
        private decimal SatisGetirIade(DateTime baslangic, DateTime bitis)
        {
            decimal toplam = 0;
            int[] turler = new int[] { 3 };
            var kategoriKodlari = kategoriler.ToArray();

            //Satışlar İade ...
            var iadeSatislar = from bdet in erp.BelgeDetaylari
                               join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                               where bdet.SirketKodu == erp.Company
                               && bdet.GirisCikisKodu != 0
                               && kategoriKodlari.Contains(m.Kategorikodu)
                               && bdet.Tarih >= baslangic
                               && bdet.Tarih <= bitis
                               && bdet.Turu.HasValue && turler.Contains((int)bdet.Turu.Value)
                               select new { bdet.Net };
            try { toplam = iadeSatislar.Sum(s => s.Net ?? 0); } catch { throw; }
            return toplam;
        }

        /// <summary>
        /// Adds Net over lines whose Turu is 1 or 2, limited to the category set.
        /// </summary>
        private decimal AlimGetir(DateTime baslangic, DateTime bitis)
        {
            decimal toplam = 0;
            int[] turler = new int[] { 1, 2 };
            var kategoriKodlari = kategoriler.ToArray();

            //Alımlar ...
            var alimlar = from bdet in erp.BelgeDetaylari
                          join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                          where bdet.SirketKodu == erp.Company
                          && bdet.GirisCikisKodu != 0
                          && kategoriKodlari.Contains(m.Kategorikodu)
                          && bdet.Tarih >= baslangic
                          && bdet.Tarih <= bitis
                          && bdet.Turu.HasValue && turler.Contains((int)bdet.Turu.Value)
                          select new { bdet.Net };
            // Null Net values count as zero, and an empty result returns 0.
            try { toplam = alimlar.Sum(s => s.Net ?? 0); } catch { throw; }
            return toplam;
        }

        /// <summary>
        /// Adds Net over lines whose Turu is 6, limited to the category set. Like the other Net
        /// sums it returns 0 when nothing matches.
        /// </summary>
        private decimal AlimIadeGetir(DateTime baslangic, DateTime bitis)
        {
            decimal toplam = 0;
            int[] turler = new int[] { 6 };
            var kategoriKodlari = kategoriler.ToArray();

            //Alım İadeler ...
            var iadealimlar = from bdet in erp.BelgeDetaylari
                              join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                              where bdet.SirketKodu == erp.Company
                              && bdet.GirisCikisKodu != 0
                              && kategoriKodlari.Contains(m.Kategorikodu)
                              && bdet.Tarih >= baslangic
                              && bdet.Tarih <= bitis
                              && bdet.Turu.HasValue && turler.Contains((int)bdet.Turu.Value)
                              select new { bdet.Net };
            try { toplam = iadealimlar.Sum(s => s.Net ?? 0); } catch { throw; }
            return toplam;
        }
    }
}
