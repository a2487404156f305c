/*
 * Looks up a fixed description of a sectoral definition screen by its kind string, then uses that
 * description to turn a JSON payload into a dictionary keyed by table column names. The
 * description covers the program code, the form, the title, the table, whether rows are company
 * scoped, and the editable fields. A caller first gets a mode from Mode and then passes it to
 * Parse along with the submitted values.
 */
using System.Text.Json;

namespace BrivoVel.Application
{
    /// <summary>
    /// Parse reads Type: "decimal", "number" and "checkbox" get typed conversion, and any other
    /// value is read as text. ReadOnly fields are never written and are rejected as input.
    /// </summary>
    public sealed record SectoralDefinitionField(string Field, string Title, string Type = "text", bool ReadOnly = false);

    public sealed record SectoralDefinitionMode(string Kind, string Program, string Form, string Title, string Table,
        bool CompanyScoped, SectoralDefinitionField[] Fields);

    public static class SectoralDefinitions
    {
        /// <summary>
        /// Each call builds new records and arrays. Any kind outside the four listed throws
        /// ArgumentException.
        /// </summary>
        public static SectoralDefinitionMode Mode(string kind)
        {
            return kind switch
            {
                "slaughter-species" => new SectoralDefinitionMode(kind, "14-2-2", "FormHayvanTuruMezbaa", "Hayvan Türleri", "MezbaaHayvanTurleri", false,
                    new[] { new SectoralDefinitionField("code", "Kodu"), new SectoralDefinitionField("name", "Adı"),
                        new SectoralDefinitionField("OnTanimliKantarId", "OnTanimliKantarId", "number", true), new SectoralDefinitionField("Kucukbas", "Küçükbaş", "checkbox") }),
                "dental-treatments" => new SectoralDefinitionMode(kind, "14-4-1", "FormTedaviTurleri", "Tedavi Türleri", "DentalProcedure", false,
                    new[] { new SectoralDefinitionField("name", "Tedavi Açıklaması"), new SectoralDefinitionField("Fiyat", "Fiyat", "decimal"),
                        new SectoralDefinitionField("Zaman", "Zaman", "number"), new SectoralDefinitionField("GroupTuru", "GroupTuru", "number"), new SectoralDefinitionField("Type", "Type", "number") }),
                "construction-types" => new SectoralDefinitionMode(kind, "14-5-7", "FormInsaatImalatTurleri", "İnşaat İmalat Türleri", "InsaatImalatTurleri", true,
                    new[] { new SectoralDefinitionField("code", "Kodu"), new SectoralDefinitionField("name", "Adı"), new SectoralDefinitionField("Birim", "Birim") }),
                "slaughter-parameters" => new SectoralDefinitionMode(kind, "14-2-10", "FormMezbaaParametre", "Mezbaa Parametre", "MezbaaGenelParametre", true,
                    new[] { new SectoralDefinitionField("YagliYagsizOran", "Yağlı Kesim Oran", "decimal"), new SectoralDefinitionField("GiristeOtoBarkodYazilsin", "Girişte Oto Barkod Yazılsın", "checkbox"),
                        new SectoralDefinitionField("TartimdaOtoBarkodYazilsin", "Tartımda Oto Barkod Yazılsın", "checkbox"), new SectoralDefinitionField("TartimdaOtoFisYazilsin", "Tartımda Oto Fiş Yazılsın", "checkbox"),
                        new SectoralDefinitionField("KesimdeOtoBarkodYazilsin", "Kesimde Oto Barkod Yazılsın", "checkbox") }),
                _ => throw new ArgumentException("Sektörel tanım modu geçersiz."),
            };
        }

        public static Dictionary<string, object?> Parse(SectoralDefinitionMode mode, IReadOnlyDictionary<string, JsonElement> values)
        {
            var parsed = new Dictionary<string, object?>();
            // Read-only fields such as OnTanimliKantarId are left out, so they never reach the
            // output dictionary.
            foreach (var field in mode.Fields.Where(f => !f.ReadOnly))
            {
                // A missing key is just skipped, so a partial payload gives a partial dictionary.
                if (!values.TryGetValue(field.Field, out var value)) continue;
                try
                {
                    // Field "code" is stored as "Kodu", and "name" as "Adi", except for
                    // dental-treatments, where it becomes "Name". Other fields keep their own
                    // names. A decimal accepts either a JSON string or a JSON number in invariant
                    // culture, so "12.5" gives 12.5m, while "1,234.5" fails because thousands
                    // separators aren't allowed. A number must be a JSON integer that fits in
                    // Int32. A text field that holds JSON null gives an empty string.
                    parsed[field.Field == "code" ? "Kodu" : field.Field == "name" && mode.Kind != "dental-treatments" ? "Adi" : field.Field == "name" ? "Name" : field.Field] = field.Type switch
                    {
                        "decimal" => decimal.Parse(value.ValueKind == JsonValueKind.String ? value.GetString()! : value.GetRawText(), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowExponent, System.Globalization.CultureInfo.InvariantCulture),
                        "number" => value.GetInt32(),
                        "checkbox" => value.GetBoolean(),
                        _ => value.GetString() ?? string.Empty,
                    };
                }
                catch (Exception ex) when (ex is FormatException or InvalidOperationException or JsonException)
                {
                    // Any conversion failure is reported as ArgumentException naming the field's
                    // title, not its key.
                    throw new ArgumentException(field.Title + " değerini kontrol edin.");
                }
            }
            // This runs after parsing, so a bad value in a known field is reported before an
            // unknown key. Sending a read-only key such as OnTanimliKantarId rejects the whole
            // payload, even though parsing skipped it.
            foreach (var key in values.Keys)
                if (!mode.Fields.Any(f => f.Field == key && !f.ReadOnly)) throw new ArgumentException("Sektörel tanım alanı geçersiz: " + key);
            return parsed;
        }
    }
}
