/*
 * Checks edits to posted invoices: preserving one needs a type from 1 to 10 plus permission, and
 * totals and VAT may each move at most 0.01.
 */
using System;

namespace BrivoVel.Application;

public static class PostedInvoiceRules
{
    public static bool CanPreserve(int type, bool permission)
        => type is >= 1 and <= 10 && permission;

    public static void DemandTotals(decimal oldTotal, decimal total, decimal oldVat, decimal vat)
    {
        // Exactly 0.01 passes, while 0.011 throws with code 409.
        if (Math.Abs(total - oldTotal) > .01m || Math.Abs(vat - oldVat) > .01m)
            throw new CardRuleException("Muhasebeleşmiş belgede genel toplam veya KDV değişimi ±0,01 sınırını aşamaz.", 409);
    }
}
