/*
 * Sums the Net amounts of erp.BelgeDetaylari lines, joined to erp.Malzemeler, for one Tur and
 * Kategori pair over a date range, and weights part or all of that sum by a monthly rate chosen by
 * filter.Method. The method reads the shared fields erp, filter and kategoriler and changes none
 * of them. For every method, only lines of the current erp.Company with a nonzero GirisCikisKodu,
 * a non-null Turu in turler and a Tarih inside the inclusive range are counted. A line with a null
 * Net adds 0. Any exception while summing is swallowed, so that part adds nothing to the result.
 */
using System;
using System.Linq;

namespace BrivoVel.Application.IncomeStatement;

public sealed partial class IncomeStatementCalculation
{
    /// <summary>
    /// Returns 0 when filter.Method is not between 0 and 4.
    /// </summary>
    private decimal GiderGetirTurKategori(DateTime baslangic, DateTime bitis, string Tur, string Kategori)
    {
        var sonuc = 0.0m;
        // Only lines whose Turu equals 4 pass the turler.Contains check in every query below.
        var turler = new[] { 4 };
        // Snapshots kategoriler once, so every query in this call tests against the same set of
        // codes.
        var kategoriKodlari = kategoriler.ToArray();
        decimal otv = 0.0m;
        try
        {
            // Month is always 1 to 12, so exactly one branch runs and month m reads Rates[m - 1].
            // Only the start month counts, even if the range spans several months. If reading the
            // rate throws, the catch leaves otv at 0, and every weighted part then adds nothing.
            if (baslangic.Month == 1)
                otv = filter.Rates[0];
            else if (baslangic.Month == 2)
                otv = filter.Rates[1];
            else if (baslangic.Month == 3)
                otv = filter.Rates[2];
            else if (baslangic.Month == 4)
                otv = filter.Rates[3];
            else if (baslangic.Month == 5)
                otv = filter.Rates[4];
            else if (baslangic.Month == 6)
                otv = filter.Rates[5];
            else if (baslangic.Month == 7)
                otv = filter.Rates[6];
            else if (baslangic.Month == 8)
                otv = filter.Rates[7];
            else if (baslangic.Month == 9)
                otv = filter.Rates[8];
            else if (baslangic.Month == 10)
                otv = filter.Rates[9];
            else if (baslangic.Month == 11)
                otv = filter.Rates[10];
            else if (baslangic.Month == 12)
                otv = filter.Rates[11];
        }
        catch
        {
            // ignore
        }

        // Clamps the rate to 0..100; for example, 150 becomes 100 and -5 becomes 0. This keeps any
        // weighted part between zero and the full sum.
        if (otv > 100)
            otv = 100;
        if (otv < 0)
            otv = 0;
        if (filter.Method is 0 or 1)
        {
            // For methods 0 and 1, lines count in full only if their material's Kategorikodu is
            // non-empty and is in kategoriKodlari.
            var sumsnetladtut =
                from bdet in erp.BelgeDetaylari
                join m in erp.Malzemeler
                    on bdet.MalzemeId equals m.MalzemeId
                where bdet.SirketKodu == erp.Company &&
                      bdet.GirisCikisKodu != 0 &&
                      m.GiderKategorisi == Kategori &&
                      m.GiderTuru == Tur &&
                      kategoriKodlari.Contains(m.Kategorikodu) &&
                      m.Kategorikodu != null && m.Kategorikodu != "" &&
                      bdet.Tarih >= baslangic &&
                      bdet.Tarih <= bitis &&
                      bdet.Turu is not null && turler.Contains((int)bdet.Turu)
                select new { bdet.Net };
            try
            {
                sonuc = sumsnetladtut.Sum(s => s.Net ?? 0);
            }
            catch
            {
                // ignore
            }

            // Method 0 also takes an otv share of the lines whose material has no Kategorikodu.
            // Method 1 leaves those lines out.
            if (filter.Method == 0)
            {
                var belgeSatirlari =
                    from bdet in erp.BelgeDetaylari
                    join m in erp.Malzemeler
                        on bdet.MalzemeId equals m.MalzemeId
                    where bdet.SirketKodu == erp.Company &&
                          bdet.GirisCikisKodu != 0 &&
                          m.GiderKategorisi == Kategori &&
                          m.GiderTuru == Tur &&
                          (m.Kategorikodu == null || m.Kategorikodu == "") &&
                          bdet.Tarih >= baslangic &&
                          bdet.Tarih <= bitis &&
                          bdet.Turu is not null && turler.Contains((int)bdet.Turu)
                    select new { bdet.Net };
                try
                {
                    // Divides by 100 before multiplying. With a Net total of 500 and otv 18, this
                    // adds 500 / 100 * 18 = 90.
                    sonuc += belgeSatirlari.Sum(s => s.Net ?? 0) / 100 * otv;
                }
                catch
                {
                    // ignore
                }
            }
        }
        else if (filter.Method == 2)
        {
            // Method 2 ignores kategoriKodlari and sums every matching line before weighting the
            // total.
            var sumsnetladtut =
                from bdet in erp.BelgeDetaylari
                join m in erp.Malzemeler
                    on bdet.MalzemeId equals m.MalzemeId
                where bdet.SirketKodu == erp.Company &&
                      bdet.GirisCikisKodu != 0 &&
                      m.GiderKategorisi == Kategori &&
                      m.GiderTuru == Tur &&
                      bdet.Tarih >= baslangic &&
                      bdet.Tarih <= bitis &&
                      bdet.Turu is not null && turler.Contains((int)bdet.Turu)
                select new { bdet.Net };
            try
            {
                sonuc = sumsnetladtut.Sum(s => s.Net ?? 0);
            }
            catch
            {
                // ignore
            }

            // Runs outside the try. If the sum threw, sonuc is still 0, so the result stays 0.
            sonuc = sonuc / 100 * otv;
        }
        else if (filter.Method == 3)
        {
            // Method 3 picks the erp.MasrafMerkezleri rows of the company whose Kodu or non-empty
            // GrupKodu is in kategoriKodlari. Lines booked to these rows count in full.
            var mass = erp.MasrafMerkezleri.Where(m =>
                ((kategoriKodlari.Contains(m.Kodu) && m.Kodu != "") ||
                 (kategoriKodlari.Contains(m.GrupKodu) && m.GrupKodu != null && m.GrupKodu != "")) &&
                m.SirketKodu == erp.Company);
            // Each picked row adds the sum of the lines whose MasrafMerkeziId equals its Id. A
            // failure in one row's sum skips only that row.
            foreach (var mas in mass)
            {
                var belgeSatirlari =
                    from bdet in erp.BelgeDetaylari
                    join m in erp.Malzemeler
                        on bdet.MalzemeId equals m.MalzemeId
                    where bdet.SirketKodu == erp.Company &&
                          bdet.GirisCikisKodu != 0 &&
                          m.GiderKategorisi == Kategori &&
                          m.GiderTuru == Tur &&
                          bdet.MasrafMerkeziId == mas.Id &&
                          bdet.Tarih >= baslangic &&
                          bdet.Tarih <= bitis &&
                          bdet.Turu is not null && turler.Contains((int)bdet.Turu)
                    select new { bdet.Net };
                try
                {
                    sonuc += belgeSatirlari.Sum(s => s.Net ?? 0);
                }
                catch
                {
                    // ignore
                }
            }

            // Lines with no MasrafMerkeziId (null or 0) are added as an otv share. Lines tied to
            // rows that were not picked are never counted.
            var sumsnetladtut =
                from bdet in erp.BelgeDetaylari
                join m in erp.Malzemeler
                    on bdet.MalzemeId equals m.MalzemeId
                where bdet.SirketKodu == erp.Company &&
                      bdet.GirisCikisKodu != 0 &&
                      m.GiderKategorisi == Kategori &&
                      m.GiderTuru == Tur &&
                      (bdet.MasrafMerkeziId == 0 || bdet.MasrafMerkeziId == null) &&
                      bdet.Tarih >= baslangic &&
                      bdet.Tarih <= bitis &&
                      bdet.Turu is not null && turler.Contains((int)bdet.Turu)
                select new { bdet.Net };
            try
            {
                sonuc += sumsnetladtut.Sum(s => s.Net ?? 0) / 100 * otv;
            }
            catch
            {
                // ignore
            }
        }
        else if (filter.Method == 4)
        {
            // Method 4 repeats the method 3 pattern over erp.ProjeKodlari, matching Kodu or a
            // non-empty Ozelkod and linking lines through ProjeId.
            var mass = erp.ProjeKodlari.Where(m =>
                ((kategoriKodlari.Contains(m.Kodu) && m.Kodu != "") ||
                 (kategoriKodlari.Contains(m.Ozelkod) && m.Ozelkod != null && m.Ozelkod != "")) &&
                m.SirketKodu == erp.Company);
            foreach (var mas in mass)
            {
                var belgeSatirlari =
                    from bdet in erp.BelgeDetaylari
                    join m in erp.Malzemeler
                        on bdet.MalzemeId equals m.MalzemeId
                    where bdet.SirketKodu == erp.Company &&
                          bdet.GirisCikisKodu != 0 &&
                          m.GiderKategorisi == Kategori &&
                          m.GiderTuru == Tur &&
                          bdet.ProjeId == mas.Id &&
                          bdet.Tarih >= baslangic &&
                          bdet.Tarih <= bitis &&
                          bdet.Turu is not null && turler.Contains((int)bdet.Turu)
                    select new { bdet.Net };
                try
                {
                    sonuc += belgeSatirlari.Sum(s => s.Net ?? 0);
                    sonuc.ToString();
                }
                catch
                {
                    // ignore
                }
            }

            // Unlike method 3, the unassigned share here also requires the material's Kategorikodu
            // to be null or empty. Lines with no ProjeId whose material has a code add nothing.
            var sumsnetladtut =
                from bdet in erp.BelgeDetaylari
                join m in erp.Malzemeler
                    on bdet.MalzemeId equals m.MalzemeId
                where bdet.SirketKodu == erp.Company &&
                      bdet.GirisCikisKodu != 0 &&
                      m.GiderKategorisi == Kategori &&
                      m.GiderTuru == Tur &&
                      (m.Kategorikodu == null || m.Kategorikodu == "") &&
                      (bdet.ProjeId == 0 || bdet.ProjeId == null) &&
                      bdet.Tarih >= baslangic &&
                      bdet.Tarih <= bitis &&
                      bdet.Turu is not null && turler.Contains((int)bdet.Turu)
                select new { bdet.Net };
            try
            {
                sonuc += sumsnetladtut.Sum(s => s.Net ?? 0) / 100 * otv;
            }
            catch
            {
                // ignore
            }
        }

        // The result can be a mix of full sums and otv-weighted sums, depending on filter.Method.
        return sonuc;
    }
}
