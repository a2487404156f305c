/*
 * Converts raw record rows, keyed by column name, into the shapes used elsewhere: grid rows,
 * invariant-text maps, version strings and typed objects.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace BrivoVel.Application
{
    public static class CardRecordValues
    {
        public static Dictionary<string, object> GridRow(IReadOnlyDictionary<string, object> row, string identity = "Id")
        {
            var copy = row.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            // Adds a lowercase "id" alias holding the identity column's value; the indexer throws
            // if that column is absent.
            copy["id"] = row[identity];
            return copy;
        }

        public static Dictionary<string, string> Text(IReadOnlyDictionary<string, object> row) => row.ToDictionary(p => p.Key, p => p.Value switch { null => null!, bool b => b ? "true" : "false", DateTime dt => dt.ToString("O", CultureInfo.InvariantCulture), byte[] bytes => Convert.ToBase64String(bytes), _ => Convert.ToString(p.Value, CultureInfo.InvariantCulture)! });
        /// <summary>
        /// The version is computed from the Text form, so values reach
        /// CustomerCardRules.Fingerprint as culture-invariant strings.
        /// </summary>
        public static string Version(IReadOnlyDictionary<string, object> row) => CustomerCardRules.Fingerprint(Text(row));
        public static T Materialize<T>(IReadOnlyDictionary<string, object> row) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(row))!;
    }
}
