using System.Globalization;

namespace BrivoVel.Application;

public static class InvoiceRiskRules
{
    /// <summary>
    /// The previous invoice total is swapped for the new one. For example, limit 1000, open 800 and
    /// total 300 give 100. The result is never negative.
    /// </summary>
    public static decimal Excess(decimal limit, decimal openAccount, decimal checks, decimal notes,
        decimal dispatches, decimal previousInvoice, decimal invoiceTotal) =>
        Math.Max(0, openAccount + checks + notes + dispatches - previousInvoice + invoiceTotal - limit);

    public static void Validate(int type, int behavior, decimal excess, bool confirmed)
    {
        // Non-sales documents and behavior 0 skip the check.
        if (!InvoiceDocumentTypes.Sales(type) || behavior == 0) return;
        if (behavior is not (1 or 2)) throw new ArgumentException("Carinin risk davranışı tanımsız. Cari kartını kontrol edin.");
        if (excess <= 0) return;
        var text = excess.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"));
        // Behavior 2 always blocks an excess. Behavior 1 needs confirmation.
        if (behavior == 2) throw new CardRuleException($"Risk limiti aşıldı. Aşım: {text} TL. Carinin risk davranışı işlemi durduruyor.", 409, null);
        if (!confirmed) throw new CardRuleException($"Risk limiti için onay gerekiyor. Aşım: {text} TL.", 409, null);
    }
}
