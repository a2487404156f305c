/*
 * Parses and checks the quantity, price and total fields of a station entry. When one field
 * changes, Calculate recomputes the dependent field and names it in the result. Product and
 * ValidateQuantityPrice are shared with the document amount rules.
 */
namespace BrivoVel.Application;

using System.Globalization;

/// <summary>
/// Target is "total", "quantity", "price" or "none". Value is the figure for that field, and Error
/// is set only when a division is refused.
/// </summary>
public sealed record StationEntryCalculation(string Target, decimal Value, string? Error = null);

public static class StationEntryAmounts
{
    /// <summary>
    /// Parsing uses the invariant culture with only a sign and a decimal point allowed, so "1,5" or
    /// "1e3" falls back to the default.
    /// </summary>
    private static decimal Parse(string? text, decimal fallback)
        => decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var value)
            ? value : fallback;
    public static decimal Product(decimal quantity, decimal price) => quantity * price;

    public static void ValidateQuantityPrice(decimal quantity, decimal price)
    {
        if (quantity == 0M) throw new ArgumentException("Miktar Girişi Yapılmamış!");
        if (price == 0M) throw new ArgumentException("Fiyat Girişi Yapılmamış!");
    }

    public static decimal Credit(decimal quantity, decimal price)
    {
        ValidateQuantityPrice(quantity, price);
        return Product(quantity, price);
    }

    public static StationEntryCalculation Calculate(string? change, string? quantity, string? price, string? total,
        StationEntryProfile profile = StationEntryProfile.Credit)
    {
        if (!Enum.IsDefined(typeof(StationEntryProfile), profile)) throw new ArgumentException("İstasyon hesaplama türü geçersiz.");
        var q = Parse(quantity, 1M);
        // Service entries default a missing price to 0, while other profiles default it to 1.
        var p = Parse(price, profile == StationEntryProfile.Service ? 0M : 1M);
        var tutar = Parse(total, 0M);
        // For service entries a non-positive divisor returns the total unchanged without an error
        // message.
        if (profile == StationEntryProfile.Service && ((change == "total-quantity" && p <= 0M) || (change == "total-price" && q <= 0M)))
            return new StationEntryCalculation("none", tutar);
        return change switch
        {
            "quantity" or "price" => new StationEntryCalculation("total", Product(q, p)),
            "total-quantity" when p == 0M => new StationEntryCalculation("none", tutar, "Fiyat sıfır olduğundan miktar hesaplanamıyor."),
            "total-quantity" => new StationEntryCalculation("quantity", tutar / p),
            "total-price" when q == 0M => new StationEntryCalculation("none", tutar, "Miktar sıfır olduğundan fiyat hesaplanamıyor."),
            "total-price" => new StationEntryCalculation("price", tutar / q),
            _ => throw new ArgumentException("Tutar değişim türü geçersiz.")
        };
    }
}
