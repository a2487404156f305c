/*
 * Holds one stock movement for a lot, with incoming and outgoing quantities.
 */
using System;
using System.Text.Json.Serialization;

namespace BrivoVel.Application
{
    /// <summary>
    /// Lets System.Text.Json read numbers from JSON strings, so "12.5" fills Incoming as 12.5.
    /// </summary>
    [JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
    public sealed record LotMovementSave(
        int Id,
        int LotId,
        string Version,
        string Scope,
        DateTime Date,
        decimal Incoming,
        decimal Outgoing,
        string Description,
        string Action = "save",
        bool Confirmed = false);
}
