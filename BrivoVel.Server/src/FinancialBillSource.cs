namespace BrivoVel.Server;

/// <summary>IncomeStatementFilter.Connection: 0 reads the documents and receipts, 1 the general ledger (accounting transfer).</summary>
internal static class FinancialBillSource
{
    internal const int Receipt = 0;
    internal const int Transfer = 1;
}
