using System.Globalization;

namespace BrivoVel.Application;

public sealed record InvoiceReapplyResolved(
    decimal NetPrice,
    decimal[] Discounts,
    int? PaymentId,
    InvoiceExtraTax Tax,
    InvoiceReapplyWithholding? Withholding = null,
    InvoiceCurrency? Currency = null,
    bool Hidden = false);

public static class InvoiceReapplyRules
{
    /// <summary>
    /// A key that is missing, null or DBNull reads as 0, so absent card fields never throw here.
    /// </summary>
    static decimal N(IReadOnlyDictionary<string, object?> row, string key) =>
        row.GetValueOrDefault(key) is null or DBNull ? 0m : Convert.ToDecimal(row[key], CultureInfo.InvariantCulture);

    static string S(IReadOnlyDictionary<string, object?> row, string key) =>
        Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Document types 3, 7, 8 and 9 take the sales-side card fields; every other type takes the
    /// purchase side.
    /// </summary>
    public static bool Sales(int type) => type is 3 or >= 7 and <= 9;

    public static bool Component(InvoiceLineInput line) =>
        line.MixedPackage is { Item: true, MaterialId: > 0 } package && package.MaterialId != line.MaterialId;

    /// <summary>
    /// A blank unit with sequence 0 or 1 resolves from the card. Sequence 0 with a named unit
    /// resolves without the stored factor. Any other sequence must exist on the card, or this
    /// throws.
    /// </summary>
    public static InvoiceUnit Unit(IReadOnlyDictionary<string, object?> material, InvoiceLineInput line) =>
        string.IsNullOrWhiteSpace(line.Unit) && line.UnitSequence is 0 or 1
            ? InvoiceUnits.Resolve(material, line)
            : line.UnitSequence == 0
                ? InvoiceUnits.Resolve(material, line with { UnitFactor = null })
                : InvoiceUnits.Read(material).SingleOrDefault(u => u.Sequence == line.UnitSequence)
                  ?? throw new ArgumentException("Yeniden atanacak kalemin birim sırası malzeme kartında yok.");

    /// <summary>
    /// Returns null when the card has no withholding flag, no code and no positive parts. With a
    /// code and a catalog row, the catalog fraction wins. A part that is still zero or negative
    /// falls back to the card's own part. For example, catalog Pay 0 and card pay 2 give 2.
    /// </summary>
    public static InvoiceReapplyWithholding? Withholding(InvoiceLineInput line, IReadOnlyDictionary<string, object?> material, bool sales, IReadOnlyDictionary<string, object?>? catalog)
    {
        var code = S(material, "TevkifatKodu").Trim();
        var pay = N(material, sales ? "TevfikatSatisPay" : "TevfikatAlisPay");
        var denominator = N(material, sales ? "TevfikatSatisPayda" : "TevfikatAlisPayda");
        if (material.GetValueOrDefault("TevfikatVar") is not true && code.Length == 0 && pay <= 0 && denominator <= 0) return null;
        var current = line.Extra ?? new(0, 0, 0);
        var selectedPay = code.Length > 0 && catalog != null ? N(catalog, "Pay") : current.WithholdingPay;
        var selectedDenominator = code.Length > 0 && catalog != null ? N(catalog, "Payda") : current.WithholdingDenominator;
        return new(
            code.Length > 0 ? code : current.WithholdingCode,
            selectedPay <= 0 && pay > 0 ? pay : selectedPay,
            selectedDenominator <= 0 && denominator > 0 ? denominator : selectedDenominator);
    }

    public static InvoiceLineInput Apply(
        InvoiceEditInput draft, InvoiceLineInput line,
        IReadOnlyDictionary<string, object?> material,
        IReadOnlyDictionary<string, object?> company,
        InvoiceReapplyResolved resolved)
    {
        // Mixed-package components keep their values. Only measurement calculation is switched off
        // and the imported flag is cleared.
        if (Component(line)) return line with { Extra = line.Extra is { CalculateFromMeasurements: true } value ? value with { CalculateFromMeasurements = false } : line.Extra, ImportedManual = null };
        // Both discount arrays must have exactly six slots, because they are merged slot by slot
        // below.
        if (!InvoiceDocumentTypes.Editable(draft.Type) || resolved.Discounts.Length != 6 || line.Discounts is not { Length: 6 })
            throw new ArgumentException("Kalem varsayılanlarının belge türü veya koşulları geçersiz.");

        var sales = Sales(draft.Type);
        var unit = Unit(material, line);
        // VAT becomes zero only on hidden sales documents, and only when the company flag is set.
        var vat = sales && resolved.Hidden && company.GetValueOrDefault("GizliBelgelerdeKdvOranlariniSifirla") is true ? 0m : N(material, sales ? "Kdv" : "AlisKdv");
        var source = line.Extra ?? new(0, 0, 0);
        var measurements = source.Measurements?.ToDictionary(p => p.Key, p => p.Value) ?? [];
        // Card dimensions are scaled by unit. For example, Boy 2.5 with MT becomes 2500.
        var scale = S(material, "OlcuBrm") switch { "CM" => 10m, "MT" => 1000m, _ => 1m };
        foreach (var (key, value) in new[] { ("OlcuL", "Boy"), ("OlcuW", "En"), ("OlcuTh", "Yukseklik"), ("OlcuOuthDim", "DisCapBoru"), ("OlcuIInnDim", "IcCapBoru") })
        {
            // These five keys are always overwritten. A missing card value sets null instead of
            // keeping the line's old value.
            measurements[key] = material.GetValueOrDefault(value) is null or DBNull ? null : N(material, value) * scale;
        }
        if (material.GetValueOrDefault("TesterePayiKullan") is true && N(material, "KesimTipi") > 0 && N(material, "TesterePayiTip") == 0)
        {
            // The saw allowance is stored unscaled.
            measurements["OlcuCuttToler"] = material.GetValueOrDefault("TesterePayiDeger") is null or DBNull
                ? null
                : N(material, "TesterePayiDeger");
        }
        var extra = source with
        {
            ProjectId = (int)N(material, "ProjeId"),
            GtipCode = S(material, "GtipKodu"),
            Measurements = measurements,
            CalculateFromMeasurements = false
        };
        // Without a resolved withholding, the line keeps its current code and fraction.
        if (resolved.Withholding is { } withholding)
            extra = extra with
            {
                WithholdingCode = withholding.Code,
                WithholdingPay = withholding.Pay,
                WithholdingDenominator = withholding.Denominator
            };

        // A positive resolved discount replaces that slot, and zero keeps the line's rate. For
        // example, {0,5} over {10,2} gives {10,5}.
        return line with
        {
            Unit = unit.Name,
            UnitSequence = unit.Sequence,
            UnitFactor = unit.Factor,
            Quantity = line.Quantity <= 0 && company.GetValueOrDefault("YeniKalemlerdeMiktar1Gelsin") is true ? 1m : line.Quantity,
            Price = InvoicePriceInput.Display(resolved.NetPrice, vat, draft.VatIncluded),
            Vat = vat,
            Discounts = resolved.Discounts.Select((rate, i) => rate > 0 ? rate : line.Discounts[i]).ToArray(),
            PaymentId = resolved.PaymentId ?? line.PaymentId,
            Extra = extra,
            ExtraTax = resolved.Tax,
            Currency = resolved.Currency ?? line.Currency,
            ImportedManual = null
        };
    }
}
