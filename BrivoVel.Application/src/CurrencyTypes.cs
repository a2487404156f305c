/*
 * Records carry a currency type save request, a versioned list of rows. CurrencyTypeRules narrows
 * the int currency code to Int16 and picks each row's rate base code. Defaults supplies a starter
 * list in which each row's base code equals its own code.
 */
namespace BrivoVel.Application;

/// <summary>Desktop currency type row and deployment input/output.</summary>
public sealed record CurrencyTypeChange(int Id, int DovizTuru, string Aciklama, string MerkezBankasıKodu, string KurDovizTuru);
public sealed record CurrencyTypeSave(string Version, CurrencyTypeChange[] Rows);
public sealed record CurrencyTypeCommand(string Version, int Id = 0);

/// <summary>Shared pure currency type rules.</summary>
public static class CurrencyTypeRules
{
    /// <summary>
    /// Range check instead of a wrapping cast: 40000 throws ArgumentException rather than turning
    /// into a negative short.
    /// </summary>
    public static short Code(int value)
    {
        if (value is < short.MinValue or > short.MaxValue)
        {
            throw new ArgumentException("Döviz türü kodu Int16 aralığında olmalıdır.");
        }

        return (short)value;
    }
    /// <summary>
    /// A KurDovizTuru that parses as Int16 wins. Otherwise the method falls back to DovizTuru
    /// through Code, so "" with DovizTuru 3 gives 3, and that fallback can throw.
    /// </summary>
    public static short Base(CurrencyTypeChange row) => short.TryParse(row.KurDovizTuru, out var value) ? value : Code(row.DovizTuru);

    /// <summary>Default currency type list.</summary>
    public static CurrencyTypeChange[] Defaults() => [
        new(0, 1, "TL", "TRY", "1"), new(0, 2, "ABD DOLARI", "USD", "2"), new(0, 3, "EURO", "EUR", "3"),
        new(0, 4, "SUUDİ ARABİSTAN RİYALİ", "SAR", "4"), new(0, 5, "İNGİLİZ STERLİNİ", "GBP", "5"),
        new(0, 6, "İSVİÇRE FRANGI", "CHF", "6"), new(0, 7, "İSVEÇ KRONU", "SEK", "7"), new(0, 8, "KANADA DOLARI", "CAD", "8"),
        new(0, 9, "KUVEYT DİNARI", "KWD", "9"), new(0, 10, "NORVEÇ KRONU", "NOK", "10"), new(0, 11, "JAPON YENİ", "JPY", "11"),
        new(0, 12, "BULGAR LEVASI", "BGN", "12"), new(0, 13, "RUMEN LEYİ", "RON", "13"), new(0, 14, "RUS RUBLESİ", "RUB", "14"),
        new(0, 15, "DANİMARKA KRONU", "DKK", "15"), new(0, 16, "ÇİN YUANI", "CNY", "16"), new(0, 17, "PAKİSTAN RUPİSİ", "PKR", "17"),
    ];
}
