/*
 * Runs a parameterised query and buffers every row into a ReportDataTable. Columns are typed
 * through Type, and null parameter values are sent as DBNull. Reading stops with CardRuleException
 * on the 50,001st row, so no partial table is returned.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SqlReportTable
{
    internal static async Task<ReportDataTable> Read(SqlConnection c, SqlTransaction? tx, string name, string sql,
        int timeout, CancellationToken ct, params (string, object?)[] args)
    {
        using var q = new SqlCommand(sql, c, tx) { CommandTimeout = timeout };
        foreach (var (p, v) in args) q.Parameters.AddWithValue(p, v ?? DBNull.Value);
        using var r = await q.ExecuteReaderAsync(ct);
        var cols = Enumerable.Range(0, r.FieldCount)
            .Select(i => new ReportDataColumn(r.GetName(i), Type(r.GetFieldType(i)))).ToArray();
        var rows = new List<Dictionary<string, object?>>();
        while (await r.ReadAsync(ct))
        {
            // The check comes before Add, so exactly 50,000 rows pass and the next read row
            // throws.
            if (rows.Count == 50000)
                throw new CardRuleException("Belge çıktısı 50.000 satır sınırını aşıyor; kısmi çıktı hazırlanmadı.");
            var o = new Dictionary<string, object?>();
            // The dictionary compares names case-sensitively; a repeated column name keeps the
            // later value.
            for (int i = 0; i < r.FieldCount; i++) o[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(o);
        }
        return new ReportDataTable(name, cols, rows);
    }

    /// <summary>
    /// Any CLR type not listed, including Guid, maps to "string".
    /// </summary>
    private static string Type(Type t) => t == typeof(decimal) ? "decimal" : t == typeof(int) ? "int"
        : t == typeof(short) ? "short" : t == typeof(long) ? "long" : t == typeof(DateTime) ? "dateTime"
        : t == typeof(bool) ? "boolean" : t == typeof(byte[]) ? "base64Binary" : t == typeof(double) ? "double"
        : t == typeof(float) ? "float" : "string";
}
