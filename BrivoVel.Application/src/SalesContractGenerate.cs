/*
 * Immutable request record holding a start time, amount and count.
 */
using System;
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

/// <summary>
/// JSON strings such as "3" deserialize into Id, Amount, Count and Parent.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record SalesContractGenerate(int Id, string Version, string Scope, DateTime Start, decimal Amount, int Count, string Origin = "list", int Parent = 0, string Lease = null);
