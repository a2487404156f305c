/*
 * Totals positive ledger expense postings for the current company over an inclusive date range,
 * counting only accounts whose code starts with "7". A percentage is taken from the filter by the
 * start date's month, clamped, and applied to the result. Method 0 scales the whole total. Method
 * 1 adds each matching project's total at full value and scales only the postings that have no
 * project. Any other method returns 0.
 */
using System;
using System.Linq;

namespace BrivoVel.Application.IncomeStatement
{
    /// <summary>
    /// Income statement calculation engine — calculates expenses
    /// for income statement filter parameters.
    /// </summary>
    public sealed partial class IncomeStatementCalculation
    {
        /// <summary>
        /// Get expense from accounting data.
        /// </summary>
        private decimal GiderGetirGenelMuhasebe(DateTime baslangic, DateTime bitis)
        {
            decimal geriyansimasi = 0;
            var kategoriKodlari = kategoriler.ToArray();
            decimal kur = 0;

            #region Exchange Rate
            try
            {
                // January reads Rates[0] and December reads Rates[11]. If Rates is null or too
                // short, the exception is swallowed and kur stays 0, so every scaled amount
                // becomes 0.
                if (baslangic.Month == 1) { kur = filter.Rates[0]; }
                else if (baslangic.Month == 2) { kur = filter.Rates[1]; }
                else if (baslangic.Month == 3) { kur = filter.Rates[2]; }
                else if (baslangic.Month == 4) { kur = filter.Rates[3]; }
                else if (baslangic.Month == 5) { kur = filter.Rates[4]; }
                else if (baslangic.Month == 6) { kur = filter.Rates[5]; }
                else if (baslangic.Month == 7) { kur = filter.Rates[6]; }
                else if (baslangic.Month == 8) { kur = filter.Rates[7]; }
                else if (baslangic.Month == 9) { kur = filter.Rates[8]; }
                else if (baslangic.Month == 10) { kur = filter.Rates[9]; }
                else if (baslangic.Month == 11) { kur = filter.Rates[10]; }
                else if (baslangic.Month == 12) { kur = filter.Rates[11]; }
            }
            catch { }

            // Clamping keeps kur a percentage between 0 and 100, so 150 becomes 100 and -5 becomes
            // 0.
            if (kur > 100)
                kur = 100;
            if (kur < 0)
                kur = 0;
            #endregion

            // yurt icici
            if (filter.Method == 0)
            {
                // The SelectMany combined with the HesapId condition pairs each detail line with
                // its account, acting as a join. Null amounts count as 0 in the sum below.
                var giderler = (from bdet in erp.MuhasebeFisDetaylari.SelectMany(bdet => erp.MuhasebeHesapPlani, (bdet, m) => new { bdet, m })
                         where bdet.bdet.HesapId == bdet.m.Id
                             && bdet.bdet.SirketKodu == erp.Company
                             && bdet.m.Kod != null
                             && bdet.m.Kod.StartsWith("7")
                             && bdet.bdet.Tarih >= baslangic
                             && bdet.bdet.Tarih <= bitis
                             && bdet.bdet.Tutar > 0
                         select new { bdet.bdet.Tutar });
                try
                {
                    // If the sum throws, geriyansimasi stays 0.
                    geriyansimasi = giderler.Sum(s => s.Tutar ?? 0);
                }
                catch { }

                // Divides before multiplying: a total of 5000 with kur 20 gives 5000 / 100 * 20 =
                // 1000.
                geriyansimasi = geriyansimasi / 100 * kur;
            }
            else if (filter.Method == 1)
            {
                // Because && binds tighter than ||, a project matches when its non-empty Kodu or
                // its non-null, non-empty Ozelkod is among the category codes. In either case its
                // company must also match.
                foreach (var mas in erp.ProjeKodlari.Where(m => (kategoriKodlari.Contains(m.Kodu) && m.Kodu != "" || kategoriKodlari.Contains(m.Ozelkod) && m.Ozelkod != null && m.Ozelkod != "") && m.SirketKodu == erp.Company))
                {
                    // Uses the same conditions as method 0 but limited to this project's Id. These
                    // totals are added without the kur scaling.
                    var projeGiderleri = (from bdet in erp.MuhasebeFisDetaylari.SelectMany(bdet => erp.MuhasebeHesapPlani, (bdet, m) => new { bdet, m })
                               where bdet.bdet.HesapId == bdet.m.Id
                                   && bdet.bdet.SirketKodu == erp.Company
                                   && bdet.m.Kod != null
                                   && bdet.m.Kod.StartsWith("7")
                                   && bdet.bdet.Tutar > 0
                                   && bdet.bdet.ProjeKoduId == mas.Id
                                   && bdet.bdet.Tarih >= baslangic
                                   && bdet.bdet.Tarih <= bitis
                               select new { bdet.bdet.Tutar });
                    try
                    {
                        // A failing sum skips only this project, and the amounts already
                        // accumulated are kept.
                        geriyansimasi += projeGiderleri.Sum(s => s.Tutar ?? 0);
                    }
                    catch { }
                }

                // destek
                var projesizGiderler = (from bdet in erp.MuhasebeFisDetaylari.SelectMany(bdet => erp.MuhasebeHesapPlani, (bdet, m) => new { bdet, m })
                           where bdet.bdet.HesapId == bdet.m.Id
                               && bdet.bdet.SirketKodu == erp.Company
                               && bdet.m.Kod != null
                               && bdet.m.Kod.StartsWith("7")
                               && bdet.bdet.Tutar > 0
                               && (bdet.bdet.ProjeKoduId == 0 || bdet.bdet.ProjeKoduId == null)
                               && bdet.bdet.Tarih >= baslangic
                               && bdet.bdet.Tarih <= bitis
                           select new { bdet.bdet.Tutar });
                try
                {
                    // Postings whose ProjeKoduId is 0 or null are scaled by kur before being
                    // added. For example, 2000 with kur 25 adds 500 on top of the project totals.
                    geriyansimasi += projesizGiderler.Sum(s => s.Tutar ?? 0) / 100 * kur;
                }
                catch { }
            }

            // For Method values other than 0 or 1, no query runs and 0 is returned.
            return geriyansimasi;
        }
    }
}
