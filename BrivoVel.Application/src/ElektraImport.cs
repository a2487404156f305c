/*
 * Turns a grid of 13-cell text rows into ElektraRow records and computes amounts for a new sales
 * invoice. Parse reads rows in order, skips blank ones, groups consecutive rows that share the
 * column 2 number, and reads values with Turkish culture. Calculate prefers positive manual line
 * amounts over recalculated ones.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class ElektraImport
{
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static ElektraRow[] Parse(string[][] rows, int mode)
    {
        // Only modes 0 and 1 are accepted, with between 1 and 20,000 rows.
        if (mode is not (0 or 1) || rows.Length is > 20_000 or 0)
            throw new ArgumentException("Elektra modu veya satır sayısı geçersiz.");
        var result = new List<ElektraRow>();
        var group = 0;
        var current = "";
        for (var index = 0; index < rows.Length; index++)
        {
            var cells = rows[index];
            string S(int i) => cells[i] ?? "";
            // Amounts that cannot be parsed become 0. Turkish format reads "1.234,50" as 1234.50.
            decimal N(int i) => decimal.TryParse(S(i), NumberStyles.Number, Tr, out var v) ? v : 0;
            if (cells is null || cells.Length < 13)
                throw new ArgumentException($"{index + 1}. satır 13 sütun içermelidir.");
            // Blank rows are skipped but still count toward Row, which stays the 1-based source
            // index.
            if (cells.All(string.IsNullOrWhiteSpace)) continue;
            var number = S(2);
            if (number == "") throw new ArgumentException($"{index + 1}. satırın numarası boş.");
            // Group advances whenever the number differs from the last kept row, so numbers A, A,
            // B, A give groups 1, 1, 2, 3.
            if (result.Count == 0 || current != number) group++;
            current = number;
            DateTime date;
            // In mode 0 a numeric date cell is an Excel serial. Otherwise, and always in mode 1,
            // the cell is parsed as Turkish date text.
            if (mode == 0 && double.TryParse(S(0), NumberStyles.Float, Tr, out var serial))
            {
                try { date = DateTime.FromOADate(serial); }
                catch (ArgumentException) { throw new ArgumentException($"{index + 1}. satırın Excel tarihi geçersiz."); }
            }
            else if (!DateTime.TryParse(S(0), Tr, DateTimeStyles.None, out date))
                throw new ArgumentException($"{index + 1}. satırın tarihi geçersiz.");
            result.Add(new ElektraRow(index + 1, group, date, S(1), number, S(3), S(4), S(5), S(6), S(7), S(8), S(9), N(10), N(11), N(12)));
        }
        return result.Count == 0 ? throw new ArgumentException("Elektra aktarım satırı bulunamadı.") : result.ToArray();
    }

    public static InvoiceAmounts Calculate(InvoiceEditInput input)
    {
        if (input.Id != 0 || input.Type != InvoiceType.Invoice || input.Kind != "sales" || input.VatIncluded || input.GeneralDiscount != 0 || input.Lines is null or { Length: 0 })
            throw new ArgumentException("Elektra fatura bağlamı geçersiz.");
        var lines = input.Lines.Select(line =>
        {
            var manual = line.ImportedManual;
            // Every line needs manual amounts, quantity 1 and six zero discounts.
            if (manual is null || line.Quantity != 1 || line.Discounts is not { Length: 6 } || line.Discounts.Any(d => d != 0))
                throw new ArgumentException("Elektra mali kalemi geçersiz.");
            var recalculated = ErpImportedInvoiceRules.Amounts(1, line.Price, line.Vat, line.Discounts);
            // Each positive manual value replaces its recalculated counterpart, so manual Net 100
            // with Tax 0 keeps the recalculated tax.
            var net = manual.Net > 0 ? manual.Net : recalculated.Net;
            var tax = manual.Tax > 0 ? manual.Tax : recalculated.Tax;
            var total = manual.Total > 0 ? manual.Total : recalculated.Total;
            // Extra tax is a percentage of net: net 200 at rate 2 adds 4 to the line total.
            var extra = line.ExtraTax is null ? 0 : net / 100 * line.ExtraTax.Rate;
            return new InvoiceLineAmounts(manual.Net > 0 ? manual.Net : recalculated.Gross, 0, 0, net, tax, total + extra, manual.Net > 0 ? manual.Net : line.Price, new decimal[6], 0, extra);
        }).ToArray();
        var breakdown = input.Lines.Select((l, i) => (l.Vat, lines[i])).GroupBy(r => r.Vat).Select(g => new InvoiceVatBreakdown(g.Key, g.Sum(r => r.Item2.Net), g.Sum(r => r.Item2.Tax))).ToArray();
        // The grand total sums each line's net, tax and extra tax rather than the line totals.
        return new InvoiceAmounts(lines, lines.Sum(l => l.Gross), 0, 0, lines.Sum(l => l.Net), lines.Sum(l => l.Tax), lines.Sum(l => l.Net + l.Tax + l.ExtraTax), breakdown, 0, lines.Sum(l => l.ExtraTax));
    }
}
