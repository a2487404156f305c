/*
 * Builds a version string for a material price-history row by serializing the material id, the
 * row's ID and Turu, and three amounts to JSON. It then hashes that JSON with SHA-256 and returns
 * the hash as hex text.
 */
namespace BrivoVel.Server;

/// <summary>Projects material-specific price evidence to a stable cross-platform version string.</summary>
internal static class MaterialPriceHistoryVersion
{
    internal static string Create(Dictionary<string, object?> row, int material)
    {
        // The indexer reads of ID and Turu throw if either key is absent.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            Material = material,
            FormType = Convert.ToInt64(row["ID"]),
            TypeId = Convert.ToInt32(row["Turu"]),
            Net = Amount("Net"),
            Brut = Amount("Brut"),
            Anam = Amount("AnaMiktari")
        })));

        // Null and DBNull become null, and other values are normalized through decimal with G29
        // and the invariant culture, so 1.50 and 1.5 both hash as "1.5".
        string? Amount(string key) => row.GetValueOrDefault(key) is null or DBNull ? null
            : Convert.ToDecimal(row[key], System.Globalization.CultureInfo.InvariantCulture).ToString("G29", System.Globalization.CultureInfo.InvariantCulture);
    }
}
