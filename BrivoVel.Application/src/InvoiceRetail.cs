namespace BrivoVel.Application;

public sealed record InvoiceRetailLineLink(int InvoiceLineId, int SourceLineId, int MaterialId);

public static class InvoiceRetailRules
{
    public static bool SameStoredPrice(decimal source, decimal invoice, int scale)
    {
        // The scale must stay within decimal's 0–28 range. The tolerance is 10^-scale, so scale 2
        // gives 0.01, and a difference of exactly 0.01 is not equal.
        if (scale is < 0 or > 28) throw new ArgumentOutOfRangeException(nameof(scale));
        var tolerance = 1m; for (var i = 0; i < scale; i++) tolerance /= 10m;
        return Math.Abs(source - invoice) < tolerance;
    }

    /// <summary>
    /// Both values are rounded first, so 1.005 and 1.01 compare equal.
    /// </summary>
    public static bool SameMoney(decimal left, decimal right) =>
        decimal.Round(left, 2, MidpointRounding.AwayFromZero) == decimal.Round(right, 2, MidpointRounding.AwayFromZero);

    public static void ValidateEdit(
        InvoiceEditInput input, string originalNumber, InvoiceSettlementInput previous,
        bool preservePayment, IReadOnlyList<InvoiceRetailLineLink>? links)
    {
        // A null settlement counts as unchanged.
        if (preservePayment && (input.Settlement ?? previous) != previous)
            throw new CardRuleException("Perakende ödeme tipi/hesabı değişikliği ödeme düzeltme akışından yapılmalıdır. Mevcut ödeme ile fiş tutarı düzenlenebilir.", 409, null);

        // Without links the receipt is not tied to an order, so only the payment check applies.
        if (links is null) return;
        // Duplicate InvoiceLineId values in links throw here.
        var byInvoice = links.ToDictionary(l => l.InvoiceLineId);
        // The lines must match the linked lines one to one, with no additions, removals or
        // repeated ids.
        if (input.Lines.Length != links.Count
            || input.Lines.Select(l => l.Id).Distinct().Count() != links.Count
            || input.Lines.Any(l => !byInvoice.TryGetValue(l.Id, out _) || l.UnitSequence is not (0 or 1) || l.UnitFactor is not (null or 1m) || l.Discounts.Skip(1).Any(d => d != 0) || !string.IsNullOrEmpty(l.Extra?.WithholdingCode))
            || input.GeneralDiscount != 0)
            throw new CardRuleException("Adisyon bağlantılı fişte mevcut kalemler ve ana birim korunmalıdır; yalnız ilk satır iskontosu kullanılabilir, tevkifat uygulanamaz.", 409, null);

        foreach (var line in input.Lines)
            if (byInvoice[line.Id].MaterialId != line.MaterialId)
                throw new CardRuleException("Adisyon bağlantılı fişte malzeme değiştirilemez.", 409, null);
        // Only the incoming number is trimmed before the comparison.
        if (input.Number.Trim() != originalNumber)
            throw new CardRuleException("Adisyon bağlantılı fişin numarası korunmalıdır.", 409, null);
    }
}
