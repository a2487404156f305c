/*
 * Checks a source and target material code pair, and exposes a fixed list of
 * MovementTransferRelation entries, each naming a table and its MalzemeId column.
 */
namespace BrivoVel.Application;

public static class MaterialTransferRules
{
    public static void Validate(string source, string target)
    {
        if (string.IsNullOrWhiteSpace(source) || string.IsNullOrWhiteSpace(target))
            throw new ArgumentException("Eski ve yeni malzeme kodunu seçin.");
        // Codes are compared trimmed and case-insensitively, so " ab" and "AB" count as the same.
        // The length check below measures the untrimmed strings.
        if (string.Equals(source.Trim(), target.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Eski ve yeni malzeme farklı olmalıdır.");
        if (source.Length > 100 || target.Length > 100)
            throw new ArgumentException("Malzeme kodu çok uzun.");
    }

    /// <summary>
    /// Only BelgeDetaylari carries true, and only the last entry adds a nested relation through
    /// UretimIsEmirleri on IsEmriId.
    /// </summary>
    public static IReadOnlyList<MovementTransferRelation> Relations { get; } = Array.AsReadOnly<MovementTransferRelation>(
    [
        new("BelgeDetaylari", "MalzemeId", true),
        new("SiparisDetaylari", "MalzemeId", false),
        new("TeklifDetaylari", "MalzemeId", false),
        new("UretimReceteDetaylari", "MalzemeId", false),
        new("UretimReceteGiderleri", "MalzemeId", false),
        new("UretimReceteAmbalaj", "MalzemeId", false),
        new("UretimReceteleri", "MalzemeId", false),
        new("Uretimler", "MalzemeId", false),
        new("UretimDetaylari", "MalzemeId", false),
        new("UretimIsEmirleri", "MalzemeId", false),
        new("UretimIsEmriDetaylari", "MalzemeId", false, new("UretimIsEmirleri", "IsEmriId", "IsEmriId"))
    ]);
}
