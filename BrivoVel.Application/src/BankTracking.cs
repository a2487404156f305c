/*
 * Immutable records that describe a bank tracking mode and the fields it lists.
 */
namespace BrivoVel.Application;

public sealed record BankTrackingField(
    string Key,
    string Title,
    string Kind = "text",
    string? Lookup = null,
    bool Required = false);

/// <summary>
/// Because Fields is a params array, callers can list the fields inline after Title.
/// </summary>
public sealed record BankTrackingMode(
    string Key,
    string Program,
    string Table,
    string Id,
    string Form,
    string Title,
    params BankTrackingField[] Fields);
