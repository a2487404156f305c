/*
 * Resolves display labels for records and runs the reads behind bulk cost calculation, both
 * limited to the current company and its access scope. Label looks up one row by key and company,
 * then joins its code and name. The label is cached per (kind, key), including empty results.
 * BulkCostScope routes every query through the store on one shared Transaction and appends each
 * result to Reads. Transaction and its dictionaries start as null! and must be assigned before any
 * method runs. LoadDetails calls DemandHeader first, then loads detail rows and their materials.
 * Denied is set before any access exception leaves the scope.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using MaterialDocuments = BrivoVel.Application.MaterialDocuments;
namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore
{
    /// <summary>
    /// Empty labels are cached as well, so missing or out-of-scope keys are not queried again.
    /// </summary>
    private readonly Dictionary<(string, int), string> labelCache = new();
    private SqlTransaction? transaction;
    /// <summary>Kayıt etiketi: kod ve ad " · " ile birleşir; kapsam dışı ya da gizli türdeki
    /// cari boş döner. Sonuç (kind, key) ile önbelleğe alınır.</summary>
    public async Task<string> Label(string kind, int key, CancellationToken ct)
    {
        // Zero or negative keys return empty without querying or touching the cache.
        if (key <= 0) return "";
        if (this.labelCache.TryGetValue((kind, key), out var cached)) return cached;
        var def = MaterialVoucherLookups.Definition(kind);
        // The table and key column come from the kind's definition and are interpolated into the
        // SQL, while the id and company are passed as parameters.
        var rows = await this.Rows(this.transaction, $"SELECT * FROM dbo.[{def.Table}] WHERE [{def.Key}]=@id AND SirketKodu=@company", ct, ("@id", key), ("@company", this.context.Company));
        var row = rows.SingleOrDefault();
        // Empty parts are dropped before joining, so code "M01" with an empty name gives "M01",
        // and both empty gives "". A customer whose Turu is in HiddenTypes labels as "".
        var result = row != null && this.InScope(row)
            && !(kind == "customers" && this.context.Access.HiddenTypes.Contains((short)I(row, "Turu")))
            ? string.Join(" · ", new[] { S(row, def.Code), S(row, def.Name) }.Where(s => s != ""))
            : "";
        this.labelCache[(kind, key)] = result;
        return result;
    }

    /// <summary>Maliyet hesabı okumaları: her okunan satır kümesi <see cref="Reads"/> listesine eklenir,
    /// belgeler departman kapsamına göre denetlenir.</summary>
    private sealed class BulkCostScope(MaterialVoucherStore store, MaterialVoucherCostingRequest request, CancellationToken ct)
    {
        public MaterialVoucherStore store = store;
        public SqlTransaction Transaction = null!;
        public CancellationToken ct = ct;
        public List<object> Reads = null!;
        public MaterialVoucherCostingRequest request = request;
        public Dictionary<int, Dictionary<string, object>> ById = null!;
        /// <summary>
        /// Set to true just before each access exception is thrown or rethrown in this scope.
        /// </summary>
        public bool Denied;
        public Dictionary<int, List<MaterialDocuments.BelgeDetaylari>> Details = null!;
        public Dictionary<int, MaterialVoucherSnapshot> Originals = null!;

        /// <summary>
        /// Each call appends its row set to Reads, so Reads keeps every result in call order.
        /// </summary>
        internal async Task<List<Dictionary<string, object>>> Query(string sql, params (string, object)[] args)
        {
            var rows = await this.store.Rows(this.Transaction, sql, this.ct, args);
            this.Reads.Add(rows);
            return rows;
        }

        internal bool IsInitial(Dictionary<string, object> h)
        {
            // The upper bound is the day after To's date and is exclusive, so any time on the To
            // day still counts. A missing or non-DateTime Tarih returns false.
            if (h.GetValueOrDefault("Tarih") is DateTime date
                && date >= this.request.Input.From.Date
                && date < this.request.Input.To.Date.AddDays(1))
                return this.store.context.Access.Unrestricted || this.store.context.Access.Departments.Contains(S(h, "BolumKodu"));
            return false;
        }

        internal void DemandHeader(int id)
        {
            // A header absent from ById is denied just like one whose department is not allowed.
            if (!this.ById.TryGetValue(id, out var h) || !this.store.context.Access.Unrestricted && !this.store.context.Access.Departments.Contains(S(h, "BolumKodu")))
            {
                this.Denied = true;
                throw new ErpAccessDeniedException();
            }
        }

        internal List<MaterialDocuments.BelgeDetaylari> LoadDetails(int id)
        {
            this.ct.ThrowIfCancellationRequested();
            this.DemandHeader(id);
            // The cache is checked only after DemandHeader, so access is verified on every call,
            // even for cached ids.
            if (this.Details.TryGetValue(id, out var cached)) return cached;
            var header = this.ById[id];
            var type = I(header, "Turu");
            // Blocks on the async query. Types 21 and 22 match each other, so a header of type 21
            // loads detail rows of type 21 or 22.
            var rows = this.Query("SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE BelgeId=@id AND (Turu=@type OR (@type IN(21,22) AND Turu IN(21,22))) ORDER BY ID", ("@id", id), ("@type", type)).GetAwaiter().GetResult();
            foreach (var row in rows)
            {
                // A single row from another company or outside scope denies the whole load.
                if (S(row, "SirketKodu") != this.store.context.Company || !this.store.InScope(row))
                {
                    this.Denied = true;
                    throw new ErpAccessDeniedException();
                }
                try
                {
                    var material = this.store.Material(I(row, "MalzemeId"), this.Transaction, this.ct).GetAwaiter().GetResult();
                    this.Reads.Add(material);
                }
                catch (ErpAccessDeniedException)
                {
                    this.Denied = true;
                    throw;
                }
            }
            // Only the header and detail rows are kept; the snapshot's other three lists are
            // empty.
            this.Originals[id] = new MaterialVoucherSnapshot(header, rows, new List<Dictionary<string, object>>(), new List<Dictionary<string, object>>(), new List<Dictionary<string, object>>());
            return this.Details[id] = rows.Select(PostingRow<MaterialDocuments.BelgeDetaylari>).ToList();
        }

        internal List<MaterialDocuments.BelgeDetaylari> LoadMovements(IReadOnlyCollection<int> ids, DateTime end)
        {
            var result = new List<MaterialDocuments.BelgeDetaylari>();
            // Ids are sorted and split into groups of 200, each with its own @m0, @m1… parameters.
            // For example, 450 ids run as queries of 200, 200 and 50.
            foreach (var chunk in ids.Order().Chunk(200))
            {
                var args = chunk.Select((id, i) => ("@m" + i, (object)id))
                    .Concat(new (string, object)[] { ("@company", this.store.context.Company), ("@end", end) })
                    .ToArray();
                var marks = string.Join(',', chunk.Select((_, i) => "@m" + i));
                // Only rows dated strictly before end are read.
                result.AddRange(this.Query("SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND Tarih<@end AND MalzemeId IN(" + marks + ") ORDER BY ID", args).GetAwaiter().GetResult().Select(PostingRow<MaterialDocuments.BelgeDetaylari>));
            }
            return result;
        }

        /// <summary>
        /// Builds the warehouse from the row's ID and AmbarKodu plus the context company.
        /// </summary>
        internal MaterialDocuments.MaterialCostingWarehouse Warehouse(Dictionary<string, object> w)
            => new(I(w, "ID"), S(w, "AmbarKodu"), this.store.context.Company);
    }
}
