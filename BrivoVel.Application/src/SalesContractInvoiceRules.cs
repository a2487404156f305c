namespace BrivoVel.Application;

/// <summary>
/// The remaining transaction balance after an invoice is applied.
/// </summary>
/// <param name="Debit">The debit left after excluding the invoiced quantity.</param>
/// <param name="Amount">The local currency amount left after excluding the invoiced quantity.</param>
/// <param name="ForeignAmount">The foreign currency amount, when a breakdown is retrievable.</param>
public sealed record SalesContractInvoiceBalance(decimal Debit, decimal Amount, decimal? ForeignAmount);

/// <summary>
/// A candidate 261 (sales contract close-out) row. Only the debit
/// amount decides which row receives the amount.
/// </summary>
/// <param name="Id">LOGICALREF.</param>
/// <param name="Debit">DEBIT.</param>
public sealed record SalesContractInvoiceDebt(int Id, decimal? Debit);

/// <summary>
/// The arithmetic moves, kept free of the data source so the rules can be
/// pinned without a reader set.
/// </summary>
public static class SalesContractInvoiceRules
{
    /// <summary>
    /// Picks the key with the lowest id among the rows with a positive debit.
    /// When none is positive and <paramref name="allowSingleZero"/> is set the
    /// one zero candidate is taken; with several candidates the target is
    /// ambiguous, so the call refuses rather than guesses.
    /// </summary>
    /// <exception cref="CardRuleException">No safe key exists.</exception>
    public static int? SelectDebt(IEnumerable<SalesContractInvoiceDebt> rows, bool allowSingleZero = false)
    {
        // Sorting by id makes the first match the lowest id. The array lets the rows be scanned
        // twice.
        var candidates = rows.OrderBy(row => row.Id).ToArray();

        SalesContractInvoiceDebt? positive = candidates
            .FirstOrDefault(row => (row.Debit ?? 0) > 0);
        if (positive is not null)
        {
            return positive.Id;
        }

        // Without the flag, having no positive row is not an error, so the caller gets null.
        if (!allowSingleZero)
        {
            return null;
        }

        // A null debit is not equal to zero here, so rows with no debit are never the single zero
        // candidate. They also never count as positive.
        var zero = candidates.Where(row => row.Debit == 0).ToArray();
        return zero.Length == 1
            ? zero[0].Id
            : throw new CardRuleException(
                zero.Length == 0
                    ? "Sözleşmenin tutar geri eklenecek 261 borç hareketi bulunamadı."
                    : "Sözleşmenin birden çok sıfır bakiyeli 261 hareketi var. Tutarın ekleneceği kayıt doğrulanamadı.",
                409,
                null);
    }

    /// <summary>
    /// The restore (status 0): the invoiced quantity is added back on top of
    /// the running totals.
    /// </summary>
    public static SalesContractInvoiceBalance Restore(
        decimal debit,
        decimal? foreignAmount,
        decimal invoiceTotal,
        decimal? invoiceForeignTotal) =>
        new(
            debit + invoiceTotal,
            debit + invoiceTotal,
            foreignAmount + invoiceForeignTotal);

    /// <summary>
    /// One new line of the invoice. The quantity and the unit price are both
    /// unity; the gross and the VAT come out of the total.
    /// </summary>
    /// <param name="mainUnit">The material main unit.</param>
    /// <param name="total">The calculated material total.</param>
    /// <param name="vat">The selected VAT rate; zero when the distribution has none.</param>
    public static SalesContractInvoiceLine Line(string? mainUnit, decimal total, decimal vat)
    {
        decimal net;
        try
        {
            // Example: total 118 at a VAT rate of 18 gives net 118 / 1.18 = 100. A rate of -100
            // makes the divisor zero and throws.
            net = total / (decimal.One + vat / 100m);
        }
        catch (ArithmeticException)
        {
            // When the division fails, the whole total is treated as net rather than failing the
            // line.
            net = total;
        }

        // Tax comes from the unrounded net, so net + tax can differ from total in the last decimal
        // places. With net 100 and rate 18, tax is 18 and the gross is 118.
        decimal tax = net / 100m * vat;

        return new SalesContractInvoiceLine(
            mainUnit ?? string.Empty,
            decimal.One,
            decimal.One,
            1,
            net,
            vat,
            tax,
            net + tax);
    }

    /// <summary>
    /// The reverse (status 1): the invoiced quantity is deducted from the
    /// running totals, saturating at zero when nothing is left.
    /// </summary>
    public static SalesContractInvoiceBalance Reduce(
        decimal debit,
        decimal? foreignAmount,
        decimal invoiceTotal,
        decimal? invoiceForeignTotal) =>
        debit <= invoiceTotal
            ? new SalesContractInvoiceBalance(decimal.Zero, decimal.Zero, decimal.Zero)
            : new(
                debit - invoiceTotal,
                debit - invoiceTotal,
                foreignAmount - invoiceForeignTotal);
}
