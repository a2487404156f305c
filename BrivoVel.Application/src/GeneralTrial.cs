/*
 * Builds trial balance rows from accounts and ledger movements. Calculate first validates the
 * filter, then sums debit and credit per account for the allowed movement types. For each selected
 * account, it adds up the totals of every account in its scope and splits the difference into a
 * debit or a credit balance. Rows whose balance fails the status filter are dropped.
 */
namespace BrivoVel.Application;

public sealed record GeneralTrialFilter(string CodeFrom = "", string CodeTo = "", int BalanceStatus = 0, int[]? Types = null, string Visibility = "all");

public static class GeneralTrialRules
{
    public static readonly int[] DefaultTypes = [1, 2, 3, 4, 90, 99];

    public static void Validate(GeneralTrialFilter f)
    {
        // Types may hold at most six values, all from DefaultTypes, and BalanceStatus must be from
        // 0 to 4.
        if (f.CodeFrom == null || f.CodeTo == null || f.CodeFrom.Length > 100 || f.CodeTo.Length > 100 || f.BalanceStatus is < 0 or > 4 || f.Visibility is not ("all" or "normal" or "hidden") || (f.Types?.Length > 6) || (f.Types?.Any(t => !DefaultTypes.Contains(t)) ?? false))
            throw new ArgumentException("Genel Mizan filtresi geçersiz.");
    }

    public static List<Dictionary<string, object?>> Calculate(IReadOnlyList<AccountingReportAccount> accounts, IEnumerable<AccountingReportMovement> movements, GeneralTrialFilter f)
    {
        Validate(f);
        // A null or empty type list means all default types.
        var by = movements.Where(m => (f.Types is { Length: > 0 } ? f.Types : DefaultTypes).Contains(m.Type)).GroupBy(m => m.AccountId).ToDictionary(g => g.Key, g => (g.Sum(x => x.Debit), g.Sum(x => x.Credit)));
        var result = new List<Dictionary<string, object?>>();
        foreach (var a in accounts.Where(a => a.Selected))
        {
            var scope = accounts.Where(x => AccountingReportRules.Contains(a.Code, x.Code)).ToArray();
            // An account whose scope holds more than itself counts as a group, and its leaf debit
            // and credit are reported as zero.
            bool grouped = scope.Length > 1;
            decimal d = 0, c = 0, sd = 0, sc = 0;
            foreach (var x in scope)
            {
                if (by.TryGetValue(x.Id, out var b))
                {
                    d += b.Item1;
                    c += b.Item2;
                }

                (sd, sc) = d > c ? (d - c, 0m) : d < c ? (0m, c - d) : (0m, 0m);
            }

            // Debits 120 and credits 50 give a debit balance of 70, so the row shows under status
            // 1 or 3 but not 2 or 4.
            bool show = f.BalanceStatus switch { 1 => sd > 0, 2 => sc > 0, 3 => sd > 0 || sc > 0, 4 => sd == 0 && sc == 0, _ => true };
            if (show)
                result.Add(new() { ["Id"] = a.Id, ["HesapKodu"] = a.Code, ["HesapAdi"] = a.Name, ["Borc"] = d, ["Alacak"] = c, ["BorcBakiyesi"] = sd, ["AlacakBakiyesi"] = sc, ["Bakiye"] = d - c, ["OzelKodu"] = a.Special, ["AnaHesap"] = a.Main, ["AnaHesapAdi"] = accounts.FirstOrDefault(x => x.Code == a.Main)?.Name ?? "", ["GrupHesap"] = grouped, ["YaprakBorc"] = grouped ? 0 : d, ["YaprakAlacak"] = grouped ? 0 : c, ["NameEnglish"] = a.English });
        }

        return result;
    }
}
