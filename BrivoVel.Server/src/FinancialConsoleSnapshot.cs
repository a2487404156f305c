/*
 * Copies filtered rows of several tables into session temp tables and returns a WITH clause whose
 * CTEs reuse the table names. Queries prefixed with it then read these snapshots. All temp tables
 * are created in one batch first, then each is filled and indexed in its own batch.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed record FinancialConsoleInput(string Table, string Columns, string Index, string Where);

internal static class FinancialConsoleSnapshot
{
    internal static async Task<string> Prepare(SqlConnection connection, SqlTransaction? transaction, int timeout,
        IReadOnlyList<FinancialConsoleInput> inputs, (string, object)[] parameters, CancellationToken ct)
    {
        // Adding 0 turns these columns into expressions, so SELECT INTO does not copy an IDENTITY
        // property that would reject the explicit values inserted later.
        static string Column(string c) => c is "ID" or "CariId" or "MalzemeId" or "BelgeId" or "SiparisId"
            ? $"(s.[{c}]+0) AS [{c}]" : $"s.[{c}]";
        // Only the fill batches pass the parameters, since the Where clauses may refer to them.
        async Task Cmd(string sql, bool values)
        {
            if (values)
                await SqlRowReader.Read(connection, transaction, sql, timeout, ct, parameters);
            else
            {
                using var q = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
                await q.ExecuteNonQueryAsync(ct);
            }
        }
        // TOP(0) INTO creates empty tables with the source column types.
        await Cmd(string.Join(";\n", inputs.Select(x => $"SELECT TOP(0) {string.Join(',', x.Columns.Split(',').Select(Column))} INTO #FC_{x.Table} FROM dbo.[{x.Table}] s")), false);
        foreach (var input in inputs)
        {
            await Cmd($"INSERT #FC_{input.Table}({input.Columns}) SELECT {string.Join(',', input.Columns.Split(',').Select(c => "s.[" + c + "]"))} FROM dbo.[{input.Table}] s WHERE {input.Where}; CREATE CLUSTERED INDEX IX_FC_{input.Table} ON #FC_{input.Table}({input.Index});", true);
        }
        // For inputs Cari and Fatura this gives "WITH [Cari] AS (SELECT * FROM
        // #FC_Cari),\n[Fatura] AS (SELECT * FROM #FC_Fatura)\n".
        return "WITH " + string.Join(",\n", inputs.Select(x => $"[{x.Table}] AS (SELECT * FROM #FC_{x.Table})")) + "\n";
    }
}
