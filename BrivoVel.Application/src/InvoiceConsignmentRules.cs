/*
 * Decides whether an invoice is kept as consignment and which stock direction its lines carry.
 * Resolve merges the request's choice with the stored values into an InvoiceConsignmentSelection.
 * It throws a 409 CardRuleException for a type outside SupportsEntry or for an effect other than 0
 * or 1. Direction returns 0 for a nonzero status or a consignment with effect 0, and otherwise
 * defers to InvoiceCancellationRules.StockDirection. MatchesStoredDirection checks a line's saved
 * direction against these rules.
 */
namespace BrivoVel.Application;

public sealed record InvoiceConsignmentSelection(bool Enabled, int StockEffect)
{
    public bool Held => Enabled && StockEffect == 0;

    public int Direction(int type) =>
        InvoiceConsignmentRules.Direction(type, 0, Enabled, StockEffect);
}

public static class InvoiceConsignmentRules
{
    public static bool SupportsEntry(int type) => type is 1 or 3 or 4 or 6 or 8 or 9;

    public static InvoiceConsignmentSelection Resolve(InvoiceOtherInput? input, bool previous = false, int previousEffect = -1, int type = 8)
    {
        var enabled = input?.Consignment ?? previous;
        if (enabled && !SupportsEntry(type))
        {
            throw new CardRuleException(
                "Bu belge türünün emanet kayıt akışı henüz desteklenmiyor. Mevcut emanet bilgisi değiştirilmedi.",
                409);
        }

        // Disabled gives -1; otherwise the input's effect wins, then the stored one, then 0. For
        // example, previous true with previousEffect -1 and no input effect gives -1, which then
        // throws.
        var effect = !enabled ? -1 : input?.ConsignmentStockEffect ?? (previous ? previousEffect : 0);
        // Called only for its range check; the result is discarded.
        Direction(8, 0, enabled, effect);
        return new(enabled, effect);
    }

    public static int Direction(int type, int status, bool consignment, int stockEffect)
    {
        if (consignment && stockEffect is not (0 or 1))
            throw new CardRuleException(
                "Emanet faturanın stok etkisi seçimi geçersiz. Mevcut değer değiştirilmedi.",
                409);
        return status != 0 || (consignment && stockEffect == 0)
            ? 0
            : InvoiceCancellationRules.StockDirection(type, 0);
    }

    public static bool MatchesStoredDirection(
        int type,
        int status,
        bool consignment,
        int stockEffect,
        bool lineConsignment,
        bool deductStock,
        int direction)
    {
        var expected = Direction(type, status, consignment, stockEffect);
        if (status != 0) return direction == 0;
        // A consignment line accepts 0, or the normal direction when it deducts stock; a
        // non-consignment line needs the normal direction and no deduction.
        if (consignment)
            return lineConsignment
                ? direction == 0 || (deductStock && direction == InvoiceCancellationRules.StockDirection(type, 0))
                : !deductStock && direction == InvoiceCancellationRules.StockDirection(type, 0);
        return lineConsignment
            ? direction == 0 || (deductStock && direction == expected)
            : direction == expected;
    }
}
