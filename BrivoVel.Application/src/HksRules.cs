using System.Globalization;

namespace BrivoVel.Application;

/// <summary>
/// Conversions between HKS (Hal Kayıt Sistemi) answer rows and the company's HKS tables, and the checks on the HKS
/// service addresses kept among the company fields.
/// </summary>
public static class HksRules
{
    /// <summary>
    /// Columns of dbo.HksBildirimciyeYapilanBildirimler shown on the notification list, with the HKS field each is read from.
    /// </summary>
    public static readonly HksColumn[] Columns =
    [
        new("KunyeNo", "Künye No", "text", true), new("BildirimTarihi", "Bildirim Tarihi", "datetime", true),
        new("BildirimciTcKimlikVergiNo", "Bildirimci TC/Vergi No", "text", true), new("MalinAdi", "Malın Adı", "text", true),
        new("MalinCinsi", "Malın Cinsi", "text", true), new("MalinCinsId", "Malın Cins Id", "int", false),
        new("MalinMiktari", "Miktar", "decimal", true), new("MiktarBirimi", "Miktar Birimi", "text", true),
        new("KalanMiktar", "Kalan Miktar", "decimal", true), new("BelgeNo", "Belge No", "text", true),
        new("AracPlakaNo", "Araç Plakası", "text", true)
    ];

    public static readonly string[] DataFields = ["Id", .. Columns.Select(c => c.Field)];

    static readonly Dictionary<string, string> Sources = new(StringComparer.Ordinal)
    {
        ["MalinCinsId"] = "MalinCinsKodNo", ["MiktarBirimi"] = "MiktarBirimiAd"
    };

    /// <summary>
    /// The product kinds, their quantity units and the products, in the order they are written.
    /// </summary>
    public static readonly HksCatalog[] Catalogs =
    [
        new("HksUrunler", [("HksId", "Id"), ("Adi", "UrunAdi")]),
        new("HksUrunCinsleri", [("HksId", "Id"), ("UrunId", "UrunId"), ("UrunKodu", "UrunKodu"), ("Adi", "UrunCinsiAdi")]),
        new("HksUrunMiktarBirimleri", [("HksId", "Id"), ("UrunId", "UrunId"), ("MiktarBrmAd", "MiktarBirimAd")])
    ];

    /// <summary>
    /// Company fields that hold an HKS service address.
    /// </summary>
    public static readonly string[] AddressFields = ["HksBildirimServisAdresi", "HksGenelServisAdresi", "HksUrunServisAdresi"];

    public static string KunyeNo(IReadOnlyDictionary<string, string> row) =>
        row.TryGetValue("KunyeNo", out var number) && long.TryParse(number, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value.ToString(CultureInfo.InvariantCulture)
            : throw new CardRuleException("HKS yanıtında geçerli künye numarası yok. Hiçbir değişiklik kaydedilmedi.", 502);

    /// <summary>
    /// An insert takes every column; an update leaves the KunyeNo it was matched on and skips fields the answer lacks.
    /// </summary>
    public static Dictionary<string, object?> Notification(IReadOnlyDictionary<string, string> row, bool insert)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var column in Columns)
        {
            if (column.Field == "KunyeNo") { if (insert) values[column.Field] = KunyeNo(row); continue; }
            var present = row.TryGetValue(Sources.GetValueOrDefault(column.Field, column.Field), out var text);
            if (!present && !insert) continue;
            values[column.Field] = Value(column.Type, text, column.Title);
        }
        return values;
    }

    public static Dictionary<string, object?> CatalogValues(HksCatalog catalog, IReadOnlyDictionary<string, string> row)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var (column, field) in catalog.Columns)
            values[column] = column is "HksId" or "UrunId" ? Value("int", row.GetValueOrDefault(field), catalog.Table + "." + column) : row.GetValueOrDefault(field)?.Trim() ?? "";
        if (values["HksId"] is not int id || id <= 0) throw new CardRuleException($"HKS {catalog.Table} yanıtında geçersiz kimlik. Hiçbir değişiklik kaydedilmedi.", 502);
        return values;
    }

    /// <summary>
    /// An empty address is allowed (the field is cleared); any other value must be an absolute http or https address.
    /// </summary>
    public static void ValidateAddressChanges(IReadOnlyDictionary<string, object?> changes)
    {
        foreach (var field in AddressFields)
            if (changes.TryGetValue(field, out var value) && Convert.ToString(value, CultureInfo.InvariantCulture) is { Length: > 0 } text &&
                (!Uri.TryCreate(text, UriKind.Absolute, out var address) || address.Scheme is not ("http" or "https")))
                throw new CardRuleException("HKS servis adresi geçerli bir http(s) adresi olmalıdır.", 400);
    }

    static object? Value(string type, string? text, string label)
    {
        if (string.IsNullOrWhiteSpace(text)) return type == "text" ? "" : null;
        return type switch
        {
            "int" => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : throw Invalid(label),
            "decimal" => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : throw Invalid(label),
            "datetime" => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var t) ? t : throw Invalid(label),
            _ => text.Trim()
        };
    }

    static CardRuleException Invalid(string label) => new($"HKS yanıtında {label} değeri okunamadı. Hiçbir değişiklik kaydedilmedi.", 502);
}
