/*
 * Describes the electronic-document tool screens and turns JSON input for the two editable
 * definition lists into typed column values. Mode looks up a screen by kind. Editable and Fields
 * select the lists that accept edits. Values rejects unknown keys and converts each known field by
 * type, using defaults for missing ones. Week gives the Monday-to-Sunday span that contains a
 * date.
 */
using System.Text.Json;

namespace BrivoVel.Application;

/// <summary>
/// Table is null for screens with no backing table, Key defaults to "Id", and CompanyScoped marks
/// tables whose rows belong to one company.
/// </summary>
public sealed record ElectronicToolMode(
    string Kind, string Program, string Form, string Title,
    string? Table = null, string Key = "Id", bool CompanyScoped = false);

public static class ElectronicToolsRules
{
    public static readonly ElectronicToolMode[] Modes =
    [
        new("test", "16-4-2", "FormETestModulu", "E-Fatura Test Araçları"),
        new("credits", "16-4-5", "FormKullanimVeKontorBilgisi", "Kontör Ve Kullanım Bilgisi"),
        new("payment", "16-4-6", "OnlinePayment", "Online Ödeme ve Kontör Alım"),
        new("payment-tools", "98-015", "OnlinePaymentTools", "Online Ödeme ve Kontör Alım"),
        new("notes", "16-5-3", "FormEfaturaOzelKodAciklamaEsleme", "E-Belge ÖzelKod Özel Açıklama Eşlemesi", "EfaturaOzelKodAciklamaEsleme"),
        new("references", "16-5-4", "FormEbelgeOzelAdditionalDocument", "E-Belge Özel Additional Document Referans Bağlantısı", "SirketEbelgeAdditionalDocumentReference", CompanyScoped: true),
        new("adisyon-outgoing", "16-6-1", "FormGidenEadisyonlar", "Giden E-Adisyonlar", "EAdisyon", CompanyScoped: true),
        new("adisyon-send", "16-6-2", "FormEadisyonGonder", "E-Adisyon Gönder"),
        new("producer-outgoing", "16-7-1", "FormGidenEmustahsilMakbuzlari", "Giden E-Müstahsil Makbuzları", "EMustahsilMakbuzu", CompanyScoped: true),
        new("producer-send", "16-7-2", "FormEmustahsilMakbuzuGonder", "E-Müstahsil Makbuzu Gönder")
    ];
    /// <summary>
    /// Kinds in Modes are unique, so SingleOrDefault finds at most one; an unknown kind raises
    /// ArgumentException.
    /// </summary>
    public static ElectronicToolMode Mode(string kind) =>
        Modes.SingleOrDefault(m => m.Kind == kind) ?? throw new ArgumentException("E-Dönüşüm aracı geçersiz.");
    /// <summary>
    /// These are the only two kinds Fields accepts, so any other kind makes Fields and Values
    /// throw.
    /// </summary>
    public static bool Editable(string kind) => kind is "notes" or "references";

    public static string[] Fields(string kind) => kind switch
    {
        "notes" => ["OzelKod", "EfaturaAciklama", "EirsaliyeAciklama"],
        "references" => ["Aktif", "IDStr", "DocumentTypeCode", "DocumentType",
            "DocumentDescription", "TarihGuncel", "SabitIssueDate", "UygulanacakCariId"],
        _ => throw new ArgumentException("Bu araç bir tanım listesi değil.")
    };

    public static Dictionary<string, object?> Values(
        string kind, IReadOnlyDictionary<string, JsonElement> input)
    {
        var fields = Fields(kind);
        // Every input key must be a listed field, but listed fields may be absent; missing ones
        // get the defaults below.
        if (input.Keys.Any(k => !fields.Contains(k))) throw new ArgumentException("Tanımda desteklenmeyen alan var.");
        var values = new Dictionary<string, object?>();
        foreach (var field in fields)
        {
            input.TryGetValue(field, out var raw);
            // TryGetValue leaves a default JsonElement for an absent field, whose kind is
            // Undefined, so a missing field and an explicit null are handled the same way.
            var empty = raw.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null;
            if (field is "Aktif" or "TarihGuncel" or "TamIstisna"
                or "IhracKayitli" or "OzelMatrah")
            {
                // Missing Aktif or TarihGuncel becomes true. A present value must be a JSON true
                // or false; strings such as "true" are rejected.
                values[field] = empty
                    ? field is "Aktif" or "TarihGuncel"
                    : raw.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                        ? throw new ArgumentException(field + " mantıksal değer olmalıdır.")
                        : raw.GetBoolean();
            }
            else if (field == "UygulanacakCariId")
            {
                // A missing value becomes 0, which stays allowed. A present value must be a JSON
                // number that fits an int; for example 1.5 or a string fails, and so does a
                // negative value on the next line.
                var id = empty ? 0 : raw.ValueKind == JsonValueKind.Number && raw.TryGetInt32(out var n)
                    ? n : throw new ArgumentException("Cari seçimi geçersiz.");
                if (id < 0) throw new ArgumentException("Cari seçimi geçersiz.");
                values[field] = id;
            }
            else if (field == "SabitIssueDate")
            {
                // Null, missing or "" clears the date. Otherwise only an exact yyyy-MM-dd string
                // is accepted, and it is stored as a DateTime at midnight.
                values[field] = empty || raw.ValueKind == JsonValueKind.String && raw.GetString() == "" ? null
                    : raw.ValueKind == JsonValueKind.String
                      && DateOnly.TryParseExact(raw.GetString(), "yyyy-MM-dd", out var date)
                        ? date.ToDateTime(TimeOnly.MinValue)
                        : throw new ArgumentException("Sabit tarih geçersiz.");
            }
            else
            {
                // Missing text becomes "". Reference values are trimmed, while note texts keep
                // their whitespace; a non-string value throws.
                values[field] = empty ? "" : raw.ValueKind == JsonValueKind.String
                    ? (kind == "references" ? raw.GetString()!.Trim() : raw.GetString()!)
                    : throw new ArgumentException(field + " metin olmalıdır.");
            }
        }
        return values;
    }

    public static (DateOnly Start, DateOnly End) Week(DateOnly date)
    {
        // The shift counts days back to Monday. Sunday (0) gives (0 + 6) % 7 = 6 days back,
        // Wednesday (3) gives 9 % 7 = 2, and Monday gives 0, so the end is always the following
        // Sunday.
        var start = date.AddDays(-(((int)date.DayOfWeek + 6) % 7));
        return (start, start.AddDays(6));
    }
}
