/*
 * Defines the budget command records and the static rules that turn a submitted budget form into
 * typed column values for one of four modes. A caller gets a BudgetMode from Mode(key) and passes
 * it to Parse with a BudgetCommand. When editing, the caller can also pass the stored row, so
 * select and group fields left empty keep their value. Parse converts each field by kind through
 * Number and Date. It then adds mode-specific values: a target total, a 1-based forecast type with
 * a payment/receipt check, or a generated group query string. The remaining helpers are arithmetic
 * on report figures.
 */
using System.Globalization;
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// Parse rejects the command when Values is null or Id is negative, and for the targets mode it
/// also requires Lines.
/// </summary>
public sealed record BudgetCommand(
    string Scope,
    string Version,
    int Id = 0,
    Dictionary<string, string>? Values = null,
    BudgetTargetLine[]? Lines = null,
    int ParentId = 0,
    int[]? Ids = null,
    int Year = 0,
    BudgetMonthlyLine[]? Months = null);

/// <summary>
/// AllowReadingFromString lets JSON clients send Target and Commission as quoted strings as well as
/// numbers.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record BudgetTargetLine(
    string Code,
    decimal Target,
    decimal Commission);

/// <summary>
/// As above, numeric members may arrive as JSON strings.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record BudgetMonthlyLine(
    string Code,
    string Name,
    decimal[] Amounts);

public static class BudgetRules
{
    public static readonly string[] TargetTypes = ["Net TL", "Brüt TL", "Adet", "Koli", "Nokta", "Kg", "Genel TL"];
    /// <summary>
    /// Order matters: Parse stores a forecast type's index plus one as Turu, so "Çek" at index 1
    /// becomes 2.
    /// </summary>
    public static readonly string[] ForecastTypes = ["Genel", "Çek", "Senet", "Dbs", "Nakit", "Kredi kartı", "Banka Havale Eft", "Kredi", "Teminat", "Yatırım"];
    /// <summary>
    /// Even indexes are the "contains" kinds and odd indexes the "range" kinds; Parse picks the
    /// column from index / 2.
    /// </summary>
    public static readonly string[] GroupTypes = ["Kodu İçerir", "Kod Aralığı", "Kategori Kodu İçerir", "Kategori Kodu Aralığı", "Alt Kategori Kodu İçerir", "Alt Kategori Kodu Aralığı", "Grup Kodu İçerir", "Grup Kodu Aralığı"];
    public static readonly string[] Months = ["Ocak", "Şubat", "Mart", "Nisan", "Mayıs", "Haziran", "Temmuz", "Ağustos", "Eylül", "Ekim", "Kasım", "Aralık"];

    /// <summary>
    /// Unknown keys throw ArgumentException, and each call builds a new mode and field array.
    /// </summary>
    public static BudgetMode Mode(string key) => key switch
    {
        "targets" => new(key, "34-1-001", "REPORT_TBL_RAPORHEDEF", "ID", "SIRKETNO", "FormHedeflerSatis", "Satış Bütçesi(Hedefleri)", [
            new("ADI", "Hedef Adı", "text", true),
            new("URUN_GRUP", "Ürün Grubu", "group"),
            new("HEDEF_TUR", "Hedef Türü", "select", true, TargetTypes),
            new("TARIH_BAS", "Başlangıç Tarihi", "date", true),
            new("TARIH_BIT", "Bitiş Tarihi", "date", true),
            new("TAKIPTE", "Takipte", "boolean"),
            new("LISTE_DISI", "Liste Dışı", "boolean"),
            new("ANA_HEDEF", "Ana Hedef", "boolean")]),
        "groups" => new(key, "34-1-002", "ST_TABLO_RAPOR_URUNGRUP", "Id", "SirketKodu", "FormUrunGrupYonetimi", "Malzeme Dinamik Grup Yönetimi", [
            new("grupadi", "Grup Adı", "text", true),
            new("kriter", "Kriter", "select", true, ["Ürün"]),
            new("gruptur", "Grup Türü", "select", true, ["Dinamik Grup"]),
            new("tanimlamatur", "Tanımlama Türü", "select", true, GroupTypes),
            new("deger1", "Değerler / Başlangıç", "text"),
            new("deger2", "Bitiş", "text")]),
        "services" => new(key, "34-1-003", "ButceTanimlari", "Id", "SirketKodu", "FormButceTanimlari", "Hizmet Gider Fiyat Farkı Bütçesi", [
            new("Kodu", "Kodu", "text", true),
            new("Adi", "Adı", "text"),
            new("Aciklama", "Açıklama", "text"),
            new("HarcamaHedefi", "Harcama Hedefi", "decimal"),
            new("Baslangic", "Başlangıç Tarihi", "date", true),
            new("Bitis", "Bitiş Tarihi", "date", true),
            new("Aktif", "Aktif", "boolean")]),
        "forecasts" => new(key, "34-1-004", "ButceOdemeTahsilatTahminleri", "Id", "SirketKodu", "FormButceFinansalTahminler", "Finansal Bütçe Planlama (Tahminler)", [
            new("Tarih", "Tarih", "date", true),
            new("TuruYazi", "Tür", "select", true, ForecastTypes),
            new("Odeme", "Ödeme", "decimal"),
            new("Tahsilat", "Tahsilat", "decimal"),
            new("Aciklama", "Açıklama", "text")]),
        _ => throw new ArgumentException("Bütçe modu geçersiz.")
    };

    public static Dictionary<string, object?> Parse(BudgetMode mode, BudgetCommand input, IReadOnlyDictionary<string, object?>? existing = null)
    {
        // The whole command is rejected before any field is read.
        if (input.Id < 0 || input.Values is null) throw new ArgumentException("Bütçe kaydı geçersiz.");
        var values = new Dictionary<string, object?>();
        foreach (var field in mode.Fields)
        {
            // A missing key is read as "", so optional decimals become 0 and booleans false, while
            // any date field fails in Date.
            var text = input.Values.GetValueOrDefault(field.Key) ?? "";
            // For select and group fields on an existing record, an empty submission keeps the
            // stored value, but only when that value is not null or empty. Such a field then
            // skips the required check below.
            var preserved = existing is not null && (field.Options is not null || field.Kind == "group") && string.IsNullOrEmpty(text)
                && !string.IsNullOrEmpty(Convert.ToString(existing.GetValueOrDefault(field.Key)));
            // A whitespace-only value fails the required check, but it does not count as empty for
            // preservation, so "  " on a required select throws instead of keeping the stored
            // value.
            if (field.Required && string.IsNullOrWhiteSpace(text) && !preserved) throw new ArgumentException(field.Label + " boş bırakılamaz.");
            if (preserved) { values[field.Key] = existing!.GetValueOrDefault(field.Key); continue; }
            // Only the exact lowercase "true" yields true; "True" gives false.
            values[field.Key] = field.Kind switch
            {
                "boolean" => text == "true",
                "decimal" => Number(text, field.Label),
                "date" => Date(text, field.Label),
                _ => text
            };
        }
        if (mode.Key == "targets")
        {
            // An empty array passes this check and gives HEDEF_TOP 0.
            if (input.Lines is null || input.Lines.Any(l => string.IsNullOrEmpty(l.Code))) throw new ArgumentException("Satış Tems(Plasiyer) satırları geçersiz.");
            values["HEDEF_TOP"] = input.Lines.Sum(l => l.Target);
        }
        if (mode.Key == "forecasts")
        {
            // If TuruYazi was preserved from the stored row and is not in ForecastTypes, Turu is
            // left unset.
            var order = Array.IndexOf(ForecastTypes, values["TuruYazi"] as string);
            if (order >= 0) values["Turu"] = order + 1;
            // The casts hold because Odeme and Tahsilat are decimal-kind fields and come from
            // Number.
            ValidateForecast((decimal)values["Odeme"]!, (decimal)values["Tahsilat"]!);
        }
        if (mode.Key == "groups")
        {
            string mode2 = (string)values["tanimlamatur"]!;
            var order = Array.IndexOf(GroupTypes, mode2);
            if (order < 0) throw new ArgumentException("Tanımlama türü geçersiz.");
            // deger1 is split on newlines, with entries trimmed and blanks dropped.
            var tokens = ((string)values["deger1"]!).Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var begin = (string)values["deger1"]!;
            var end = (string)values["deger2"]!;
            string[] column = ["Kodu", "Kategorikodu", "AltKategorikodu", "GrupKodu"];
            // For example, order 2 uses Kategorikodu, and "A1\nB2" is stored as "+A1+!+B2+" with
            // deger2 "-". The IN list uses the escaped tokens, while deger1 keeps them unescaped.
            if (order % 2 == 0)
            {
                values["deger1"] = string.Join('!', tokens.Select(v => "+" + v + "+"));
                values["deger2"] = "-";
                values["cumle"] = $"SELECT MalzemeId FROM Malzemeler WHERE SirketKodu=+XXX+ AND {column[order / 2]} IN ({string.Join('!', tokens.Select(v => "+" + Escape(v) + "+"))})";
            }
            else
            {
                // For example, order 5 uses column[2] AltKategorikodu, and deger1 and deger2 stay
                // as entered.
                values["cumle"] = $"SELECT MalzemeId FROM Malzemeler WHERE SirketKodu=+XXX+ AND {column[order / 2]} BETWEEN +{Escape(begin)}+ AND +{Escape(end)}+";
            }
            values["aciklama"] = "";
        }
        return values;
    }

    public static void ValidateForecast(decimal payment, decimal receipt)
    {
        // Both zero is rejected, and so is both positive, but a negative with a positive passes,
        // for example payment -5 with receipt 10.
        if (payment == 0m && receipt == 0m) throw new ArgumentException("Ödeme veya Tahsilat tutarından biri mutlaka girilmelidir.");
        if (payment > 0m && receipt > 0m) throw new ArgumentException("Aynı anda hem Ödeme hem Tahsilat girilemez.");
    }

    public static decimal Number(string? text, string label)
    {
        // Only an invariant dot decimal with an optional leading sign is accepted, so "1,5" or
        // "1e3" throws.
        if (string.IsNullOrEmpty(text)) return 0m;
        if (!decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value)) throw new ArgumentException(label + " geçersiz.");
        return value;
    }

    public static DateTime Date(string? text, string label)
    {
        // RoundtripKind keeps a Z or offset as the DateTimeKind, and years below 1753 are
        // rejected.
        if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var value) || value.Year < 1753) throw new ArgumentException(label + " geçersiz.");
        return value;
    }

    /// <summary>
    /// For example, received 100, provided 40, debit 30 and credit 10 give (60, 20, 80).
    /// </summary>
    public static (decimal Difference, decimal Expected, decimal Total) Balances(decimal received, decimal provided, decimal debit, decimal credit) => (received - provided, debit - credit, received - provided + debit - credit);
    /// <summary>
    /// Returns a decimal percentage, or a text marker when the target is zero.
    /// </summary>
    public static object TableRealized(decimal target, decimal sales)
    {
        if (target != 0m) return TargetResult(target, sales).Realized;
        return sales > 0m ? "∞" : sales < 0m ? "-∞" : "NaN";
    }
    /// <summary>
    /// For example, target 200 and sales 150 give (50, 75).
    /// </summary>
    public static (decimal Difference, decimal Realized) TargetResult(decimal target, decimal sales) => (target - sales, target == 0m ? 0m : sales / target * 100m);
    /// <summary>
    /// Commission applies once realization reaches 100%, or on any positive sales when the target
    /// is zero. For example, target 100, sales 120 and rate 5 give 6, while sales 90 give 0.
    /// </summary>
    public static decimal Commission(decimal target, decimal sales, decimal rate) => (target == 0m ? sales > 0m : sales / target * 100m >= 100m) ? sales / 100m * rate : 0m;
    /// <summary>
    /// Doubles each quote and plus sign, so "a+b'c" becomes "a++b''c".
    /// </summary>
    internal static string Escape(string value) => value.Replace("'", "''").Replace("+", "++");
}
