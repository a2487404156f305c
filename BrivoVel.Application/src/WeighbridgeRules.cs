/*
 * Holds the arithmetic and mode checks for weighbridge tickets and freight: program codes per
 * mode, net weights, dispatch quantities, freight price or total, and invoice link states.
 */
namespace BrivoVel.Application;

public sealed record WeighbridgeSelection(int Id, string Version);

public static class WeighbridgeRules
{
    public static string Program(string mode) => mode switch
    {
        "tickets" => "19-2-5",
        "freight" => "19-2-8",
        _ => throw new CardRuleException("Kantar modu geçersiz.")
    };

    public static decimal Net(decimal first, decimal last, bool freight) =>
        freight ? last - first : Math.Abs(last - first);

    public static decimal DispatchQuantity(decimal first, decimal last, string unit, bool automatic)
    {
        // Example: an automatic weighing of 12000 and then 32000 with unit TON gives 20000 / 1000
        // = 20.
        var quantity = Net(first, last, false);
        return automatic && (unit.Equals("TON", StringComparison.OrdinalIgnoreCase) ||
            unit.Equals("TN", StringComparison.OrdinalIgnoreCase)) ? quantity / 1000 : quantity;
    }

    public static decimal CounterWeight(decimal value)
    {
        if (value < 0) throw new CardRuleException("Karşı kantar tartımı negatif olamaz.");
        // Math.Round on a decimal without a mode rounds midpoints to even, so 1.005 becomes 1.00.
        return Math.Round(value, 2);
    }

    public static (decimal Price, decimal Total) FreightPrice(decimal first, decimal last,
        decimal price, decimal total, bool fromTotal)
    {
        // Quantity is the absolute net rounded to a whole unit. Example: 1000.4 and 1500.9 give
        // 501, so a price of 2.5 yields a total of 1252.50, and a total of 1252.50 yields a price
        // of 2.50. A zero quantity keeps the given price.
        var quantity = Math.Round(Net(first, last, false), 0, MidpointRounding.AwayFromZero);
        return fromTotal
            ? (quantity == 0 ? price : Math.Round(total / quantity, 2, MidpointRounding.AwayFromZero), total)
            : (price, Math.Round(price * quantity, 2, MidpointRounding.AwayFromZero));
    }

    public static (bool Known, int InvoiceId) InvoiceState(string action, int invoiceId) => action switch
    {
        "unknown" => (true, -1),
        "unlink" => (false, 0),
        "link" when invoiceId > 0 => (true, invoiceId),
        _ => throw new CardRuleException("Fatura işlemi geçersiz.")
    };
}
