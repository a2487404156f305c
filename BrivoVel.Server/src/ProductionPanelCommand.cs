/*
 * Declares immutable positional records that carry production panel input: a general command, a
 * stage completion, measurements tied to an order, stage, serial and record, and a serial quality
 * write.
 */
namespace BrivoVel.Server;

/// <summary>
/// Only the first six values are required; the rest default to zero, null, empty or false. Because
/// Personnel is an array, record equality compares it by reference.
/// </summary>
internal sealed record ProductionPanelCommand(
    string Scope,
    int Order,
    int Stage,
    int Serial,
    string Version,
    string Action,
    int Machine = 0,
    int[]? Personnel = null,
    int StopReason = 0,
    string Note = "",
    bool ReportBreakdown = false,
    bool Confirmed = false,
    int Record = 0,
    string Number = "",
    decimal Quantity = 0,
    string? RecordVersion = null);

internal sealed record ProductionPanelCompletion(
    int Order,
    int Stage,
    int Serial,
    string Version,
    bool AdditionalConfirmed = false);

internal sealed record ProductionPanelMeasurement(
    string Scope,
    string Version,
    int Order,
    int Stage,
    int Serial,
    int Record,
    ProductionSerialMeasurement[] Values,
    string Note);

/// <summary>
/// Unlike ProductionPanelMeasurement, this carries no order, stage, serial or record, only scope,
/// version, values and note.
/// </summary>
internal sealed record ProductionSerialQualityWrite(
    string Scope,
    string Version,
    ProductionSerialMeasurement[] Values,
    string Note);
