/*
 * Parses a positive payment amount and rejects any text that decimal cannot hold exactly, so the
 * value is never rounded silently. Commission applies a percentage rate to the amount.
 */
namespace BrivoVel.Application;

using System.Globalization;

public static class CrmPaymentRules
{
    public static decimal Amount(string value)
    {
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount <= 0) throw new CardRuleException("Tutar 0'dan büyük olmalıdır.");
        // Both strings are compared in canonical form, so "0010.50" and "10.5" match, but extra
        // digits that TryParse rounded away do not.
        if (Canon(value) != Canon(amount.ToString("0.############################", CultureInfo.InvariantCulture))) throw new CardRuleException("Tutarın hassasiyeti desteklenen decimal sınırını aşıyor; değer yuvarlanmadı.");
        return amount;
    }
    /// <summary>
    /// The amount is divided before it is multiplied: 200 at rate 5 gives 2 × 5 = 10.
    /// </summary>
    public static decimal Commission(decimal amount, decimal rate) => amount / 100 * rate;
    /// <summary>
    /// Strips "+", leading zeros and trailing fraction zeros, and always keeps the dot: "+007.500"
    /// gives "7.5" and "3" gives "3.".
    /// </summary>
    internal static string Canon(string text) { var parts = text.TrimStart('+').Split('.'); var i = parts[0].TrimStart('0'); return (i.Length == 0 ? "0" : i) + "." + (parts.Length > 1 ? parts[1].TrimEnd('0') : ""); }
}
