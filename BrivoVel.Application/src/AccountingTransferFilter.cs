/*
 * Holds an accounting report's mode, date range, code bounds and optional selections, which
 * AccountingTransferRules.Validate checks and AccountingTransferPrint matches against a print
 * request.
 */
namespace BrivoVel.Application;

/// <summary>
/// The defaults pass validation: Currency 1 meets its lower bound, empty code strings are non-null,
/// and null arrays are skipped.
/// </summary>
public sealed record AccountingTransferFilter(string Mode, DateTime From, DateTime To, string CodeFrom = "", string CodeTo = "", string Excluded = "", int Hidden = 0, int Level = 0, bool ExcludeClosing = true, bool HideInactive = true, bool Foreign = false, int ProjectId = 0, int Currency = 1, int[]? Projects = null, int[]? CostCenters = null, int[]? VoucherTypes = null, int BalanceStatus = 0, bool Indent = true, string[]? Warehouses = null, string[]? Categories = null, int CostMethod = 0, int MaterialStatus = 0, bool GeneralBalance = false);
