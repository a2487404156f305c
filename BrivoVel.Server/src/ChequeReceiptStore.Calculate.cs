/*
 * Validates a cheque receipt input and builds a preview of its result. The type is validated
 * first, then the operation mode or, for unsupported types, the general receipt rules. Customers
 * named by the input and by the derived postings go through Customer, and the result is assembled
 * from maturity, totals and postings.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class ChequeReceiptStore
{
    public async Task<object> Calculate(BrivoVel.Application.ChequeReceiptInput input,
                                        System.Threading.CancellationToken ct)
    {
        DemandType(input.Type);
        // Mode stays null for unsupported types, and then ChequeReceiptRules does the validation
        // instead.
        var mode = BrivoVel.Application.ChequeOperationMode.Supported(input.Type)
            ? BrivoVel.Application.ChequeOperationMode.Get(input.Type, input.Operation)
            : null;
        if (mode != null) mode.Demand(input);
        else BrivoVel.Application.ChequeReceiptRules.Demand(input);
        // A CustomerId of zero or less skips the customer lookup.
        if (input.CustomerId > 0)
        {
            await Customer(input.CustomerId, ct);
        }
        // A scope mismatch is rejected before any postings are computed.
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();

        var postings = mode == null
            ? await Postings(input, ct)
            : await OperationPostings(input, mode, ct);
        // Distinct means a customer repeated across postings is looked up only once.
        foreach (var customerId in postings.Select(p => p.CustomerId).Distinct())
            await Customer(customerId, ct);

        var maturity = await Maturity(input, ct);
        // If Maturity returns null, the three maturity fields are null. Numbers use
        // InvariantCulture, so the output format does not depend on the server culture.
        return new
        {
            CustomerAverage = maturity?.CustomerAverage,
            ValorDays = maturity?.ValorDays.ToString(System.Globalization.CultureInfo.InvariantCulture),
            ValorAmount = maturity?.ValorAmount?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Total = BrivoVel.Application.ChequeReceiptRules.Total(input, context.TotalScale)
                .ToString(System.Globalization.CultureInfo.InvariantCulture),
            Average = BrivoVel.Application.ChequeReceiptRules.AverageDue(input),
            Postings = postings.Select(p => new
            {
                p.CustomerId, p.CurrencyId,
                Amount = p.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ForeignAmount = p.ForeignAmount.ToString(System.Globalization.CultureInfo.InvariantCulture)
            })
        };
    }
}
