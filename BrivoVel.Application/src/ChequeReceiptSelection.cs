namespace BrivoVel.Application;

/// <summary>
/// Çek/senet işlem bordrosunda satır ve rehber için kart tipi ile durum
/// filtresi. Saf application semantiği; GUI ve persistans yok.
/// </summary>
public sealed record ChequeReceiptSelection(
    bool Enabled,
    int InlineType,
    int[] InlineStatuses,
    int GuideType,
    int[] GuideStatuses,
    string GuideTitle = "")
{
    /// <summary>
    /// 1/11 seçimi kapatır, 2/12 portföy listesini açar; diğer alt türler
    /// işlem moduna göre filtrelenir.
    /// </summary>
    public static ChequeReceiptSelection For(int type, int operation)
    {
        // Even when selection is off, type and status arrays are filled so callers never get
        // nulls.
        if (type is 1 or 11)
            return new(false, 1, [0], 1, [0], "");
        if (type is 2 or 12)
            return new(true, 1, [0], 1, [0], type == 2 ? "Portföydeki Çekler" : "Portföydeki Senetler");

        // Get throws for unsupported sub-types or out-of-range operations before any title is
        // built.
        var mode = ChequeOperationMode.Get(type, operation);
        // Sub-type checks come before operation checks, so 4 and 14 keep one title for every
        // operation.
        var legacyPortfolio = type == 4 ? "Borç Çekler" :
            type == 14 ? "Senetler" : operation is >= 1 and <= 3 ? "Portföydeki " + (mode.Note ? "Senetler" : "Çekler") :
            operation == 7 ? "Ciro Edilen " + (mode.Note ? "Senetler" : "Çekler") : mode.Note ? "Tahsile Verilen Senetler" : "Tahsile, Teminata Verilen Çekler";
        return new(true, mode.CardType, mode.InlineStatuses, mode.GuideCardType,
            mode.GuideStatuses, legacyPortfolio);
    }
}
