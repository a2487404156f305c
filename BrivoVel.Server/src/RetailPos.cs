/*
 * Reads, saves and deletes rows of one of two tables, chosen by the context's Cashiers flag, with
 * a version check against concurrent edits. Read stamps every loaded row with a "version" hash of
 * its values. Save and Delete each open a serializable transaction, reload the rows under update
 * locks, and reject any change whose version no longer matches. Save parses and validates all
 * changes before any write, then checks code uniqueness, writes and logs each row in turn. Any
 * failure rolls back the transaction and rethrows.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed record RetailPosContext(string Company, int CompanyId, int UserId, string UserName, bool Cashiers = false)
{
    /// <summary>
    /// Joins user, company id, company name and a per-table suffix, e.g. user 5, company 2 "X",
    /// Cashiers false gives "5:2:X:10-1-1".
    /// </summary>
    internal string Scope => $"{UserId}:{CompanyId}:{Company}:{(Cashiers ? "10-1-3" : "10-1-1")}";
}

internal sealed record RetailPosBatch(string Scope, RetailPosChange[] Items)
;

internal sealed record RetailPosDelete(string Scope, int Id, string Version)
;

internal sealed class RetailPosStore(SqlConnection connection, RetailPosContext context, int timeout)
{
    private string Table => context.Cashiers ? "PerakendeKasiyerler" : "PerakendeKasalar";
    private string Title => context.Cashiers ? "Kasiyerler" : "Kasa Pos Tanımları";
    /// <summary>
    /// Drops any existing "version" key and sorts the rest by name before serializing, so column
    /// order does not change the hash. Recomputing on an already stamped row gives the same
    /// 64-character uppercase hex value.
    /// </summary>
    internal static string Version(Dictionary<string, object> row) => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(row.Where(p => p.Key != "version").OrderBy(p => p.Key).ToDictionary(p => p.Key, p => p.Value)))));

    internal async Task<List<Dictionary<string, object>>> Read(SqlTransaction? transaction, CancellationToken ct)
    {
        // The lock hints are added only inside a transaction, so Save and Delete keep the read
        // rows locked until commit while a plain read takes none.
        var rows = await SqlRowReader.Read(connection, transaction, $"SELECT * FROM dbo.[{Table}] {(transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} ORDER BY Id", timeout, ct);
        foreach (var row in rows) row["version"] = Version(row);
        return rows;
    }

    internal async Task<int[]> Save(RetailPosChange[]? changes, CancellationToken ct)
    {
        // Check input integrity before opening a database transaction.
        if (changes is null || changes.Any(x => x is null) || changes.Where(x => x.Id > 0).GroupBy(x => x.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Perakende kayıt listesi geçersiz.");
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var rows = await Read(transaction, ct);
            var schema = await SqlRecordSchema.Read(connection, transaction, Table, timeout, ct);
            // Build every prepared write before the first command. A field error keeps the transaction read-only too.
            var prepared = changes.Select(change =>
            {
                // Every row the client describes is verified against its loaded version first; inserts have no row to verify.
                var current = rows.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == change.Id);
                // A positive Id that is missing or carries an old version throws
                // InvalidOperationException, aborting the whole batch before any write.
                if (change.Id > 0 && (current is null || Convert.ToString(current["version"]) != change.Version)) throw new InvalidOperationException();
                // Cashier parsing is not given the loaded row; the other table's rules receive it.
                var values = context.Cashiers ? RetailPosRules.ParseCashier(change) : RetailPosRules.Parse(change, current);
                // The last argument is true only for inserts.
                SqlRecordSchema.Validate(schema, values, change.Id == 0);
                return (change, values);
            }).ToArray();
            var ids = new List<int>();
            foreach (var (change, values) in prepared)
            {
                // The command is built for every change, but the count excludes the row's own Id
                // so an update never conflicts with itself.
                await using var duplicate = new SqlCommand($"SELECT COUNT(*) FROM dbo.[{Table}] WITH(UPDLOCK,HOLDLOCK) WHERE Kodu=@code AND Id<>@id", connection, transaction) { CommandTimeout = timeout };
                duplicate.Parameters.AddWithValue("@code", values["Kodu"] ?? "");
                duplicate.Parameters.AddWithValue("@id", change.Id);
                var current = rows.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == change.Id);
                // The uniqueness query runs only for inserts or a changed Kodu. It runs after
                // earlier writes in the same transaction, so two batch items with one code also
                // collide.
                var codeChanged = change.Id == 0 || !Equals(current?.GetValueOrDefault("Kodu"), values["Kodu"]);
                if (codeChanged && Convert.ToInt32(await duplicate.ExecuteScalarAsync(ct)) > 0) throw new ArgumentException(values["Kodu"] + " Kodlu " + (context.Cashiers ? "Kasiyer" : "Kasa") + " Zaten Kayıtlı Lütfen Kodunu Değiştirin!");
                // The id returned here, not change.Id, is collected and logged.
                var id = await SqlRecordWriter.Write(connection, transaction, Table, "Id", change.Id, values, timeout, ct);
                ids.Add(id);
                await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.UserName, 10, context.Cashiers ? 3 : 1, id, Title, change.Id == 0, ct);
            }
            // The returned ids follow the order of the input changes.
            await transaction.CommitAsync(ct);
            return ids.ToArray();
        }
        catch { if (transaction.Connection is not null) await transaction.RollbackAsync(CancellationToken.None); throw; }
    }

    internal async Task Delete(RetailPosDelete input, CancellationToken ct)
    {
        // Ids of zero or below are rejected before a transaction is opened.
        if (input.Id <= 0) throw new ArgumentException("Silinecek kasayı seçin.");
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var row = (await Read(transaction, ct)).SingleOrDefault(r => Convert.ToInt32(r["Id"]) == input.Id);
            // The same version check as in Save applies to the row being removed.
            if (row is null || Convert.ToString(row["version"]) != input.Version) throw new InvalidOperationException();
            await using var command = new SqlCommand($"DELETE dbo.[{Table}] WHERE Id=@id", connection, transaction) { CommandTimeout = timeout };
            command.Parameters.AddWithValue("@id", input.Id);
            await command.ExecuteNonQueryAsync(ct);
            // Kodu and Adi come from the row loaded before the delete, as the record no longer
            // exists at this point.
            await ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.UserName, 10, context.Cashiers ? 3 : 1, input.Id, Title + " · Sil", false, ct, true, null, ErpBusinessLog.Card(row.GetValueOrDefault("Kodu"), row.GetValueOrDefault("Adi")), null);
            await transaction.CommitAsync(ct);
        }
        catch { if (transaction.Connection is not null) await transaction.RollbackAsync(CancellationToken.None); throw; }
    }

}
