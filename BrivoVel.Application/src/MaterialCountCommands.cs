/*
 * Defines positional records for material counting: a count line, an edit holding header fields
 * and an array of lines, a command carrying scope and version with two flags, and a mobile
 * reading.
 */
namespace BrivoVel.Application;

/// <summary>
/// Quantity is nullable but Stock is not; the last four parameters have defaults, so a line can be
/// built from the first four alone.
/// </summary>
public sealed record MaterialCountLine(
    int MaterialId,
    int UnitSequence,
    decimal? Quantity,
    decimal Stock,
    string Barcode = "",
    string Counter = "",
    DateTime? CountedAt = null,
    int RecordId = 0);

public sealed record MaterialCountEdit(
    int Id,
    string Scope,
    string Version,
    string Number,
    DateTime Date,
    string Department,
    int WarehouseId,
    string DocumentNumber,
    string SpecialCode,
    string Description,
    bool OnlyCounted,
    MaterialCountLine[] Lines,
    string NumberMode = "manual",
    int NumberTemplateId = 0);

public sealed record MaterialCountCommand(
    string Scope,
    string Version,
    bool Confirmed = false,
    bool DeleteLinked = false);

public sealed record MaterialCountMobile(
    int MaterialId,
    string Barcode,
    decimal Quantity,
    bool ExcludeMixed = true);
