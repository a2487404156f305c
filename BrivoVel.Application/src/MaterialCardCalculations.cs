namespace BrivoVel.Application;

/// <summary>Pure price calculations for material cards.</summary>
public static class MaterialCardCalculations
{
    /// <summary>Converts a value between VAT-excluded and VAT-included display; null value remains null.</summary>
    public static decimal? Price(decimal? value, bool vatIncluded, int type, decimal salesVat, decimal purchaseVat)
    {
        // Only type 1 uses purchase VAT, and every other type uses sales VAT. For example, 100 at
        // 20 gives 120. A null value stays null.
        var multiplier = vatIncluded ? 1M + (type == 1 ? purchaseVat : salesVat) / 100M : 1M;

        return value * multiplier;
    }

    /// <summary>Adds sales VAT to a card value; a missing value counts as zero.</summary>
    public static decimal BarcodePriceIncludingVat(decimal? value, decimal salesVat)
        => value.GetValueOrDefault() + value.GetValueOrDefault() / 100M * salesVat;

    /// <summary>Back-calculates a tax-excluded price and rounds it to the given scale.</summary>
    public static decimal PriceExcludingVat(decimal gross, decimal vat, int storageScale)
    {
        if (vat is < 0 or > 100) throw new CardRuleException("KDV 0 ile 100 arasında olmalı.");
        // For example, gross 120 with VAT 20 at scale 2 gives 100.00. A half at the last kept
        // digit rounds away from zero.
        return decimal.Round(gross / (1M + vat / 100M), storageScale, MidpointRounding.AwayFromZero);
    }
}
