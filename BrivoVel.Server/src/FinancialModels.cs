/*
 * Result of a financial save, plus the customer id and name pairs it lists.
 */
namespace BrivoVel.Server;

internal sealed record FinancialSaveReceipt(int id, string number, bool accountingPrompt, string accountingScope,
    IReadOnlyList<FinancialClosingCustomer> closingCustomers);

internal sealed record FinancialClosingCustomer(int id, string name);
