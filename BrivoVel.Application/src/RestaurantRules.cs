using System.Globalization;

namespace BrivoVel.Application;

public static class RestaurantRules
{
    /// <summary>
    /// Program, Form and Title must list the same modes; an unknown mode throws.
    /// </summary>
    public static string Program(string mode) => mode switch
    {
        "printers" => "10-1-5",
        "jobs" => "10-2-13",
        "production" => "10-2-14",
        "types" => "6-1-1",
        "movements" => "6-2-1",
        _ => throw new ArgumentException("Restoran ekranı geçersiz."),
    };

    public static string Form(string mode) => mode switch
    {
        "printers" => "FormRestaurantYazicilar",
        "jobs" => "FormRestaurantYazidrmaGorevleri",
        "production" => "FormRestaurantHizliUretim",
        "types" => "FormYemekCekiTurleri",
        "movements" => "FormYemekCekHareketleri",
        _ => throw new ArgumentException("Restoran ekranı geçersiz."),
    };

    public static string Title(string mode) => mode switch
    {
        "printers" => "Restaurant Yazıcılar",
        "jobs" => "Restaurant Yazdırma Görevleri",
        "production" => "Restaurant Hızlı Üretim",
        "types" => "Yemek Çek Türleri",
        "movements" => "Yemek Çek Hareket Fişleri",
        _ => throw new ArgumentException("Restoran ekranı geçersiz."),
    };

    /// <summary>
    /// A negative produced amount counts as zero. Example: required 10 gives 6 for produced 4, 10
    /// for produced -3, and 0 for produced 12.
    /// </summary>
    public static decimal Remaining(decimal required, decimal produced)
        => required <= produced ? 0 : required - (produced > 0 ? produced : 0);

    public static (DateTime From, DateTime To) Dates(DateTime from, DateTime to)
    {
        if (from.Year < 1753 || to.Year >= 9999 || from.Date > to.Date)
            throw new ArgumentException("Tarih aralığını kontrol edin.");
        // The end is moved to the last second of its day so that day is included.
        return (from.Date, to.Date.AddDays(1).AddSeconds(-1));
    }

    /// <summary>
    /// Thousands separators, whitespace and a comma as the decimal point all throw FormatException.
    /// </summary>
    public static decimal Decimal(string value) => decimal.Parse(value, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture);
}
