/*
 * Maps cooperative modes to program codes, sums debt balances, computes late-payment interest and
 * expands schedules into dated periods. Interest charges each debit, newest first, only up to the
 * balance still owed. Periods turns a schedule into one period row per generated date.
 */
namespace BrivoVel.Server;

internal static class CooperativeRules
{
    /// <summary>
    /// Several modes share a code, for example "debt" and "receipt" both give "39-002". An unknown
    /// mode throws.
    /// </summary>
    internal static string Program(string mode) => mode switch
    {
        "cards" => "39-001", "movements" or "debt" or "receipt" or "movement-board" => "39-002",
        "groups" => "39-003", "debit-batch" => "39-004", "types" => "39-005", "list" => "39-006",
        "balances" => "39-007", "pivot" => "39-008", "interest" => "39-009", "collections" or "bulk-receipts" => "39-010",
        _ => throw new System.ArgumentException("Kooperatif modu geçersiz.")
    };
    /// <summary>
    /// An empty sequence gives 0.
    /// </summary>
    internal static decimal Balance(System.Collections.Generic.IEnumerable<CooperativeDebt> rows) => rows.Sum(r => r.Debit - r.Credit + r.Interest);
    internal static CooperativePeriod[] Interest(System.Collections.Generic.IEnumerable<CooperativeDebt> source, decimal rate, bool replace, System.DateTime cutoff, System.DateTime now)
    {
        // Newest debts absorb the balance first. With a balance of 150, debits of 100 and then 80
        // give bases of 100 and 50.
        var debts = source.Where(r => r.Date <= cutoff).OrderByDescending(r => r.Date).ToArray();
        var left = Balance(debts);
        var periods = new System.Collections.Generic.List<CooperativePeriod>();
        foreach (var debt in debts)
        {
            if (left <= 0) break;
            if (debt.Debit <= 0) continue;
            var basis = System.Math.Min(debt.Debit, left);
            var days = (now - debt.Date).TotalDays;
            if (days <= 0) continue;
            // When replace is true, the given rate overrides each debt's own rate. A null debt
            // rate falls back to the given rate.
            var use = replace ? rate : debt.Rate ?? rate;
            // The rate is a percent per 30 days. A basis of 100 at rate 3 over 15 days gives
            // 100/100*(3/30*15) = 1.5.
            var value = basis / 100m * (use / 30m * (decimal)days);
            if (value > 0) periods.Add(new(debt.Date.Date, value, use, debt.Date.ToString("MMMM", System.Globalization.CultureInfo.GetCultureInfo("tr-TR")) + " Ayı Gecikme Cezası", "", 0, debt.Id, "", ""));
            left -= basis;
        }
        return periods.ToArray();
    }
    internal static CooperativePeriod[] Periods(CooperativeSchedule input)
    {
        if (input.From.Year < 1753 || input.To.Year >= 9999 || input.From > input.To || input.Mode is < 0 or > 6) throw new System.ArgumentException("Dönem tarihleri/türü geçersiz.");
        // Mode 1 takes a weekday 0–6 with Sunday as 0. Mode 2 takes a day of the month, 1–31.
        if (input.Mode == 1 && input.Day is < (int)System.DayOfWeek.Sunday or > (int)System.DayOfWeek.Saturday || input.Mode == 2 && input.Day is < 1 or > 31) throw new System.ArgumentException("Dönem günü geçersiz.");
        var dates = new System.Collections.Generic.List<System.DateTime>();
        if (input.Mode == 3) dates.Add(input.Special);
        else if (input.Mode <= 2)
        {
            for (var day = input.From; day <= input.To; day = day.AddDays(1))
                if (input.Mode == 0 || (input.Mode == 1 && (int)day.DayOfWeek == input.Day) || (input.Mode == 2 && day.Day == System.Math.Min(input.Day, System.DateTime.DaysInMonth(day.Year, day.Month)))) dates.Add(day);
        }
        else
        {
            var months = (input.To.Year - input.From.Year) * 12 + input.To.Month - input.From.Month;
            // Modes 4, 5 and 6 step by 4, 6 and 12 months. From January to December with mode 5
            // gives 11/6 = 1 date, in July.
            var step = input.Mode == 4 ? 4 : input.Mode == 5 ? 6 : 12;
            if (months < step) dates.Add(input.To);
            else for (var n = 1; n <= months / step; ++n) dates.Add(input.From.AddMonths(n * step));
        }
        return dates.Select(date => new CooperativePeriod(date, input.Amount, input.Rate, "", input.Name, 0, 0, "", "")).ToArray();
    }
}
