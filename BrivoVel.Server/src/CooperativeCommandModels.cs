/*
 * Immutable records hold receipt lines, record commands and batch requests, compare by value, and
 * give optional members defaults of zero, empty strings, false or null.
 */
namespace BrivoVel.Server;

internal sealed record CooperativeReceiptLine(
    int Id,
    int Kind,
    string Code,
    DateTime Date,
    string Number,
    decimal Amount,
    int PaymentType = 0,
    string Description = "",
    string DocumentNumber = "",
    string Debtor = "",
    DateTime? Due = null,
    string Place = "",
    int SicilId = 0,
    string? Version = null);

internal sealed record CooperativeSelectedRecord(int Id, string Version);

/// <summary>
/// Selection defaults to null rather than an empty array, so code reading it must check for null.
/// </summary>
internal sealed record CooperativeCommand(
    string Action,
    int Id,
    string Version,
    string Scope,
    int TargetId = 0,
    CooperativeSelectedRecord[]? Selection = null);

internal sealed record CooperativeBatch(
    string Scope,
    CooperativeFilter Filter,
    CooperativePeriod[] Periods,
    int PaymentType = 0,
    string? Version = null,
    bool ReplaceRate = false,
    decimal Rate = 0);
