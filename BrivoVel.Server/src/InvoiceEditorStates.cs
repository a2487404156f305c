/*
 * Immutable records that bundle invoice payment, dispatch and retail data as dictionaries, arrays
 * and lists; two of them derive a flag from their own fields.
 */
using System.Collections.Generic;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed record InvoiceLegacyRestoreState(bool ExistingPayment, int RetainedPlan);
internal sealed record InvoiceLegacyRetailState(int? Selected, bool ExistingPayment, int RetainedPlan)
{
    /// <summary>
    /// Only a missing value counts, so a Selected of 0 still gives false.
    /// </summary>
    internal bool Required => !Selected.HasValue;
}
internal sealed record PartialDispatchSnapshot(Dictionary<string, object> Header, Dictionary<string, object> Line, string Version);
internal sealed record PartialDispatchPlan(PartialDispatchInput Input, List<PartialDispatchSnapshot> Sources);
internal sealed record InvoicePaymentTermState(
    InvoicePaymentTerm Term,
    int[] LineIds,
    Dictionary<int, InvoicePaymentTerm> Terms,
    Dictionary<int, int> Payments,
    InvoicePaymentPlanLine[] StoredLines,
    bool SplitPayments = false)
{
    /// <summary>
    /// An empty Terms dictionary gives false, and Terms must not be null or reading Count throws.
    /// </summary>
    public bool HasCodes => Terms.Count>0;
}
internal sealed record InvoiceRetailState(
    List<Dictionary<string, object>> Headers,
    List<Dictionary<string, object>> Lines,
    List<Dictionary<string, object>> References,
    Dictionary<int, int> LineMap);
