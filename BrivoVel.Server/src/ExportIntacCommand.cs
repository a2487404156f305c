/*
 * Immutable export command parameters; when deserialized from JSON, Rate accepts a number or a
 * quoted numeric string.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Server;

internal sealed record ExportIntacCommand(
    string Scope,
    string Version,
    DateTime Date,
    [property: JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)] decimal Rate,
    string GcbNo,
    DateTime? GcbDate,
    bool ConfirmRevalue)
{
}
