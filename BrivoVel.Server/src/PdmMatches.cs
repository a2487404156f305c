/*
 * Record of name-to-value maps: main, warehouse, materials keyed by integer, and operations keyed
 * by string.
 */
using System;
using System.Collections.Generic;

namespace BrivoVel.Server;

internal sealed record PdmMatches(
    Dictionary<String, object> Main,
    Dictionary<String, object> Warehouse,
    Dictionary<Int32, Dictionary<string, object>> Materials,
    Dictionary<string, Dictionary<string, object>> Operations);
