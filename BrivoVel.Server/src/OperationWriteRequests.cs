/*
 * Immutable records carry write requests: serial rows batched under a scope, version and mode,
 * field writes keyed by name with raw JSON values, and machine commands naming an action.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoVel.Server;

/// <summary>
/// Only the first eight fields are required; the rest default to zero, true or empty strings when
/// omitted.
/// </summary>
internal sealed record OperationalSerialRow(
    int Id,
    string Version,
    string Code,
    string Name,
    string Serial,
    string Serial2,
    string Serial3,
    string Description,
    int Material = 0,
    int Customer = 0,
    int Branch = 0,
    bool Active = true,
    string Brand = "",
    string Model = "",
    string Year = "",
    string Trace = "");

internal sealed record OperationalSerialWrite(
    string Scope,
    string Version,
    string Mode,
    OperationalSerialRow[] Rows);

internal sealed record OperationWrite(
    string Scope,
    int Id,
    string Version,
    Dictionary<string, JsonElement> Values);

/// <summary>
/// LinkId defaults to zero and Values to null when omitted.
/// </summary>
internal sealed record OperationMachineCommand(
    string Scope,
    int Id,
    string Version,
    string Action,
    int LinkId = 0,
    Dictionary<string, JsonElement>? Values = null);
