/*
 * Static helpers pick a price column from dictionary rows, convert amounts by an exchange rate,
 * and build a date range for rate lookup. Null or DBNull values count as missing, and Val reads
 * them as 0. Bad arguments, and decimal overflow during conversion, throw ArgumentException.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class ErpPricingRules
{
    public static decimal MaterialLabelConvert(decimal amount, decimal rate)
    {
        if (rate <= 0)
            throw new ArgumentException("Etiket fiyatının döviz kuru sıfırdan büyük olmalıdır.");
        try { return amount * rate; }
        catch (OverflowException) { throw new ArgumentException("Etiket fiyatı dönüşümü desteklenen decimal sınırını aşıyor."); }
    }

    public static decimal MaterialLabelFixed(IReadOnlyDictionary<string, object> material, IReadOnlyDictionary<string, object> company)
    {
        // A missing or DBNull list type falls back to column 1.
        int type = company.GetValueOrDefault("SatisFiyatListesiTipi") is null or DBNull ? 1 : Convert.ToInt32(company["SatisFiyatListesiTipi"]);
        if (type == 0)
        {
            // Type 0 takes the first positive value among FiyatS1..FiyatS5, but a missing column
            // stops the scan with 0. So FiyatS1=0 and FiyatS2=12.5 give 12.5, while a missing
            // FiyatS1 gives 0.
            for (var i = 1; i <= 5; i++)
            {
                var value = material.GetValueOrDefault($"FiyatS{i}");
                if (value is null or DBNull) return 0;
                var n = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                if (n > 0) return n;
            }
            return 0;
        }
        // Types outside 1..5 and absent columns give 0, and a negative stored value is returned
        // unchanged.
        if (type is < 1 or > 5 || material.GetValueOrDefault($"FiyatS{type}") is null or DBNull) return 0;
        return Convert.ToDecimal(material[$"FiyatS{type}"], CultureInfo.InvariantCulture);
    }

    public static (DateTime Start, DateTime End) RateWindow(DateTime date, int lookback = 1)
    {
        if (date.Year is < 1900 or >= 9999 || lookback is < 0 or > 10) throw new ArgumentException("Kur tarihi geçersiz.");
        var day = date.Date;
        // Weekends ignore lookback and start on Friday, while weekdays start lookback days back.
        // Wednesday with lookback 1 gives Tuesday 00:00 to Thursday 00:00.
        var start = day.DayOfWeek switch { DayOfWeek.Sunday => day.AddDays(-2), DayOfWeek.Saturday => day.AddDays(-1), _ => day.AddDays(-lookback) };
        return (start, day.AddDays(1));
    }

    public static decimal ConvertToLocal(decimal amount, decimal rate, decimal factor, int scale)
    {
        if (amount < 0 || rate <= 0 || factor <= 0 || scale is < 0 or > 28)
            throw new ArgumentException("Fiyat, kur, birim çarpanı veya fiyat hassasiyeti geçersiz.");
        // Rounds half away from zero, so 1.005 at scale 2 becomes 1.01.
        try { return Math.Round(amount * rate * factor, scale, MidpointRounding.AwayFromZero); }
        catch (OverflowException) { throw new ArgumentException("Dönüştürülen fiyat desteklenen tutar sınırını aşıyor."); }
    }

    public static decimal Fixed(IReadOnlyDictionary<string, object> material, IReadOnlyDictionary<string, object>? customer, IReadOnlyDictionary<string, object> company, string kind)
    {
        var prefix = kind == "sales" ? "FiyatS" : "FiyatA";
        var listType = kind == "sales" ? "SatisFiyatListesiTipi" : "AlisFiyatListesiTipi";
        // A customer row's SabitFiyatSira overrides the company list type, and either one missing
        // defaults to 1.
        var selected = customer is null
            ? ((company.GetValueOrDefault(listType) is null or DBNull) ? 1 : (int)Val(company, listType))
            : ((customer.GetValueOrDefault("SabitFiyatSira") is null or DBNull) ? 1 : (int)Val(customer, "SabitFiyatSira"));
        // Only the company setting can request the scan, and Val reads absent columns as 0, so the
        // scan continues past them.
        if (customer is null && selected == 0)
        {
            for (var i = 1; i <= 5; i++) if (Val(material, prefix + i) > 0) return Val(material, prefix + i);
            return 0;
        }
        return selected is < 1 or > 5 ? 0 : Val(material, prefix + selected);
    }
    internal static decimal Val(IReadOnlyDictionary<string, object> row, string key) => row.GetValueOrDefault(key) is null or DBNull ? 0 : Convert.ToDecimal(row[key], CultureInfo.InvariantCulture);
}
