/*
 * Holds the fixed lists and checks for supplier tracking: status, action and document-type names,
 * meeting fields, evaluation document sources and rating summaries. MeetingValues turns a loosely
 * typed meeting form into a complete, typed value map. Validate checks an evaluation before it is
 * saved and uses Document to reject unknown tables. Rating and Summary treat only ratings from 1
 * to 5, or at least 1, as real scores.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Saf tedarikçi kuralları.</summary>
public static class SupplierRules
{
    public static readonly string[] Statuses =
        ["Yeni Kayıt", "Teklif Bekleniyor", "Teklif Alındı", "Numune Bekleniyor", "Numune Değerlendiriliyor",
         "Fiyat Müzakeresi", "Onay Bekleniyor", "Sipariş Verildi", "Sözleşme Aşamasında", "Tekrar Görüşülecek",
         "İletişim Kurulamıyor", "Askıya Alındı", "Tamamlandı", "İptal"];

    public static readonly string[] ActionTypes =
        ["Telefon Görüşmesi", "E-posta", "Yüz Yüze Toplantı", "Video Konferans", "Teklif Talebi", "Teklif Değerlendirme",
         "Numune Talebi", "Numune Değerlendirme", "Fiyat Müzakeresi", "Kalite Değerlendirme", "Teslimat Takibi",
         "Şikayet / Uyarı", "Sözleşme Görüşmesi", "Durum Güncelleme", "Not"];

    public static readonly string[] DocumentTypes =
        ["Teklif", "Fiyat Listesi", "Sözleşme Taslağı", "Sözleşme", "Numune Belgesi",
         "Kalite Sertifikası", "Toplantı Tutanağı", "E-posta Yazışması", "Katalog", "Diğer"];

    /// <summary>
    /// The only keys MeetingValues accepts; any other key in the input makes it throw, and every
    /// one of these keys appears in its result.
    /// </summary>
    public static readonly string[] MeetingFields =
        ["Tarih", "CariId", "CariAdi", "GorusulenKisi", "GorusmeYapan", "Tel", "Email", "Konu", "Aciklamalar", "Il", "Ilce", "UlkeKodu", "Durumu", "OnemSeviyesi"];

    /// <summary>
    /// Maps an evaluation source table to its key column, its type codes and a label; any other
    /// table name throws.
    /// </summary>
    public static (string Key, string Types, string Label) Document(string table) => table switch
    {
        "Belgeler" => ("BelgeId", "1,2,3,4,5,6", "Fatura"),
        "MalzemeFisleri" => ("Id", "11,13,14,16", "İrsaliye"),
        "Siparisler" => ("SiparisId", "1", "Sipariş"),
        _ => throw new ArgumentException("Değerlendirme belge türü geçersiz."),
    };

    /// <summary>
    /// Anything outside 1..5, including null, becomes null.
    /// </summary>
    public static int? Rating(int? value) => value >= 1 && value <= 5 ? value : null;

    /// <summary>
    /// Count is the number of rows with at least one score, but Avg is over all individual scores.
    /// For example, rows [5,null,3,0,0] and [null,0,0,0,0] give Count 1, Sum 8 and Avg 4.
    /// </summary>
    public static (int Count, int Sum, decimal? Avg) Summary(IEnumerable<int?[]> rows)
    {
        var items = rows.Select(r => r.Where(v => v >= 1).Select(v => v!.Value).ToArray()).ToArray();
        var values = items.SelectMany(r => r).ToArray();
        var count = items.Count(r => r.Length > 0);
        var sum = values.Sum();
        return (count, sum, values.Length > 0 ? (decimal)values.Sum() / values.Length : null);
    }

    public static Dictionary<string, object?> MeetingValues(SupplierMeetingSave input, string actor)
    {
        if (input.Id < 0 || input.Values is null || input.Values.Keys.Except(MeetingFields).Any()) throw new ArgumentException("Görüşme alanları geçersiz.");
        // Missing keys read as "", and all values are trimmed.
        string S(string key) => (input.Values.GetValueOrDefault(key) ?? "").Trim();
        object Q(string k) => S(k);
        if (!int.TryParse(S("CariId"), out var cari) || cari < 0) throw new ArgumentException("Tedarikçi seçimi geçersiz.");
        // CariId 0 means a free-text supplier, so a name is then required.
        if (cari == 0 && S("CariAdi") == "") throw new CardRuleException("Tedarikçi seçiniz veya firma ünvanı giriniz.", 400, null);
        if (S("Konu") == "") throw new CardRuleException("Görüşme konusu girilmelidir.", 400, null);
        if (!DateTime.TryParse(S("Tarih"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) || date.Year < 1753)
            throw new CardRuleException("Görüşme tarihi geçersiz.", 400, null);
        if (!short.TryParse(S("OnemSeviyesi"), out var importance) || importance is < 0 or > 5) throw new CardRuleException("Önem seviyesi 0–5 arasında olmalıdır.", 400, null);

        var values = MeetingFields.ToDictionary(k => k, Q);
        // Keeps the raw, untrimmed text, unlike the other fields.
        values["Aciklamalar"] = input.Values.GetValueOrDefault("Aciklamalar") ?? "";
        // A free-text supplier is stored with a null id.
        values["CariId"] = cari > 0 ? cari : null;
        values["Tarih"] = date;
        values["OnemSeviyesi"] = importance;
        if (S("Durumu") == "") values["Durumu"] = "Yeni Kayıt";
        if (S("GorusmeYapan") == "") values["GorusmeYapan"] = actor;
        return values;
    }

    public static void Validate(SupplierEvaluationSave input)
    {
        // The same (Table, Id) pair may not appear twice.
        if (input.CustomerId <= 0 || input.Lines == null || input.Lines.Length > 10000 || input.Lines.Select(l => (l.Table, l.Id)).Distinct().Count() != input.Lines.Length)
            throw new ArgumentException("Tedarikçi veya belge seçimi geçersiz.");
        foreach (var line in input.Lines)
        {
            // Called only for its exception on an unknown table.
            Document(line.Table);
            // A null Ratings array fails the check, but a null Note passes.
            if (line.Id <= 0 || line.Ratings?.Length != 5 || line.Note?.Length > 100000) throw new ArgumentException("Değerlendirme satırı geçersiz.");
        }
    }
}
