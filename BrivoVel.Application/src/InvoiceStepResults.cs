
/*
 * Records and rules for settling invoices and checking their stock. The settlement input checks
 * its payment mode against the account and the document type, and the source visibility record
 * resolves a hidden flag from an order. Check builds stock issues from quantities. Describe then
 * rewrites each issue's message as a tab-separated row of cleaned text and formatted numbers.
 */
namespace BrivoVel.Application;

public sealed record InvoiceSettlementInput(string Mode = "open", int AccountId = 0)
{
    public void Validate(int type)
    {
        var method = Mode is "open" or "cash" or "card" or "pos";
        // "open" must come with AccountId 0, and every other mode needs a positive account, so
        // "cash" with 0 or "open" with 5 throws.
        if (!method || AccountId < 0 || (Mode == "open") != (AccountId == 0))
            throw new ArgumentException("Kapalı fatura ödeme türünü ve hesabını seçin.");
        // Card mode is accepted only for document types 1 and 4.
        if (Mode == "card" && type is not (1 or 4)) throw new ArgumentException("Şirket kredi kartı yalnız alım ve alınan hizmet faturalarında kullanılır.");
        if (Mode == "pos" && !InvoiceDocumentTypes.PosSale(type)) throw new ArgumentException("POS tahsilatı yalnız desteklenen satış belgelerinde kullanılır.");
    }
}

public sealed record InvoiceSourceVisibility(bool? Hidden)
{
    /// <summary>
    /// forceHidden wins. Otherwise the source value is used, and a null source stays null only in
    /// tri-state mode, else it becomes false.
    /// </summary>
    public static InvoiceSourceVisibility FromOrder(bool? source, bool triState, bool forceHidden = false) =>
        new(forceHidden ? true : source ?? (triState ? null : false));
}

public sealed record InvoiceStockIssue(bool Blocking, string Message);

public static class InvoiceStockRules
{
    public static InvoiceStockIssue Describe(InvoiceStockIssue issue, string code, string name,
        decimal available, decimal requested, decimal reserved, decimal safety)
    {
        static string Clean(string value) => value.Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
        static string Number(decimal value) => value.ToString("N2", System.Globalization.CultureInfo.GetCultureInfo("tr-TR"));
        // The limit is picked by matching Check's message text, so the message must be unchanged
        // from Check's output when passed in.
        var limit = issue.Message == "Güvenli stok seviyesi" ? safety
            : issue.Message == "Rezerve stok seviyesi" ? reserved
            : decimal.Zero;
        return issue with
        {
            Message = string.Join('\t',
            Clean(code), Clean(name), Number(available), Number(requested),
            Number(Math.Max(decimal.Zero, requested + limit - available)),
            issue.Message +
                (issue.Blocking ? " kilidi: işlem durduruldu" : ": uyarı verildi"),
            Number(reserved), Number(safety))
        };
    }

    public static IReadOnlyList<InvoiceStockIssue> Check(decimal available, decimal requested,
        decimal reserved, int negativeBehavior, int safetyBehavior, decimal safety)
    {
        if (requested < 0 || negativeBehavior is < 0 or > 2 || safetyBehavior is < 0 or > 2)
            throw new ArgumentException("Ambar stok kontrol parametresi geçersiz.");
        var issues = new List<InvoiceStockIssue>();
        if (available < requested && negativeBehavior > 0)
            issues.Add(new(negativeBehavior == 2, "Negatif stok seviyesi"));
        if (available - safety < requested && safetyBehavior > 0)
            issues.Add(new(safetyBehavior == 2, "Güvenli stok seviyesi"));
        // The reserved-stock issue is never blocking, whatever the behavior settings.
        if (reserved > 0 && available - reserved < requested)
            issues.Add(new(false, "Rezerve stok seviyesi"));
        return issues;
    }
}

public sealed record InvoiceTaxFilter(DateOnly From, DateOnly To, string Mode = "deductible",
    bool ExcludeReturns = true, string? Sort = null, bool Descending = false,
    string? Search = null, string? Filters = null);
