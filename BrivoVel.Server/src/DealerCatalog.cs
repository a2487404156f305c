/*
 * Serves dealer screen data from a JSON catalog read once from the content root at construction. A
 * screen mode is first checked against a fixed set that maps it to a program code. Read then takes
 * the mode's SQL text from the catalog and appends mode-specific filters and ordering, collecting
 * the SQL parameters as it goes. It runs the query and gives every row an "id" key.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class DealerCatalog
{
    /// <summary>
    /// Clone gives a root element that no longer depends on the parsed JsonDocument, so it can be
    /// kept for the life of this object.
    /// </summary>
    private readonly JsonElement catalog;
    public DealerCatalog(IWebHostEnvironment env) =>
        catalog = JsonDocument.Parse(File.ReadAllText(Path.Combine(env.ContentRootPath, "Configuration", "dealer-catalog.json"))).RootElement.Clone();

    /// <summary>
    /// Checks the mode and maps it to a program code; several modes share one code. Any mode
    /// outside these names throws ArgumentException.
    /// </summary>
    internal static string Program(string mode) => mode switch {
        "stocks" or "detail" => "51-1",
        "sales" => "51-2",
        "customers" => "51-4",
        "branch" or "customer" or "material" or "sale" => "51-3",
        _ => throw new ArgumentException("Geçersiz bayi ekranı.")
    };
    /// <summary>
    /// Program is called only to reject unknown modes, so keys such as "defaults" cannot be fetched
    /// as screen definitions.
    /// </summary>
    internal JsonElement Definition(string mode) { Program(mode); return catalog.GetProperty(mode); }
    internal object Screen(string mode) { var value = Definition(mode); return new { columns = value.GetProperty("columns"), formKey = value.GetProperty("formKey").GetString()! }; }
    /// <summary>
    /// String and boolean values are kept as they are; any other kind is read with GetDecimal, so
    /// defaults must be numbers, strings or booleans.
    /// </summary>
    internal Dictionary<string, object?> Defaults(string kind) => catalog.GetProperty("defaults").GetProperty(kind).EnumerateObject()
        .ToDictionary(p => p.Name, p => (object?)(p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.ValueKind == JsonValueKind.True ? true : p.Value.ValueKind == JsonValueKind.False ? false : p.Value.GetDecimal()));

    internal async Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? tx, DealerQuery query, string company, int timeout, CancellationToken ct)
    {
        var definition = Definition(query.Mode);
        var sql = definition.GetProperty("sql").GetString()!;
        var parameters = new List<(string, object?)> { ("@sirket", company) };
        if (query.Mode == "stocks")
            sql += (query.OnlyStock ? " AND ISNULL(b.BayiStok,0)<>0" : "") + " ORDER BY m.Kodu";
        if (query.Mode == "detail")
        {
            var material = await SqlRowReader.Read(c, tx,
                "SELECT Kodu,UreticiKodu FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@sirket AND ISNULL(Aktif,1)=1 AND Turu NOT IN(4,5,6)",
                timeout, ct, ("@id", query.MaterialId), ("@sirket", company));
            // An unknown, inactive or other-company material id yields no row and is reported as
            // access denied rather than not found.
            var row = material.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            parameters.Add(("@kodu", row["Kodu"]));
            parameters.Add(("@ureticiKodu", DealerTransferRules.Text(row, "UreticiKodu")));
        }
        if (query.Mode == "sales")
        {
            // With no dates given, the range is the current month, from the 1st to its last day,
            // for example the 1st to the 28th in a non-leap February.
            var begin = (query.From ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1)).Date;
            var end = (query.To ?? new DateTime(DateTime.Today.Year, DateTime.Today.Month, DateTime.DaysInMonth(DateTime.Today.Year, DateTime.Today.Month))).Date;
            if (end < begin) (begin, end) = (end, begin);
            // 1753 is the lower limit of SQL Server datetime. Rejecting year 9999 keeps
            // end.AddDays(1) from overflowing.
            if (begin.Year < 1753 || end.Year >= 9999) throw new ArgumentException("Satış tarih aralığı geçersiz.");
            // The exclusive upper bound is the day after end, so rows at any time on the end date
            // are included.
            parameters.Add(("@bas", begin)); parameters.Add(("@bitErtesi", end.AddDays(1)));
            sql += DealerFilter("d", query.Dealers, parameters) + " ORDER BY d.Tarih,d.No,d.Id";
        }
        sql = System.Text.RegularExpressions.Regex.Replace(sql, @"/\*FILTER:(\w+)\*/", m => DealerFilter(m.Groups[1].Value, query.Dealers, parameters) + (query.OnlyPending ? " AND ISNULL(" + m.Groups[1].Value + ".Aktarildi,0)=0" : ""));
        var rows = await SqlRowReader.Read(c, tx, sql, timeout, ct, [.. parameters]);
        // Stock rows are keyed by MalzemeId and all others by Id; a missing column gives null.
        foreach (var row in rows) row["id"] = row.GetValueOrDefault(query.Mode == "stocks" ? "MalzemeId" : "Id");
        return rows;
    }
    private static string DealerFilter(string alias, int[]? dealers, List<(string, object?)> parameters)
    {
        // A null or empty selection adds no filter and no parameters.
        if (dealers is not { Length: > 0 }) return "";
        var unique = dealers.Distinct().ToArray();
        if (unique.Length > 2000 || unique.Any(x => x <= 0)) throw new ArgumentException("Geçersiz bayi seçimi.");
        // Select is lazy, so the parameters are added when string.Join enumerates it. For [5,5,9]
        // this gives " AND d.BayiId IN(@dealer0,@dealer1)".
        var names = unique.Select((id, i) => { var name = "@dealer" + i; parameters.Add((name, id)); return name; });
        return $" AND {alias}.BayiId IN({string.Join(',', names)})";
    }
}
