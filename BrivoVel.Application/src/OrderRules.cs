
/*
 * Validates order save requests and computes order totals. Validate runs field, line, serial and
 * numbering checks. It then passes the lines to an amount calculator and discards the result, so a
 * line that cannot be priced fails as a validation error. The default calculator is
 * OrderCalculations.Calculate. Calculate checks each line, chooses its currency and delegates
 * per-line amounts to ErpLineAmounts.Calculate. It then sums the line results into the order
 * totals and turns any arithmetic overflow into an ArgumentException.
 */
namespace BrivoVel.Application;
public sealed record OrderSaveReceipt(int Id, string Number, bool Replayed);
public sealed record OrderMetadataLine(int Id, string Description, string DetailDescription);
public sealed record OrderMetadataInput(string Scope, string Version, string DocumentNumber, string SpecialCode, string Description, string PrivateDescription, OrderMetadataLine[] Lines, bool MobileApproval = false);
public sealed record OrderActionInput(string Version, bool Confirmed = false);
public static class OrderSaveRules
{
 /// <summary>
 /// A caller can supply amountCalculator to replace the default pricing. Whichever calculator runs
 /// must throw to reject the input, because its return value is ignored.
 /// </summary>
 public static void Validate(OrderSaveInput input, Func<OrderDraft, OrderAmounts>? amountCalculator = null)
 {
  OrderDocumentTypes.Get(input.Kind); DocumentAttachmentRules.Validate(input.Attachments);
  if (input.ExportId is < 0 || input.ImportId is < 0 || input.Lines?.Any(l => l.SerialId is < 0 || l.VariantId is < 0 || l.WorkId is < 0 || l.VariantBarcode?.Length > 100) == true) throw new ArgumentException("Sipariş seri/varyant/dış ticaret seçimi geçersiz.");
  // Status must be 0 or 1. A positive Id (update) and a positive CopyFromId (copy) cannot both be
  // set. An update needs a non-empty Version and a copy needs a non-empty CopyVersion.
  if (input.Status is < 0 or > 1 || input.Id < 0 || input.CopyFromId < 0 || input.Id > 0 && input.CopyFromId > 0 || input.Id > 0 && string.IsNullOrEmpty(input.Version) || input.CopyFromId > 0 && string.IsNullOrEmpty(input.CopyVersion)) throw new ArgumentException("Sipariş işlemi ve güncel kayıt sürümü gereklidir.");
  // Both dates must fall in years 1900 through 9998. The order needs 1 to 99999 lines.
  if (input.RequestId == Guid.Empty || string.IsNullOrWhiteSpace(input.Scope) || string.IsNullOrWhiteSpace(input.Number) || input.Number.Length > 50 || input.CustomerId < 0 || string.IsNullOrWhiteSpace(input.Department) || input.Department.Length > 100 || input.WarehouseId <= 0 || input.SalespersonId < 0 || input.ShippingBranchId < 0 || input.Date.Year < 1900 || input.Date.Year >= 9999 || input.DeliveryDate.Year < 1900 || input.DeliveryDate.Year >= 9999 || input.Lines is not { Length: >= 1 and <= 99999 }) throw new ArgumentException("Fiş numarası, tarih, bölüm, ambar ve en az bir sipariş kalemi gereklidir.");
  if (new[] { input.DocumentNumber, input.SpecialCode, input.AuthorizationCode }.Any(v => v is null || v.Length > 100)) throw new ArgumentException("Sipariş kod alanı geçersiz veya çok uzun.");
  if (input.Description is null || input.PrivateDescription is null || input.Description.Length > 2000 || input.PrivateDescription.Length > 2000 || input.PaymentPlanned && (input.PlannedPaymentDate is not { Year: >= 1900 and < 9999 })) throw new ArgumentException("Açıklama veya planlanan ödeme tarihi geçersiz.");
  // Manual numbering requires NumberTemplateId to be exactly 0. Standard or dynamic numbering
  // requires a positive template id. Any other mode string is rejected.
  if (input.NumberingMode is not ("manual" or "standard" or "dynamic") || input.NumberingMode == "manual" && input.NumberTemplateId != 0 || input.NumberingMode != "manual" && input.NumberTemplateId <= 0) throw new ArgumentException("Sipariş numara şablonu geçersiz.");
  foreach (var o in input.Lines) if (o is null || o.ProjectId < 0 || o.CostCenterId < 0 || o.PaymentId < 0 || o.DetailDescription is null || o.DetailDescription.Length > 4000 || o.WithholdingCode is null || o.WithholdingCode.Length > 50 || o.MaterialVersion is null || o.MaterialVersion.Length != 64) throw new ArgumentException("Kalem referansı veya malzeme sürümü geçersiz. Malzemeyi yeniden seçin.");
  // On a new order (Id 0) every line Id must be 0. On an update, positive line ids must be unique,
  // so lines with ids 5 and 5 are rejected, while any number of new lines may carry 0.
  if (input.Lines.Any(l => l.Id < 0 || input.Id == 0 && l.Id != 0) || input.Lines.Where(l => l.Id > 0).GroupBy(l => l.Id).Any(g => g.Count() != 1)) throw new ArgumentException("Sipariş kalem kimlikleri geçersiz veya tekrarlı.");
  foreach (var l in input.Lines) InvoiceLineMeasurements.Validate(l.Measurements, "Sipariş");
  // A positive PackageDetailId requires a 64-character PackageVersion. SerialIds, when present,
  // must hold at most 99999 positive, distinct values, so {3, 3} fails.
  foreach (var l in input.Lines)
   if (l.PackageDetailId < 0 || l.PackageDetailId > 0 && l.PackageVersion?.Length != 64 || l.ProductionSerialId is < 0 || l.SerialIds is { } ids && (ids.Length > 99999 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)) throw new ArgumentException("Sipariş seri seçimi geçersiz veya tekrarlı.");
  (amountCalculator ?? OrderCalculations.Calculate)(new OrderDraft(input.Kind, input.Lines, input.VatIncluded, decimal.One, 0, input.Currency));
 }
}
public static class OrderCalculations
{
 /// <summary>
 /// Returns the weighted-average due date. For example, weightedDays 300 over total 10 gives 30
 /// days, adds 2,592,000,000 ms and truncates to the date. A zero total returns the start date
 /// unchanged.
 /// </summary>
 public static DateTime DueDate(DateTime date, decimal weightedDays, decimal total) => total == 0 ? date.Date : date.Date.AddMilliseconds(Math.Round((double)(weightedDays / total) * 86400000, MidpointRounding.AwayFromZero)).Date;
 /// <summary>
 /// Only OverflowException is translated here. Other exceptions from validation or line pricing
 /// pass through as thrown.
 /// </summary>
 public static OrderAmounts Calculate(OrderDraft input)
 {
  try
  {
   return CalculateCore(input);
  }
  catch (OverflowException)
  {
   throw new ArgumentException("Sipariş hesabı sayısal sınırı aşıyor. Miktar, fiyat ve tutarları kontrol edin.");
  }
 }

 private static OrderAmounts CalculateCore(OrderDraft input)
 {
  // CurrencyRate must lie between 0.00000001 and 100000000 inclusive.
  OrderDocumentTypes.Get(input.Kind); if (input.Lines is null || input.Lines.Length > 99999 || input.CurrencyRate < .00000001m || input.CurrencyRate > 100000000) throw new ArgumentException("Sipariş 0–99.999 kalem içermeli ve döviz kuru desteklenen aralıkta olmalıdır.");
  if (input.Currency is not null) InvoiceCurrencyRules.Validate(input.Currency);
  // Discounts must have exactly six entries, each at most 100. WithholdingPay cannot exceed
  // WithholdingDenominator.
  var lines = input.Lines.Select(line => { if (line is null || line.MaterialId <= 0 || line.Unit is null || line.Unit.Length > 50 || line.UnitSequence is < 1 or > 4 || line.UnitFactor <= 0 || line.Quantity <= 0 || line.Price < 0 || line.Vat is < 0 or > 100 || line.Discounts?.Length != 6 || line.Discounts.Any(v => v > 100) || line.Description?.Length > 1000 || line.WithholdingPay < 0 || line.WithholdingDenominator < 0 || line.WithholdingPay > line.WithholdingDenominator) throw new ArgumentException("Kalem miktarı, birimi, fiyatı, KDV, altı iskonto veya tevkifat oranı geçersiz.");
    // Each line uses its own currency, then the draft's currency, and otherwise InvoiceCurrency(1,
    // 1). In "currency" price mode ForeignPrice must be present and non-negative.
    var lineCurrency = line.Currency ?? input.Currency ?? new InvoiceCurrency(1, 1); InvoiceCurrencyRules.Validate(lineCurrency); if (line.PriceMode is not ("local" or "currency") || line.PriceMode == "currency" && (line.ForeignPrice is null || line.ForeignPrice < 0)) throw new ArgumentException("Sipariş fiyat hesap modu geçersiz."); return ErpLineAmounts.Calculate(line, input.VatIncluded, lineCurrency, false); }).ToArray();
  // The last amount divides the total by Currency.Rate when a currency is set, otherwise by
  // CurrencyRate, rounding to 2 places away from zero. For example, a total of 100 at rate 3 gives
  // 33.33.
  var total = lines.Sum(l => l.Total); return new OrderAmounts(lines, lines.Sum(l => l.Gross), lines.Sum(l => l.Discount), lines.Sum(l => l.Net), lines.Sum(l => l.Tax), lines.Sum(l => l.Withholding), total, decimal.Round(total / (input.Currency?.Rate ?? input.CurrencyRate), 2, MidpointRounding.AwayFromZero));
 }
}
