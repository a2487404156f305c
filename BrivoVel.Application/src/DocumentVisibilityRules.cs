/*
 * Chooses and checks a document's hidden flag, where null is accepted only with tri-state support
 * or when the flag is already null.
 */
namespace BrivoVel.Application;

public static class DocumentVisibilityRules
{
    /// <summary>
    /// The flag is true only with both permission and default. Otherwise it is null when tri-state,
    /// else false.
    /// </summary>
    public static bool? Default(bool canHidden, bool triState, bool hiddenDefault) =>
        canHidden && hiddenDefault ? true : triState ? null : false;

    public static bool? Resolve(InvoiceSourceVisibility selection, bool? current, bool canChange, bool triState)
    {
        // An unchanged selection skips all permission checks.
        if (selection is null || selection.Hidden == current) return current;
        if (!canChange) throw new ArgumentException("Belge gizliliğini değiştirme yetkiniz yok.");
        Demand(selection.Hidden, current, true, true, triState);
        return selection.Hidden;
    }

    public static void Demand(bool? selected, bool? current, bool exists, bool canHidden, bool triState)
    {
        if (selected == true && !canHidden) throw new ArgumentException("Gizli belge kullanım yetkiniz yok.");
        // Without tri-state, null passes only when an existing document already holds null.
        if (selected == null && !triState && (!exists || current != null))
            throw new ArgumentException("Şirket ortak belge kapsamını desteklemiyor.");
    }
}
