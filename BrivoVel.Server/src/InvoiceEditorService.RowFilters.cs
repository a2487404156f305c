// Invoice create/edit lookups, validation and persistence.

using BrivoVel.Application;
namespace BrivoVel.Server;

sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Keeps only positive ids, so zero and negative values drop out, and keeps the first
    /// occurrence of each repeat in order; values from N are truncated by the int cast.
    /// </summary>
    static List<int> Ids(IEnumerable<Dictionary<string, object?>> rows) => rows.Select(l => (int)N(l, "TeknikServisMalzemeId")).Where(i => i > 0).Distinct().ToList();
    static List<int> SerialIds(IEnumerable<Dictionary<string, object?>> rows) => rows.Select(s => (int)N(s, "MalzemeSeriId")).Where(i => i > 0).Distinct().ToList();
    /// <summary>
    /// A missing EmanetSevki key counts the same as a value that Present rejects.
    /// </summary>
    static bool NotEmn(Dictionary<string, object?> d) => !Present(d.GetValueOrDefault("EmanetSevki"));
    /// <summary>
    /// A null movement counts as invalid, as does a negative project or a currency and rate pair
    /// that InvoiceCurrencyRules rejects.
    /// </summary>
    static bool CancellationInvalid(CancellationMovement? m) => m is null || m.Project < 0 || !InvoiceCurrencyRules.Valid(new InvoiceCurrency(m.Currency, m.Rate));
}
