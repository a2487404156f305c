/*
 * Maps nine table names to fixed default column values, each 0, for the tables' id columns and,
 * for Cariler and Malzemeler, also Turu.
 */
namespace BrivoVel.Server;

internal static class PanoramaEntityDefaults
{
    /// <summary>
    /// Only the listed tables have entries, so a lookup for any other table name finds nothing;
    /// each inner dictionary lists just these columns.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, object?>> Tables =
        new Dictionary<string, IReadOnlyDictionary<string, object?>>
        {
            ["Cariler"] = new Dictionary<string, object?> { ["CariId"] = 0, ["Turu"] = 0 },
            ["Malzemeler"] = new Dictionary<string, object?> { ["MalzemeId"] = 0, ["Turu"] = 0 },
            ["OdemeTipleri"] = new Dictionary<string, object?> { ["ID"] = 0 },
            ["Belgeler"] = new Dictionary<string, object?> { ["BelgeId"] = 0 },
            ["BelgeDetaylari"] = new Dictionary<string, object?> { ["ID"] = 0 },
            ["CariHareketleri"] = new Dictionary<string, object?> { ["ID"] = 0 },
            ["MalzemeFisleri"] = new Dictionary<string, object?> { ["Id"] = 0 },
            ["ST_TABLO_TAHSILATFIS"] = new Dictionary<string, object?> { ["ID"] = 0 },
            ["ST_TABLO_TAHSILATDETAY"] = new Dictionary<string, object?> { ["ID"] = 0 }
        };
}
