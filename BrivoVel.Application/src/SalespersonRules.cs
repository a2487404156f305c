/*
 * Turns a salesperson form's raw string values into typed values, driven by the Fields table. Each
 * field's Kind selects how its string is converted. Parse first checks that the input holds
 * exactly the table's keys. It then converts each value in table order and applies two rules
 * linking Merch and MerchAnaPlasiyerId.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record SalespersonDelete(int Id, string Scope, string Version);

public static class SalespersonRules
{
    /// <summary>
    /// Parse reads each entry's Key, Label and Kind; the fourth argument is not read in this file.
    /// </summary>
    public static readonly SalespersonField[] Fields =
    [
        new("Kodu", "Satış Tems(Plasiyer) Kodu", "text", false), new("Adi", "Satış Tems(Plasiyer) Adı", "text", false),
        new("Aktif", "Aktif", "boolean", false),
        new("Merch", "Merch", "boolean", false),
        new("MerchAnaPlasiyerId", "Merch Ana Satış Tems(Plasiyer)", "lookup", false),
        new("Ozelkod1", "Özel Kod 1", "text", false), new("Ozelkod2", "Özel Kod 2", "text", false), new("Ozelkod3", "Özel Kod 3", "text", false), new("Ozelkod4", "Özel Kod 4", "text", false), new("Ozelkod5", "Özel Kod 5", "text", false),
        new("EfaturaSeri", "E-Fatura Seri", "text", false), new("EfaturaSonNo", "E-Fatura Son No", "integer", false), new("EarsivSeri", "E-Arşiv Seri", "text", false), new("EarsivSonNo", "E-Arşiv Son No", "integer", false),
        new("MobilFaturaDepoKodu", "Mobil Fatura Depo Kodu", "text", false), new("OnTanimliKasa", "Öntanımlı Kasa", "text", false), new("OnTanimliPos", "Öntanımlı POS", "text", false), new("EslemeKodu", "Eşleme Kodu", "text", false), new("GizliBelgeSeri", "Gizli Belge Seri", "text", false), new("GizliBelgeSonNo", "Gizli Belge Son No", "integer", false),
        new("Email", "E-posta", "text", true), new("Tel", "Telefon", "text", true)
    ];

    public static Dictionary<string, object?> Parse(SalespersonSave input)
    {
        // A count equal to Fields.Length plus no unknown keys means every field key is present, so
        // the lookups below cannot miss.
        if (input.Id < 0 || input.Values is null || input.Values.Count != Fields.Length || input.Values.Keys.Except(Fields.Select(f => f.Key)).Any()) throw new ArgumentException("Satış Tems(Plasiyer) kaydı geçersiz.");
        var values = new Dictionary<string, object?>();
        foreach (var f in Fields)
        {
            // A null value is treated as an empty string.
            var raw = input.Values[f.Key] ?? "";
            // The 8000-character limit applies to every kind, before any conversion.
            if (raw.Length > 8000) throw new ArgumentException(f.Label + " çok uzun.");
            object? value = raw;
            // Empty becomes false. Otherwise bool.TryParse is used, which accepts "true" or
            // "False" in any casing.
            if (f.Kind == "boolean") value = raw == "" ? false : bool.TryParse(raw, out var b) ? b : throw new ArgumentException(f.Label + " geçersiz.");
            if (f.Kind is "integer" or "lookup")
            {
                // Empty gives 0 for integer and null for lookup. A lookup of zero or less also
                // becomes null, so "-3" gives null and "7" gives 7.
                if (raw == "") value = f.Kind == "lookup" ? null : 0;
                else if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)) value = f.Kind == "lookup" && n <= 0 ? null : n;
                else throw new ArgumentException(f.Label + " tam sayı olmalıdır.");
            }
            values[f.Key] = value;
        }
        // This runs before the Merch rule, so a self-reference is rejected even when Merch is
        // false.
        if (values["MerchAnaPlasiyerId"] is int merchAnaPlasiyerId && merchAnaPlasiyerId == input.Id) throw new ArgumentException("Merch ana Satış Tems(Plasiyer) olarak kendisi seçilemez.");
        // A non-merch salesperson keeps no main salesperson link.
        if (values["Merch"] is false) values["MerchAnaPlasiyerId"] = null;
        return values;
    }
}
