/*
 * Immutable record for one edit to a sales contract line, with typed numbers and confirmation
 * flags that default to false.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// Lets System.Text.Json read numbers sent as JSON strings, such as "12.5" into Quantity.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record SalesContractLineEdit(
    int Id
    , string Version
    , string Scope
    , int Child
    , string ChildVersion
    , int Material
    , decimal Quantity
    , decimal UnitPrice
    , decimal? Rate
    , int? Currency
    , bool Reserve
    , bool ConfirmReserved = false
    , bool ConfirmSold = false
    , bool ConfirmFree = false
    , string Origin = "list"
    , int Parent = 0
    , string Lease = null
);
