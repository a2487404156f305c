/*
 * Validates optional invoice-line fields and decides which saved invoice lines are removed when an
 * invoice is saved again. InvoiceLineExtraRules checks the extra fields for ranges, lengths and a
 * consistent withholding triple. InvoiceLineRemovalRules compares the stored line ids with the
 * submitted ones and requires the caller's deletion list to name exactly the lines that dropped
 * out.
 */
namespace BrivoVel.Application;

public sealed record InvoiceLineExtra(
    int ProjectId = 0,
    int JobId = 0,
    int BudgetId = 0,
    string WithholdingCode = "",
    decimal WithholdingPay = 0m,
    decimal WithholdingDenominator = 0m,
    string DetailDescription = "",
    string Description2 = "",
    string Description3 = "",
    string Description4 = "",
    string Description5 = "",
    string CustomerMaterialCode = "",
    string GtipCode = "",
    string PackageType = "",
    int CostCenterId = 0,
    IReadOnlyDictionary<string, decimal?>? Measurements = null,
    bool CalculateFromMeasurements = false,
    string? VatExemptionCode = null,
    bool ExcludeFromDocumentTotals = false,
    bool ReportOutsideDocument = false);

public static class InvoiceLineExtraRules
{
    public static void Validate(InvoiceLineExtra? extra)
    {
        if (extra is null) return;
        // Negative ids or amounts, a pay above its denominator, null strings and over-long text
        // all fail here, before the withholding pairing is checked.
        if (extra.CostCenterId < 0 || extra.ProjectId < 0 || extra.JobId < 0 || extra.BudgetId < 0 ||
            extra.WithholdingPay < 0 || extra.WithholdingDenominator < 0 ||
            extra.WithholdingPay > extra.WithholdingDenominator ||
            extra.WithholdingCode is null || extra.WithholdingCode.Length > 50 ||
            new[] {
                extra.Description2, extra.Description3, extra.Description4, extra.Description5,
                extra.CustomerMaterialCode, extra.GtipCode, extra.PackageType
            }.Any(x => x is null || x.Length > 1000) ||
            extra.DetailDescription is null || extra.DetailDescription.Length > 4000 ||
            extra.VatExemptionCode is { Length: > 20 })
            throw new ArgumentException("Satır ek alanları geçersiz.");
        // With no code, pay and denominator must both be 0. With a code, both must be positive.
        // Code set with pay 2 and denominator 10 passes, but pay 0 fails.
        if (string.IsNullOrEmpty(extra.WithholdingCode)
            ? extra.WithholdingPay != 0 || extra.WithholdingDenominator != 0
            : extra.WithholdingPay <= 0 || extra.WithholdingDenominator <= 0)
            throw new ArgumentException("Tevkifat kodu, pay ve paydası birlikte seçilmelidir.");
    }
}

public static class InvoiceLineRemovalRules
{
    /// <summary>
    /// Returns the sorted ids of stored lines that were not resubmitted, or throws a 409 rule
    /// error.
    /// </summary>
    public static int[] Resolve(System.Collections.Generic.IEnumerable<int> oldIds, System.Collections.Generic.IEnumerable<int> submittedIds, int[]? requested)
    {
        var old = oldIds.ToHashSet();
        // Ids of zero or below are new lines and take no part in matching.
        var submitted = submittedIds.Where(id => id > 0).ToArray();
        requested ??= [];
        if (requested.Length > 99999 || requested.Any(id => id <= 0) ||
            requested.Distinct().Count() != requested.Length ||
            submitted.Distinct().Count() != submitted.Length ||
            submitted.Any(id => !old.Contains(id)))
            throw new CardRuleException("Fatura kalem kimlikleri veya silme listesi geçersiz.", 409, null);
        // Example: old {1,2,3}, submitted [2,0] and requested [3,1] give [1,3], which matches the
        // request, so it is returned; requested [3] would throw.
        var resolved = old.Except(submitted).OrderBy(id => id).ToArray();
        if (!resolved.ToHashSet().SetEquals(requested))
            throw new CardRuleException("Kayıtlı kalem eksik. Satır sil komutunu kullanıp faturayı yeniden kaydedin.", 409, null);
        return resolved;
    }
}
