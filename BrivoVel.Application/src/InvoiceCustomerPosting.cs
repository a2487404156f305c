namespace BrivoVel.Application;

/// <summary>   Represents the posting of an invoice to the customer account. </summary>
public sealed record class InvoiceCustomerPosting(int ProjectId, int CurrencyId, decimal Total, decimal ForeignTotal, decimal Rate);

/// <summary>   Represents the rules that are applied when generating the customer account posting. </summary>
public static class InvoiceCustomerPostingRules
{
    /// <summary>   Computes the complete list of postings. </summary>
    /// <param name="lines">        Invoice posting lines. </param>
    /// <param name="header">       Invoice header. </param>
    /// <param name="total">        Total customer amount. </param> 
    /// <param name="byProject">    Indicates if we need to split customer account per project. </param>
    /// <param name="byCurrency">   Indicates if we need to split customer account per currency. </param>
    /// <returns>   List of customer account postings. </returns>
    public static InvoiceCustomerPosting[] Calculate(InvoicePostingLine[] lines, InvoiceCurrency header, decimal total, bool byProject, bool byCurrency)
    {
        if (!byProject && !byCurrency)
            return
            [
                //  Without grouping pass a 0 project identifier creating the only customer account on the main currency
                new(0, header.Type, total, InvoiceCurrencyRules.Foreign(total, header, 5), header.Rate)
            ];

        var groups = lines.GroupBy(l => byProject ? l.ProjectId : l.Currency.Type);

        // Projects are ordered by identifier, so the highest project identifier receives the
        // rounding difference. Currency groups keep the order in which they first appear.
        var postings = (byProject ? groups.OrderBy(g => g.Key) : groups.AsEnumerable()).ToArray().Select(g =>
        {
            // Only per-project values are rounded to 2 decimals; per-currency sums stay unrounded.
            var value = byProject ? decimal.Round(g.Sum(l => l.Total), 2, MidpointRounding.AwayFromZero) : g.Sum(l => l.Total);
            var foreignValue = byProject ? InvoiceCurrencyRules.Foreign(value, header, 5) : g.Sum(l => l.ForeignTotal);

            // A currency group's rate is derived as value / foreignValue, falling back to 1 when
            // the foreign total is zero to avoid dividing by zero.
            return new InvoiceCustomerPosting(
                byProject ? g.Key : 0,                                      //  Project identifier
                byProject ? header.Type : g.Key,                            //  Item currency type
                value,                                                      //  Total in the main currency
                foreignValue,                                               //  Total in the item's currency
                byProject ? header.Rate : foreignValue == 0 ? 1 : value / foreignValue //  Rate
            );
        }).ToArray();

        //  It just makes more sense to leave the Main Currency mark-ups on the last project - Doing this to make comparations with other sources easier
        if (byProject && postings.Length > 0)
        {
            var last = postings[^1];
            // The last project absorbs the rounding difference. For example, a total of 10.00 over
            // three projects of 3.333… each gives 3.33 per project, and the last becomes 3.33 +
            // 10.00 − 9.99 = 3.34.
            var lastTotal = last.Total + total - postings.Sum(g => g.Total);

            //  Update only the total amounts, because the rates are kept intact by design
            postings[^1] = last with
            {
                Total = lastTotal,
                ForeignTotal = InvoiceCurrencyRules.Foreign(lastTotal, header, 5)
            };
        }

        return postings;
    }
}
