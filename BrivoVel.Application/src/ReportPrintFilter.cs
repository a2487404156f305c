/*
 * Carries the parameters of one print or report request as an immutable positional record, so only
 * Module and Type are required and every other setting falls back to a default. Nested filter
 * records, including ones from the PreAccounting namespace, bundle the options for specific report
 * families.
 */
using BrivoVel.Application.PreAccounting;

namespace BrivoVel.Application
{
    /// <summary>
    /// Non-null defaults are Copies = 1, Visibility = "all" and RiskIncludeDispatch = true; the
    /// arrays, strings and nested filters default to null. Minimum and WorkOrderQuantity also
    /// accept quoted JSON numbers such as "12.5". Record equality compares the array properties by
    /// reference, so two filters holding equal but separate arrays are unequal.
    /// </summary>
    public sealed record ReportPrintFilter(
        int Module, int Type, int LayoutId = 0, bool Erp = false, string? Version = null,
        int Copies = 1, DateOnly? From = null, DateOnly? To = null,
        int[]? CashIds = null, int DocumentId = 0, int CustomerId = 0,
        string Visibility = "all", string[]? Departments = null,
        int[]? ProjectIds = null, int[]? MaterialIds = null,
        bool PendingOnly = false, int Year = 0, int Month = 0,
        [property: System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
        decimal Minimum = 0m,
        string? RiskToken = null, string? RiskNoFrom = null, string? RiskNoTo = null,
        bool RiskIncludeDispatch = true, bool RiskUnboundedFrom = false,
        bool RiskUnboundedTo = false, int RiskDetailId = 0, bool RiskLive = false,
        int RiskOrderId = 0, string? InvoiceKind = null, int[]? InvoiceIds = null,
        CustomerOpenAccountsFilter? OpenAccounts = null,
        BalanceRequest? Balance = null, string? PersonnelProgram = null,
        int[]? FixedAssetCustodyIds = null, int[]? ChequeIds = null,
        FinanceStatusFilter? FinanceStatus = null, int[]? BudgetMovementIds = null,
        MaterialStockMenuFilter? MaterialStock = null,
        string[]? MaterialReportRows = null,
        string? MaterialReportVersion = null,
        string[]? SicilGroups = null,
        string? RetailLabelProgram = null,
        SlaughterReportFilter? Slaughter = null,
        string? RestaurantPrinter = null,
        string? ProductionKind = null,
        InvoiceListingFilter? InvoiceReport = null,
        AccountingTransferFilter? AccountingTransfer = null,
        int[]? AccountingTransferRows = null,
        string? AccountingTransferVersion = null,
        [property: System.Text.Json.Serialization.JsonNumberHandling(System.Text.Json.Serialization.JsonNumberHandling.AllowReadingFromString)]
        decimal? WorkOrderQuantity = null,
        string? WeighbridgeMode = null);
}
