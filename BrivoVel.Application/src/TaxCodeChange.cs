/*
 * Immutable tax code row; omitted amounts default to zero, and omitted accounts and flags to null.
 */
using System.Text.Json.Serialization;


namespace BrivoVel.Application;

/// <summary>
/// Lets Id, First and Second be read from quoted JSON numbers such as "18".
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record TaxCodeChange(int Id, string Kodu, string Adi, decimal First = 0, decimal Second = 0, string? Account = null, string? PayableAccount = null, bool? Stopaj = default, bool? TamIstisna = default, bool? IhracKayitli = default, bool? OzelMatrah = default);
