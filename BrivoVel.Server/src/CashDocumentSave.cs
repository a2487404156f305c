/*
 * Holds the fields of a cash document being saved and builds the receipt returned after the save.
 * The receipt carries the given id, the number (trimmed except for type 1 entries not made by
 * quick entry), an accounting prompt flag and a user:company scope string.
 */
namespace BrivoVel.Server;

internal sealed record CashDocumentSave
{
    public int Id { get; init; }
    public int CashId { get; init; }
    /// <summary>
    /// Defaults to 90, a type for which Create never raises the accounting prompt.
    /// </summary>
    public int Type { get; init; } = 90;
    public string Version { get; init; } = "";
    public string Scope { get; init; } = "";
    public string Number { get; init; } = "";
    public DateTime Date { get; init; }
    public DateTime DueDate { get; init; }
    public string Department { get; init; } = "";
    public decimal Amount { get; init; }
    public decimal Debit { get; init; }
    public decimal Credit { get; init; }
    public decimal Rate { get; init; } = 1;
    public int CurrencyId { get; init; }
    public int CustomerId { get; init; }
    public int BankId { get; init; }
    public int CreditCardId { get; init; }
    public int ChequeId { get; init; }
    public int CounterCashId { get; init; }
    public decimal CounterRate { get; init; } = 1;
    public int ProjectId { get; init; }
    public int SalespersonId { get; init; }
    public int AccountingId { get; init; }
    public string Description { get; init; } = "";
    public string ExtraDescription { get; init; } = "";
    public string PrivateDescription { get; init; } = "";
    public string SpecialCode { get; init; } = "";
    public string DocumentNumber { get; init; } = "";
    /// <summary>
    /// Nullable; Create treats only true as hidden, so null acts like false for the prompt.
    /// </summary>
    public bool? Hidden { get; init; } = false;
    public short Status { get; init; }
    public bool PayCardInstallments { get; init; }
    public string NumberMode { get; init; } = "manual";
    public int NumberTemplateId { get; init; }
    public bool QuickEntry { get; init; }
    public string CashLimitApproval { get; init; } = "";
}

internal sealed record CashSaveReceipt(
    int id,
    string number,
    bool accountingPrompt,
    string accountingScope)
{
    internal static CashSaveReceipt Create(
        int id,
        CashDocumentSave input,
        CashWriteContext context)
    {
        var cashId = id;
        // Example: " 12 " with Type 1 and QuickEntry false stays " 12 "; with QuickEntry true it
        // becomes "12".
        var cashNumber = input.Type == 1 && !input.QuickEntry ? input.Number : input.Number.Trim();
        // The prompt needs the context flag, a type other than 90, status 0 and a document not
        // hidden.
        var accountingPrompt = context.AccountingPrompt && input.Type != 90 && input.Status == 0 && input.Hidden != true;
        // Example: user 5 in company 3 gives scope "5:3".
        return new CashSaveReceipt(cashId, cashNumber, accountingPrompt, $"{context.UserId}:{context.CompanyId}");
    }
}
