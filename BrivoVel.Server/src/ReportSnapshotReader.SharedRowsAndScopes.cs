/*
 * Reads values from SQL result rows held as string-keyed dictionaries, turning DBNull into null
 * and missing numbers or text into 0 or "", and looks up linked records that must match exactly
 * once or fail with 409. The invoice and order scope classes hold the connection, transaction,
 * cancellation token, column lists and currency rows, so their Query, ById, SetHeader, Words and
 * CentralBankCode work without passing these around. Detail rows reach column names through their
 * Scope, and country matches compare against their Owner's codes at index j. SnapshotScope filters
 * rows by material id and document id and rebuilds them with material code and name.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ReportSnapshotReader
{
    // Row values and lookups the invoice, order and dispatch prints share.
    static object? Value(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is DBNull ? null : row.GetValueOrDefault(key);
    /// <summary>
    /// A missing key, null or DBNull gives 0; other values go through Convert.ToInt32 with
    /// invariant culture, so non-numeric text throws FormatException.
    /// </summary>
    static int Integer(Dictionary<string, object?> row, string key) => Value(row, key) is { } v ? Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
    static decimal Decimal(Dictionary<string, object?> row, string key) => Value(row, key) is { } v ? Convert.ToDecimal(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
    /// <summary>
    /// A missing key or DBNull gives an empty string.
    /// </summary>
    static string Text(Dictionary<string, object?> row, string key) => Convert.ToString(Value(row, key), System.Globalization.CultureInfo.InvariantCulture) ?? "";
    /// <summary>An empty row of the named data table; ReportDataCatalog.Table checks its keys.</summary>
    static Dictionary<string, object?> Row(string table) => new(StringComparer.Ordinal);
    /// <summary>Writes the comma-separated fields in order from position start.</summary>
    static void Copy(Dictionary<string, object?> row, string fields, int start, Action<int, object?> set)
    {
        // The names are not trimmed, so "A, B" looks up " B", which reads as null.
        var names = fields.Split(',');
        // Example: fields "A,B,C" with start 4 calls set(4, A), set(5, B), set(6, C).
        for (int i = 0; i < names.Length; i++) set(start + i, Value(row, names[i]));
    }
    /// <summary>
    /// Looks up a public method taking one decimal by reflection and calls it with no target, so it
    /// must be static; its result is cast to string.
    /// </summary>
    static string Words(Type wordsType, string method, decimal value) =>
        (string)(wordsType.GetMethod(method, [typeof(decimal)]) ?? throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı."))
            .Invoke(null, [value])!;
    /// <summary>
    /// No matching currency row gives "", and two rows with the same id make SingleOrDefault throw
    /// InvalidOperationException.
    /// </summary>
    static string Currency(List<Dictionary<string, object?>> currencies, int id) =>
        currencies.Where(r => Integer(r, "DovizTuru") == id).Select(r => Text(r, "MerkezBankasıKodu")).SingleOrDefault() ?? "";
    /// <summary>
    /// A non-positive id means no linked record and gives an empty row without a query. Otherwise exactly one
    /// match is required: zero or several rows fail with 409 instead of printing from a guessed record.
    /// </summary>
    async Task<Dictionary<string, object?>> One(SqlConnection c, SqlTransaction? t, string table, string key, int id, bool company, string document, CancellationToken ct)
    {
        if (id <= 0) return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Closing brackets in the table and key names are doubled so each name stays inside its
        // bracketed identifier, while id and company number go in as parameters; @company is sent
        // even when the company filter is off.
        var rows = await SqlRowReader.Read(c, t,
            $"SELECT * FROM dbo.[{table.Replace("]", "]]")}] WHERE [{key.Replace("]", "]]")}]=@id" + (company ? " AND SirketKodu=@company" : ""),
            settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", db.SirketNo));
        if (rows.Count != 1) throw new CardRuleException(document + " baskısının bağlı kaydı bulunamadı veya belirsiz: " + table, 409);
        return rows[0];
    }

    private sealed partial class InvoicePrintContext
    {
        /// <summary>
        /// The caller must assign these fields before any method runs; null! marks them as not set
        /// at construction.
        /// </summary>
        public ReportSnapshotReader reader = null!; public Dictionary<string, object?> header = null!; public IReadOnlyList<ReportDataColumn> headerColumns = null!, detailColumns = null!;
        public Type wordsType = null!; public List<Dictionary<string, object?>> currencies = null!;
        public SqlConnection c = null!; public SqlTransaction t = null!; public CancellationToken ct;
        /// <summary>
        /// The timeout comes from reader.Config, whereas One uses settings.CommandTimeoutSeconds.
        /// </summary>
        internal async Task<List<Dictionary<string, object?>>> Query(string sql, (string, object)[] args) => await SqlRowReader.Read(c, t, sql, reader.Config.CommandTimeoutSeconds, ct, args);
        /// <summary>
        /// Same rules as One, with the invoice message and the company filter on by default.
        /// </summary>
        internal async Task<Dictionary<string, object?>> ById(string table, string key, int id, bool company = true)
        {
            if (id <= 0) return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var rows = await Query(
                $"SELECT * FROM dbo.[{table.Replace("]", "]]")}] WHERE [{key.Replace("]", "]]")}]=@id" +
                (company ? " AND SirketKodu=@company" : ""),
                new (string, object)[] { ("@id", id), ("@company", reader.db.SirketNo) });
            if (rows.Count != 1)
                throw new CardRuleException("Fatura baskısının bağlı kaydı bulunamadı veya belirsiz: " + table, 409);
            return rows[0];
        }

        /// <summary>
        /// Maps a column position to its name in headerColumns and overwrites any earlier value; an
        /// index outside the list throws ArgumentOutOfRangeException.
        /// </summary>
        internal void SetHeader(int index, object? value) => header[headerColumns[index].Name] = value;

        internal string Words(string method, decimal value) =>
            (string)(wordsType.GetMethod(method, new[] { typeof(decimal) })
                     ?? throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı."))
                .Invoke(null, new object[] { value })!;

        internal string CentralBankCode(int id) =>
            currencies.Where(r => Integer(r, "DovizTuru") == id)
                .Select(r => Text(r, "MerkezBankasıKodu")).SingleOrDefault() ?? "";
    }

    private sealed class InvoiceDetailRow
    {
        public Dictionary<string, object?> row = null!;
        public string[] codes = null!;
        public InvoicePrintContext Scope = null!;

        /// <summary>
        /// Writes by position into this row using the column names of the shared scope.
        /// </summary>
        internal void SetDetail(int index, object? value) => row[Scope.detailColumns[index].Name] = value;
    }

    private sealed class InvoiceCountryMatch
    {
        public int j;
        public InvoiceDetailRow Owner = null!;

        /// <summary>
        /// Uses ordinal string equality; j must be a valid index into the owner's codes.
        /// </summary>
        internal bool Matches(Dictionary<string, object?> r) => Text(r, "UlkeKodu") == Owner.codes[j];
    }

    /// <summary>
    /// Order print counterpart of InvoicePrintContext, which also carries the print filter used by
    /// IsOpen.
    /// </summary>
    private sealed class OrderScope
    {
        public SqlConnection c = null!;
        public SqlTransaction t = null!;
        public ReportSnapshotReader Reader = null!;
        public CancellationToken ct;
        public Dictionary<string, object?> header = null!;
        public IReadOnlyList<ReportDataColumn> headerColumns = null!;
        public Type wordsType = null!;
        public List<Dictionary<string, object?>> currencies = null!;
        public IReadOnlyList<ReportDataColumn> detailColumns = null!;
        public ReportPrintFilter input = null!;

        internal async Task<List<Dictionary<string, object?>>> Query(string sql, (string, object)[] args) =>
            await SqlRowReader.Read(c, t, sql, Reader.Config.CommandTimeoutSeconds, ct, args);

        internal async Task<Dictionary<string, object?>> ById(string table, string key, int id, bool company = true)
        {
            // Same rules as One, with the order message.
            if (id <= 0) return new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            var rows = await Query(
                $"SELECT * FROM dbo.[{table.Replace("]", "]]")}] WHERE [{key.Replace("]", "]]")}]=@id" +
                (company ? " AND SirketKodu=@company" : ""),
                new (string, object)[] { ("@id", id), ("@company", Reader.db.SirketNo) });
            if (rows.Count != 1)
                throw new CardRuleException("Sipariş baskısının bağlı kaydı bulunamadı veya belirsiz: " + table, 409);
            return rows[0];
        }

        internal void SetHeader(int index, object? value) => header[headerColumns[index].Name] = value;

        internal string Words(string method, decimal value) =>
            (string)(wordsType.GetMethod(method, new[] { typeof(decimal) })
                     ?? throw new InvalidOperationException("ERP tutar yazı dönüşümü bulunamadı."))
                .Invoke(null, new object[] { value })!;

        internal string CentralBankCode(int id) =>
            currencies.Where(r => Integer(r, "DovizTuru") == id)
                .Select(r => Text(r, "MerkezBankasıKodu")).SingleOrDefault() ?? "";

        /// <summary>
        /// With PendingOnly off, every row passes. With it on, Miktar 10 and GerceklesenMiktar 4
        /// passes, while 10 and 10 is dropped; null quantities read as 0.
        /// </summary>
        internal bool IsOpen(Dictionary<string, object?> r) =>
            !input.PendingOnly || Decimal(r, "Miktar") > Decimal(r, "GerceklesenMiktar");
    }

    private sealed class OrderDetailRow
    {
        public Dictionary<string, object?> row = null!;
        public string[] codes = null!;
        public OrderScope Scope = null!;

        internal void SetDetail(int index, object? value) => row[Scope.detailColumns[index].Name] = value;
    }

    private sealed class OrderCountryMatch
    {
        public int j;
        public OrderDetailRow Owner = null!;

        internal bool Matches(Dictionary<string, object?> r) => Text(r, "UlkeKodu") == Owner.codes[j];
    }

    private sealed class SnapshotScope
    {
        public Dictionary<int, Dictionary<string, object?>> materials = null!;
        /// <summary>
        /// FromResult needs Result to be set.
        /// </summary>
        public (Dictionary<string, object?>? Result, List<Dictionary<string, object?>> Rows, string? Source) p;
        public List<ReportDataColumn> detailColumns = null!;
        public ReportPrintFilter input = null!;

        /// <summary>
        /// A null MalzemeId maps to id 0, which counts as unlisted unless materials has key 0; a
        /// row without the key throws KeyNotFoundException.
        /// </summary>
        internal bool IsUnlisted(Dictionary<string, object?> r) =>
            !materials.ContainsKey(Convert.ToInt32(r["MalzemeId"] ?? 0));

        internal object? FromResult(ReportDataColumn f) =>
            ((IReadOnlyDictionary<string, object?>)p.Result!).GetValueOrDefault(f.Name);

        internal Dictionary<string, object?> WithMaterial(Dictionary<string, object?> r)
        {
            // Keeps only the detail column names, and any not in r become null.
            var row = detailColumns.ToDictionary(f => f.Name, f => r.GetValueOrDefault(f.Name));
            // Throws KeyNotFoundException for a material not in the map, so rows where IsUnlisted
            // is true must be removed first.
            var material = materials[Convert.ToInt32(r["MalzemeId"])];
            // Code and name from the material entry replace any values the source row had under
            // these names.
            row["MalzemeKodu"] = material["code"];
            row["MalzemeAdi"] = material["name"];
            return row;
        }

        /// <summary>
        /// Convert.ToInt32 accepts boxed long or numeric text as Id; a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        internal bool IsSelectedRow(Dictionary<string, object?> r) => Convert.ToInt32(r["Id"]) == input.DocumentId;

        internal bool IsSelectedDocument(Dictionary<string, object?> x) => Convert.ToInt32(x["Id"]) == input.DocumentId;
    }
}
