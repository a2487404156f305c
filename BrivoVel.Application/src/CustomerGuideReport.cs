/*
 * Validates report filters per mode and builds masked identities, reconciliation balances and
 * BA/BS summaries as string-keyed dictionaries from raw rows. Values are read through Number and
 * Text, so missing or null fields become 0 or an empty string. Reconciliation and BaBs both start
 * from Identity's card fields and then add mode-specific totals. BaBs reads Year and Month from
 * the filter, which Validate only range-checks in "babs" mode.
 */
using System.Text.Json.Serialization;
namespace BrivoVel.Application;
/// <summary>Müşteri rapor filtrelerini istek gövdesinden okunan nesne olarak gösterir.</summary>
public sealed record CustomerGuideReportFilter(string Mode, int CustomerId, DateOnly From, DateOnly To, string Visibility = "all", string[]? Departments = null, int Year = 0, int Month = 0, [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal Minimum = 0m, bool IncludeUnmoved = false);
/// <summary>Müşteri rapor modlarının iş kurallarını taşır.</summary>
public static class CustomerGuideReportRules
{
    /// <summary>Desteklenen rapor modları.</summary>
    public static readonly string[] Modes = ["detailed", "reconciliation", "babs", "invoices", "movements", "payments", "label"];
    /// <summary>Seçili moda ait olmayıp gerçekten dolu gönderilen alanları reddeder.</summary>
    public static void Validate(CustomerGuideReportFilter f)
    {
        if (!Modes.Contains(f.Mode)) throw new ArgumentException("Cari rapor modu geçersiz.");
        // Mode membership is checked first, and the shared statement checks run before any
        // mode-specific rule below.
        CustomerStatementRules.Validate(new CustomerStatementFilter(f.CustomerId, f.From, f.To, f.Visibility, f.Departments));
        // The && parts bind tighter than ||, so there are three separate rejections.
        // Year/Month/Minimum are rejected outside "babs", IncludeUnmoved outside "movements", and
        // a non-"all" Visibility or any Departments in "label".
        if (f.Mode != "babs" && (f.Year != 0 || f.Month != 0 || f.Minimum != 0) || f.Mode != "movements" && f.IncludeUnmoved || f.Mode == "label" && (f.Visibility != "all" || f.Departments?.Length > 0)) throw new ArgumentException("Bu rapor modunda kullanılmayan filtre gönderildi.");
        // This range check keeps Month at 1–12, which GetMonthName in BaBs depends on.
        if (f.Mode == "babs" && (f.Year is < 1753 or > 9998 || f.Month is < 1 or > 12 || f.Minimum < 0)) throw new ArgumentException("BA/BS için geçerli yıl, ay ve alt limit seçin.");
    }
    /// <summary>Ham satırın sayı alanını kültüre duyarlı olmayan değerle okur.</summary>
    public static decimal Number(IReadOnlyDictionary<string, object?> r, string field) => r.GetValueOrDefault(field) is { } value ? Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture) : 0;
    /// <summary>Ham satırın metin alanını iş sonucuna aktarır.</summary>
    public static string Text(IReadOnlyDictionary<string, object?> r, string field) => Convert.ToString(r.GetValueOrDefault(field), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>Müşteri ve vergi/TCK bilgilerini maskeler.</summary>
    public static (string Name, string Identity) Mask(string name, string identity)
    {
        // Names are padded with "****" before cutting. For example, "Al" becomes "Al*" and then
        // "Al*****", so every part yields three characters.
        static string Left(string s, int n) => s[..Math.Min(s.Length, n)];
        var parts = name.Split(' ');
        // For two- or three-word names only the first and last words show. "Ali Can Veli" gives
        // "Ali**** Vel****". Other word counts mask the whole string and leave a trailing space.
        string n1 = Left((parts.Length is 2 or 3 ? parts[0] : name) + "****", 3) + "****";
        string n2 = parts.Length is 2 or 3 ? Left(parts[^1] + "****", 3) + "****" : "";
        // Only the first two identity characters survive. "12345678901" becomes "12*********".
        string tc = Left(identity + "****", 2) + "******";
        return (n1 + " " + n2, tc + "***");
    }
    /// <summary>Satır alanları ile müşteri kartını numeric cari hareket mutabakatına birleştirir.</summary>
    public static Dictionary<string, object?> Reconciliation(IReadOnlyDictionary<string, object?> card, IEnumerable<Dictionary<string, object?>> source, DateOnly to, string user)
    {
        // The rows are materialised because they are summed twice.
        var rows = source.ToArray();
        // A positive sum is a net debit. For example, Borc 100 and Alacak 30 give 70, labelled
        // "Borç". Zero is also labelled "Borç".
        decimal d = rows.Sum(r => Number(r, "Borc") - Number(r, "Alacak"));
        var result = Identity(card, user);
        result["BorcAlacak"] = d >= 0 ? "Borç" : "Alacak";
        result["Bakiye"] = d;
        result["MutlakBakiye"] = Math.Abs(d);
        result["Tarih"] = to.ToDateTime(TimeOnly.MinValue);
        result["DovizTuru"] = card.GetValueOrDefault("DovizTuruYazi");
        // When the card's currency code is above 1, DovizTutar is added for rows with a positive
        // Borc and subtracted for rows with a positive Alacak. A row with both cancels out.
        // Otherwise the local balance is reused.
        result["DovizliBakiye"] = Number(card, "DovizTuru") > 1 ? rows.Sum(r => (Number(r, "Borc") > 0 ? Number(r, "DovizTutar") : 0) - (Number(r, "Alacak") > 0 ? Number(r, "DovizTutar") : 0)) : d;
        return result;
    }
    /// <summary>BA/BS grubu üretir; iki tutarı da alt limitin altında kalan müşteri için null döner.</summary>
    public static Dictionary<string, object?>? BaBs(IReadOnlyDictionary<string, object?> card, IEnumerable<Dictionary<string, object?>> source, CustomerGuideReportFilter f, string user)
    {
        var rows = source.ToArray();
        // The explicit null check excludes rows with no Turu, which Number would otherwise read as
        // 0 and count here. Type 6 falls in neither group.
        var ba = rows.Where(r => r.GetValueOrDefault("Turu") is not null && Number(r, "Turu") < 6).ToArray();
        var bs = rows.Where(r => Number(r, "Turu") is > 6 and < 10).ToArray();
        decimal ta = ba.Sum(r => Number(r, "Net")), tb = bs.Sum(r => Number(r, "Net"));
        // A customer is kept when either total reaches the minimum. For example, with Minimum
        // 5000, ta 4000 and tb 6000, the row is kept.
        if (ta < f.Minimum && tb < f.Minimum) return null;
        var result = Identity(card, user);
        result.Remove("Adres");
        // Counts are stored as decimal, like the amounts.
        result["BaBelgeAdeti"] = (decimal)ba.Length;
        result["BaTutari"] = ta;
        result["BsBelgeAdeti"] = (decimal)bs.Length;
        result["BsTutari"] = tb;
        result["IlgiliAy"] = System.Globalization.CultureInfo.GetCultureInfo("tr-TR").DateTimeFormat.GetMonthName(f.Month);
        result["IlgiliYil"] = f.Year.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return result;
    }
    /// <summary>
    /// Uses ordinal keys. Tel is copied from the card's Tel1 field.
    /// </summary>
    private static Dictionary<string, object?> Identity(IReadOnlyDictionary<string, object?> c, string user) => new(StringComparer.Ordinal) { ["CariKodu"] = c.GetValueOrDefault("Kodu"), ["CariAdi"] = c.GetValueOrDefault("Adi"), ["Adres"] = c.GetValueOrDefault("Adres"), ["TckNo"] = c.GetValueOrDefault("TckNo"), ["VergiNo"] = c.GetValueOrDefault("VergiNo"), ["VergiDaire"] = c.GetValueOrDefault("VergiDaire"), ["KullaniciAdi"] = user, ["Il"] = c.GetValueOrDefault("Il"), ["Ilce"] = c.GetValueOrDefault("Ilce"), ["Tel"] = c.GetValueOrDefault("Tel1"), ["Fax"] = c.GetValueOrDefault("Fax") };
}
