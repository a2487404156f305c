/*
 * Immutable records describing a target customer and a command with optional JSON values.
 */
using System.Collections.Generic;

namespace BrivoVel.Server
{
    internal sealed record OnlineTarget(int CustomerId, int ContactId = 0, string? Email = null, string? Phone = null, string? Code = null);

    /// <summary>
    /// Values defaults to null; both confirmation flags default to false.
    /// </summary>
    internal sealed record OnlineCommand(int Id, string Scope, string Version, string Action, Dictionary<string, System.Text.Json.JsonElement>? Values = null, bool ConfirmEmpty = false, bool ConfirmUncertain = false);
}
