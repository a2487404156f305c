/*
 * Positional records that group table rows, with their keys and field values and int-numbered
 * references between them. Root defaults to 0.
 */
#nullable disable
using System.Collections.Generic;

namespace BrivoVel.Application;

public sealed record ImportedGraphReference(string Field, int Record);

public sealed record ImportedGraphRecord(string Table, string Key, Dictionary<string, object> Values, params ImportedGraphReference[] References);

public sealed record ImportedRecordGraph(ImportedGraphRecord[] Records, int Root = 0);
