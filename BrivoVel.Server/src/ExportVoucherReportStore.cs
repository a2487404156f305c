using System.Text.Json;
using System.Text.Json.Nodes;
using ExcelDataReader;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Caching.Memory;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class ExportVoucherReportStore(SqlConnection connection, string company, int timeout, string definitions)
{
    /// <summary>
    /// Reads report type's table for one export voucher. The definitions file lists { type, name, sql } once per
    /// report type; its query gets @id, @company, @unrestricted and @departments (comma-separated), and every row
    /// it returns passes check before the table is given back.
    /// </summary>
    internal async Task<ReportDataTable> Read(int id, int type, bool unrestricted, string[] departments, Action<Dictionary<string, object?>> check, CancellationToken ct)
    {
        var definition = (JsonNode.Parse(await File.ReadAllTextAsync(definitions, ct))?.AsArray() ?? [])
            .SingleOrDefault(d => (int?)d?["type"] == type) ?? throw new CardRuleException("İhracat rapor tanımı bulunamadı: " + type, 409);
        var table = await SqlReportTableReader.Read(connection, null!, (string)definition["name"]!, (string)definition["sql"]!, timeout, ct,
            ("@id", id), ("@company", company), ("@unrestricted", unrestricted), ("@departments", string.Join(",", departments)));
        // A voucher of another company or a missing one gives no rows, and is refused like a foreign one.
        if (table.Rows.Count == 0) throw new CardRuleException("İhracat fişine erişilemiyor.", 404);
        foreach (var row in table.Rows) check(row);
        return table;
    }

    /// <summary>
    /// Names follow XML Schema type names and match exact types only. Nullable types such as int?
    /// and unlisted types map to "string".
    /// </summary>
    internal static string TypeName(Type t) =>
        t == typeof(decimal) ? "decimal"
        : t == typeof(int) ? "int"
        : t == typeof(short) ? "short"
        : t == typeof(long) ? "long"
        : t == typeof(DateTime) ? "dateTime"
        : t == typeof(bool) ? "boolean"
        : t == typeof(byte[]) ? "base64Binary"
        : t == typeof(double) ? "double"
        : t == typeof(float) ? "float"
        : "string";
}
