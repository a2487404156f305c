/*
 * Runs a per-field check on each numeric input of an invoice edit, naming the ERP column each
 * value is stored in. The check built from column metadata only verifies that the named column
 * exists, and it ignores the value.
 */
using BrivoVel.Application;
namespace BrivoVel.Server;
internal static class SqlDecimalPrecision
{
    internal static Action<decimal, string> Checker(IEnumerable<Dictionary<string, object?>> columns)
    {
        // Column names come from each metadata row's "name" entry and are matched
        // case-sensitively.
        var fields = columns.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.Ordinal);
        return (_, field) => { if (!fields.Contains(field)) throw new ArgumentException(field + " ERP alanı bulunamadı."); };
    }
    internal static void Validate(InvoiceEditInput input, Action<decimal, string> exact, bool generalDiscount = true)
    {
        foreach (var line in input.Lines)
        {
            // The extra tax amount is checked only for incoming invoices; its rate is checked
            // whenever an extra tax is present.
            if (line.ExtraTax is { } tax)
            {
                exact(tax.Rate, "EkVergiOrani");
                if (input.Incoming is not null)
                {
                    exact(tax.Amount, "EkVergiTutari");
                }
            }
            exact(line.Quantity, "Miktar"); exact(line.Price, "BrmFiyati"); exact(line.Vat, "KdvOran");
            // Exactly six line discounts are checked, as `Isk1` to `Isk6`, so `Discounts` must
            // hold at least six entries.
            for (var i = 0; i < 6; i++)
            {
                exact(line.Discounts[i], "Isk" + (i + 1));
            }
        }
        if (generalDiscount)
        {
            exact(input.GeneralDiscount, "GenelIsk1");
        }
    }
}
