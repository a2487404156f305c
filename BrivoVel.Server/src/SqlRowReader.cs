/*
 * Runs SQL and returns every row as a case-insensitive dictionary, with DBNull turned into null.
 * The parameterised overload binds plain values through AddWithValue. SqlXmlList parameters are
 * bound as xml and get their table-variable setup prepended to the query. That overload owns and
 * disposes its command, while the SqlCommand overload only reads from the command it is given.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class SqlRowReader
{
    internal static async Task<List<Dictionary<string, object?>>> Read(SqlConnection connection, SqlTransaction? transaction,
        string sql, int timeout, CancellationToken ct, params (string Name, object? Value)[] parameters)
    {
        var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        try
        {
            foreach (var parameter in parameters)
                if (parameter.Value is SqlXmlList.Parameter list)
                {
                    // The list is sent as an XML parameter and unpacked into a
                    // local table variable ahead of the query text.
                    command.Parameters.Add(parameter.Name, SqlDbType.Xml).Value = list.Xml;
                    // Each list's preamble is prepended, so with two lists the second list's setup
                    // comes first; both complete before the query text runs.
                    command.CommandText = SqlXmlList.Materialize(parameter.Name) + command.CommandText;
                }
                else command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
            // The command is disposed only after every row has been read into memory.
            return await Read(command, ct);
        }
        finally { command.Dispose(); }
    }

    internal static async Task<List<Dictionary<string, object?>>> Read(SqlCommand command, CancellationToken ct)
    {
        using var reader = await command.ExecuteReaderAsync(ct);
        var rows = new List<Dictionary<string, object?>>();
        while (await reader.ReadAsync(ct))
        {
            // OrdinalIgnoreCase lets callers look up "Name" or "name" alike, which is how
            // SqlRecordSchema reads its keys.
            var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }
}
