namespace BrivoVel.Application;

public static class QualityControl
{
    /// <summary>
    /// Maps a kind string to its form code, form name, title, table and key column. Only "criteria"
    /// carries the Header fields, and an unknown kind throws.
    /// </summary>
    public static ProductionDefinition Mode(string? kind) => kind switch
    {
        "criteria" => new(kind, "5-1-6", "FormKaliteKontrolKriterLeri", "Kalite Kontrol Kriter Listeleri", "UretimKaliteKontrolKriterleri", "No", Header),
        "results" => new(kind, "5-2-7", "FormKaliteKontrolFormlari", "Kalite Kontrol Formları", "UretimKaliteKontrolSonuc", "Id", []),
        "auto" => new(kind, "5-2-10", "FormOtoKontrolFormlari", "Üretim Oto Kontrol Formları", "UretimOtoKontrolSonuc", "Id", []),
        "orders" => new(kind, "5-2-18", "FormKaliteKontrolEmirleri", "Ürün Ağacı Üretim Kalite Kontrol Emirleri", "KaliteKontrolUretimUrunAgaciEmirleri", "Id", []),
        _ => throw new ArgumentException("Kalite kontrol modu geçersiz.")
    };

    /// <summary>
    /// Type 0 accepts only 0 or 1 and passes on 1; other values throw ArgumentException. Types 1
    /// and 2 use inclusive bounds: exact 10 with tolerance 0.5 passes 9.5 to 10.5. A null bound
    /// makes the comparison false. Unknown types throw CardRuleException.
    /// </summary>
    public static bool Evaluate(int type, decimal value, decimal? start, decimal? end, decimal? exact, decimal? tolerance) => type switch
    {
        0 when value is 0 or 1 => value == 1,
        0 => throw new ArgumentException("Onay / red seçin."),
        1 => value >= start && value <= end,
        2 => value >= exact - tolerance && value <= exact + tolerance,
        _ => throw new CardRuleException("Kalite kontrol madde türü desteklenmiyor.")
    };

    /// <summary>
    /// Hour, minute and second are not zero-padded, so 09:05:07 yields -9-5-7.
    /// </summary>
    public static string SuggestNumber(DateTime now) => $"KKONT-{now:yyyy-MM-dd}-{now.Hour}-{now.Minute}-{now.Second}";

    public static readonly ProductionField[] Header =
    [
        new("No", "No"),
        new("Tarih", "Tarih Saat", "date"),
        new("OzelKodu", "Özel Kodu"),
        new("Aciklama", "Açıklama")
    ];

    public static readonly ProductionField[] Lines =
    [
        new("Turu", "Türü", "integer"),
        new("Grup", "Grup"),
        new("Aciklama", "Açıklama"),
        new("OnayTxt", "Onay Yazısı"),
        new("RedTxt", "Red Yazısı"),
        new("AralikDegerBasi", "Aralık Değer Başlangıcı", "decimal"),
        new("AralikDegerSonu", "Aralık Değer Bitişi", "decimal"),
        new("KesinDeger", "Kesin Değer", "decimal"),
        new("KesinDegerSapma", "Kesin Değer Sapma Miktarı +/-", "decimal"),
        new("Birim", "Birimi")
    ];

    /// <summary>
    /// Labels in the same order as Evaluate's type codes 0 to 2.
    /// </summary>
    public static readonly string[] Types = ["Onay / Red", "Numerik Değer Aralığı", "Kesin Değer"];
}
