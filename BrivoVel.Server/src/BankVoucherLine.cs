using System.Text.Json.Serialization;

namespace BrivoVel.Server;

/// <summary>سطر واحد في سند الصرف أو القبض المالي المتحد.</summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record BankVoucherLine(
    int Id,
    int BankId,
    int CustomerId,
    int CounterBankId,

    int CurrencyId,
    decimal Rate,
    decimal ForeignAmount,
    decimal Amount,
    decimal Debit,
    decimal Credit,
    decimal Commission,

    int CounterCurrencyId,
    decimal CounterRate,
    decimal CounterForeignAmount,

    int ProjectId,
    int SalespersonId,
    DateTime? Date,
    string Description,
    string CustomerAccount,
    string CustomerIban,

    int AccountingAccountId = 0,
    int DbsRecordId = 0,
    int LoanId = 0,
    int CardId = 0,
    int LoanPlanId = 0,
    bool AutoAllocate = true,

    bool CreateExpenseInvoice = false,

    int PosMovementId = 0,
    int ExpenseWarehouseId = 0,
    int ExpenseCostCenterId = 0);
