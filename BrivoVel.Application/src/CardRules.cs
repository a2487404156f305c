/*
 * Picks the price row that fills each quick price column and converts prices between net and
 * VAT-inclusive amounts. Validate checks the options, and Select then filters raw dictionary rows
 * through the Number and Text readers. Suggest builds a suggested price from
 * FixedPriceRules.Suggest, adds VAT through Display and divides by the rate for foreign-currency
 * targets.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class QuickPriceRules {
  public static readonly string[] Fields = ["Fiyat", "FiyatUsd", "FiyatEur", "FiyatGbp", "FiyatOdemeKodu", "FiyatS1", "FiyatA1", "FiyatAlis", "FiyatAlisUsd"];
  public static readonly string[] Targets = ["Fiyat", "FiyatUsd", "FiyatEur", "FiyatGbp", "FiyatOdemeKodu", "FiyatS1"];
  /// <summary>
  /// Each entry pairs a field with the two numbers Select compares against the row's "Turu" and
  /// "DovizTuru" values. FiyatS1 and FiyatA1 have no column.
  /// </summary>
  public static readonly QuickPriceColumn[] Columns = [new("Fiyat", 1, 0, "TL"), new("FiyatUsd", 2, 0, "USD"), new("FiyatEur", 3, 0, "EURO"), new("FiyatGbp", 5, 0, "GBP"), new("FiyatOdemeKodu", 1, 0, ""), new("FiyatAlis", 1, 1, ""), new("FiyatAlisUsd", 2, 1, "")];
  /// <summary>
  /// A null Warehouses array passes, because both sides of the length check are then null. Blank,
  /// "*" or duplicate entries are rejected.
  /// </summary>
  public static void Validate(QuickPriceOptions? o) { if (o?.PaymentCode is null || (o.Warehouses ?? []).Any(x => string.IsNullOrWhiteSpace(x) || x == "*") || o.Warehouses?.Distinct().Count() != o.Warehouses?.Length) throw new ArgumentException("Fiyat seçenekleri geçersiz."); }
  /// <summary>
  /// A missing key or a null value reads as 0.
  /// </summary>
  public static decimal Number(Dictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
  /// <summary>
  /// A null value stays null instead of becoming an empty string, so the later checks can tell the
  /// two apart.
  /// </summary>
  public static string? Text(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is null ? null : Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture);
  /// <summary>
  /// Unknown fields are off, and FiyatA1 is always on.
  /// </summary>
  public static bool Enabled(string field, QuickPriceSwitches s) => field switch { "Fiyat" or "FiyatAlis" => s.General, "FiyatUsd" or "FiyatAlisUsd" => s.Usd, "FiyatEur" => s.Eur, "FiyatGbp" => s.Gbp, "FiyatOdemeKodu" => s.Payment, "FiyatS1" => s.S1, "FiyatA1" => true, _ => false };
  public static Dictionary<string, object?>? Select(IEnumerable<Dictionary<string, object?>> prices, QuickPriceColumn column, QuickPriceOptions o, DateTime now) {
    // AllWarehouses wins, and otherwise only the first listed warehouse is used.
    var warehouse = o.AllWarehouses ? "*" : o.Warehouses is { Length: > 0 } values ? values[0] : "*";
    // The date range is inclusive. The payment-code column needs a non-empty matching code. For
    // "Fiyat" with the wildcard warehouse, a null code passes, since null is not "".
    return prices.Where(p => Number(p, "Turu") == column.Type && Number(p, "DovizTuru") == column.Currency && p.GetValueOrDefault("Aktif") is true && p.GetValueOrDefault("BaslangicTarihi") is DateTime start && start <= now && p.GetValueOrDefault("BitisTarihi") is DateTime end && end >= now && Text(p, "CariKodu") == "*" && Text(p, "CariGrupKodu") == "*" && Text(p, "CariAltGrupKodu") == "*" && (warehouse == "*" ? (Text(p, "AmbarKodu") is null or "*") : Text(p, "AmbarKodu") == warehouse) && (column.Field == "FiyatOdemeKodu" ? Text(p, "OdemeKodu") == o.PaymentCode && o.PaymentCode != "" : column.Field != "Fiyat" || (warehouse == "*" ? Text(p, "OdemeKodu") != "" : (Text(p, "OdemeKodu") is null or "" or "TL" or "TRY"))))
      .OrderBy(p => Number(p, "ID")).FirstOrDefault();
  }
  /// <summary>
  /// For example, net 100 with VAT 20 included gives 120.
  /// </summary>
  public static decimal Display(decimal net, decimal vat, bool included) => net * (included ? 1 + vat / 100 : 1);
  /// <summary>
  /// VAT -100 would make the divisor zero. For example, 120 with VAT 20 included gives 100.
  /// </summary>
  public static decimal Net(decimal displayed, decimal vat, bool included) => included && vat == -100 ? throw new ArgumentException("KDV oranı fiyat dönüşümü için geçersiz.") : included ? displayed / (1 + vat / 100) : displayed;
  public static decimal Suggest(decimal cost, decimal margin, decimal vat, bool included, string target, decimal rate) {
    if (!Targets.Contains(target)) throw new ArgumentException("Öneri fiyat hedefi geçersiz.");
    var display = Display(FixedPriceRules.Suggest(cost, margin), vat, included);
    // For example, display 120 at rate 30 gives 4. A rate of 0 or less is reported with code 409.
    return target is "FiyatUsd" or "FiyatEur" or "FiyatGbp" ? rate <= 0 ? throw new CardRuleException("Öneri fiyat için geçerli satış kuru bulunamadı.", 409) : display / rate : display;
  }
}
public sealed record QuoteContractLine(int DetailId, string SourceVersion, string MaterialVersion, int UnitSequence = 1, decimal Quantity = 1m, string Description = "", int ProjectId = 0);
public sealed record QuoteContractInput(Guid RequestId, string Scope, int Id, string Version, string Number, DateTime Date, int CustomerId, string Department, int WarehouseId, int SalespersonId, string DocumentNumber, string SpecialCode, string AuthorizationCode, string Description, string PrivateDescription, InvoiceCurrency Currency, QuoteContractLine[] Lines, string NumberingMode = "manual", int NumberTemplateId = 0, bool CurrencyMismatchConfirmed = false);
