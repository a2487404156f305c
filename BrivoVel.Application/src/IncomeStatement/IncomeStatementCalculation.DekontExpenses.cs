/*
 * Computes expense totals for an income statement period from voucher lines (DekontHareketleri) in
 * two variants: service lines ("Hizmet"), and account lines ("Muhasebe Hesabı") whose KalemKodu
 * starts with "7". Both methods pick a percentage from filter.Rates by the month of the start date
 * and clamp it to 0–100. They then branch on filter.Method to decide which lines count in full and
 * which count only at that percentage. They share the class's kategoriler, filter and erp state,
 * and every query is limited to erp.Company and the inclusive date range. A sum that throws is
 * swallowed, so a failing query adds nothing instead of stopping the report.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application.IncomeStatement;

public sealed partial class IncomeStatementCalculation
{
    /// <summary>
    /// Returns the service-line expense for the inclusive range baslangic to bitis. Lines are
    /// inner-joined to Malzemeler on MalzemeId, so a line whose MalzemeId is null or matches no
    /// material never counts, in any method. A filter.Method outside 0–4 falls through every branch
    /// and returns 0.
    /// </summary>
    private decimal GiderGetirDekont(DateTime baslangic, DateTime bitis)
    {
        checked
        {
            decimal result = default(decimal);
            // Copied into an array so the queries below can test membership with Contains; method
            // 4 also uses it to match project codes.
            string[] kategoriKodlari = kategoriler.ToArray();
            decimal kTLKoru = checked(new decimal(0));
            // Rates is indexed by the start month minus one, so a range starting in March uses
            // Rates[2]. Only the start month is read, so a range spanning several months uses one
            // rate throughout. If Rates is missing or too short, the exception is swallowed and
            // the rate stays 0, which zeroes every percentage-weighted part.
            try
            {
                if (baslangic.Month == 1)
                {
                    kTLKoru = filter.Rates[0];
                }
                else if (baslangic.Month == 2)
                {
                    kTLKoru = filter.Rates[1];
                }
                else if (baslangic.Month == 3)
                {
                    kTLKoru = filter.Rates[2];
                }
                else if (baslangic.Month == 4)
                {
                    kTLKoru = filter.Rates[3];
                }
                else if (baslangic.Month == 5)
                {
                    kTLKoru = filter.Rates[4];
                }
                else if (baslangic.Month == 6)
                {
                    kTLKoru = filter.Rates[5];
                }
                else if (baslangic.Month == 7)
                {
                    kTLKoru = filter.Rates[6];
                }
                else if (baslangic.Month == 8)
                {
                    kTLKoru = filter.Rates[7];
                }
                else if (baslangic.Month == 9)
                {
                    kTLKoru = filter.Rates[8];
                }
                else if (baslangic.Month == 10)
                {
                    kTLKoru = filter.Rates[9];
                }
                else if (baslangic.Month == 11)
                {
                    kTLKoru = filter.Rates[10];
                }
                else if (baslangic.Month == 12)
                {
                    kTLKoru = filter.Rates[11];
                }
            }
            catch
            {
            }

            // Clamped to 0–100 so the percentage never scales an amount up or flips its sign; for
            // example, 130 becomes 100 and -5 becomes 0.
            if (kTLKoru > 100m)
            {
                kTLKoru = 100m;
            }

            if (kTLKoru < 0m)
            {
                kTLKoru = 0m;
            }

            // Methods 0 and 1 count lines whose material category is in kategoriKodlari at full
            // value. Null or empty categories are excluded here, even if kategoriKodlari holds an
            // empty string.
            if (filter.Method == 0 || filter.Method == 1)
            {
                var kategoriliSatirlar = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                    {
                        bdet,
                        m
                    })
                             where a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Hizmet" && kategoriKodlari.Contains(a.m.Kategorikodu) && a.m.Kategorikodu != null && a.m.Kategorikodu != ""
                             where a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                             select new { a.bdet.Tutar };
                try
                {
                    // If this sum throws, result stays 0, and for method 0 the uncategorized share
                    // below is still added.
                    result = kategoriliSatirlar.Sum(s => s.Tutar.GetValueOrDefault());
                }
                catch
                {
                }

                // Method 0 also adds uncategorized lines (null or empty category), but only at the
                // month's percentage.
                if (filter.Method == 0)
                {
                    var kategorisizSatirlar = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                        {
                            bdet,
                            m
                        })
                                  where a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Hizmet" && (a.m.Kategorikodu == null || a.m.Kategorikodu == "") && a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                                  select new { a.bdet.Tutar };
                    try
                    {
                        decimal kategorisizToplam = kategorisizSatirlar.Sum(s => s.Tutar.GetValueOrDefault());
                        // Divides before multiplying: a sum of 250 at a rate of 40 gives 250 / 100
                        // * 40 = 100.
                        result += kategorisizToplam / 100m * kTLKoru;
                    }
                    catch
                    {
                    }
                }
            }
            else if (filter.Method == 2)
            {
                // Method 2 takes every service line regardless of category and scales the whole
                // total by the rate.
                var hizmetSatirlari = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                    {
                        bdet,
                        m
                    })
                              where a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Hizmet" && a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                              select new { a.bdet.Tutar };
                try
                {
                    result = hizmetSatirlari.Sum(s => s.Tutar.GetValueOrDefault());
                }
                catch
                {
                }

                // Applied even if the sum failed; a result of 0 stays 0 after scaling.
                result = result / 100m * kTLKoru;
            }
            else if (filter.Method == 3)
            {
                // Method 3 yields the same figure as method 2 by adding the scaled sum to the
                // starting 0 in one step.
                var hizmetSatirlari = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                    {
                        bdet,
                        m
                    })
                              where a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Hizmet" && a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                              select new { a.bdet.Tutar };
                try
                {
                    result += hizmetSatirlari.Sum(s => s.Tutar.GetValueOrDefault()) / 100m * kTLKoru;
                }
                catch
                {
                }
            }
            else if (filter.Method == 4)
            {
                // Method 4 splits by project instead of category. A project qualifies when its
                // Kodu or Ozelkod is in kategoriKodlari and it belongs to erp.Company.
                var uygunProjeler = from m in erp.ProjeKodlari
                                 where (kategoriKodlari.Contains(m.Kodu) && m.Kodu != "" || kategoriKodlari.Contains(m.Ozelkod) && m.Ozelkod != null && m.Ozelkod != "") && m.SirketKodu == erp.Company
                                 select m;
                // Each qualifying project runs its own query, and its lines are added at full
                // value. A project that matches through both Kodu and Ozelkod is still one row, so
                // it is counted once.
                foreach (ProjeKodlari mas in uygunProjeler)
                {
                    var projeSatirlari = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                        {
                            bdet,
                            m
                        })
                                  where (a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Hizmet" && a.bdet.ProjeId == mas.Id) ? true : false
                                  where a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                                  select new { a.bdet.Tutar };
                    // If one project's sum fails, that project is skipped and the loop continues
                    // with the next.
                    try
                    {
                        result += projeSatirlari.Sum(s => s.Tutar.GetValueOrDefault());
                    }
                    catch
                    {
                    }
                }

                // Lines with ProjeId 0 or null count only at the rate. Lines tied to a project
                // that did not qualify fall into neither query and add nothing.
                var projesizSatirlar = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                    {
                        bdet,
                        m
                    })
                              where (a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Hizmet" && (a.bdet.ProjeId == 0 || !a.bdet.ProjeId.HasValue)) ? true : false
                              where a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                              select new { a.bdet.Tutar };
                try
                {
                    result += projesizSatirlar.Sum(s => s.Tutar.GetValueOrDefault()) / 100m * kTLKoru;
                }
                catch
                {
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Follows the same scheme as GiderGetirDekont, but for account lines: TurAdi "Muhasebe Hesabı"
    /// with a KalemKodu starting with "7". Only method 4 is handled separately; every other
    /// filter.Method value, including values outside 0–4, scales the whole total by the rate. The
    /// join to Malzemeler still requires a matching material for a line to count.
    /// </summary>
    private decimal GiderGetirDekontMuhasebeHesabi(DateTime baslangic, DateTime bitis)
    {
        checked
        {
            decimal result = default(decimal);
            string[] kategoriKodlari = kategoriler.ToArray();
            decimal kTLKoru = checked(new decimal(0));
            // Uses the same month-to-rate lookup as GiderGetirDekont, and a failure likewise
            // leaves the rate at 0.
            try
            {
                if (baslangic.Month == 1)
                {
                    kTLKoru = filter.Rates[0];
                }
                else if (baslangic.Month == 2)
                {
                    kTLKoru = filter.Rates[1];
                }
                else if (baslangic.Month == 3)
                {
                    kTLKoru = filter.Rates[2];
                }
                else if (baslangic.Month == 4)
                {
                    kTLKoru = filter.Rates[3];
                }
                else if (baslangic.Month == 5)
                {
                    kTLKoru = filter.Rates[4];
                }
                else if (baslangic.Month == 6)
                {
                    kTLKoru = filter.Rates[5];
                }
                else if (baslangic.Month == 7)
                {
                    kTLKoru = filter.Rates[6];
                }
                else if (baslangic.Month == 8)
                {
                    kTLKoru = filter.Rates[7];
                }
                else if (baslangic.Month == 9)
                {
                    kTLKoru = filter.Rates[8];
                }
                else if (baslangic.Month == 10)
                {
                    kTLKoru = filter.Rates[9];
                }
                else if (baslangic.Month == 11)
                {
                    kTLKoru = filter.Rates[10];
                }
                else if (baslangic.Month == 12)
                {
                    kTLKoru = filter.Rates[11];
                }
            }
            catch
            {
            }

            // Clamped to 0–100 exactly as in GiderGetirDekont.
            if (kTLKoru > 100m)
            {
                kTLKoru = 100m;
            }

            if (kTLKoru < 0m)
            {
                kTLKoru = 0m;
            }

            if (filter.Method == 4)
            {
                var uygunProjeler = from m in erp.ProjeKodlari
                                 where (kategoriKodlari.Contains(m.Kodu) && m.Kodu != "" || kategoriKodlari.Contains(m.Ozelkod) && m.Ozelkod != null && m.Ozelkod != "") && m.SirketKodu == erp.Company
                                 select m;
                // Project lines count at full value, with one query per qualifying project. The
                // KalemKodu null check comes before StartsWith, so a null code is filtered out
                // rather than tested.
                foreach (ProjeKodlari mas in uygunProjeler)
                {
                    var projeSatirlari = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                        {
                            bdet,
                            m
                        })
                                 where (a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Muhasebe Hesabı" && a.bdet.KalemKodu != null && a.bdet.KalemKodu.StartsWith("7")) ? true : false
                                 where (a.bdet.ProjeId == mas.Id) ? true : false
                                 where a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                                 select new { a.bdet.Tutar };
                    try
                    {
                        result += projeSatirlari.Sum(s => s.Tutar.GetValueOrDefault());
                    }
                    catch
                    {
                    }
                }

                var projesizSatirlar = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                    {
                        bdet,
                        m
                    })
                              where (a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Muhasebe Hesabı" && a.bdet.KalemKodu != null && a.bdet.KalemKodu.StartsWith("7")) ? true : false
                              where (a.bdet.ProjeId == 0 || !a.bdet.ProjeId.HasValue) ? true : false
                              where a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                              select new { a.bdet.Tutar };
                try
                {
                    // Unassigned lines (ProjeId 0 or null) are added at the rate; for example,
                    // 1,000 at a rate of 25 adds 250.
                    result += projesizSatirlar.Sum(s => s.Tutar.GetValueOrDefault()) / 100m * kTLKoru;
                }
                catch
                {
                }
            }
            else
            {
                // Outside method 4 there is no category or project split: all matching account
                // lines are summed first and then scaled.
                var hesapSatirlari = from a in erp.DekontHareketleri.Join(erp.Malzemeler, (DekontHareketleri bdet) => bdet.MalzemeId, (Malzemeler m) => (int?)m.MalzemeId, (DekontHareketleri bdet, Malzemeler m) => new
                    {
                        bdet,
                        m
                    })
                              where (a.bdet.SirketKodu == erp.Company && a.bdet.TurAdi == "Muhasebe Hesabı" && a.bdet.KalemKodu != null && a.bdet.KalemKodu.StartsWith("7")) ? true : false
                              where a.bdet.Tarih >= baslangic && a.bdet.Tarih <= bitis
                              select new { a.bdet.Tutar };
                try
                {
                    result = hesapSatirlari.Sum(s => s.Tutar.GetValueOrDefault());
                }
                catch
                {
                }

                // If the sum failed, result is still 0, so the scaled result is 0 as well.
                result = result / 100m * kTLKoru;
            }

            return result;
        }
    }
}
