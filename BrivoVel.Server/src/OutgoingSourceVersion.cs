/*
 * Computes a content fingerprint of a string-keyed dictionary and returns it as an uppercase hex
 * SHA-256 string. The dictionary is serialized to a JSON element and rewritten with object
 * properties sorted ordinally at every depth, and each top-level array is sorted by the canonical
 * text of its elements. Compute handles the top level, Canonical renders one array element to a
 * string for sorting, and Write recurses through nested values.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BrivoVel.Server;

// Properties are ordered by name and each top-level array is ordered
// canonically before the result is hashed.
internal static class OutgoingSourceVersion
{
    internal static string Compute(IReadOnlyDictionary<string, object> source)
    {
        var discovery = JsonSerializer.SerializeToElement(source);
        using var memory = new MemoryStream();
        // The writer is disposed at the end of this block so its buffered output is flushed before
        // memory.ToArray reads the bytes to hash.
        using (var writer = new Utf8JsonWriter(memory))
        {
            writer.WriteStartObject();
            foreach (var property in discovery.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                if (property.Value.ValueKind == JsonValueKind.Array)
                {
                    // Elements are compared by their canonical text with ordinal comparison, so
                    // [2,10] becomes [10,2] because "1" sorts before "2". Duplicates are kept, and
                    // only arrays at this top level are reordered, since Write leaves nested
                    // arrays in their original order.
                    var values = property.Value.EnumerateArray().Select(Canonical).OrderBy(v => v, StringComparer.Ordinal);
                    writer.WriteStartArray();
                    foreach (var json in values) writer.WriteRawValue(json, skipInputValidation: false);
                    writer.WriteEndArray();
                }
                else Write(writer, property.Value);
            }
            writer.WriteEndObject();
        }
        return Convert.ToHexString(SHA256.HashData(memory.ToArray()));
    }

    private static string Canonical(JsonElement value)
    {
        using var memory = new MemoryStream();
        using (var writer = new Utf8JsonWriter(memory)) Write(writer, value);
        return Encoding.UTF8.GetString(memory.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var property in value.EnumerateObject().OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                Write(writer, property.Value);
            }
            writer.WriteEndObject();
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in value.EnumerateArray()) Write(writer, item);
            writer.WriteEndArray();
        }
        else value.WriteTo(writer);
    }
}
