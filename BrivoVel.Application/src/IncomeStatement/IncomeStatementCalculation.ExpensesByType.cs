/*
 * Computes one expense total for an income statement. It adds the Net amounts of document detail
 * lines for the current company whose material has the given expense type, whose date falls within
 * the inclusive range, whose GirisCikisKodu is nonzero and whose Turu is 4. filter.Method decides
 * which lines count in full, matched through the kategoriler codes, and which count only at a
 * monthly percentage taken from filter.Rates. Query failures are caught and ignored, so a failing
 * part adds nothing and the method still returns a number.
 */
using Microsoft.VisualBasic;
using System;
using System.Data;
using System.Linq;

namespace BrivoVel.Application.IncomeStatement
{
    public sealed partial class IncomeStatementCalculation
    {
        /// <summary>
        /// Returns 0 when filter.Method is outside 0 to 4, because no branch runs and gider keeps
        /// its initial value.
        /// </summary>
        decimal GiderGetirTur(DateTime baslangic, DateTime bitis, string Tur)
        {

            decimal gider = 0;
            // Only detail lines whose Turu converts to 4 are counted. Because every query tests
            // membership in this array, adding a value here widens all of them at once.
            int[] turler = new int[] { 4 };
            // Copies the kategoriler codes into an array so each query below can test membership
            // with Contains.
            string[] kategoriKodlari = kategoriler.ToArray();
            decimal rate = 0;
            try
            {
                // The percentage depends only on the month of the start date: Rates[0] for January
                // through Rates[11] for December, even when bitis falls in a later month. A
                // missing entry or a value that cannot be converted throws, is caught and leaves
                // rate at 0, so the rated parts then add nothing.
                if (baslangic.Month == 1) rate = Convert.ToDecimal(filter.Rates[0]);
                else if (baslangic.Month == 2) rate = Convert.ToDecimal(filter.Rates[1]);
                else if (baslangic.Month == 3) rate = Convert.ToDecimal(filter.Rates[2]);
                else if (baslangic.Month == 4) rate = Convert.ToDecimal(filter.Rates[3]);
                else if (baslangic.Month == 5) rate = Convert.ToDecimal(filter.Rates[4]);
                else if (baslangic.Month == 6) rate = Convert.ToDecimal(filter.Rates[5]);
                else if (baslangic.Month == 7) rate = Convert.ToDecimal(filter.Rates[6]);
                else if (baslangic.Month == 8) rate = Convert.ToDecimal(filter.Rates[7]);
                else if (baslangic.Month == 9) rate = Convert.ToDecimal(filter.Rates[8]);
                else if (baslangic.Month == 10) rate = Convert.ToDecimal(filter.Rates[9]);
                else if (baslangic.Month == 11) rate = Convert.ToDecimal(filter.Rates[10]);
                else if (baslangic.Month == 12) rate = Convert.ToDecimal(filter.Rates[11]);
            }
            catch { }
            // Clamps the percentage to the range 0 to 100; for example, 150 becomes 100 and -5
            // becomes 0.
            if (rate > 100) rate = 100;
            if (rate < 0) rate = 0;

            if (filter.Method == 0 || filter.Method == 1)
            {
                // For methods 0 and 1, lines whose material category code is non-empty and listed
                // in kategoriler count at full value.
                var sonuc = from bdet in erp.BelgeDetaylari
                            join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                            where bdet.SirketKodu == erp.Company
                                && bdet.GirisCikisKodu != 0
                                && m.GiderTuru == Tur
                                && kategoriKodlari.Contains(m.Kategorikodu) && m.Kategorikodu != null && m.Kategorikodu != ""
                                && bdet.Tarih >= baslangic && bdet.Tarih <= bitis
                                && (turler.Contains(Convert.ToInt32(bdet.Turu)))
                            select new { bdet.Net };
                // A null Net counts as 0, and a failed query leaves gider at 0.
                try { gider = sonuc.Sum(s => s.Net ?? 0); }
                catch { }

                // Method 0 also charges materials that have no category at the monthly rate, while
                // method 1 leaves them out.
                if (filter.Method == 0)
                {
                    sonuc = from bdet in erp.BelgeDetaylari
                            join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                            where bdet.SirketKodu == erp.Company
                                && bdet.GirisCikisKodu != 0
                                 && m.GiderTuru == Tur
                                 && (m.Kategorikodu == null || m.Kategorikodu == "")
                                && bdet.Tarih >= baslangic && bdet.Tarih <= bitis
                                && (turler.Contains(Convert.ToInt32(bdet.Turu)))
                            select new { bdet.Net };
                    // For example, uncategorised lines totalling 1000 with rate 40 add 1000 / 100
                    // * 40 = 400.
                    try { gider += sonuc.Sum(s => s.Net ?? 0) / 100 * rate; }
                    catch { }
                }
            }
            else if (filter.Method == 2)
            {
                // Method 2 ignores categories, takes every matching line and then applies the rate
                // to the whole total.
                var sonuc = from bdet in erp.BelgeDetaylari
                            join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                            where bdet.SirketKodu == erp.Company
                                && bdet.GirisCikisKodu != 0
                                 && m.GiderTuru == Tur
                                && bdet.Tarih >= baslangic && bdet.Tarih <= bitis
                                && (turler.Contains(Convert.ToInt32(bdet.Turu)))
                            select new { bdet.Net };
                try { gider = sonuc.Sum(s => s.Net ?? 0); }
                catch { }
                // This step sits outside the try, so it always runs; with rate 0 the total becomes
                // 0.
                gider = gider / 100 * rate;
            }
            else if (filter.Method == 3)
            {
                // Method 3 matches kategoriler against the company's cost centers by Kodu or
                // GrupKodu, and the lines of every matched center count in full.
                foreach (var mas in erp.MasrafMerkezleri.Where(m => (kategoriKodlari.Contains(m.Kodu) && m.Kodu != "" || kategoriKodlari.Contains(m.GrupKodu) && m.GrupKodu != null && m.GrupKodu != "") && m.SirketKodu == erp.Company))
                {
                    var sonuc2 = from bdet in erp.BelgeDetaylari
                                 join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                 where bdet.SirketKodu == erp.Company
                                    && bdet.GirisCikisKodu != 0
                                     && m.GiderTuru == Tur
                                    && bdet.MasrafMerkeziId == mas.Id
                                    && bdet.Tarih >= baslangic && bdet.Tarih <= bitis
                                    && (turler.Contains(Convert.ToInt32(bdet.Turu)))
                                 select new { bdet.Net };
                    // Each center is summed in its own query, so a failure skips only that
                    // center's amount.
                    try { gider += sonuc2.Sum(s => s.Net ?? 0); }
                    catch { }
                }
                {
                    // Lines with no cost center, stored as Id 0 or null, are charged at the
                    // monthly rate. Lines on cost centers that were not matched are not counted at
                    // all.
                    var sonuc = from bdet in erp.BelgeDetaylari
                                join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                where bdet.SirketKodu == erp.Company
                                   && bdet.GirisCikisKodu != 0
                                   && m.GiderTuru == Tur
                                   && (bdet.MasrafMerkeziId == 0 || bdet.MasrafMerkeziId == null)
                                   && bdet.Tarih >= baslangic && bdet.Tarih <= bitis
                                   && (turler.Contains(Convert.ToInt32(bdet.Turu)))
                                select new { bdet.Net };
                    try { gider += sonuc.Sum(s => s.Net ?? 0) / 100 * rate; }
                    catch { }
                }
            }
            else if (filter.Method == 4)
            {
                // Method 4 follows method 3 but uses project codes matched by Kodu or Ozelkod, and
                // links lines through ProjeId.
                foreach (var mas in erp.ProjeKodlari.Where(m => (kategoriKodlari.Contains(m.Kodu) && m.Kodu != "" || kategoriKodlari.Contains(m.Ozelkod) && m.Ozelkod != null && m.Ozelkod != "") && m.SirketKodu == erp.Company))
                {
                    var sonuc23 = from bdet in erp.BelgeDetaylari
                                  join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                  where bdet.SirketKodu == erp.Company
                                      && bdet.GirisCikisKodu != 0
                                       && m.GiderTuru == Tur
                                      && bdet.ProjeId == mas.Id
                                      && bdet.Tarih >= baslangic && bdet.Tarih <= bitis
                                      && (turler.Contains(Convert.ToInt32(bdet.Turu)))
                                  select new { bdet.Net };
                    try { gider += sonuc23.Sum(s => s.Net ?? 0); }
                    catch { }
                }
                {
                    // Lines with no project, stored as 0 or null, are charged at the monthly rate.
                    // Lines on projects that were not matched are left out.
                    var sonuc = from bdet in erp.BelgeDetaylari
                                join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                where bdet.SirketKodu == erp.Company
                                    && bdet.GirisCikisKodu != 0
                                    && m.GiderTuru == Tur
                                    && (bdet.ProjeId == 0 || bdet.ProjeId == null)
                                    && bdet.Tarih >= baslangic && bdet.Tarih <= bitis
                                    && (turler.Contains(Convert.ToInt32(bdet.Turu)))
                                select new { bdet.Net };
                    try { gider += sonuc.Sum(s => s.Net ?? 0) / 100 * rate; }
                    catch { }
                }
            }
            // Returns the total built by the chosen branch. It is 0 when every part failed or
            // matched nothing.
            return gider;
        }

    }
}
