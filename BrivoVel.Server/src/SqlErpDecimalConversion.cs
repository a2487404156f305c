/*
 * Rounds decimal values to the scale of their ERP columns, found by name in a schema list of
 * name/type/scale dictionaries.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

static class SqlErpDecimalConversion
{
    /// <summary>Decimal ve numeric ERP sütunlarına yazılan tutarlar sütunun ölçeğine yuvarlanır.</summary>
    internal static decimal Column(IReadOnlyList<Dictionary<string, object?>> schema, string name, decimal value)
    {
        // An unknown column name fails with a 409 CardRuleException; a duplicated name makes
        // SingleOrDefault throw.
        var column = schema.SingleOrDefault(c => Convert.ToString(c["name"]) == name) ?? throw new CardRuleException("ERP alanı bulunamadı: " + name, 409);
        var type = Convert.ToString(column["type"]); if (type != "decimal" && type != "numeric") return value;
        // Scale is capped at 28, the most decimal allows; e.g. 2.345 at scale 2 becomes 2.35 under
        // AwayFromZero.
        return decimal.Round(value, Math.Min(28, Convert.ToInt32(column["scale"])), MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Only decimal values are rounded, and each decimal key must exist in the schema; other values
    /// pass through unchanged.
    /// </summary>
    internal static Dictionary<string, object?> Generated(IReadOnlyList<Dictionary<string, object?>> schema, Dictionary<string, object?> values) => values.ToDictionary(p => p.Key, p => p.Value is decimal d ? (object?)Column(schema, p.Key, d) : p.Value);
}
