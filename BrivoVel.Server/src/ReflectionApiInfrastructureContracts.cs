/*
 * Records carrying reflection definitions, either as a scoped, versioned batch or alongside
 * accounts and loosely typed row lists.
 */
using System.Collections.Generic;
using BrivoVel.Application;

namespace BrivoVel.Server;


internal sealed record ReflectionBatch(
    string Scope,
    string Version,
    ReflectionDefinition[] Items);

/// <summary>
/// Equality compares these arrays and lists by reference, and the lists stay mutable.
/// </summary>
internal sealed record AdjustmentState(
    AdjustmentAccount[] Accounts,
    ReflectionDefinition[] Definitions,
    List<Dictionary<string, object>> Movements,
    List<Dictionary<string, object>> Tracking,
    List<Dictionary<string, object>> Rates,
    string Version);
