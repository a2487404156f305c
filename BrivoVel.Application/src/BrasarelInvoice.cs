/*
 * Maps one row of a dictionary keyed by source column names into a BrasarelInvoice, a string-keyed
 * dictionary whose 32 keys are listed in Fields and all written by Map. Map first settles the
 * unit, either a default unit from InvoiceUnits.Resolve or sequence 1 from InvoiceUnits.Read,
 * along with its factor. It then checks the document type and fills the fixed keys, followed by
 * six nullable discount pairs. The Text, Decimal and Nullable helpers read columns with invariant
 * culture. Decimal throws for a missing value, while Nullable yields null.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>
/// Describes one output key: its name, a type label string and whether the value may be null.
/// </summary>
public sealed record BrasarelField(string Name, string Type, bool Nullable);

public sealed class BrasarelInvoice : Dictionary<string, object?>
{
    /// <summary>
    /// Nullable is true only for the six discount pairs, which are the only keys Map can set to
    /// null.
    /// </summary>
    public static readonly BrasarelField[] Fields =
    [
        new("InvoiceNo", "string", false),
        new("RowNum", "int", false),
        new("CustomerNo", "string", false),
        new("CustomerName", "string", false),
        new("ProductNo", "string", false),
        new("ProductName", "string", false),
        new("Quantity", "double", false),
        new("UnitCode", "string", false),
        new("Unit", "string", false),
        new("AddedDate", "dateTime", false),
        new("UnitPrice", "double", false),
        new("TotalPrice", "double", false),
        new("Discount", "double", false),
        new("DiscountTotal_1", "double", true),
        new("DiscountRate_1", "double", true),
        new("DiscountTotal_2", "double", true),
        new("DiscountRate_2", "double", true),
        new("DiscountTotal_3", "double", true),
        new("DiscountRate_3", "double", true),
        new("DiscountTotal_4", "double", true),
        new("DiscountRate_4", "double", true),
        new("DiscountTotal_5", "double", true),
        new("DiscountRate_5", "double", true),
        new("DiscountTotal_6", "double", true),
        new("DiscountRate_6", "double", true),
        new("WithoutVat", "double", false),
        new("Vat", "double", false),
        new("SnCustNo", "string", false),
        new("SnCustName", "string", false),
        new("Guid", "string", false),
        new("DocumentDescription", "string", false),
        new("SoftwareName", "string", false),
    ];

    public static BrasarelInvoice Map(IReadOnlyDictionary<string, object?> row, string customerNo, string companyTitle)
    {
        // A blank "Brm" with "BrmSira" 0, 1 or absent (treated as 0) takes the default unit from
        // Resolve. Otherwise Single picks sequence 1, which Read always includes, possibly with an
        // empty name.
        var unit = string.IsNullOrWhiteSpace(Text(row, "Brm")) && Convert.ToInt32(row.GetValueOrDefault("BrmSira") ?? 0) is 0 or 1
            ? InvoiceUnits.Resolve(row, new(0, 0, string.Empty, 0, 0, 0, [], "", 1, 1))
            : InvoiceUnits.Read(row).Single(u => u.Sequence == 1);
        // The same condition is repeated so the default case uses the resolved factor (1). Any
        // other row must supply "BrmCarpani", otherwise Decimal throws.
        var factor = string.IsNullOrWhiteSpace(Text(row, "Brm")) && Convert.ToInt32(row.GetValueOrDefault("BrmSira") ?? 0) is 0 or 1 ? unit.Factor : Decimal(row, "BrmCarpani");
        // Guards the UnitPrice division below; for example, BrmFiyati 120 with factor 12 gives
        // UnitPrice 10.
        if (factor == 0) throw new ArgumentException("Brasarel satır " + Text(row, "ID") + ": birim çarpanı sıfır.");
        var type = (int)Decimal(row, "Turu");
        // Only types 3, 6, 7 and 8 pass; any other value throws before anything is mapped.
        if (type is 3 or >= 6 and <= 8) { } else throw new ArgumentException("Brasarel belge türü desteklenmiyor.");
        // Only a boolean true counts, so a missing or non-boolean value reads as false.
        var defective = row.GetValueOrDefault("BozukUrunAmbari") is bool b && b;
        // Required columns go through Decimal and throw if missing, while Vat falls back to 0 when
        // "Kdv" is absent. The MD5 digest is 16 bytes, exactly what the Guid constructor takes.
        // Type 6 yields "SAT.IADE " plus "BOZUK" or "SAGLAM".
        var map = new BrasarelInvoice
        {
            ["InvoiceNo"] = Text(row, "BelgeNo"),
            ["RowNum"] = (int)Decimal(row, "ID"),
            ["CustomerNo"] = customerNo,
            ["CustomerName"] = companyTitle,
            ["ProductNo"] = Text(row, "MalzemeKodu"),
            ["ProductName"] = Text(row, "MalzemeKodu"),
            ["Quantity"] = (double)Decimal(row, "AnaMiktari"),
            ["UnitCode"] = unit.Name,
            ["Unit"] = unit.Name,
            ["AddedDate"] = Convert.ToDateTime(row["BelgeTarihi"], CultureInfo.InvariantCulture).Date,
            ["UnitPrice"] = (double)(Decimal(row, "BrmFiyati") / factor),
            ["TotalPrice"] = (double)Decimal(row, "Brut"),
            ["Discount"] = (double)Decimal(row, "IskTutari"),
            ["WithoutVat"] = (double)Decimal(row, "Net"),
            ["Vat"] = (double)(Nullable(row, "Kdv") ?? 0m),
            ["SnCustNo"] = Text(row, "CariKodu"),
            ["SnCustName"] = Text(row, "CariAdi"),
            // Derived from the line, so mapping the same line twice gives the same value.
            ["Guid"] = new Guid(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(Text(row, "SirketKodu") + "/" + Text(row, "ID")))).ToString(),
            ["DocumentDescription"] = type is 7 or 8 ? "SATIS" : (type == 3 ? "AL.IADE " : "SAT.IADE ") + (defective ? "BOZUK" : "SAGLAM"),
            ["SoftwareName"] = "Quantum Erp",
        };
        // A total is read only when its rate is present, so a total without a rate is written as
        // null.
        for (var i = 1; i <= 6; i++)
        {
            var rate = Nullable(row, "Isk" + i);
            map["DiscountRate_" + i] = rate is null ? null : (double)rate.Value;
            var total = rate is null ? null : Nullable(row, "Isk" + i + "Tutar");
            map["DiscountTotal_" + i] = total is null ? null : (double)total.Value;
        }
        return map;
    }

    /// <summary>
    /// A missing key or null value becomes an empty string, never null.
    /// </summary>
    private static string Text(IReadOnlyDictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? string.Empty;

    /// <summary>
    /// A missing key or null value throws, and the message names the row's ID.
    /// </summary>
    private static decimal Decimal(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is { } value ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : throw new ArgumentException($"Brasarel satır {Text(row, "ID")}: {key} mali değeri eksik.");

    /// <summary>
    /// Same conversion as Decimal, but a missing key or null value gives null instead of throwing.
    /// </summary>
    private static decimal? Nullable(IReadOnlyDictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is { } value ? Convert.ToDecimal(value, CultureInfo.InvariantCulture) : null;
}
