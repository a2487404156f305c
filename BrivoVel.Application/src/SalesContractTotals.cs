using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// One adjustment row on a contract spreadsheet.
/// </summary>
/// <param name="Id">The spreadsheet row key.</param>
/// <param name="Version">The caller's contract revision.</param>
/// <param name="Amount">The amount.</param>
/// <param name="Description">The description.</param>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record SalesContractOtherValue(int Id, string Version, decimal Amount, string? Description);

/// <summary>
/// The summary totals of a contract.
/// </summary>
public sealed record SalesContractTotals(
    decimal Materials,
    decimal Installments,
    decimal Interim,
    decimal Other,
    decimal RealizedAdvance,
    decimal Difference,
    decimal Total,
    decimal ForeignTotal,
    string? Currency);
