/*
 * Checks customer latitude and longitude values and replaces blank ones with "0".
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class CustomerLocationRules
{
    public static bool IsCoordinate(string key) => key is "KonumLatitude" or "KonumLongitude";

    public static void Validate(string key, string value)
    {
        // Blank values pass here, and Normalize turns blank coordinates into "0".
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Parsing uses the invariant culture and allows only a sign and a decimal point, so "41,5"
        // or " 41.5" fail; any key other than latitude gets the 180 limit.
        if (!decimal.TryParse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var coordinate) ||
            Math.Abs(coordinate) > (key == "KonumLatitude" ? 90 : 180))
        {
            throw new CardRuleException(key == "KonumLatitude" ? "Latitude -90 ile 90 arasında olmalı." : "Longitude -180 ile 180 arasında olmalı.", 400, null);
        }
    }

    public static Dictionary<string, string> Normalize(IReadOnlyDictionary<string, string>? values)
    {
        if (values is null)
        {
            throw new CardRuleException("Cari alanları geçersiz.", 400, null);
        }

        // Values of non-coordinate keys are copied unchanged.
        return values.ToDictionary(p => p.Key, p => IsCoordinate(p.Key) && string.IsNullOrWhiteSpace(p.Value) ? "0" : p.Value);
    }
}
