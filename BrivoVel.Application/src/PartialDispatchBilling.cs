/*
 * Supports billing part of a dispatch: a line is checked against the quantity still available,
 * invoice amounts are computed line by line, and a value can be prorated for what stays after a
 * partial transfer. Calculate runs InvoiceCalculations.Calculate once per input line, paired by
 * index with a row that supplies that line's general discount, then sums and rounds the results.
 * Remainder scales a value by the untransferred share.
 */
namespace BrivoVel.Application;

public sealed record PartialDispatchLine(
    int Id,
    string Version,
    decimal Quantity,
    decimal Price,
    decimal[] Discounts,
    decimal GeneralDiscount);

public sealed record PartialDispatchInput(
    int CustomerId,
    DateTime Start,
    DateTime End,
    string Scope,
    PartialDispatchLine[] Lines,
    bool Hidden = false,
    bool Confirmed = false,
    bool RiskConfirmed = false,
    bool StockConfirmed = false,
    bool BelowCostConfirmed = false,
    bool AccountingConfirmed = false,
    bool ZeroPriceConfirmed = false);

public static class PartialDispatchBilling
{
    public static void Validate(PartialDispatchLine line, decimal available)
    {
        // Any failing check throws the same message, including a Discounts array that does not
        // have exactly six entries or has one outside 0 to 100.
        if (line.Id <= 0
            || string.IsNullOrEmpty(line.Version)
            || line.Quantity <= 0
            || line.Quantity > available
            || line.Price < 0
            || line.Discounts == null
            || line.Discounts.Length != 6
            || line.Discounts.Any(d => d < 0 || d > 100)
            || line.GeneralDiscount is < 0 or > 100)
        {
            throw new ArgumentException("Faturalanacak miktar kalan miktardan büyük olamaz; miktar, fiyat ve iskonto oranlarını kontrol edin.");
        }
    }

    public static InvoiceAmounts Calculate(
        InvoiceEditInput input,
        IReadOnlyList<PartialDispatchLine> rows)
    {
        if (input.Lines.Length != rows.Count || rows.Count == 0)
        {
            throw new ArgumentException("Aktarım kalemleri uyuşmuyor.");
        }

        // Each line is priced alone by running the full calculation on a copy of the input holding
        // only that line, so row i's general discount applies to line i only.
        var lines = input.Lines
            .Select((line, i) => InvoiceCalculations.Calculate(input with
            {
                Lines = [line],
                GeneralDiscount = rows[i].GeneralDiscount
            }).Lines[0])
            .ToArray();

        return new InvoiceAmounts(
            lines,
            Money(lines.Sum(l => l.Gross)),
            Money(lines.Sum(l => l.Discount - l.GeneralDiscount)),
            Money(lines.Sum(l => l.GeneralDiscount)),
            Money(lines.Sum(l => l.Net)),
            Money(lines.Sum(l => l.Tax)),
            Money(lines.Sum(l => l.Total)),
            input.Lines
                .Select((l, i) => new { Rate = l.Vat, Line = lines[i] })
                .GroupBy(x => x.Rate)
                .OrderBy(g => g.Key)
                .Select(g => new InvoiceVatBreakdown(
                    g.Key,
                    Money(g.Sum(x => x.Line.Net)),
                    Money(g.Sum(x => x.Line.Tax))))
                .ToArray());
    }

    public static decimal Remainder(decimal value, decimal available, decimal transferred)
    {
        if (available <= 0 || transferred <= 0 || transferred > available)
        {
            throw new ArgumentException("Geçersiz parçalı aktarım miktarı.");
        }
        // Example: value 300 with 10 available and 4 transferred gives 300 / 10 * 6 = 180;
        // transferring all 10 returns 0.
        return value / available * (available - transferred);
    }

    private static decimal Money(decimal n) =>
        decimal.Round(n, 2, MidpointRounding.AwayFromZero);
}
