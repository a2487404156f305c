/*
 * Checks a condition input and turns it into a header row keyed by column name. Header runs
 * Validate first, so any rule break throws CardRuleException before a row exists. Discounts
 * spreads six discount values into ISK1 to ISK6 columns, and the Summary flag decides whether the
 * summary columns or the empty customer columns are written.
 */
namespace BrivoVel.Application;

public static class SalesConditionRules
{
    public static readonly string[] ApplicationNames =
    {
        "Toplam Alma Sıfırlar Dahil Üstüne Yaz",
        "Toplam Alma Sıfırlar Hariç Üstüne Yaz",
        "Toplam Sıfırla",
        "Toplam"
    };

    /// <summary>
    /// Seven names match the MaterialField range 0 to 6 that Validate accepts in summary mode;
    /// CustomerNames likewise has seven.
    /// </summary>
    public static readonly string[] MaterialNames =
    {
        "Kodu",
        "Grup Kodu",
        "Kategori Kodu",
        "Alt Kategori Kodu",
        "Özel Kod 1",
        "Özel Kod 2",
        "Özel Kod 3"
    };

    public static readonly string[] CustomerNames =
    {
        "Kodu",
        "Özel Kod 1",
        "Özel Kod 2",
        "Özel Kod 3",
        "Özel Kod 4",
        "Özel Kod 5",
        "Grup Kodu"
    };

    public static void Validate(SalesConditionInput x)
    {
        // An Id of 0 needs no Version, but any positive Id must carry a non-blank one; Application
        // must lie in 0 to 4.
        if (x.Id < 0 || (x.Id > 0 && string.IsNullOrWhiteSpace(x.Version)) || x.Application is < 0 or > 4)
            throw new CardRuleException("Koşul kimliği veya uygulama şekli geçersiz.");

        if (x.From.Year < 1753 || x.To.Year > 9998 || x.From > x.To)
            throw new CardRuleException("Geçerli koşul tarih aralığını girin.");

        Six(x.Discounts);

        // Null lists and null items are rejected here so the LINQ checks below never dereference
        // null.
        if (x.Lines is null || x.Customers is null || x.Excluded is null || x.Lines.Any(l => l is null) ||
            x.Customers.Any(c => c is null) || x.Excluded.Any(c => c is null))
            throw new CardRuleException("Koşul satırları geçersiz.");

        if (x.Summary &&
            (x.MaterialField is < 0 or > 6 || string.IsNullOrEmpty(x.MaterialValue) ||
             (!x.AllCustomers && (x.CustomerField is < 0 or > 6 || string.IsNullOrEmpty(x.CustomerValue)))))
            throw new CardRuleException("Stok ve cari tanımlama alanlarını seçin.");

        // Two lines sharing MaterialId 5, for example, fail even if their codes differ.
        if (x.Lines.GroupBy(l => l.MaterialId).Any(g => g.Count() > 1) ||
            x.Lines.Any(l => l.MaterialId <= 0 || string.IsNullOrWhiteSpace(l.Code)))
            throw new CardRuleException("Koşul ürün satırları geçersiz veya tekrarlı.");

        foreach (var line in x.Lines) Six(line.Discounts);

        foreach (var list in new[] { x.Customers, x.Excluded })
        {
            if (list.Any(c => string.IsNullOrWhiteSpace(c.Code)))
                throw new CardRuleException("Cari kodları boş olamaz.");
            // A null flag array is allowed; only a non-null one must hold exactly six.
            if (list.Any(c => c.ExcludedDiscounts is not null && c.ExcludedDiscounts.Length != 6))
                throw new CardRuleException("Altı hariç iskonto bayrağı gerekir.");
        }
    }

    private static void Six(decimal?[] values)
    {
        if (values is null || values.Length != 6)
            throw new CardRuleException("Altı iskonto alanı gerekir.");
    }

    /// <summary>
    /// Nulls count as zero, so discounts 5, -5 and four nulls sum to 0 and give false.
    /// </summary>
    public static bool HasDetail(SalesConditionLine line) =>
        line.Discounts.Sum(v => v ?? 0) != 0;

    /// <summary>
    /// Reads indexes 0 to 5 only; with zeroIsNull a 0 at index 2 makes ISK3 null instead of 0.
    /// </summary>
    public static Dictionary<string, object?> Discounts(decimal?[] values, bool zeroIsNull) =>
        Enumerable.Range(0, 6)
            .ToDictionary(i => "ISK" + (i + 1).ToString(), i => zeroIsNull && values[i] == 0 ? null : (object?)values[i]);

    public static Dictionary<string, object?> Header(SalesConditionInput x)
    {
        Validate(x);

        var row = new Dictionary<string, object?>
        {
            ["KOD"] = x.Code ?? "",
            ["ADI"] = x.Name ?? "",
            ["BASLANGICTARIHI"] = x.Summary ? x.From : x.From.Date,
            ["BITISTARIHI"] = x.Summary ? x.To : x.To.Date,
            ["UYGULAMASEKLI"] = (byte)x.Application,
            ["OZETTANIM"] = (byte)(x.Summary ? 1 : 0),
            ["CARIYEOZEL"] = (byte)((x.Summary ? !x.AllCustomers : x.Customers.Length != 0) ? 1 : 0)
        };

        if (x.Summary)
        {
            foreach (var pair in Discounts(x.Discounts, false))
                row.Add(pair.Key, pair.Value);
            row["STALANTURU"] = (byte)x.MaterialField;
            row["STDEGER"] = x.MaterialValue;
            row["CARIALANTURU"] = (byte)(x.AllCustomers ? 0 : x.CustomerField);
            // With AllCustomers set, the field type is stored as 0 and the value as "-1".
            row["CARIDEGER"] = x.AllCustomers ? "-1" : x.CustomerValue;
            row["TUMCARILER"] = (byte)(x.AllCustomers ? 1 : 0);
            row["VADE"] = x.Payment ?? "";
        }
        else
        {
            row["CARIKOD"] = "";
            row["CARIIKISKI"] = "";
        }

        return row;
    }
}
