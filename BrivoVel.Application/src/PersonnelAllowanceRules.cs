/*
 * Picks a person's daily allowance from a table of rate rows and sums exempt, taxable and total
 * amounts over allowance rows, optionally recomputing them from day counts. Rows are loose
 * string-to-object dictionaries, and numbers are read through ico and icp, which treat a missing
 * key or null as 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application
{
    public static class PersonnelAllowanceRules
    {
        /// <summary>
        /// Tries three lookups in order, each only while the result is still zero or less: Unvan
        /// matching UnvanKodu exactly, ZiraatGosterge within EkGostergeMin..EkGostergeMax, then
        /// PersonelDerece within KadroDereceMin..KadroDereceMax; fallback is returned when all give
        /// nothing.
        /// </summary>
        public static decimal Daily(
            Dictionary<string, object> person,
            IEnumerable<Dictionary<string, object>> rates,
            decimal fallback)
        {
            var title = Convert.ToString(person?.GetValueOrDefault("Unvan"));
            var daily = 0m;

            if (!string.IsNullOrWhiteSpace(title)) {
                // With no matching rate the empty dictionary makes GunlukTutar read as 0.
                daily = ico(rates.FirstOrDefault(r =>
                    Convert.ToString(r.GetValueOrDefault("UnvanKodu")) == title) ?? new(), "GunlukTutar");
            }

            if (daily <= 0m) {
                var indicatorValue = person?.GetValueOrDefault("ZiraatGosterge");
                // Only a boxed decimal matches here; an int or string indicator skips this step.
                if (indicatorValue is decimal indicator) {
                    daily = ico(rates.FirstOrDefault(r =>
                        r.GetValueOrDefault("EkGostergeMin") is not null &&
                        r.GetValueOrDefault("EkGostergeMax") is not null &&
                        indicator >= ico(r, "EkGostergeMin") && indicator <= ico(r, "EkGostergeMax")) ?? new(), "GunlukTutar");
                }
            }

            if (daily <= 0m && int.TryParse(Convert.ToString(person?.GetValueOrDefault("PersonelDerece")), out var degree)) {
                daily = ico(rates.FirstOrDefault(r =>
                    r.GetValueOrDefault("KadroDereceMin") is not null &&
                    r.GetValueOrDefault("KadroDereceMax") is not null &&
                    degree >= ico(r, "KadroDereceMin") && degree <= ico(r, "KadroDereceMax")) ?? new(), "GunlukTutar");
            }

            return daily > 0m ? daily : fallback;
        }

        public static (decimal Exempt, decimal Taxable, decimal Total) Totals(
            IEnumerable<Dictionary<string, object>> rows,
            decimal daily,
            bool recalculate,
            ISet<string> columns)
        {
            var exempt = 0m;
            var taxable = 0m;
            var total = 0m;

            foreach (var row in rows) {
                var rowExempt = icp(row, "MuafTutar");
                var rowTaxable = icp(row, "VergiyeTabiTutar");
                var rowTotal = columns.Contains("ToplamHarcirah") ? icp(row, "ToplamHarcirah") : rowExempt + rowTaxable;
                // Recalculation needs the flag, a positive daily rate and a GunSayisi column; the
                // row's own positive GunlukTutar beats the passed rate. Example: 3 days at 400
                // plus 250 lodging gives 1450; with 1000 exempt, taxable becomes 450. Exempt is
                // never recomputed.
                if (recalculate && daily > 0m && columns.Contains("GunSayisi")) {
                    var rowDaily = columns.Contains("GunlukTutar") && icp(row, "GunlukTutar") > 0m
                        ? icp(row, "GunlukTutar") : daily;
                    var calculated = icp(row, "GunSayisi") * rowDaily + icp(row, "KonaklamaTutar");
                    if (columns.Contains("VergiyeTabiTutar")) rowTaxable = Math.Max(0m, calculated - rowExempt);
                    rowTotal = columns.Contains("ToplamHarcirah") ? calculated : rowExempt + rowTaxable;
                }
                exempt += rowExempt;
                taxable += rowTaxable;
                total += rowTotal;
            }

            return (exempt, taxable, total);
        }

        /// <summary>
        /// Convert.ToDecimal throws on a non-numeric string.
        /// </summary>
        internal static decimal ico(Dictionary<string, object> r, string k) => Convert.ToDecimal(r.GetValueOrDefault(k) ?? 0m);
        internal static decimal icp(Dictionary<string, object> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0m);
    }
}
