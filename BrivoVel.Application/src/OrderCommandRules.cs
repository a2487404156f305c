/*
 * Applies one draft-editing command to an order draft's lines and returns a new draft, and also
 * folds ERP condition records into six discount slots and a payment value, and sizes a lot plan
 * from stock, order and dimension limits. Apply checks the input, runs the chosen action on a copy
 * of the lines, restores mixed-package child lines, resets price mode, and recalculates.
 * Conditions and ConditionPayment walk conditions in order, so a later condition acts on what
 * earlier ones left.
 */
namespace BrivoVel.Application;

public static class OrderCommandRules
{
    public static OrderDraft Apply(OrderCommandInput input, Func<OrderDraft, OrderAmounts>? calculate = null, bool allowNegativeDiscounts = false)
    {
        calculate ??= OrderCalculations.Calculate;
        if (input.Draft is null) throw new ArgumentException("Sipariş taslağı gereklidir.");
        calculate(input.Draft);
        var lines = input.Draft.Lines.ToArray();
        if (lines.Length == 0) throw new ArgumentException("Sipariş kalemi bulunmuyor.");
        // The index is checked for every action, even those that change all lines.
        if (input.LineIndex < 0 || input.LineIndex >= lines.Length) throw new ArgumentException("Bir sipariş kalemi seçin.");
        var line = lines[input.LineIndex];
        OrderDraft result;
        switch (input.Action)
        {
            case "discounts":
                if (!input.Confirmed) throw new ArgumentException("Toplu iskonto onayı gereklidir.");
                if (input.Values is null || input.Values.Length != 6 || input.Values.Any(x => x > 100 || !allowNegativeDiscounts && x < 0)) throw new ArgumentException(allowNegativeDiscounts ? "Altı iskonto oranı 100'ü aşamaz." : "Altı iskonto oranı 0–100 arasında olmalıdır.");
                // Each line gets its own copy of the six rates, so no array is shared between
                // lines.
                lines = lines.Select(l => l with { Discounts = input.Values.ToArray() }).ToArray();
                break;
            case "target-discount":
            {
                if (input.DiscountSlot is < 0 or > 5 || input.TargetPrice < 0) throw new ArgumentException("Hedef fiyat veya iskonto sırası geçersiz.");
                if (line.Discounts[input.DiscountSlot] != 0) throw new ArgumentException($"İsk {input.DiscountSlot + 1} alanında zaten indirim oranı girili.");
                var before = calculate(input.Draft);
                // The current net unit price comes from the calculated line net divided by
                // quantity.
                var currentNet = before.Lines[input.LineIndex].Net / line.Quantity;
                if (line.Price <= 0 || currentNet <= 0) throw new ArgumentException("İndirim için fiyat ve net birim fiyat sıfırdan büyük olmalıdır.");
                // A VAT-inclusive target is reduced to net first. For example, 120 with 20% VAT
                // becomes 100.
                var targetNet = input.TargetVatIncluded ? input.TargetPrice / (1 + line.Vat / 100m) : input.TargetPrice;
                if (targetNet > currentNet) throw new ArgumentException("Hedef fiyat mevcut net birim fiyattan büyük olamaz.");
                var discounts = line.Discounts.ToArray();
                // The rate is the percentage drop from current to target net. For example, current
                // 125 and target 100 give 25 / 1.25 = 20, kept to six decimals.
                discounts[input.DiscountSlot] = decimal.Round((currentNet - targetNet) / (currentNet / 100m), 6, MidpointRounding.AwayFromZero);
                lines[input.LineIndex] = line with { Discounts = discounts };
                break;
            }
            case "vat-price":
                // Turns a VAT-inclusive price into a net price. For example, 118 at 18% VAT gives
                // 100.
                lines[input.LineIndex] = line with { Price = line.Price / (1 + line.Vat / 100m) };
                break;
            case "currency":
            {
                if (!input.Confirmed) throw new ArgumentException("Döviz güncelleme onayı gereklidir.");
                // If the draft has no currency, one is built from its rate.
                var currency = input.Draft.Currency ?? new(1, input.Draft.CurrencyRate);
                InvoiceCurrencyRules.Validate(currency);
                var prior = calculate(input.Draft);
                // Each line keeps its calculated currency price as a fixed foreign price and
                // switches to currency mode.
                lines = lines.Select((l, i) => l with { Currency = currency, PriceMode = "currency", ForeignPrice = prior.Lines[i].CurrencyPrice }).ToArray();
                break;
            }
            default:
                throw new ArgumentException("Sipariş taslak komutu geçersiz.");
        }
        // Lines that are mixed-package children are put back to their original draft line, so a
        // command never changes them here. This relies on the draft's lines being indexable in the
        // same order.
        lines = lines.Select((line, i) => DocumentMixedPackages.IsChild(new(0, input.Draft.Lines[i].MaterialId, input.Draft.Lines[i].Quantity, input.Draft.Lines[i].UnitSequence, input.Draft.Lines[i].Price, input.Draft.Lines[i].MixedPackage, null)) ? input.Draft.Lines[i] : line).ToArray();
        // Every action except currency sets all lines, restored children included, to local mode
        // with no foreign price.
        result = input.Draft with { Lines = input.Action == "currency" ? lines : lines.Select(l => l with { PriceMode = "local", ForeignPrice = null }).ToArray() };
        calculate(result);
        return result;
    }

    public static decimal[] Conditions(IEnumerable<OrderCondition> conditions, bool report = false)
    {
        var values = new decimal[6];
        foreach (var condition in conditions)
        {
            // A mode of 0 counts as mode 1.
            var mode = condition.Mode == 0 ? 1 : condition.Mode;
            if (condition.Discounts.Length != 6 || mode is < 1 or > 4) throw new ArgumentException("ERP koşul uygulama şekli geçersiz.");
            for (var i = 0; i < 6; i++)
            {
                var value = condition.Discounts[i];
                // Mode 1 overwrites all six slots, with nulls as 0. Mode 2 overwrites only given
                // values, and a 0 only for summary conditions. Mode 3 fills only slots still 0.
                // Mode 4 adds. For example, [10, null, …] in mode 1 and then [5, …] in mode 4 give
                // 15 in slot one.
                if (mode == 1) values[i] = value ?? 0;
                else if (mode == 2 && value is not null && (condition.Summary || value.Value != 0)) values[i] = value.Value;
                else if (mode == 3 && values[i] == 0 && value is not null) values[i] = value.Value;
                else if (mode == 4) values[i] += value ?? 0;
            }
        }
        // Report mode returns raw sums, which may be negative or over 100.
        if (report) return values;
        for (var i = 0; i < 6; i++) values[i] = Math.Max(0, values[i]);
        if (values.Any(v => v > 100)) throw new ArgumentException("ERP koşulları toplam iskonto oranını %100 üzerine çıkarıyor.");
        return values;
    }

    public static string ConditionPayment(IEnumerable<OrderCondition> conditions)
    {
        var result = "";
        foreach (var condition in conditions)
        {
            var mode = condition.Mode == 0 ? 1 : condition.Mode;
            // A summary condition in mode 1 or 2 always replaces the payment, even with an empty
            // one. Other conditions replace it only when they have a payment and are mode 1 or
            // nothing is set yet.
            if (condition.Summary && mode is >= 1 and <= 2) result = condition.Payment;
            else if (!string.IsNullOrEmpty(condition.Payment) && (mode == 1 || string.IsNullOrEmpty(result))) result = condition.Payment;
        }
        return result;
    }

    public static (decimal Quantity, decimal Pieces) Lot(decimal requested, decimal pieces, bool fromPieces, decimal stock, decimal order, decimal other, decimal width, decimal length, decimal height, decimal? density)
    {
        if (requested < 0 || pieces < 0 || stock < 0 || order < 0 || other < 0 || width < 0 || length < 0 || height < 0 || density < 0) throw new ArgumentException("Lot miktarı veya ölçüleri negatif olamaz.");
        // A zero weight request with no piece mode needs no plan.
        if (!fromPieces && requested == 0) return (0, 0);
        if (fromPieces && density is null or <= 0) throw new ArgumentException("Ölçüden miktar hesabı için pozitif özgül ağırlık tanımlanmalıdır.");
        if (new[] { requested, pieces, width, length, height, density ?? 0 }.Any(v => v > 100000000)) throw new ArgumentException("Lot miktarı veya ölçüleri desteklenen sınırı aşıyor.");
        try
        {
            var singleKg = density is null ? 0 : decimal.Round(width * length * height / 1000000000m * density.Value, 2, MidpointRounding.AwayFromZero);
            // In piece mode the weight is computed from the dimensions, and a piece count of 0
            // counts as one piece.
            if (fromPieces) requested = decimal.Round(width * length * height / 1000000000m * density!.Value * (pieces > 0 ? pieces : 1), 2, MidpointRounding.AwayFromZero);
            if (requested > stock || requested + other > order) throw new ArgumentException("Plan miktarı lot stok bakiyesini veya sipariş miktarını aşamaz.");
            // The piece count is rounded up from weight per piece. For example, 1000×2000×10 at
            // density 7.85 gives 0.157, rounded to 0.16, so a request of 1 needs ceiling(6.25) = 7
            // pieces.
            return (requested, requested <= 0 ? 0 : fromPieces ? (pieces > 0 ? pieces : 1) : singleKg > 0 ? decimal.Ceiling(requested / singleKg) : pieces);
        }
        catch (OverflowException) { throw new ArgumentException("Ölçü hesabı decimal sınırını aşıyor."); }
    }
}
