using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Quantum.OutgoingUblPort
{
    /// <summary>
    /// The document snapshot the server writes to snapshot.json: table name → rows, each row column → value
    /// (MalzemeFisleri, Belgeler, Cariler, BelgeDetaylari, Malzemeler …).
    /// </summary>
    public sealed class SnapshotData : Dictionary<string, JArray>
    {
        public SnapshotData() : base(StringComparer.OrdinalIgnoreCase) { }
        internal IEnumerable<JObject> Rows(string table) { JArray rows; return TryGetValue(table, out rows) && rows != null ? rows.OfType<JObject>() : Enumerable.Empty<JObject>(); }
    }
}
