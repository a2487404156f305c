/*
 * Holds the field layouts for four bank tracking screens and turns raw string form input for one
 * of them into typed values. A caller finds a layout by key with Mode, then passes it to Parse
 * together with the posted name/value pairs. Parse checks every field in layout order and returns
 * a dictionary keyed by field key. The values in it are decimal, int, bool, DateTime or string.
 * Both methods read the shared, read-only Modes array.
 */
namespace BrivoVel.Application;

public static class BankTracking
{
    /// <summary>
    /// Keys must stay unique across entries, because Mode uses SingleOrDefault and would throw on a
    /// duplicate instead of choosing one. A field's kind decides how Parse converts its value, and
    /// any kind not matched there keeps the raw text.
    /// </summary>
    public static readonly BankTrackingMode[] Modes =
    {
        new("pos", "4-1-7", "VisaPoslar", "PosId", "FormVisaPoslar", "POS Kayıtları",
            F("Kodu", "POS Kodu", required: true), F("Adi", "POS Adı"), F("Aktif", "Aktif", "bool"),
            F("BankaHesapId", "Blokaj Hesabı", "int", "blockedBanks", true),
            F("BankaHesapCozumId", "Çözüm Hesabı", "int", "settlementBanks", true),
            F("KomisyonOrani", "Komisyon Oranı", "decimal"), F("SabitUcretAylik", "Aylık Sabit Ücret", "decimal"),
            F("SabitUcretYillik", "Yıllık Sabit Ücret", "decimal"), F("VadeHesabaGecmeGunu", "Hesaba Geçme Günü", "int"),
            F("MusteriNo", "Müşteri No"), F("TerminalNo", "Terminal No"), F("KullanimYeri", "Kullanım Yeri"),
            F("OzelKodu", "Özel Kod"), F("Aciklama", "Açıklama")),
        new("dbs-definitions", "4-1-18", "BankaDbsTanimlari", "Id", "FormDbsTanimlari", "DBS Tanımları",
            F("No", "No"), F("Turu", "Türü", "int", "dbsTypes", true), F("Tarih", "Tarih", "date", required: true),
            F("CariId", "Cari Hesap", "int", "customers", true), F("BankaHesapId", "Banka Hesabı", "int", "dbsBanks", true),
            F("LimitTutari", "Limit Tutarı", "decimal", required: true), F("DovizTuru", "Döviz Türü", "int", "currencies", true),
            F("Aktif", "Aktif", "bool"), F("Aciklama", "Açıklama")),
        new("dbs-records", "4-2-22", "BankaDbsKayitlari", "Id", "FormDbsKayitlari", "DBS Hareketleri",
            F("TanimId", "DBS Tanımı", "int", "definitions", true), F("BelgeNo", "Belge No"), F("Tarih", "Tarih", "date", required: true),
            F("VadeTarihi", "Vade Tarihi", "date", required: true), F("DovizTutar", "Döviz Tutarı", "decimal", required: true),
            F("DovizTuru", "Döviz Türü", "int", "currencies", true), F("BelgeId", "İlgili Belge", "int", "documents")),
        new("loans", "4-1-13", "Kredi", "Id", "FormKrediKayitlari", "Kredi Kayıtları",
            F("No", "Fiş No", required: true), F("Tarih", "Tarih", "date", required: true), F("Turu", "Kredi Türü", "int", "loanTypes", true),
            F("BankaHesapId", "Kredi Banka Hesabı", "int", "loanBanks", true), F("Tutar", "Kredi Tutarı", "decimal", required: true),
            F("DovizTuru", "Döviz Türü", "int", "currencies", true), F("FaizOrani", "Faiz Oranı", "decimal"), F("VergiOrani", "Vergi Oranı", "decimal"),
            F("KkdfOrani", "KKDF Oranı", "decimal"), F("TaksitSayisi", "Taksit Sayısı", "int", required: true),
            F("HizmetKartiIdFaiz", "Faiz Hizmet Kartı", "int", "services"), F("HizmetKartiIdVergi", "Vergi Hizmet Kartı", "int", "services"),
            F("HizmetKartiIdKkdf", "KKDF Hizmet Kartı", "int", "services"), F("MasrafMerkeziId", "Masraf Merkezi", "int", "costCenters"),
            F("Kapandi", "Kapandı", "bool"), F("Aciklama", "Açıklama"))
    };

    /// <summary>
    /// The kind defaults to "text", so a field given only a key and a title comes back from Parse
    /// as the unchanged string.
    /// </summary>
    private static BankTrackingField F(string key, string title, string kind = "text", string? lookup = null, bool required = false)
        => new(key, title, kind, lookup, required);

    /// <summary>
    /// An unknown key throws ArgumentException rather than returning null, so callers never receive
    /// a missing mode.
    /// </summary>
    public static BankTrackingMode Mode(string key)
        => Modes.SingleOrDefault(m => m.Key == key) ?? throw new ArgumentException("Banka takip ekranı geçersiz.");

    public static Dictionary<string, object?> Parse(BankTrackingMode mode, Dictionary<string, string> input)
    {
        // The whole request fails if any posted key is not a field of this mode, so a misspelled
        // field or one from another screen is rejected instead of being dropped silently.
        if (input.Keys.Except(mode.Fields.Select(f => f.Key)).Any()) throw new ArgumentException("Desteklenmeyen banka takip alanı.");
        var result = new Dictionary<string, object?>();
        foreach (var field in mode.Fields)
        {
            // A field absent from the input counts as empty text, so the required check below
            // catches it.
            var text = input.GetValueOrDefault(field.Key) ?? "";
            if (field.Required && string.IsNullOrWhiteSpace(text)) throw new ArgumentException(field.Title + " boş olamaz.");
            // Decimals allow only a decimal point and a leading sign under the invariant culture:
            // "-12.50" parses, but "1,250.00" and values with surrounding spaces are refused. Ints
            // are parsed with the current culture. Dates must match yyyy-MM-dd exactly, and a year
            // below 1753 is refused.
            result[field.Key] = field.Kind switch
            {
                "decimal" => decimal.TryParse(text, System.Globalization.NumberStyles.AllowDecimalPoint | System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : throw new ArgumentException(field.Title + " geçersiz."),
                "int" => int.TryParse(text, out var i) ? i : throw new ArgumentException(field.Title + " geçersiz."),
                "bool" => bool.TryParse(text, out var b) ? b : throw new ArgumentException(field.Title + " geçersiz."),
                "date" => DateTime.TryParseExact(text, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date) && date.Year >= 1753 ? date : throw new ArgumentException(field.Title + " geçersiz."),
                _ => text
            };
        }
        // This runs after parsing, so both amounts are already decimals. A zero limit on a DBS
        // definition or a zero amount on a DBS record is refused, while the other modes allow
        // zero.
        if ((mode.Key == "dbs-definitions" && Convert.ToDecimal(result["LimitTutari"]) == 0) || (mode.Key == "dbs-records" && Convert.ToDecimal(result["DovizTutar"]) == 0)) throw new ArgumentException("Tutar sıfır olamaz.");
        return result;
    }
}
