/*
 * Turns a warehouse definition write request into a column-to-value dictionary for one of the
 * definition kinds listed in Modes. Mode resolves the kind string first. Values then maps Code and
 * Name to kind-specific columns and checks each extra JSON field against a per-kind default table,
 * which acts as both the whitelist and the type schema. Defaults are filled in only for new
 * records.
 */
using System.Text.Json;

namespace BrivoVel.Application;

public static class WarehouseDefinitions
{
    /// <summary>
    /// SingleOrDefault matches Kind exactly and case-sensitively, and an unknown kind becomes a
    /// CardRuleException.
    /// </summary>
    public static WarehouseDefinitionMode Mode(string kind) =>
        Modes.SingleOrDefault(m => m.Kind == kind)
        ?? throw new CardRuleException("Depo tanım türü geçersiz.");

    public static Dictionary<string, object?> Values(WarehouseDefinitionMode mode, WarehouseDefinitionWrite input)
    {
        if (input.Id < 0 || input.Code is null || input.Name is null)
            throw new CardRuleException("Tanım kaydı geçersiz.");
        // Scales store only Code, in KantarAdi, and ignore Name. Locations put Name in Aciklama,
        // and every other kind puts it in Adi.
        var values = mode.Kind == "scales"
            ? new Dictionary<string, object?> { ["KantarAdi"] = input.Code }
            : new Dictionary<string, object?> { ["Kodu"] = input.Code, [mode.Kind == "locations" ? "Aciklama" : "Adi"] = input.Name };
        // The runtime type of each default sets the JSON type its extra field must have: int needs
        // a number that fits Int32, bool needs true or false, and anything else needs a string.
        // JSON null is accepted for any key. Kinds that fall to the empty table reject every extra
        // field.
        var defaults = mode.Kind switch
        {
            "scales" => new Dictionary<string, object?>
            {
                ["Port"] = "", ["BoundRate"] = 9600, ["DataBits"] = 8, ["Parity"] = "None",
                ["StopBit"] = "None", ["TartimServisiAktif"] = false, ["KantarTipi"] = 1
            },
            "scale-locations" => new Dictionary<string, object?> { ["Aktif"] = true },
            "locations" => new Dictionary<string, object?> { ["Bolum"] = "", ["Blok"] = "", ["Raf"] = "", ["Kat"] = "" },
            _ => new Dictionary<string, object?>()
        };
        foreach (var item in input.Extra ?? [])
        {
            if (!defaults.TryGetValue(item.Key, out var expected))
                throw new CardRuleException("Desteklenmeyen depo alanı: " + item.Key);
            object? value = item.Value.ValueKind == JsonValueKind.Null ? null
                : expected is int
                    ? item.Value.ValueKind == JsonValueKind.Number && item.Value.TryGetInt32(out var number)
                        ? number : throw new CardRuleException(item.Key + " tamsayı olmalıdır.")
                : expected is bool
                    ? item.Value.ValueKind is JsonValueKind.True or JsonValueKind.False ? item.Value.GetBoolean()
                        : throw new CardRuleException(item.Key + " geçersiz.")
                    : item.Value.ValueKind == JsonValueKind.String ? item.Value.GetString()
                        : throw new CardRuleException(item.Key + " metin olmalıdır.");
            values[item.Key] = value;
        }
        // Id 0 marks a new record, so missing defaults are added, while supplied extras win
        // because TryAdd skips existing keys. Updates write only the fields that were sent.
        // Example: a new scale with BoundRate 19200 gets that rate plus Port "", DataBits 8 and
        // the other scale defaults.
        if (input.Id == 0)
            foreach (var item in defaults)
                values.TryAdd(item.Key, item.Value);
        return values;
    }

    public static readonly WarehouseDefinitionMode[] Modes =
    [
        new("scales", "Kantarlar", "Kantarlar", "FormKantarlar", "19-1-3", true),
        new("scale-locations", "KantarYerleri", "Kantar Yer Tanımları", "FormKantarYerKayitlari", "19-1-9", true),
        new("sections", "DepoAdresBolumleri", "Depo Adres Bölümler", "FormDepoBolumleri", "19-1-4", false),
        new("blocks", "DepoAdresBloklar", "Depo Adres Bloklar", "FormDepoBloklar", "19-1-5", false),
        new("shelves", "DepoAdresRaflar", "Depo Adres Raflar", "FormDepoRaflar", "19-1-6", false),
        new("floors", "DepoAdresKatlar", "Depo Adres Katlar", "FormDepoKatlar", "19-1-7", false),
        new("locations", "DepoAdresUrunYerleriListesi", "Depo Adres Ürün Yerleri Listesi", "FormDepoUrunYerleri", "19-1-8", false)
    ];
}
