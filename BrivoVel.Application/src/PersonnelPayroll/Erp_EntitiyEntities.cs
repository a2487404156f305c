/*
 * Holds an in-memory set of payroll lists and allowance figures, and runs salary conversions
 * against it. ConvertSalary, and the full-calculation branch of Minimum, put the snapshot into an
 * AsyncLocal slot, call PuantajHesaplayici, and restore the previous slot value in a finally
 * block. While such a call runs in the same async flow, PayrollScope.Current and FormMenu.SirketNo
 * return that snapshot and its Company. Minimum picks the latest PersonelBordroSabitleri row for
 * the snapshot's company, falls back to built-in defaults, and divides the result to give a
 * monthly, daily or hourly figure.
 */
using BrivoVel.Application.PersonnelPayrollModel;

namespace BrivoVel.Application.PersonnelPayroll
{
    /// <summary>
    /// Snapshot whose lists default to empty collections and are set only at initialization.
    /// Dispose has an empty body, so wrapping the snapshot in using releases nothing.
    /// </summary>
    public sealed class Erp_EntitiyEntities : IDisposable
    {
        public string Company { get; init; } = "";

        public List<Personel> Personel { get; init; } = [];
        public List<PersonelKanunTanimlari> PersonelKanunTanimlari { get; init; } = [];
        public List<PersonelBordroSabitleri> PersonelBordroSabitleri { get; init; } = [];
        public List<PersonelPuantaj> PersonelPuantaj { get; init; } = [];
        public List<PersonelSigortaKodlari> PersonelSigortaKodlari { get; init; } = [];
        public List<PersonelSSKGrupKodlari> PersonelSSKGrupKodlari { get; init; } = [];
        public List<PersonelAile> PersonelAile { get; init; } = [];

        public (decimal Transport, decimal Food, decimal Other) PersistedAllowances { get; init; }
        public (decimal Transport, decimal Food, decimal Other) RecalculatedAllowances { get; init; }

        /// <summary>
        /// This flag is internal and settable after construction, so the triple returned by
        /// Allowances can change on the same instance. It defaults to false, which selects
        /// PersistedAllowances.
        /// </summary>
        internal bool UseRecalculatedAllowances
        {
            get;
            set;
        }

        internal (decimal Transport, decimal Food, decimal Other)
            Allowances => UseRecalculatedAllowances ? RecalculatedAllowances : PersistedAllowances;

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// AsyncLocal keeps one value per async flow: a value set here flows into calls started
    /// afterwards, but changes made inside awaited calls do not flow back to the caller.
    /// </summary>
    internal static class PayrollScope
    {
        internal static readonly AsyncLocal<Erp_EntitiyEntities?> Slot = new();

        internal static Erp_EntitiyEntities Current
            => Slot.Value ?? throw new InvalidOperationException("Personel hesaplama verisi yüklenmedi.");
    }

    internal static class FormMenu
    {
        /// <summary>
        /// Reads Company through Current, so it throws the same exception when no snapshot is set.
        /// </summary>
        internal static string SirketNo => PayrollScope.Current.Company;
    }

    public static class PersonnelPayrollRules
    {
        public static decimal ConvertSalary(Erp_EntitiyEntities snapshot, int id, decimal salary, int netGross, int month, int year)
        {
            // The previous value is saved and put back in finally, so nested calls see their own
            // snapshot and the slot is restored even when the calculator or the switch throws.
            var previous = PayrollScope.Slot.Value;
            PayrollScope.Slot.Value = snapshot;

            try
            {
                // netGross 0 calls BruttenNetTutarGetir and 1 calls NettenBrutTutarGetir, each
                // with 0 as the last argument; any other value throws ArgumentException.
                var value = netGross switch
                {
                    0 => PuantajHesaplayici.BruttenNetTutarGetir(salary, month, year, id, 0),
                    1 => PuantajHesaplayici.NettenBrutTutarGetir(salary, month, year, id, 0),
                    _ => throw new ArgumentException("Net / Brüt seçimi geçersiz.")
                };

                // A result of zero or less counts as no result, and the input comes back
                // unchanged; for example, a computed 0 for salary 20000 returns 20000.
                return value > 0 ? value : salary;
            }
            finally
            {
                PayrollScope.Slot.Value = previous;
            }
        }

        public static decimal Minimum(Erp_EntitiyEntities snapshot, int id, int netGross, int kind)
        {
            // Takes the row for the snapshot's company that has AsgariUcret16YasBuyukler set,
            // latest by Yil and then Ay; rates is null when no row matches.
            var rates = snapshot.PersonelBordroSabitleri
                .Where(c => c.SirketKodu == snapshot.Company && c.AsgariUcret16YasBuyukler.HasValue)
                .OrderByDescending(c => c.Yil)
                .ThenByDescending(c => c.Ay)
                .FirstOrDefault();
            // With no row, the figures fall back to built-in defaults: 33030, 30 days and 7.5
            // hours.
            var minimum = rates?.AsgariUcret16YasBuyukler ?? 33030m;
            var monthlyDays = rates?.AylikPrimGunu ?? 30m;
            var dailyHours = rates?.GunlukCalismaSaati ?? 7.5m;
            // Non-positive day or hour values are replaced so that the divisor chosen below is
            // never zero or negative.
            if (monthlyDays <= 0) monthlyDays = 30m;
            if (dailyHours <= 0) dailyHours = 7.5m;
            // AylikCalismaSaati takes priority; otherwise hours come from days times daily hours,
            // for example 30 × 7.5 = 225.
            var monthlyHours = rates?.AylikCalismaSaati ?? (monthlyDays * dailyHours);
            if (monthlyHours <= 0)
                monthlyHours = monthlyDays * dailyHours;
            // kind 2 divides by monthly hours and 1 by monthly days; any other kind returns the
            // monthly amount.
            var divisor = kind switch
            {
                2 => monthlyHours,
                1 => monthlyDays,
                _ => 1m
            };

            // For netGross 1 the gross figure itself is divided, for example 33030 / 30 = 1101 per
            // day with the defaults.
            if (netGross == 1)
                return minimum / divisor;

            // This check comes after the netGross 1 return, so any value other than 0 or 1 throws
            // here.
            if (netGross != 0)
                throw new ArgumentException("Net / Brüt seçimi geçersiz.");

            // Only a positive id runs the full calculation; an id of 0 or less goes straight to
            // the fixed-rate fallback.
            if (id > 0)
            {
                var previous = PayrollScope.Slot.Value;
                PayrollScope.Slot.Value = snapshot;

                try
                {
                    // Single throws if the snapshot has no row or several rows for the id. The
                    // finally still restores the slot, and the exception propagates instead of
                    // reaching the fallback.
                    var person = snapshot.Personel.Single(p => p.PersonelId == id);
                    // Passes the row's Ay and Yil, or today's month and year when they are
                    // missing, the minimum as the amount, the fixed 225, the person's KanunId or
                    // 0, and zeros in all other positions.
                    var result = PuantajHesaplayici.TamBordroHesapla(
                        id,
                        rates?.Ay ?? DateTime.Today.Month,
                        rates?.Yil ?? DateTime.Today.Year,
                        minimum,
                        225,
                        0,
                        0,
                        0,
                        0,
                        0,
                        0,
                        person.KanunId ?? 0,
                        0,
                        0,
                        0,
                        0,
                        0);

                    // A NetUcret of zero or less falls through to the fallback below.
                    if (result.NetUcret > 0)
                        return result.NetUcret / divisor;
                }
                finally
                {
                    PayrollScope.Slot.Value = previous;
                }
            }

            var brut = minimum;
            // The fallback deducts the employee rates from the gross, which default to 9 + 5 + 1 =
            // 15 percent: 33030 − 4954.5 = 28075.5 a month, or 935.85 a day with kind 1.
            var fallbackNet = brut
                - (brut * ((rates?.SigortaPrimOranMalYaslilikVeOlumIsci ?? 9m) + (rates?.SigortaPrimOranGenelSaglikIsci ?? 5m)) / 100m)
                - (brut * (rates?.SigortaPrimOranIssizlikSigortaIsci ?? 1m) / 100m);
            return fallbackNet / divisor;
        }
    }
}
