/*
 * Reads and checks open sales-order lines that can be appended to an invoice, and performs
 * read-only lookups used when an invoice is reapplied. InvoiceOrderAppendStore serves a paged,
 * filtered order-selection grid through PendingRows. It then re-reads the chosen lines under
 * update locks through Source/Sources, and ValidateSource compares each row with the version and
 * rules the client saw. The access scope SQL is built once per instance and shared by both reads,
 * and the same column list feeds both, so Version yields comparable values.
 * InvoiceReapplyReadStore runs its queries without a transaction and caches withholding and
 * barcode lookups for its lifetime.
 */
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Append sipariş seçim ve güncel kaynak yükü.</summary>
internal sealed class InvoiceOrderAppendStore(
    SqlConnection connection,
    SqlTransaction? transaction,
    string company,
    CustomerAccess access,
    int commandTimeout)
{
    /// <summary>Doğrulama ve içerik tarafından aynı kabul kuralı kullanılır.</summary>
    private const string Pending = """
        h.Durumu=0 AND h.GerceklesmeDurumu<3 AND d.Miktar>CASE WHEN d.GerceklesenMiktar<0 THEN 0 ELSE d.GerceklesenMiktar END
        """;
    /// <summary>
    /// A missing key or a null value reads as 0.
    /// </summary>
    private static decimal N(Dictionary<string, object?> r, string key) =>
        Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0m, CultureInfo.InvariantCulture);
    private static string S(Dictionary<string, object?> r, string key) =>
        Convert.ToString(r.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// The company and the three access lists, serialized as JSON arrays, are bound to every query;
    /// caller arguments are appended after them.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, transaction, sql, commandTimeout, ct, [
            ("@company", company),
            ("@codes", JsonSerializer.Serialize(access.Codes)),
            ("@departments", JsonSerializer.Serialize(access.Departments)),
            ("@types", JsonSerializer.Serialize(access.HiddenTypes)),
            .. args]);
    /// <summary>Yazma kullanıcısının görünür siparişleri; seçim ve içerik okumasının ortak sınırı.</summary>
    private string? scope;
    /// <summary>
    /// The scope SQL is resolved on the first call and reused afterwards. Its aliases h, d and m
    /// must match the aliases that From emits. Each fragment is wrapped in parentheses so that an
    /// OR inside one fragment cannot widen the combined condition.
    /// </summary>
    private async Task<string> Scope(CancellationToken ct)
    {
        if (scope is not null) return scope;
        var resolver = new SqlFinancialReportScope(connection, transaction, access, commandTimeout);
        var header = await resolver.Where("Siparisler", "h", ct, false);
        var line = await resolver.Where("SiparisDetaylari", "d", ct, false);
        var material = await resolver.Where("Malzemeler", "m", ct, false);
        return scope = $"({header}) AND ({line}) AND ({material})";
    }
    /// <summary>
    /// When locked, UPDLOCK and HOLDLOCK are applied to the line and header tables, so the rows
    /// read stay locked until the surrounding transaction ends. The material table is never locked.
    /// Every join also matches the company code.
    /// </summary>
    private static string From(bool locked) =>
        $" FROM dbo.SiparisDetaylari d{(locked ? " WITH(UPDLOCK,HOLDLOCK)" : "")} JOIN dbo.Siparisler h{(locked ? " WITH(UPDLOCK,HOLDLOCK)" : "")} ON h.SiparisId=d.SiparisId AND h.SirketKodu=d.SirketKodu JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu ";
    /// <summary>
    /// Remaining clamps a negative realized quantity to zero. For example, Miktar 10 with
    /// GerceklesenMiktar -2 gives 10, and with 4 it gives 6. Material card columns are prefixed
    /// WebCard_ so that Version and Material can separate them from the order data.
    /// </summary>
    private static string Columns => $"""
        d.*,h.No WebOrderNo,h.Tarih WebOrderDate,h.CariId WebCustomerId,h.Turu WebOrderType,h.Durumu WebOrderState,h.GerceklesmeDurumu WebOrderProgress,h.No [number],h.Tarih [date],m.Kodu materialCode,m.Adi materialName,d.Miktar quantity,d.Miktar-CASE WHEN d.GerceklesenMiktar<0 THEN 0 ELSE d.GerceklesenMiktar END remaining,d.Brm unit,d.BrmFiyati price,{
            string.Join(",", Enumerable.Range(1, 6).Select(i => $"d.Isk{i} discount{i}"))},{
            string.Join(",", CardFields.Select(f => $"m.[{f}] AS [WebCard_{f}]"))}
        """;
    /// <summary>
    /// The version covers only order line and header columns, so a change to the material card
    /// alone does not make a selected source stale.
    /// </summary>
    internal static string Version(Dictionary<string, object?> row) => CardRecordValues.Version(
        row.Where(p => !p.Key.StartsWith("WebCard_", StringComparison.Ordinal)).ToDictionary(p => p.Key, p => p.Value));
    internal static Dictionary<string, object?> Material(Dictionary<string, object?> row)
    {
        // Removes the eight-character WebCard_ prefix, so WebCard_Kdv becomes Kdv.
        return row.Where(p => p.Key.StartsWith("WebCard_", StringComparison.Ordinal))
            .ToDictionary(p => { var a = p.Key; return a[8..]; }, p => p.Value);
    }
    internal async Task<(List<Dictionary<string, object?>> Rows, int Total)> PendingRows(InvoiceOrderQuery query, CancellationToken ct)
    {
        InvoiceOrderAppendRules.Validate(query);
        // An @order value of 0 means all orders. An empty search skips text matching, and
        // otherwise CHARINDEX matches the search as a substring of the order number, material code
        // or material name.
        var where = $"""
             WHERE d.SirketKodu=@company AND h.CariId=@customer AND h.Turu=@type AND {Pending}
             AND {await Scope(ct)}
             AND (@order=0 OR h.SiparisId=@order)
             AND (@search=N'' OR CHARINDEX(@search,h.No)>0 OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0)
            """;
        (string, object?)[] args = [
            ("@customer", query.CustomerId), ("@type", InvoiceOrderAppendRules.OrderType(query.Type)),
            ("@order", query.OrderId), ("@search", query.Search ?? ""),
            ("@offset", checked((query.Page - 1) * query.Size)), ("@size", query.Size)
        ];
        // The same whitelist limits both the grid filters and the sort column. Header mode exposes
        // only the number, date and lineCount columns.
        Dictionary<string, string> filterColumns = query.Headers
            ? new() {
                ["number"]="text",
                ["date"]="text",
                ["lineCount"]="number"
            }
            : new() {
                ["number"]="text",
                ["date"]="text",
                ["materialCode"]="text",
                ["materialName"]="text",
                ["quantity"]="number",
                ["remaining"]="number",
                ["unit"]="text",
                ["price"]="number"
            };
        if (!query.Headers)
        {
            // Line mode also allows filtering on discount1 through discount6.
            foreach (var i in Enumerable.Range(1, 6)) filterColumns["discount" + i] = "number";
        }
        var sort = query.Sort ?? "date";
        // The sort name is placed inside brackets in ORDER BY, so only whitelisted keys are
        // accepted.
        if (!filterColumns.ContainsKey(sort)) throw new ArgumentException("Sipariş seçim sıralama alanı geçersiz.");
        // The command only collects the parameters produced by the filter builder; they are copied
        // into args and the command itself is never executed.
        using var parameters = new SqlCommand();
        var filter = GridSqlFilters.DateColumns(GridSqlFilters.Build(query.Filters, parameters, filterColumns), ["date"]);
        args = [.. args, .. parameters.Parameters.Cast<SqlParameter>().Select(
            p => (p.ParameterName, p.Value))];
        var d = From(false) + where;
        // Header mode groups the lines per order and counts them. Line mode returns one row per
        // pending line.
        var cte = query.Headers
            ? $"WITH selected AS (SELECT h.SiparisId id,h.No number,h.Tarih date,COUNT(*) lineCount{d} GROUP BY h.SiparisId,h.No,h.Tarih) "
            : $"WITH selected AS (SELECT {Columns}{d}) ";
        // The count and the page query share the CTE, filter and arguments, so Total describes
        // exactly the set being paged. The offset is computed checked: page 3 with size 50 gives
        // 100, and an overflow throws instead of wrapping.
        var count = await Rows($"{cte}SELECT COUNT(*) Total FROM selected WHERE {filter}", ct, args);
        // The id column, sorted descending, breaks ties so that page boundaries stay stable when
        // sort values repeat.
        var rows = await Rows($"{cte}SELECT * FROM selected WHERE {filter} ORDER BY [{sort}] {
            (query.Descending ? "DESC" : "ASC")},{(query.Headers ? "[id]" : "[ID]")} DESC OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY", ct, args);
        return (rows, (int)N(count.Single(), "Total"));
    }
    internal async Task<Dictionary<string, object?>> Source(int id, CancellationToken ct)
    {
        // A line that does not exist and a line outside the user's scope both surface as access
        // denied.
        var rows = await Sources([id], ct);
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }
    internal async Task<List<Dictionary<string,object?>>> Sources(int[] ids, CancellationToken ct) {
        // An empty id list returns an empty result without querying.
        if (ids.Length == 0) return [];
        var c=Columns;
        var f=From(true);
        var x=SqlXmlList.Rows("@sourceIds");
        // The ids are passed as an XML list and read with locks. The pending rule is not applied
        // here; ValidateSource checks it against each row.
        var rows = await Rows($"SELECT {c}{f} WHERE d.ID IN(SELECT CONVERT(int,value) FROM {x}) AND d.SirketKodu=@company AND {await Scope(ct)} ORDER BY d.ID", ct,
            ("@sourceIds", SqlXmlList.Serialize(ids)));
        return rows;
    }
    internal static void ValidateSource(
        Dictionary<string, object?> row, InvoiceOrderSource source, int type, int customer) {
        // Returns a 409 when the client's version is missing or no longer matches the current row.
        if (source.Id <= 0 || string.IsNullOrEmpty(source.Version) || Version(row) != source.Version)
            throw new CardRuleException("Kaynak sipariş kalemi değişti. Sipariş seçimini yeniden açın.", 409);
        // A line that belongs to another customer or order type is treated as access denied.
        if (N(row, "WebCustomerId") != customer
            || N(row, "WebOrderType") != InvoiceOrderAppendRules.OrderType(type))
            throw new ErpAccessDeniedException();
        // Repeats the Pending SQL rule in code: the order must be open with progress below 3, the
        // realized quantity must be present, and a positive remaining quantity must be left.
        if (N(row, "WebOrderState") != 0 || N(row, "WebOrderProgress") >= 3
            || row.GetValueOrDefault("GerceklesenMiktar") is null or DBNull
            || InvoiceOrderAppendRules.Remaining(N(row, "Miktar"), N(row, "GerceklesenMiktar")) <= 0)
            throw new CardRuleException("Kaynak siparişin aktarılacak bekleyen kalemi yok. Sipariş seçimini yenileyin.", 409);
    }
    internal static void ValidateSource(Dictionary<string, object?> row,
        InvoiceOrderSource source, InvoiceEditInput input)
        => ValidateSource(row, source, input.Type, input.CustomerId);
    /// <summary>
    /// The material columns copied into each row under the WebCard_ prefix.
    /// </summary>
    private static readonly string[] CardFields = [
        "MalzemeId","Kodu","Adi","Turu","Brm1","Brm2","Brm3","Brm4","Brm2Carpan","Brm3Carpan","Brm4Carpan","Kategorikodu","AltKategorikodu","Marka","Kdv","AlisKdv","LotTakibi","EkVergiKodu","EkVergiOrani","EkVergiOraniAlis","TevkifatKodu"];
}

internal sealed class InvoiceQuoteLinkStore(SqlConnection connection, SqlTransaction? transaction,
    int commandTimeout, string company, CustomerAccess access, int user, string userName)
{
    /// <summary>
    /// Each call creates a new link store and applies it with the Quote link kind.
    /// </summary>
    internal Task Update(List<Dictionary<string, object?>> previous, int invoice, CancellationToken ct)
        => new InvoiceSourceLinkStore(connection, transaction, commandTimeout, company, access, user,
            userName).Update(previous, invoice, InvoiceSourceLinkKind.Quote, ct);
}

/// <summary>
/// All queries run outside any transaction on the given connection.
/// </summary>
internal sealed class InvoiceReapplyReadStore(SqlConnection connection, string company, int commandTimeout)
{
    private readonly Dictionary<(int, int), string> barcodes = [];
    /// <summary>
    /// Null results are cached as well, so an unknown code is looked up only once.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, object?>?> withholding = new(StringComparer.Ordinal);
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, null, sql, commandTimeout, ct, args);
    internal async Task<Dictionary<string, object?>?> Header(int id, CancellationToken ct) =>
        (await Rows("SELECT GizliBelge FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", company))).SingleOrDefault();
    internal async Task<Dictionary<string, object?>?> Warehouse(int id, CancellationToken ct) =>
        (await Rows("SELECT ID,AmbarKodu FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company", ct,
            ("@id", id), ("@company", company))).SingleOrDefault();
    /// <summary>
    /// Reads from the separately supplied system connection rather than the company connection.
    /// </summary>
    internal async Task<Dictionary<string, object?>?> Company(SqlConnection system, int id, CancellationToken ct) =>
        (await SqlRowReader.Read(system, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id AND SirketKodu=@company", commandTimeout, ct,
            ("@id", id), ("@company", company))).SingleOrDefault();
    /// <summary>
    /// Only detail rows with Turu below 10 are returned.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> RecordedLines(int id, CancellationToken ct) =>
        Rows("SELECT ID,OdemeId,KarmaKoliKalemi,KarmaKoliId,MalzemeId FROM dbo.BelgeDetaylari WHERE BelgeId=@id AND SirketKodu=@company AND Turu<10", ct, ("@id", id), ("@company", company));
    internal async Task<Dictionary<string, object?>?> Withholding(string code, CancellationToken ct)
    {
        if (!withholding.TryGetValue(code, out var row))
            withholding[code] = row = await SqlInvoiceWithholdingCatalog.Read(connection, null, company, commandTimeout, code, ct);
        return row;
    }
    internal async Task<string> Barcode(int material, int unit, CancellationToken ct)
    {
        var key = (material, unit);
        if (barcodes.TryGetValue(key, out var value)) return value;
        // TOP(1) ordered by ID picks the lowest-ID barcode. A missing barcode is cached as an
        // empty string, so it is not queried again.
        var row = (await Rows("SELECT TOP(1) Barkod FROM dbo.MalzemeBarkodlari WHERE MalzemeId=@material AND BirimSira=@unit AND SirketKodu=@company ORDER BY ID", ct,
            ("@material", material), ("@unit", unit), ("@company", company))).FirstOrDefault();
        value = Convert.ToString(row?.GetValueOrDefault("Barkod"), CultureInfo.InvariantCulture) ?? "";
        barcodes[key] = value;
        return value;
    }
}
