using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// A planned value row on one of the contract line tables.
/// </summary>
/// <param name="Id">The row key.</param>
/// <param name="Version">The caller's contract revision.</param>
/// <param name="DueDate">The due date.</param>
/// <param name="Amount">The amount.</param>
/// <param name="Type">The row type.</param>
/// <param name="Currency">The numeric code of the contract currency.</param>
/// <param name="Description">The note.</param>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record SalesContractPlanValue(
    int Id,
    string Version,
    DateTime DueDate,
    decimal Amount,
    string? Type,
    int? Currency,
    string? Description);
