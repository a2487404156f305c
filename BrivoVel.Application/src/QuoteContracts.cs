/*
 * Checks quote-contract input before it is used and computes line and header amounts. Line amounts
 * come from a one-line sales order run through OrderCalculations, with currency figures added on
 * top. Header folds newly added line grosses into an existing header total.
 */
namespace BrivoVel.Application;

public sealed record QuoteContractAmounts(
    decimal Gross, decimal Discount, decimal Net, decimal Tax,
    decimal Withholding, decimal Total, decimal UnitPrice,
    decimal CurrencyPrice, decimal CurrencyTotal);

public static class QuoteContractRules
{
    public const string Program = "2-2-4";
    /// <summary>
    /// Throws CardRuleException at the first failing group, and checks the currency last. Setting
    /// saving adds three rules: a request id, a number and at least one line. A stored quote (Id
    /// &gt; 0) also needs a Version and manual numbering.
    /// </summary>
    public static void Validate(QuoteContractInput input, bool saving)
    {
        if (input.Id < 0 || input.Id > 0 && string.IsNullOrEmpty(input.Version) || string.IsNullOrEmpty(input.Scope)
            || input.CustomerId <= 0 || input.Date.Year is < 1900 or >= 9999
            || string.IsNullOrEmpty(input.Department) || input.WarehouseId <= 0 || input.SalespersonId < 0)
            throw new CardRuleException("Teklif için cari, tarih, bölüm ve ambar seçin.");
        if (saving && (input.RequestId == Guid.Empty || string.IsNullOrEmpty(input.Number)))
            throw new CardRuleException("Teklif numarası ve kayıt isteği gereklidir.");
        if (input.NumberingMode is not ("manual" or "standard" or "dynamic")
            || input.Id > 0 && input.NumberingMode != "manual"
            || input.NumberingMode != "manual" && input.NumberTemplateId <= 0)
            throw new CardRuleException("Teklif numara şablonu geçersiz.");
        // A null Lines array always fails, but an empty one passes when saving is false.
        if (input.Lines is null || input.Lines.Length > 99999 || (saving && input.Lines.Length == 0))
            throw new CardRuleException("Teklife en az bir sözleşme kalemi ekleyin; tek istekte en fazla 99.999 kalem desteklenir.");
        foreach (var line in input.Lines)
            if (line is null || line.DetailId <= 0 || string.IsNullOrEmpty(line.SourceVersion)
                || line.MaterialVersion is not { Length: 64 } || line.UnitSequence is < 1 or > 4
                || line.Quantity <= 0 || line.ProjectId < 0 || line.Description is null or { Length: > 1000 })
                throw new CardRuleException("Teklif kalemi, miktarı veya güncel malzeme/sözleşme bilgisi geçersiz.");
        if (input.Description is null || input.PrivateDescription is null || input.DocumentNumber is null
            || input.SpecialCode is null || input.AuthorizationCode is null)
            throw new CardRuleException("Teklif alanları geçersiz.");
        InvoiceCurrencyRules.Validate(input.Currency);
    }
    /// <summary>
    /// Rounds to cents with halves going away from zero, so 2.345 becomes 2.35 and -2.345 becomes
    /// -2.35.
    /// </summary>
    public static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Swaps the rounded gross of the existing rows for the rounded sum that includes the added
    /// rows. With header 100, existing rows 10.004 and 10.004 (20.01) and an added row of 5.003
    /// (25.01), the result is 105.00.
    /// </summary>
    public static decimal Header(decimal existingHeader, IEnumerable<decimal> existingRows, IEnumerable<decimal> addedRows)
    {
        var oldGross = existingRows.Sum();
        return Money(oldGross + addedRows.Sum()) + existingHeader - Money(oldGross);
    }
    public static QuoteContractAmounts Calculate(int material, InvoiceUnit unit, decimal quantity, decimal price, decimal vat,
        InvoiceCurrency currency, decimal pay, decimal denominator)
    {
        InvoiceCurrencyRules.Validate(currency);
        // Passes six zero discounts and an empty string, then takes the single computed line.
        var line = OrderCalculations.Calculate(new OrderDraft("sales", [new(material, unit.Name, unit.Sequence, unit.Factor, quantity,
            price, vat, new decimal[6], "", pay, denominator)], false)).Lines[0];
        // When the line total is zero, both currency amounts are 0. Otherwise UnitPrice and Total
        // are divided by currency.Rate in double precision and converted back to decimal.
        return new(line.Gross, line.Discount, line.Net, line.Tax, line.Withholding, line.Total, line.UnitPrice,
            line.Total == 0 ? 0 : (decimal)((double)line.UnitPrice / (double)currency.Rate),
            line.Total == 0 ? 0 : (decimal)((double)line.Total / (double)currency.Rate));
    }
}
