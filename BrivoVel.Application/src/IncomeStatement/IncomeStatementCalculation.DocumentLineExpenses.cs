/*
 * Computes a decimal total of the Net values of BelgeDetaylari rows for erp.Company whose Turu is
 * 4, whose GirisCikisKodu is non-zero and whose Tarih falls within an inclusive date range, using
 * one of five filter.Method modes. A percentage taken from filter.Rates for the start month scales
 * one of two things. In mode 2 it scales the whole total. In modes 0, 3 and 4 it scales only the
 * rows outside the selected categories, cost centres or projects. The kategoriler collection is
 * matched against material category codes, cost centre codes or project codes, depending on the
 * mode. Each query sum is guarded, so a failure leaves the running total as it was.
 */
using System;
using System.Linq;

namespace BrivoVel.Application.IncomeStatement
{
    public sealed partial class IncomeStatementCalculation
    {
        /// <summary>
        /// Returns 0 for any filter.Method outside 0 to 4, because toplam is only assigned inside
        /// those branches.
        /// </summary>
        private decimal GiderGetir(DateTime baslangic, DateTime bitis)
        {
            decimal toplam = 0;

            // Only rows whose Turu is 4 are included; the array form lets each query test
            // membership with Contains.
            int[] turler = new int[1]
            {
            4
            };

            // Array copy of kategoriler used by the queries' Contains tests. When it is empty, the
            // categorised sum in modes 0 and 1 and the loops in modes 3 and 4 select nothing.
            string[] kategoriKodlari = kategoriler.ToArray();

            decimal artan = 0;

            // The rate depends only on the start date's month, so month m maps to filter.Rates[m -
            // 1]. A range from 15 March to 10 April uses Rates[2] throughout. If Rates is too
            // short or the access throws, the empty catch leaves artan at 0.
            try
            {
                if (baslangic.Month == 1)
                {
                    artan = filter.Rates[0];
                }
                else
                {
                    if (baslangic.Month == 2)
                    {
                        artan = filter.Rates[1];
                    }
                    else
                    {
                        if (baslangic.Month == 3)
                        {
                            artan = filter.Rates[2];
                        }
                        else
                        {
                            if (baslangic.Month == 4)
                            {
                                artan = filter.Rates[3];
                            }
                            else
                            {
                                if (baslangic.Month == 5)
                                {
                                    artan = filter.Rates[4];
                                }
                                else
                                {
                                    if (baslangic.Month == 6)
                                    {
                                        artan = filter.Rates[5];
                                    }
                                    else
                                    {
                                        if (baslangic.Month == 7)
                                        {
                                            artan = filter.Rates[6];
                                        }
                                        else
                                        {
                                            if (baslangic.Month == 8)
                                            {
                                                artan = filter.Rates[7];
                                            }
                                            else
                                            {
                                                if (baslangic.Month == 9)
                                                {
                                                    artan = filter.Rates[8];
                                                }
                                                else
                                                {
                                                    if (baslangic.Month == 10)
                                                    {
                                                        artan = filter.Rates[9];
                                                    }
                                                    else
                                                    {
                                                        if (baslangic.Month == 11)
                                                        {
                                                            artan = filter.Rates[10];
                                                        }
                                                        else
                                                        {
                                                            if (baslangic.Month == 12)
                                                            {
                                                                artan = filter.Rates[11];
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // Clamps the rate to between 0 and 100 percent, so 120 becomes 100 and -5 becomes 0.
            // The share applied below can therefore never exceed the full sum it scales.
            if (artan > 100)
            {
                artan = 100;
            }

            if (artan < 0)
            {
                artan = 0;
            }

            // Modes 0 and 1 share the categorised sum; only mode 0 also adds a percentage of
            // uncategorised rows.
            if (filter.Method == 0 || filter.Method == 1)
            {
                // Rows whose material has a non-empty category code listed in kategoriler are
                // counted at their full Net.
                var miktarlars = from bdet in erp.BelgeDetaylari
                                 join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                 where bdet.SirketKodu == erp.Company && bdet.GirisCikisKodu != 0 && kategoriKodlari.Contains(m.Kategorikodu) && (m.Kategorikodu != null && m.Kategorikodu != "") && bdet.Tarih >= baslangic && bdet.Tarih <= bitis && bdet.Turu != null && turler.Contains((int)bdet.Turu)
                                 select new
                                 {
                                     Net = bdet.Net
                                 };
                try
                {
                    // Null Net values count as zero; if the query throws, toplam stays 0.
                    toplam = miktarlars.Sum(s => s.Net ?? 0);
                }
                catch
                {
                }

                if (filter.Method == 0)
                {
                    // Complement of the query above: rows whose material has a null or empty
                    // category code.
                    var hammal = from bdet in erp.BelgeDetaylari
                                 join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                 where bdet.SirketKodu == erp.Company && bdet.GirisCikisKodu != 0 && ((m.Kategorikodu == null || m.Kategorikodu == "") && bdet.Tarih >= baslangic && bdet.Tarih <= bitis && bdet.Turu != null && turler.Contains((int)bdet.Turu))
                                 select new
                                 {
                                     Net = bdet.Net
                                 };
                    try
                    {
                        var netToplam = hammal.Sum(s => s.Net ?? 0);
                        // Uses decimal arithmetic, so there is no integer truncation. An
                        // uncategorised Net of 2000 with artan 15 adds 2000 / 100 * 15 = 300 to
                        // the categorised total.
                        toplam = toplam + (netToplam / 100 * artan);
                    }
                    catch
                    {
                    }
                }
            }
            else if (filter.Method == 2)
            {
                // Mode 2 ignores categories entirely and takes every row that passes the company,
                // date and type filters.
                var miktarlars = from bdet in erp.BelgeDetaylari
                                 join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                 where bdet.SirketKodu == erp.Company && bdet.GirisCikisKodu != 0 && bdet.Tarih >= baslangic && bdet.Tarih <= bitis && bdet.Turu != null && turler.Contains((int)bdet.Turu)
                                 select new
                                 {
                                     Net = bdet.Net
                                 };
                try
                {
                    toplam = miktarlars.Sum(s => s.Net ?? 0);
                }
                catch
                {
                }

                // The whole sum is scaled: toplam 5000 with artan 40 gives 2000, and artan 0 makes
                // the method return 0.
                toplam = (toplam / 100 * artan);
            }
            else if (filter.Method == 3)
            {
                // Selects the company's cost centres whose Kodu or GrupKodu is non-empty and
                // listed in kategoriler. The rows of each matched centre are summed at full value
                // and added.
                foreach (var mas in from m in erp.MasrafMerkezleri
                                    where ((kategoriKodlari.Contains(m.Kodu) && (m.Kodu != "")) || (kategoriKodlari.Contains(m.GrupKodu) && m.GrupKodu != null && m.GrupKodu != "")) && m.SirketKodu == erp.Company
                                    select m)
                {
                    var miktarlars = from bdet in erp.BelgeDetaylari
                                     join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                     where bdet.SirketKodu == erp.Company && bdet.GirisCikisKodu != 0 && bdet.MasrafMerkeziId == mas.Id && bdet.Tarih >= baslangic && bdet.Tarih <= bitis && bdet.Turu != null && turler.Contains((int)bdet.Turu)
                                     select new
                                     {
                                         Net = bdet.Net
                                     };
                    try
                    {
                        // A failed query for one centre skips only that centre's contribution; the
                        // loop continues with the rest.
                        toplam = toplam + (miktarlars.Sum(s => s.Net ?? 0));
                    }
                    catch
                    {
                    }
                }

                // Rows with no cost centre (id 0 or null) contribute only artan percent, as
                // uncategorised rows do in mode 0. Rows tied to a cost centre that was not
                // selected contribute nothing at all.
                var hammal = from bdet in erp.BelgeDetaylari
                             join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                             where bdet.SirketKodu == erp.Company && bdet.GirisCikisKodu != 0 && ((bdet.MasrafMerkeziId == 0 || (bdet.MasrafMerkeziId == null)) && bdet.Tarih >= baslangic && bdet.Tarih <= bitis && bdet.Turu != null && turler.Contains((int)bdet.Turu))
                             select new
                             {
                                 Net = bdet.Net
                             };
                try
                {
                    var netToplam = hammal.Sum(s => s.Net ?? 0);
                    toplam = toplam + (netToplam / 100 * artan);
                }
                catch
                {
                }
            }
            else if (filter.Method == 4)
            {
                // Same scheme as mode 3, but over ProjeKodlari: it matches on Kodu or Ozelkod and
                // links rows through ProjeId.
                foreach (var mas in from m in erp.ProjeKodlari
                                    where ((kategoriKodlari.Contains(m.Kodu) && (m.Kodu != "")) || (kategoriKodlari.Contains(m.Ozelkod) && m.Ozelkod != null && m.Ozelkod != "")) && m.SirketKodu == erp.Company
                                    select m)
                {
                    // Rows carrying the matched project's Id are summed at full value; no category
                    // filter applies here.
                    var miktarlars = from bdet in erp.BelgeDetaylari
                                     join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                                     where bdet.SirketKodu == erp.Company && bdet.GirisCikisKodu != 0 && bdet.ProjeId == mas.Id && bdet.Tarih >= baslangic && bdet.Tarih <= bitis && bdet.Turu != null && turler.Contains((int)bdet.Turu)
                                     select new
                                     {
                                         Net = bdet.Net
                                     };
                    try
                    {
                        toplam = toplam + (miktarlars.Sum(s => s.Net ?? 0));
                    }
                    catch
                    {
                    }
                }

                // Rows without a project (ProjeId 0 or null) add artan percent of their Net. Rows
                // of unselected projects are left out.
                var hammal = from bdet in erp.BelgeDetaylari
                             join m in erp.Malzemeler on bdet.MalzemeId equals m.MalzemeId
                             where bdet.SirketKodu == erp.Company && bdet.GirisCikisKodu != 0 && ((bdet.ProjeId == 0 || (bdet.ProjeId == null)) && bdet.Tarih >= baslangic && bdet.Tarih <= bitis && bdet.Turu != null && turler.Contains((int)bdet.Turu))
                             select new
                             {
                                 Net = bdet.Net
                             };
                try
                {
                    var netToplam = hammal.Sum(s => s.Net ?? 0);
                    toplam = toplam + (netToplam / 100 * artan);
                }
                catch
                {
                }
            }

            // The result is the full-value sum plus any percentage share, returned without
            // rounding.
            return toplam;
        }
    }
}
