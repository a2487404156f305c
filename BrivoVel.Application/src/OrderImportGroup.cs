/*
 * Immutable records for imported orders, where each group bundles the priced lines of one document
 * number.
 */
namespace BrivoVel.Application;

/// <summary>
/// Record equality compares the Discounts array by reference, and Amounts stays null unless
/// supplied.
/// </summary>
public sealed record OrderImportLine(
    OrderImportRow Source,
    int MaterialId,
    string Code,
    string Name,
    string Unit,
    decimal Vat,
    string Category,
    string Payment,
    decimal Price,
    decimal[] Discounts,
    string Version,
    string Status,
    string BranchName = "",
    decimal ComparisonPrice = 0m,
    ImportAmounts Amounts = null);

/// <summary>
/// Part is 1 unless given.
/// </summary>
public sealed record OrderImportGroup(
    string DocumentNumber,
    string Description,
    string Branch,
    OrderImportLine[] Lines,
    int Part = 1);
