/*
 * An immutable JSON-bound record of account codes and two rates; numeric fields also accept quoted
 * strings.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record ReflectionDefinition(int Id, int Turu, string GiderBaslangicKodu, string GiderBitisKodu, string YansitmaHesapKodu1, string YansitmaHesapKodu2, decimal Oran1, decimal Oran2, int GroupType = 0)
{
    /// <summary>
    /// Alias of Turu.
    /// </summary>
    public int Type => Turu;
}
