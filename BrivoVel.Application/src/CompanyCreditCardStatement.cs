/*
 * Builds running-balance statement rows for one card over a due-date range, starting with a
 * carry-over row that sums every line due before the range, then adding in-range lines in a fixed
 * order. Each row copies the card dictionary and adds the line's fields.
 */
namespace BrivoVel.Application;

public sealed record CompanyCardStatementLine(
    DateTime DueDate,
    DateTime Date,
    string Number,
    string Kind,
    string Description,
    decimal Expense,
    decimal Payment,
    int Installment,
    string Project,
    int Order);

public static class CompanyCreditCardStatement
{
    public static List<Dictionary<string, object?>> Rows(
        DateTime from,
        DateTime to,
        IEnumerable<CompanyCardStatementLine> lines,
        IReadOnlyDictionary<string, object?> card)
    {
        from = from.Date;
        to = to.Date;
        if (from < new DateTime(1753, 1, 1) || to < from) throw new ArgumentException("Geçerli vade aralığı seçin.");
        var source = lines.ToArray();
        var balance = source
            .Where(r => r.DueDate.Date < from)
            .Sum(r => r.Expense - r.Payment);
        var previous = from.AddDays(-1);
        var rows = new List<Dictionary<string, object?>>
        {
            Row(new CompanyCardStatementLine(
                previous, previous, "", "Devir", "Devir",
                Math.Max(balance, decimal.Zero), Math.Max(-balance, decimal.Zero), 0, "", 0))
        };

        foreach (var row in source
            .Where(r => r.DueDate.Date >= from && r.DueDate.Date <= to)
            .OrderBy(r => r.DueDate)
            .ThenBy(r => r.Date)
            .ThenBy(r => r.Order)
            .ThenBy(r => r.Number, StringComparer.CurrentCulture))
        {
            // Row reads balance when called, so updating first makes Bakiye the balance after this
            // line.
            balance += row.Expense - row.Payment;
            rows.Add(Row(row));
        }

        return rows;

        // These keys overwrite same-named card entries; Order only sorts and isn't copied.
        Dictionary<string, object?> Row(CompanyCardStatementLine r) => new(card)
        {
            ["Vade"] = r.DueDate,
            ["Tarih"] = r.Date,
            ["No"] = r.Number,
            ["Turu"] = r.Kind,
            ["Aciklama"] = r.Description,
            ["Harcama"] = r.Expense,
            ["Odeme"] = r.Payment,
            ["Bakiye"] = balance,
            ["TaksitNo"] = r.Installment,
            ["ProjeAdi"] = r.Project
        };
    }
}
