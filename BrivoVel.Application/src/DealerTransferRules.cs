/*
 * Validates a dealer transfer request and supplies the conversions used to map loosely typed
 * dealer rows into target records. Types checks the request and expands it into an ordered list of
 * transfer steps. Text, Number and First read row dictionaries and feed Customer. Balance splits a
 * signed amount into debit and credit columns, ImportAmounts rebuilds invoice totals from its
 * lines, and EmptyFields picks incoming values that may fill blanks in an existing record.
 */
using BrivoVel.Application;
using System.Buffers;
using System.Globalization;
using System.Linq.Expressions;
using System.Text.Json;

namespace BrivoVel.Application;

public sealed record DealerTransferInput(
    string Version,
    string Scope,
    string[] Types,
    int[] Dealers,
    bool OnlyPending = true,
    bool FillEmpty = false,
    bool Service = false,
    IReadOnlyDictionary<string, DealerInvoiceConfirmation>? InvoiceConfirmations = null);

public static class DealerTransferRules
{
    /// <summary>
    /// Compares codes ignoring case under Turkish casing rules, so dotted and dotless i are matched
    /// the Turkish way.
    /// </summary>
    public static readonly StringComparer Codes = StringComparer.Create(CultureInfo.GetCultureInfo("tr-TR"), true);

    /// <summary>
    /// Missing keys and null values give an empty string; other values are formatted with the
    /// invariant culture and trimmed.
    /// </summary>
    public static string Text(IReadOnlyDictionary<string, object?> row, string field) => Convert.ToString(row.GetValueOrDefault(field), CultureInfo.InvariantCulture)?.Trim() ?? "";

    /// <summary>
    /// A missing key or null value counts as zero; strings are parsed with the invariant culture,
    /// not the Turkish one.
    /// </summary>
    public static decimal Number(IReadOnlyDictionary<string, object?> row, string field) => Convert.ToDecimal(row.GetValueOrDefault(field) ?? 0, CultureInfo.InvariantCulture);

    public static string First(params string[] values) => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim() ?? "";

    /// <summary>
    /// Rounds to cents away from zero, then splits by sign: 250.005 gives (250.01, 0, -1), -12.345
    /// gives (0, 12.35, 1), and zero gives all zeros with code 0.
    /// </summary>
    public static (decimal Borc, decimal Alacak, int Code) Balance(decimal balance)
    {
        balance = decimal.Round(balance, 2, MidpointRounding.AwayFromZero);
        return balance > 0 ? (balance, (decimal)0, -1)
            : balance < 0 ? ((decimal)0, -balance, 1) : ((decimal)0, (decimal)0, 0);
    }

    /// <summary>
    /// A positive type is kept but must fit in a short, or the checked cast throws
    /// OverflowException; otherwise the Turkish lower-cased text decides, giving 3 when it contains
    /// "iade" and 8 when it does not.
    /// </summary>
    public static int DocumentType(int type, string text) => type > 0 ? checked((short)type) : (text.ToLower(CultureInfo.GetCultureInfo("tr-TR")).Contains("iade") ? 3 : 8);

    public static string[] Types(DealerTransferInput input)
    {
        // An empty dealer list passes here; only non-positive ids are rejected.
        if (input.Types is null || input.Dealers is null || input.Dealers.Any(d => d <= 0))
        {
            throw new ArgumentException("Geçersiz bayi aktarım seçimi.");
        }

        if (input.Types.Any(t => t is not ("customer" or "branch" or "material" or "sale")))
        {
            throw new ArgumentException("Geçersiz aktarım türü.");
        }

        if (input.Service && input.Dealers.Length == 0)
        {
            throw new ArgumentException("Servis için en az bir bayi seçin.");
        }

        // Service mode replaces the requested types with a fixed set, although they were still
        // validated above.
        var types = input.Service ? new List<string> { "customer", "branch", "material" } : input.Types.Distinct().ToList();
        if (types.Count == 0)
        {
            throw new ArgumentException("En az bir aktarım türü seçin.");
        }

        // Customers are always transferred together with their branches.
        if (types.Contains("customer") && !types.Contains("branch"))
        {
            types.Add("branch");
        }

        // Output keeps this fixed order whatever the input order, and balance is added whenever
        // customers are included; ["sale","customer"] gives customer, branch, balance, sale.
        return new[] { "customer", "branch", "balance", "material", "sale" }.Where(t => t == "balance" ? types.Contains("customer") : types.Contains(t)).ToArray();
    }

    /// <summary>
    /// Code falls back from CariKodu to Kodu, and the name falls back further to the code, so a row
    /// holding only Kodu still gets a non-empty name; risk limit and dealer id are copied
    /// unconverted.
    /// </summary>
    public static Dictionary<string, object?> Customer(IReadOnlyDictionary<string, object?> source, string company, string department, int? salesperson) => new()
    {
        ["SirketKodu"] = company,
        ["BolumKodu"] = department,
        ["Kodu"] = First(Text(source, "CariKodu"), Text(source, "Kodu")),
        ["Adi"] = First(Text(source, "CariAdi"), Text(source, "Adi"), Text(source, "CariKodu"), Text(source, "Kodu")),
        ["Adres"] = Text(source, "Adres"),
        ["Il"] = Text(source, "Il"),
        ["Ilce"] = Text(source, "Ilce"),
        ["VergiNo"] = First(Text(source, "VergiNo"), Text(source, "Vkno")),
        ["VergiDaire"] = Text(source, "VergiDairesi"),
        ["TckNo"] = Text(source, "Tck"),
        ["Not1"] = Text(source, "Aciklama"),
        ["Risklimit"] = source.GetValueOrDefault("RiskLimit"),
        ["BayiClientId"] = source.GetValueOrDefault("BayiId"),
        ["PlasiyerId"] = salesperson
    };

    /// <summary>
    /// Line discounts are reported net of their general-discount share, which goes to
    /// GeneralDiscount, so the two header discounts add up to the summed line discounts.
    /// </summary>
    public static InvoiceAmounts ImportAmounts(InvoiceAmounts amounts) => amounts with
    {
        Gross = amounts.Lines.Sum(l => l.Gross),
        Discount = amounts.Lines.Sum(l => l.Discount - l.GeneralDiscount),
        GeneralDiscount = amounts.Lines.Sum(l => l.GeneralDiscount),
        Net = amounts.Lines.Sum(l => l.Net),
        Tax = amounts.Lines.Sum(l => l.Tax),
        Total = amounts.Lines.Sum(l => l.Total)
    };

    /// <summary>
    /// Keeps a field only when the old value is null, blank, or zero for Risklimit and PlasiyerId,
    /// and the incoming value is non-null; filled fields are left out, so the result is a partial
    /// update.
    /// </summary>
    public static Dictionary<string, object?> EmptyFields(IReadOnlyDictionary<string, object?> old, IReadOnlyDictionary<string, object?> incoming, IEnumerable<string> fields)
    {
        var result = new Dictionary<string, object?>();
        foreach (var field in fields)
        {
            var value = old.GetValueOrDefault(field);
            var empty = value is null || value is string text && string.IsNullOrWhiteSpace(text)
                || field is "Risklimit" or "PlasiyerId" && Convert.ToDecimal(value) == 0;
            if (empty && incoming.TryGetValue(field, out var replacement) && replacement is not null)
            {
                result[field] = replacement;
            }
        }

        return result;
    }
}
