/*
 * Reads a parameterised query into a ReportDataTable like SqlReportTable, but without a row limit.
 * Column type names come from ExportVoucherReportStore.TypeName, and this reader needs a
 * transaction argument.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SqlReportTableReader
{
    internal static async Task<ReportDataTable> Read(SqlConnection connection, SqlTransaction transaction,
        string name, string sql, int timeout, CancellationToken ct, params (string, object?)[] args)
    {
        using var query = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        foreach (var (parameter, value) in args) query.Parameters.AddWithValue(parameter, value ?? DBNull.Value);
        using var reader = await query.ExecuteReaderAsync(ct);
        var columns = Enumerable.Range(0, reader.FieldCount)
            .Select(i => new ReportDataColumn(reader.GetName(i), ExportVoucherReportStore.TypeName(reader.GetFieldType(i))))
            .ToArray();
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return new ReportDataTable(name, columns, rows);
    }
}
