/*
 * Validates and normalizes two kinds of setting input before storage: one row of messaging
 * settings checked against the Fields catalog, and rows of interest rates checked against
 * RateFields. Table maps a mode string to the table each kind belongs to. Settings turns raw JSON
 * values into typed values by field type, and keeps stored secrets unless a new value is sent or
 * the key is cleared. Rate types one rate row, and UniqueDates then checks the typed rows against
 * stored rows so that no two share a start date. Invalid input is reported by throwing.
 */
using System.Globalization;
using System.Text.Json;
namespace BrivoVel.Application;
public sealed record ServiceInterestCommand(string Version, ServiceInterestChange[]? Rows = null, int? Id = null, string[]? ClearSecrets = null);
public static class ServiceInterestRules
{
    /// <summary>
    /// Each entry gives a field key, display title, group and type string, and the type decides how
    /// Settings parses the value and whether Secret treats the field as secret.
    /// </summary>
    public static readonly ServiceSettingField[] Fields =
    [
        new("SmsEntegrasyonTuru", "SMS Entegrasyon Yöntemi", "SMS", "provider"), new("SmsMutluCellUserName", "Kullanıcı Adı", "SMS", "text"), new("SmsMutluCellParola", "SMS Parolası", "SMS", "secret"), new("SmsOrganizatorBaslik", "Organizatör Başlığı", "SMS", "text"),
        new("MailAdresi", "Email Adresi", "Email", "text"), new("MailSunucu", "Sunucu Adresi", "Email", "text"), new("MailPort", "Email Port", "Email", "integer"), new("MailKullaniciAdi", "Email Kullanıcı Adı", "Email", "text"), new("MailParola", "Email Parolası", "Email", "secret"), new("MailSsl", "SSL Kullan", "Email", "boolean"), new("MailUseDefaultCredentials", "Default Credentials", "Email", "boolean"), new("MailBccAdresi", "Email Gizli Sabit CC", "Email", "text"), new("MailZamanAsimiDk", "Fiş Email Zaman Aşımı (dk)", "Email", "integer"),
        new("SantralId", "Santral ID", "Sanal Santral", "secret"), new("SanalSantralApiKey", "API Key", "Sanal Santral", "secret"),
        new("TumEklenenFaturalarMailGonderilsin", "Faturalar ilgili cariye gönderilsin", "Belge Bildirimleri", "boolean"), new("TumEklenenFaturalarYonetimeMailGonderilsin", "Faturalar ilgili maile gönderilsin", "Belge Bildirimleri", "boolean"), new("FaturalarGonderilecekMail", "Faturalar Email Adresi", "Belge Bildirimleri", "text"),
        new("TumEklenenSiparislerMailGonderilsin", "Siparişler ilgili cariye gönderilsin", "Belge Bildirimleri", "boolean"), new("TumEklenenSiparislerYonetimeMailGonderilsin", "Siparişler ilgili maile gönderilsin", "Belge Bildirimleri", "boolean"), new("SiparislerGonderilecekMail", "Siparişler Email Adresi", "Belge Bildirimleri", "text"),
        new("TumEklenenKasaFisleriMailGonderilsin", "Kasa fişleri ilgili cariye gönderilsin", "Belge Bildirimleri", "boolean"), new("TumEklenenKasaFisleriYonetimeMailGonderilsin", "Kasa fişleri ilgili maile gönderilsin", "Belge Bildirimleri", "boolean"), new("KasaFisleriGoncerilecekMail", "Kasa Fişleri Email Adresi", "Belge Bildirimleri", "text"),
        new("TumEklenenBankaFisleriMailGonderilsin", "Banka fişleri ilgili cariye gönderilsin", "Belge Bildirimleri", "boolean"), new("TumEklenenBankaFisleriYonetimeMailGonderilsin", "Banka fişleri ilgili maile gönderilsin", "Belge Bildirimleri", "boolean"), new("BankaFisleriGoncerilecekMail", "Banka Fişleri Email Adresi", "Belge Bildirimleri", "text")
    ];
    /// <summary>
    /// A rate row must contain exactly these keys; BaslangicTarih is parsed as a date and the other
    /// keys as decimals.
    /// </summary>
    public static readonly string[] RateFields = ["BaslangicTarih", "GeccelikFaizOraniAlis", "GeccelikFaizOraniSatis", "ReeskontOrani", "AvansFaizOrani"];
    /// <summary>
    /// Keys not in Fields return false.
    /// </summary>
    public static bool Secret(string key) => Fields.Any(f => f.Field == key && f.Type == "secret");
    /// <summary>
    /// Any other mode, null included, falls to the discard arm and throws.
    /// </summary>
    public static string Table(string mode) => mode switch { "settings" => "TopluMesajParametreleri", "rates" => "FaizOranlari", _ => throw new ArgumentException("Ayar modu geçersiz.") };
    /// <summary>
    /// Only fields present in input get an entry in the returned row. old is read only to accept an
    /// unchanged provider value outside 0 and 1.
    /// </summary>
    public static Dictionary<string, object?> Settings(Dictionary<string, JsonElement>? input, IReadOnlyDictionary<string, object?>? old, string[]? clear)
    {
        clear ??= Array.Empty<string>();
        // Null input, any unknown key, or any cleared key that is not a secret field rejects the
        // whole request.
        if (input is null || input.Keys.Any(k => !Fields.Any(f => f.Field == k)) || clear.Any(k => !Secret(k))) throw new ArgumentException("Ayar alanları geçersiz.");
        var row = new Dictionary<string, object?>();
        foreach (var f in Fields)
        {
            if (!input.TryGetValue(f.Field, out var raw)) continue;
            // Booleans accept only JSON true, false or null, and null is stored as null rather
            // than false.
            if (f.Type == "boolean") { if (raw.ValueKind is not (JsonValueKind.Null or JsonValueKind.True or JsonValueKind.False)) throw new ArgumentException($"{f.Title} geçersiz."); row[f.Field] = raw.ValueKind == JsonValueKind.Null ? null : raw.GetBoolean(); continue; }
            if (raw.ValueKind is not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.Null)) throw new ArgumentException($"{f.Title} geçersiz.");
            // JSON null becomes an empty string, and a number keeps its JSON text, so 25 becomes
            // "25".
            var s = raw.ValueKind == JsonValueKind.Null ? "" : raw.ToString();
            // An empty secret with no clear request gets no entry, so the stored secret is left as
            // it is.
            if (f.Type == "secret" && s.Length == 0 && !clear.Contains(f.Field)) continue;
            if (f.Type is "integer" or "provider")
            {
                if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                {
                    // The provider must be 0 or 1, unless the number equals the stored value as
                    // text: with 2 stored, "2" is kept and "3" throws.
                    if (f.Type == "provider" && n is not (0 or 1) && (old is null || !old.TryGetValue(f.Field, out var prev) || Convert.ToString(prev, CultureInfo.InvariantCulture) != s)) throw new ArgumentException("SMS entegrasyon yöntemi geçersiz.");
                    row[f.Field] = n;
                }
                else if (f.Field == "MailPort") row[f.Field] = 587;
                else if (f.Type == "provider" && raw.ValueKind != JsonValueKind.Null) throw new ArgumentException("SMS entegrasyon yöntemi geçersiz.");
                continue;
            }
            row[f.Field] = s;
        }
        // This runs after the loop, so a cleared secret is stored as an empty string even when a
        // value was sent for it.
        foreach (var k in clear) row[k] = "";
        // These two keys are written on every call, whatever the input holds.
        row["MAilTopluMailMaxAliciSayisi"] = 50; row["MailTopluMailAlicilarGizli"] = false;
        return row;
    }
    public static Dictionary<string, object?> Rate(ServiceInterestChange row, DateTime today)
    {
        // Id 0 is accepted and only negative ids fail. The keys must match RateFields exactly,
        // with none missing and none extra.
        if (row == null || row.Id < 0 || row.Values == null || row.Values.Keys.Any(k => !RateFields.Contains(k)) || RateFields.Any(k => !row.Values.ContainsKey(k))) throw new ArgumentException("Faiz satırı geçersiz.");
        var d = new Dictionary<string, object?>();
        foreach (var k in RateFields)
        {
            var e = row.Values[k]; if (e.ValueKind is not (JsonValueKind.String or JsonValueKind.Number or JsonValueKind.Null)) throw new ArgumentException("Faiz alanı geçersiz.");
            // Text in any other format, or JSON null (whose text is empty), falls back to the date
            // part of today.
            var s = e.ToString(); if (k == "BaslangicTarih") d[k] = DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt) ? dt : today.Date;
            else d[k] = decimal.TryParse(s, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var n) ? n : 0m;
        }
        return d;
    }
    /// <summary>
    /// Stored rows are matched to changes through their "id" key converted to int, and each stored
    /// row must carry "id" and "BaslangicTarih". A collision throws CardRuleException with status
    /// 400.
    /// </summary>
    public static void UniqueDates(IEnumerable<Dictionary<string, object?>> existing, IReadOnlyList<(int id, Dictionary<string, object?> data)> changes)
    {
        var all = existing.ToList();
        // A change that keeps its row's stored date is skipped, and SingleOrDefault throws if two
        // stored rows share an id. Equals compares boxed DateTime values, so the time parts must
        // match as well. Batch rows are told apart by dictionary reference, so a change is never
        // compared with itself.
        foreach (var change in changes) { var old = all.SingleOrDefault(r => System.Convert.ToInt32(r["id"]) == change.id); var date = (DateTime)change.data["BaslangicTarih"]!; if (old is not null && Equals(old["BaslangicTarih"], date)) continue; if (all.Any(r => System.Convert.ToInt32(r["id"]) != change.id && Equals(r["BaslangicTarih"], date)) || changes.Any(r => !ReferenceEquals(r.data, change.data) && Equals(r.data["BaslangicTarih"], date))) throw new CardRuleException(date.ToString("dd.MM.yyyy") + " tarihli faiz oranı zaten kayıtlı. Tarihi değiştirin.", 400); }
    }
}
