/*
 * Holds the static rules for the plate screens: a catalogue of modes, the form fields for each
 * mode, and the settings keys with their defaults. Raw JSON form input goes through Values, which
 * types each entry from the field list of Fields(mode); Validate then normalizes that dictionary
 * in place, so Values must run before Validate. Settings are kept as strings: Defaults writes
 * booleans as "1"/"0", and ValidateSettings and Threshold read that form. The row accessors (Text,
 * Flag, Date, Number) treat a missing key as empty, and the validity checks and Statistics build
 * on them.
 */
using System.Net;
using System.Globalization;
using System.Text.Json;

namespace BrivoVel.Application;

public static class PlateRules
{
    /// <summary>
    /// Mode() looks entries up by their first string, so those strings must stay unique; "manual"
    /// and "readings" share the same second and last values.
    /// </summary>
    public static readonly PlateMode[] Modes =
    [
        new("vehicles", "50-01-001-001", "FormPlakaKayitliAraclar", "Kayıtlı Araçlar", "PlakaKayitliAraclar"),
        new("cameras", "50-01-001-002", "FormPlakaKameraTanimlari", "Plaka Kamera Tanımları", "PlakaKameralar"),
        new("settings", "50-01-001-003", "FormPlakaSistemAyarlari", "Plaka sistem ayarları", "PlakaSistemAyarlari"),
        new("live", "50-01-002-001", "FormPlakaServis", "Plaka Tanıma Sistemi (HTTP / ISAPI)", "PlakaOkumalar"),
        new("manual", "50-01-002-002", "FormPlakaOkumalarYeni", "Manuel Plaka Okuma", "PlakaOkumalar"),
        new("readings", "50-01-002-002", "FormPlakaOkumalar", "Plaka Okumaları", "PlakaOkumalar"),
        new("reports", "50-01-003-001", "FormPlakaRaporlar", "Plaka Okuma Raporları", null),
        new("statistics", "50-01-003-002", "FormPlakaIstatistik", "Plaka İstatistik Paneli", null)
    ];
    public static readonly string[] RegistrationTypes = ["", "Personel", "Ziyaretçi", "VIP", "Tedarikçi", "Kiracı", "Diğer"];
    public static readonly PlateField[] SettingFields = [new("ResimKayitKlasoru", "Resim Kayıt Klasörü", "text"), new("MinimumGuvenOrani", "Minimum Güven Oranı (%)", "number", 70m), new("OnayEkraniGoster", "Onay Ekranı Göster", "checkbox", true), new("OtomatikBariyerAktif", "Otomatik Bariyer Aktif", "checkbox", false), new("LogSuresi", "Log Saklama Süresi (gün)", "integer", 90), new("BildirimEmailAktif", "E-posta Bildirimi", "checkbox", false), new("BildirimSmsAktif", "Telefon / WhatsApp Bildirimi", "checkbox", false), new("BildirimKayitsizArac", "Kayıtsız Araç Geçişi", "checkbox", false), new("BildirimKayitliArac", "Kayıtlı Araç Geçişi", "checkbox", false), new("OtomatikOnayKayitliArac", "Kayıtlı Araç Otomatik Onay", "checkbox", false), new("BildirimAdminEmail", "Yönetici E-posta", "text"), new("BildirimAdminTelefon", "Yönetici Telefon", "text")];

    /// <summary>
    /// The match is exact and case-sensitive, so any other spelling throws ArgumentException.
    /// </summary>
    public static PlateMode Mode(string mode) => Modes.SingleOrDefault(m => m.Mode == mode) ?? throw new ArgumentException("Geçersiz plaka ekranı.");

    /// <summary>
    /// Modes with no form, such as "settings", "reports" and "statistics", get an empty list, so
    /// Values rejects any key sent for them.
    /// </summary>
    public static PlateField[] Fields(string mode) => mode switch
    {
        "vehicles" =>
        [
            new("Plaka", "Plaka"), new("SahipAdi", "Sahip Adı"), new("Telefon", "Telefon"), new("Email", "E-posta"),
            new("AracMarka", "Marka"), new("AracModel", "Model"), new("AracYil", "Yıl", "integer"), new("AracRenk", "Renk"),
            new("KayitTipi", "Kayıt Tipi", "combo", null, RegistrationTypes), new("BaslangicTarihi", "Başlangıç Tarihi", "datetime-local"),
            new("BitisTarihi", "Bitiş Tarihi", "datetime-local"), new("Aktif", "Aktif", "checkbox", true), new("OtomatikBariyerAc", "Otomatik Bariyer Aç", "checkbox", false), new("Notlar", "Notlar", "textarea")
        ],
        "cameras" => [new("KameraAdi", "Kamera Adı"), new("KameraIp", "Kamera IP"), new("KameraPort", "HTTP Port", "integer", 80), new("KullaniciAdi", "Kullanıcı Adı", "text", "admin"), new("Sifre", "Parola (boş bırakılırsa korunur)", "password"), new("RTSPPort", "RTSP Port", "integer", 554), new("Konum", "Konum"), new("Aciklama", "Açıklama", "textarea"), new("Aktif", "Aktif", "checkbox", true)],
        "manual" or "live" or "readings" => [new("Plaka", "Plaka"), new("OkumaTarihi", "Okuma Tarihi", "datetime-local"), new("GuvenOrani", "Güven %", "number", 100m), new("AracTipi", "Araç Tipi"), new("AracRengi", "Araç Rengi"), new("Yon", "Yön"), new("Hiz", "Hız", "integer", 0), new("KameraId", "Kamera", "camera"), new("Notlar", "Notlar", "textarea")],
        _ => []
    };
    /// <summary>
    /// Text settings without a default become "". For example, LogSuresi 90 becomes "90" and
    /// OnayEkraniGoster true becomes "1".
    /// </summary>
    public static Dictionary<string, string> Defaults(string imageDirectory) => SettingFields.ToDictionary(f => f.Field, f => f.Field == "ResimKayitKlasoru" ? imageDirectory : f.Default is bool b ? b ? "1" : "0" : Convert.ToString(f.Default, CultureInfo.InvariantCulture) ?? "");
    /// <summary>
    /// Only plain spaces are removed and upper-casing uses the invariant culture, so "34 abc 12"
    /// becomes "34ABC12".
    /// </summary>
    public static string Normalize(string plate) => (plate ?? "").Replace(" ", "").ToUpperInvariant();
    public static string Text(IReadOnlyDictionary<string, object> row, string field) => Convert.ToString(row.GetValueOrDefault(field), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Only a boxed bool true counts; a missing key or a string such as "1" gives false.
    /// </summary>
    public static bool Flag(IReadOnlyDictionary<string, object> row, string field) => row.GetValueOrDefault(field) is bool b && b;
    public static DateTime? Date(IReadOnlyDictionary<string, object> row, string field) => row.GetValueOrDefault(field) is DateTime d ? d : null;
    /// <summary>
    /// A missing or null value reads as 0; any other value goes through Convert.ToDecimal, which
    /// throws when it cannot convert.
    /// </summary>
    public static decimal Number(IReadOnlyDictionary<string, object> row, string field) => row.GetValueOrDefault(field) is null ? 0 : Convert.ToDecimal(row[field], CultureInfo.InvariantCulture);
    /// <summary>
    /// A missing start or end date puts no limit on that side, because a comparison against a null
    /// DateTime? is false.
    /// </summary>
    public static bool ValidVehicle(IReadOnlyDictionary<string, object> row, DateTime now) => row is not null && Flag(row, "Aktif") && !(Date(row, "BaslangicTarihi") > now) && !(Date(row, "BitisTarihi") < now);
    /// <summary>
    /// A reading with no GuvenOrani counts as confidence 0, so it fails any positive threshold.
    /// </summary>
    public static bool ValidReading(IReadOnlyDictionary<string, object> row, decimal threshold) => !string.IsNullOrWhiteSpace(Text(row, "Plaka")) && !Text(row, "Plaka").Trim().Equals("unknown", StringComparison.OrdinalIgnoreCase) && Number(row, "GuvenOrani") >= threshold;
    /// <summary>
    /// A missing or unparsable value falls back to 70. With list set, only values of 0 or below are
    /// replaced by 70, so 150 stays 150; otherwise the value is clamped, so -5 becomes 0 and 150
    /// becomes 100.
    /// </summary>
    public static decimal Threshold(IReadOnlyDictionary<string, string> settings, bool list = false) { var raw = decimal.TryParse(settings.GetValueOrDefault("MinimumGuvenOrani"), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 70; return list ? (raw > 0 ? raw : 70) : Math.Clamp(raw, 0, 100); }

    /// <summary>
    /// Turns an inclusive pair of dates into a half-open range of whole days. From 10:30 on day D
    /// to 08:00 on day E gives [D 00:00, E+1 00:00). Arguments in reverse order are swapped first.
    /// </summary>
    public static (DateTime From, DateTime ToExclusive) Period(DateTime from, DateTime to)
    {
        if (to < from) (from, to) = (to, from);
        // Adding a day to the last representable date would throw ArgumentOutOfRangeException, so
        // that case is rejected here with a readable message.
        if (to.Date == DateTime.MaxValue.Date) throw new ArgumentException("Bitiş tarihini kontrol edin.");
        return (from.Date, to.Date.AddDays(1));
    }

    /// <summary>
    /// Keeps only the user's own note segments. "a | Arac gorseli: x | b" gives "a | b", and null
    /// gives "".
    /// </summary>
    public static string UserNotes(string text) => string.Join(" | ", (text ?? "").Split('|').Select(s => s.Trim()).Where(s => s.Length > 0 && !new[]{"Arac gorseli:","Araç görseli:","Tam gorseli:","Tam görseli:"}.Any(p=>s.StartsWith(p,StringComparison.OrdinalIgnoreCase))));

    public static Dictionary<string, object?> Values(string mode, Dictionary<string, JsonElement> input)
    {
        var fields = Fields(mode);
        // Unknown keys are rejected before any conversion starts, so a caller never gets a partly
        // filled dictionary.
        if (input.Keys.Any(k => !fields.Any(f => f.Field == k))) throw new ArgumentException("Desteklenmeyen plaka alanı.");
        var values = new Dictionary<string, object?>();
        // Each JsonElement getter throws when the JSON kind does not match, for example GetBoolean
        // on a string. The catch turns those errors, and parse or overflow errors, into a single
        // ArgumentException.
        try
        {
            foreach (var (key, value) in input)
            {
                // Field names are unique within each list, so Single finds exactly one match here.
                var field = fields.Single(f => f.Field == key);
                // JSON null gives null for every type. An empty string gives null for integer,
                // camera and datetime-local fields. The number type accepts either a JSON number
                // or a numeric string. Dates have their Kind reset to Unspecified.
                values[key] = value.ValueKind == JsonValueKind.Null ? null : field.Type switch
                {
                    "checkbox" => value.GetBoolean(),
                    "number" => value.ValueKind == JsonValueKind.String ? decimal.Parse(value.GetString()!, NumberStyles.Number, CultureInfo.InvariantCulture) : value.GetDecimal(),
                    "integer" or "camera" => value.ValueKind == JsonValueKind.String && value.GetString() == "" ? null : value.GetInt32(),
                    "datetime-local" => string.IsNullOrEmpty(value.GetString()) ? null : DateTime.SpecifyKind(value.GetDateTime(), DateTimeKind.Unspecified),
                    _ => value.GetString()?.Trim() ?? ""
                };
            }
        }
        catch (Exception ex) when (ex is FormatException or InvalidOperationException or OverflowException) { throw new ArgumentException("Plaka formundaki sayı, tarih ve seçim değerlerini kontrol edin."); }
        return values;
    }

    /// <summary>
    /// Changes values in place. Values does not fill in field defaults, so a key the client leaves
    /// out is treated here as empty or 0.
    /// </summary>
    public static void Validate(string mode, Dictionary<string, object?> values, IReadOnlyDictionary<string, object>? existing = null)
    {
        if (mode == "cameras")
        {
            if (!IPAddress.TryParse(Text(values, "KameraIp"), out _)) throw new ArgumentException("Geçerli bir kamera IP adresi giriniz.");
            if (string.IsNullOrWhiteSpace(Text(values, "KullaniciAdi"))) throw new ArgumentException("Kullanıcı adı boş olamaz.");
            foreach (var key in new[] { "KameraPort", "RTSPPort" })
            {
                var value = Number(values, key);
                // A port outside 1–65535 is rejected only when there is no stored row or the port
                // differs from the stored one, so an unchanged stored value still passes. A new
                // camera with no port reads 0 and fails.
                if ((value is < 1 or > 65535) && (existing is null || Number(existing, key) != Number(values, key))) throw new ArgumentException("Kamera portu 1–65535 arasında olmalıdır.");
            }
            // Falls back to a name built from the IP address when no camera name is given.
            if (string.IsNullOrWhiteSpace(Text(values, "KameraAdi"))) values["KameraAdi"] = $"Hikvision - {Text(values, "KameraIp")}";
            return;
        }
        if (mode == "settings") return;
        if (string.IsNullOrWhiteSpace(Text(values, "Plaka"))) throw new ArgumentException("Plaka boş olamaz.");
        // Plates are only upper-cased here; unlike Normalize, spaces are kept.
        values["Plaka"] = Text(values, "Plaka").ToUpperInvariant();
        if (mode == "vehicles") return;
        // A confidence of 1200 is stored as 999.99, and a negative one as 0.
        values["GuvenOrani"] = Math.Clamp(Number(values, "GuvenOrani"), 0, 999.99m);
        // Keys that were absent are added as "" because Text returns "" for them.
        foreach (var (key, max) in new[] { ("Plaka", 20), ("AracTipi", 50), ("AracRengi", 50), ("Yon", 20), ("Notlar", 4000) }) values[key] = Ascii(Text(values, key), max);
    }

    public static string Ascii(string value, int max)
    {
        // Turkish letters are mapped to ASCII first, so that the filter below does not drop them.
        var text = (value ?? "").Replace("ı", "i").Replace("İ", "I").Replace("ğ", "g").Replace("Ğ", "G").Replace("ü", "u").Replace("Ü", "U").Replace("ş", "s").Replace("Ş", "S").Replace("ö", "o").Replace("Ö", "O").Replace("ç", "c").Replace("Ç", "C");
        // Other non-ASCII characters are removed, and the limit is applied after trimming: "Şoför
        // ✓" with max 20 gives "Sofor".
        text = new string(text.Where(c => c <= 127).ToArray()).Trim();
        return text.Length <= max ? text : text[..max];
    }

    public static void ValidateSettings(IReadOnlyDictionary<string, string> settings)
    {
        // Only the exact string "1" counts as on.
        bool On(string key) => settings.GetValueOrDefault(key) == "1";
        if (string.IsNullOrWhiteSpace(settings.GetValueOrDefault("ResimKayitKlasoru"))) throw new ArgumentException("Resim kayıt klasörü boş olamaz.");
        // With e-mail or phone notification switched on, at least one of the two vehicle scopes
        // must also be on.
        if ((On("BildirimEmailAktif") || On("BildirimSmsAktif")) && !On("BildirimKayitliArac") && !On("BildirimKayitsizArac")) throw new ArgumentException("Bildirim kanalı açıkken kayıtlı veya kayıtsız araç kapsamı seçin.");
        if (On("BildirimEmailAktif") && string.IsNullOrWhiteSpace(settings.GetValueOrDefault("BildirimAdminEmail"))) throw new ArgumentException("Yönetici e-posta adresi girin.");
        if (On("BildirimSmsAktif") && string.IsNullOrWhiteSpace(settings.GetValueOrDefault("BildirimAdminTelefon"))) throw new ArgumentException("Yönetici telefon numarası girin.");
    }

    /// <summary>
    /// Rows with no GuvenOrani are skipped rather than counted as 0, and no rows gives 0. For
    /// example, 70, 85 and 90 average to 81.67, rounded with Math.Round's default to-even rule.
    /// </summary>
    internal static decimal AverageConfidence(IEnumerable<Dictionary<string, object>> items) { var values = items.Where(r => r.GetValueOrDefault("GuvenOrani") is not null).Select(r => Number(r, "GuvenOrani")).ToArray(); return values.Length == 0 ? 0 : Math.Round(values.Average(), 2); }
    /// <summary>
    /// Plates are grouped by their normalized form, while Plaka shows the first row's original
    /// spelling. Readings without a date fall under "0001-01-01". The grouped parts are deferred
    /// LINQ queries, so they run over rows only when the result is enumerated, for example when it
    /// is serialized.
    /// </summary>
    public static object Statistics(IReadOnlyList<Dictionary<string, object>> rows, int barriers) { return new { Summary = new { TotalReads = rows.Count, UniquePlates = rows.Select(r => Normalize(Text(r, "Plaka"))).Distinct().Count(), RegisteredVehicles = rows.Count(r => Flag(r, "KayitliArac")), AverageConfidence = AverageConfidence(rows), Barriers = barriers }, DailyReads = rows.GroupBy(r => Date(r, "OkumaTarihi")?.Date ?? DateTime.MinValue).OrderBy(g=>g.Key).Select(g=>new{Tarih=g.Key.ToString("yyyy-MM-dd"),Adet=g.Count()}), VehicleTypes = rows.GroupBy(r=>string.IsNullOrWhiteSpace(Text(r,"AracTipi"))?"Belirsiz":Text(r,"AracTipi").Trim()).Select(g=>new{AracTipi=g.Key,count=g.Count()}).OrderByDescending(r=>r.count), Top = rows.GroupBy(r=>Normalize(Text(r,"Plaka"))).Select(g=>new{Normalized=g.Key,Plaka=Text(g.First(),"Plaka"),Adet=g.Count(),GuvenOrani=AverageConfidence(g)}).OrderByDescending(r=>r.Adet).Take(10) }; }
}
