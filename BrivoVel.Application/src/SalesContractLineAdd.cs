/*
 * Immutable request record with nullable Rate and Currency and confirmation flags defaulting to
 * false.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// Numeric members, nullable ones included, also accept quoted JSON numbers like "2.5".
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record SalesContractLineAdd(int Id, string Version, string Scope, int Material, decimal Amount, decimal? Rate, int? Currency, bool Reserve, bool ConfirmReserved = false, bool ConfirmSold = false, bool ConfirmFree = false, string Origin = "list", int Parent = 0, string Lease = null);
