/*
 * Computes amounts for invoice lines read from a source file. Amounts works out one line's six
 * cascading discounts, net, tax and total. Each Calculate variant validates the invoice, runs
 * Amounts on every line, then sums the lines and builds a per-VAT-rate breakdown. The variants
 * differ only in which invoice types they accept.
 */
namespace BrivoVel.Application;

public sealed record ImportedInvoiceLineAmounts(decimal Gross, decimal Discount, decimal Net, decimal Tax, decimal Total, decimal[] Discounts);

public static class ErpImportedInvoiceRules
{
    public static ImportedInvoiceLineAmounts Amounts(decimal quantity, decimal price, decimal vat, decimal[] rates)
    {
        if (rates is not { Length: 6 })
            throw new ArgumentException("Kaynak fatura altı iskonto alanı gerektirir.");
        var gross = quantity * price;
        var discounts = new decimal[6];
        for (var i = 0; i < 6; i++)
        {
            var basis = gross;
            for (var j = 0; j < i; j++) basis -= discounts[j];
            // Each discount applies to gross minus the earlier discounts, and from the second on a
            // non-positive basis gives zero. Example: quantity 2, price 50, rates 10 and 10 give
            // gross 100, discounts 10 and 9, and net 81; VAT 20 then gives tax 16.2 and total
            // 97.2.
            discounts[i] = i == 0 || basis > 0m ? basis / 100m * rates[i] : 0m;
        }
        var discount = discounts.Sum();
        var net = gross - discount;
        var tax = net / 100m * vat;
        return new ImportedInvoiceLineAmounts(gross, discount, net, tax, net + tax, discounts);
    }

    public static InvoiceAmounts Calculate(InvoiceEditInput input) => CalculateCore(input, false);
    public static InvoiceAmounts CalculateGeneratedSales(InvoiceEditInput input) => CalculateCore(input, true);
    public static InvoiceAmounts CalculateTorlanor(InvoiceEditInput input) => CalculateCore(input, false, torlanor: true);
    public static InvoiceAmounts CalculateMelrolia(InvoiceEditInput input) => CalculateCore(input, false, melrolia: true);

    private static InvoiceAmounts CalculateCore(InvoiceEditInput input, bool generatedSales, bool torlanor = false, bool melrolia = false)
    {
        // Only new invoices (Id 0) pass. Generated sales need type 8 or 9 and kind sales.
        // Otherwise types 3, 6 and 8 are allowed, type 1 only for Torlanor or Melrolia, and 4 or 9
        // only for Melrolia, and the kind must be sales or purchases.
        if (input.Id != 0 ||
            generatedSales && (input.Type is not (8 or 9) || input.Kind != "sales") ||
            !generatedSales && (input.Type is not (3 or 6 or 8) &&
            !((torlanor || melrolia) && input.Type == 1) &&
            !(melrolia && input.Type is 4 or 9) ||
            input.Kind is not "sales" and not "purchases"))
            throw new ArgumentException("Kaynak dosya faturasının mali bağlamı geçersiz.");
        // The invoice must have no general discount, VAT-exclusive prices, 1 to 99999 lines, and a
        // null currency or type 1 at rate 1.
        if (input.GeneralDiscount != 0m || input.VatIncluded || input.Lines is not { Length: > 0 and <= 99999 } ||
            input.Currency is { Type: not 1 } or { Rate: not 1m })
            throw new ArgumentException("Kaynak dosya faturasının mali bağlamı geçersiz.");
        var lines = input.Lines.Select(l =>
        {
            if (l is null || l.Id != 0 || l.MaterialId <= 0 || l.Unit is not { Length: <= 50 } || l.Description is { Length: > 1000 } ||
                l.Currency is { Type: not 1 } or { Rate: not 1m } || l.ExtraTax is not null || l.DispatchSourceId != 0)
                throw new ArgumentException("Kaynak dosya fatura kalemi geçersiz.");
            var a = Amounts(l.Quantity, l.Price, l.Vat, l.Discounts);
            return new InvoiceLineAmounts(a.Gross, a.Discount, 0m, a.Net, a.Tax, a.Total, l.Price, a.Discounts);
        }).ToArray();
        // Lines are grouped by VAT rate in ascending order, and the index pairs each input line
        // with its computed amounts.
        var vat = input.Lines
            .Select((l, i) => new { l.Vat, Amount = lines[i] })
            .GroupBy(r => r.Vat)
            .OrderBy(g => g.Key)
            .Select(g => new InvoiceVatBreakdown(g.Key, g.Sum(r => r.Amount.Net), g.Sum(r => r.Amount.Tax)))
            .ToArray();
        return new InvoiceAmounts(lines, lines.Sum(l => l.Gross), lines.Sum(l => l.Discount), 0m, lines.Sum(l => l.Net), lines.Sum(l => l.Tax), lines.Sum(l => l.Total), vat, 0m, 0m, null, null, 0m);
    }
}
