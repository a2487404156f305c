/*
 * Holds one row of order import data as an immutable record.
 */
namespace BrivoVel.Application;

/// <summary>
/// Record equality compares the Discounts array by reference, not by its contents.
/// </summary>
public sealed record OrderImportRow(
    int Row,
    string Key,
    string Order,
    string Branch,
    string SourceDate,
    string Code,
    decimal Quantity,
    decimal Price,
    decimal[] Discounts,
    string Unit = "",
    decimal Delivered = 0m,
    string Name = "",
    string Sequence = "",
    string OriginalOrder = "");
