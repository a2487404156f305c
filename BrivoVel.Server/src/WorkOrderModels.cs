/*
 * Declares immutable record types for work orders: the caller's context, a write payload whose
 * header stays as raw JSON elements, a command naming an action on an id and version, and a
 * snapshot built from dictionary rows.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed record WorkOrderContext(
    string Company,
    int UserId,
    string Login,
    string Name,
    string Scope,
    CustomerAccess Access,
    bool CanPrices,
    bool CanHidden,
    Dictionary<string, object> Policy);

/// <summary>
/// Callers that omit the trailing parameters get zero waste, "manual" number mode, zero template
/// and copy-source ids, and a null copy version.
/// </summary>
internal sealed record WorkOrderWrite(
    string Scope,
    int Id,
    string Version,
    Dictionary<string, JsonElement> Header,
    RecipeRowWrite[] Lines,
    RecipeRowWrite[] Quality,
    int[] Stages,
    decimal GeneralWaste = 0m,
    string NumberMode = "manual",
    int NumberTemplateId = 0,
    int CopyFromId = 0,
    string CopyFromVersion = null);

internal sealed record WorkOrderCommand(
    string Scope,
    int Id,
    string Version,
    string Action);

/// <summary>
/// Every part is held as untyped object dictionaries.
/// </summary>
internal sealed record WorkOrderSnapshot(
    Dictionary<string, object> Header,
    Dictionary<string, object>[] Lines,
    Dictionary<string, object>[] Quality,
    Dictionary<string, object>[] Stages,
    Dictionary<string, object>[] ProductionStages);
