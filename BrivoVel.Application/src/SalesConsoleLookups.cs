/*
 * Immutable record types carrying a sales console result: rows of totals for each grouping, plus
 * one summary of overall figures.
 */
namespace BrivoVel.Application;

/// <summary>
/// Code defaults to an empty string, so callers can omit it.
/// </summary>
public sealed record SalesConsoleRow(string Key, string Name, decimal Net, decimal Gross, decimal Pending, int Points, int Products, decimal ReportingNet, string Code = "");

/// <summary>
/// The four consignment and selected amounts default to zero when omitted.
/// </summary>
public sealed record SalesConsoleSummary(decimal Net, decimal Gross, decimal ServiceNet, decimal Combined, int Points, int Products, decimal ReportingMaterial, decimal ReportingService, decimal ConsignmentNet = 0m, decimal ConsignmentGross = 0m, decimal SelectedNet = 0m, decimal SelectedGross = 0m);

/// <summary>
/// Record equality compares these arrays by reference, not by their contents.
/// </summary>
public sealed record SalesConsoleResult(
    SalesConsoleRow[] Groups,
    SalesConsoleRow[] Salespeople,
    SalesConsoleRow[] Regions,
    SalesConsoleRow[] Sectors,
    SalesConsoleRow[] Materials,
    SalesConsoleRow[] Customers,
    SalesConsoleSummary Summary,
    SalesConsoleRow[] Consignments);
