/*
 * Parses a required invariant-culture decimal that allows only a leading sign and a decimal point,
 * so "1,000" fails with a rule error carrying code 400.
 */
namespace BrivoVel.Application;

using System.Globalization;

public static class ErpDecimalText {
    public static decimal Required(string value) {
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal number)) {
            throw new CardRuleException("Geçerli bir ondalık değer girin.", 400, null);
        }
        return number;
    }
}
