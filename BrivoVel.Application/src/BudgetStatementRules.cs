/*
 * Turns statement rows, held as string-keyed dictionaries, into a dated ledger. Select can narrow
 * rows to an exact set of ids. Build merges copies of the document and free-entry rows and orders
 * them by date and number. It folds everything before the start date into one carried-forward row,
 * then writes running balances, both plain and VAT-inclusive. Cvb reads any amount, treating a
 * missing or null value as zero.
 */
namespace BrivoVel.Application;

/// <summary>Butce raporlarinin filtre, donem devri ve kumulatif bakiye kurallari.</summary>
public static class BudgetStatementRules
{
    public static IEnumerable<Dictionary<string, object?>>? Select(
        List<Dictionary<string, object?>> rows,
        string idField,
        int[]? ids
    )
    {
        // A null id list means no selection, so all rows come back unfiltered.
        if (ids is null)
            return rows;
        var selected = ids.ToHashSet();
        // Rejects more than 100,000 ids or any repeated id, because the checks below compare
        // against the distinct set.
        if (ids.Length > 100_000 || selected.Count != ids.Length)
            throw new ArgumentException("Ekstre hareket seçimi geçersiz.");
        var result = rows.Where(row => selected.Contains(Convert.ToInt32(row[idField]))).ToArray();
        // Each requested id must match exactly one row. An unknown id shortens the result and a
        // shared id shows up as a duplicate, and both are rejected.
        if (
            result.Length != selected.Count
            || result.Select(row => Convert.ToInt32(row[idField])).Distinct().Count() != result.Length
        )
            throw new ArgumentException("Ekstre hareket seçimi geçersiz.");
        return result;
    }

    public static List<Dictionary<string, object?>> Build(
        IEnumerable<Dictionary<string, object?>> documents,
        IEnumerable<Dictionary<string, object?>> free,
        DateOnly? from = null,
        DateOnly? to = null,
        bool vat = false
    )
    {
        if (from.HasValue && to.HasValue && from.Value > to.Value)
            throw new ArgumentException("Başlangıç tarihi bitiş tarihinden büyük olamaz.");
        // Rows are copied before tagging, so later writes to Aciklama and the balances leave the
        // caller's dictionaries untouched.
        var rows = documents
            .Select(r => new Dictionary<string, object?>(r) { { "Tur", "Belge" } })
            .Concat(
                free.Select(r =>
                {
                    var row = new Dictionary<string, object?>(r);
                    row.Add("Tur", "Serbest");
                    // Free entries carry a single amount, so their VAT-inclusive columns copy Borc
                    // and Alacak.
                    row["KdvliBorc"] = Cvb(r, "Borc");
                    row["KdvliAlacak"] = Cvb(r, "Alacak");
                    return row;
                })
            )
            .OrderBy(r => r.GetValueOrDefault("Tarih") as DateTime?)
            .ThenBy(r => Convert.ToString(r.GetValueOrDefault("No")), StringComparer.CurrentCulture)
            .ToArray();
        foreach (var row in rows.Where(r => Equals(r["Tur"], "Belge")))
        {
            var name = Convert.ToString(row.GetValueOrDefault("CariAdi"));
            // Document rows get the account name put before their description, or used alone when
            // the description is blank.
            if (!string.IsNullOrWhiteSpace(name))
                row["Aciklama"] = string.IsNullOrWhiteSpace(
                    Convert.ToString(row.GetValueOrDefault("Aciklama"))
                )
                    ? name
                    : name + " " + Convert.ToString(row.GetValueOrDefault("Aciklama"));
        }
        var response = new List<Dictionary<string, object?>>();
        var opening = 0m;
        var openingVat = 0m;
        foreach (var row in rows)
        {
            var date = row.GetValueOrDefault("Tarih") as DateTime?;
            if (from is not null || to is not null)
            {
                if (date is null)
                    continue;
                var day = DateOnly.FromDateTime(date.Value);
                // With a bound set, undated rows are dropped, and rows before the start date are
                // summed into the carried-forward totals instead of being listed.
                if (from is not null && day < from)
                {
                    opening += Cvb(row, "Borc") - Cvb(row, "Alacak");
                    openingVat += Cvb(row, "KdvliBorc") - Cvb(row, "KdvliAlacak");
                    continue;
                }
                if (to is not null && day > to)
                    continue;
            }
            response.Add(row);
        }
        // The carry-forward row is added only when a total rounds to a nonzero cent, and the VAT
        // total counts only when vat is set. For example, earlier Borc 150 and Alacak 200 give
        // -50, shown as Alacak 50.
        if (from is not null && (Math.Abs(opening) >= .005m || vat && Math.Abs(openingVat) >= .005m))
            response.Insert(
                0,
                new()
                {
                    ["Tur"] = "Devir",
                    ["Tarih"] = from.Value.ToDateTime(TimeOnly.MinValue),
                    ["No"] = "",
                    ["Aciklama"] = "Devir",
                    ["Borc"] = opening >= 0 ? decimal.Round(opening, 2) : 0m,
                    ["Alacak"] = opening < 0 ? decimal.Round(Math.Abs(opening), 2) : 0m,
                    ["KdvliBorc"] = openingVat >= 0 ? decimal.Round(openingVat, 2) : 0m,
                    ["KdvliAlacak"] = openingVat < 0 ? decimal.Round(Math.Abs(openingVat), 2) : 0m,
                }
            );
        // Balances run over the final list, so the carry-forward row starts them: -50 carried,
        // then Borc 30, gives Bakiye -20. They are rounded only when a start date was given.
        var balance = 0m;
        var vatBalance = 0m;
        foreach (var row in response)
        {
            balance += Cvb(row, "Borc") - Cvb(row, "Alacak");
            vatBalance += Cvb(row, "KdvliBorc") - Cvb(row, "KdvliAlacak");
            row["Bakiye"] = from is not null ? decimal.Round(balance, 2) : balance;
            row["KdvliBakiye"] = from is not null ? decimal.Round(vatBalance, 2) : vatBalance;
        }
        return response;
    }

    internal static decimal Cvb(Dictionary<string, object?> r, string key) =>
        Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0);
}
