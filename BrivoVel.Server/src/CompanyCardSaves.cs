/*
 * Two immutable records model card save payloads read from JSON, in which numeric fields may
 * arrive as quoted strings.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Server;

/// <summary>
/// Id and Amount also accept quoted numbers, so "12.50" reads as 12.50m.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CompanyCardFinalizedSave(
    int Id,
    string Scope,
    string Version,
    DateTime DueDate,
    decimal Amount,
    DateTime FinalizedAt);

/// <summary>
/// Rate, amounts, ids, Count and DeferredMonths all read from strings such as "3".
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
internal sealed record CompanyCardVoucherSave(
    int Id,
    string Scope,
    string Version,
    string Mode,
    string? Number,
    string? NumberMode,
    int NumberTemplateId,
    DateTime Date,
    string? Department,
    int CardId,
    int CustomerId,
    int ProjectId,
    int AccountingId,
    int CurrencyId,
    decimal Rate,
    decimal ForeignAmount,
    decimal Amount,
    int Count,
    int DeferredMonths,
    bool? Hidden,
    string? Description);
