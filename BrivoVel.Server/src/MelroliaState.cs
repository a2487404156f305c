/*
 * Carries customer, sales, listed-sales, project and existing data as string-keyed dictionaries,
 * plus lists of material and warehouse entries.
 */
using BrivoVel.Application;
using System.Collections.Generic;
using System.Net.Http.Json;
namespace BrivoVel.Server;

/// <summary>
/// Record equality compares these collections by reference, and their contents stay mutable.
/// </summary>
internal sealed record MelroliaState(
    Dictionary<string, object> Customer,
    Dictionary<string, object> Sales,
    Dictionary<string, object> ListedSales,
    Dictionary<string, object> Project,
    Dictionary<string, object> Existing,
    List<Dictionary<string, object>> Materials,
    List<Dictionary<string, object>> Warehouses);
