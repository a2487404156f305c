/*
 * Invoice visibility defaults and resolution pass through unchanged to DocumentVisibilityRules, so
 * invoices follow the same rules as documents.
 */
namespace BrivoVel.Application;

public static class InvoiceVisibilityRules
{
    public static bool? Default(bool canHidden, bool triState, bool hiddenDefault)
        => DocumentVisibilityRules.Default(canHidden, triState, hiddenDefault);

    public static bool? Resolve(InvoiceSourceVisibility selection, bool? current, bool canHidden, bool triState)
        => DocumentVisibilityRules.Resolve(selection, current, canHidden, triState);
}
