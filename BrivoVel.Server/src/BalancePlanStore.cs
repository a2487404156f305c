/*
 * Stores a company's balance-sheet plan rows in SQL Server and writes calculated period totals
 * into them. Each public write runs through Transaction in a serializable transaction. Each one
 * re-reads the company's rows under update locks and compares a SHA-256 content hash, for one row
 * or for the whole list, with the version the caller sent, throwing a 409 rule exception when they
 * differ. Save checks a batch and its code uniqueness before writing, Seed inserts missing
 * standard codes, Delete removes one checked row, and Calculate totals ledger movements through
 * ReadCalculation. Every insert or update goes through Write, which validates against the table
 * schema and logs the change.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Balance-sheet table persistence — the ERP's MuhasebeBilancoPlani table.</summary>
internal sealed class BalancePlanStore
{
    private const string Table = "MuhasebeBilancoPlani";
    private readonly SqlConnection connection; private readonly BalancePlanContext context; private readonly int timeout;
    public BalancePlanStore(SqlConnection connection, BalancePlanContext context, int timeout) { this.connection = connection; this.context = context; this.timeout = timeout; }

    /// <summary>
    /// Hashes the JSON form of any value, so equal content gives an equal hex string; this string
    /// is the optimistic-concurrency token clients send back.
    /// </summary>
    internal static string Version(object value) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));

    internal async Task<List<Dictionary<string, object?>>> Read(SqlTransaction? transaction, CancellationToken ct)
    {
        // Inside a transaction, UPDLOCK and HOLDLOCK keep the read rows and key range locked until
        // commit, so a concurrent writer waits instead of slipping in between check and write.
        var rows = await SqlRowReader.Read(connection, transaction,
            "SELECT * FROM dbo." + Table + " " + (transaction == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") +
            " WHERE SirketKodu=@company ORDER BY Kod,Id", timeout, ct, ("@company", context.Company));
        foreach (var row in rows)
        {
            // The hash is taken before the version key exists and before decimals become strings,
            // so it covers only the raw column values.
            row["version"] = Version(row);
            // Keys are copied first so values can be replaced while looping; decimals leave as
            // invariant-culture text, so 1234.50 never becomes 1234,50.
            foreach (var key in row.Keys.ToArray())
                if (row[key] is decimal decimalValue) row[key] = decimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return rows;
    }

    /// <summary>
    /// Hashes only Id and row-version pairs sorted by numeric Id, so adding, removing or editing
    /// any row changes the result, while the Kod sort order of Read does not.
    /// </summary>
    internal static string Snapshot(IEnumerable<Dictionary<string, object?>> rows) =>
        Version(rows.Select(r => new { Id = r["Id"], version = r["version"] }).OrderBy(r => Convert.ToInt32(r.Id)));

    private static void Check(Dictionary<string, object?>? row, string version)
    {
        // A null row means the record was deleted; a different hash means it was edited after the
        // client read it.
        if (row == null || Convert.ToString(row["version"]) != version) throw new CardRuleException("Bilanço kaydı değişti veya silindi. Listeyi yenileyin.", 409);
    }

    /// <summary>
    /// Id 0 inserts and stamps the company; any other Id updates. With computed set, decimal values
    /// are first passed through ComputedDecimal for their column, and the business log records
    /// whether it was an insert.
    /// </summary>
    private async Task<int> Write(SqlTransaction t, int id, Dictionary<string, object?> values, CancellationToken ct, bool computed = false)
    {
        if (id == 0) values["SirketKodu"] = context.Company;
        var columns = await SqlRecordSchema.Read(connection, t, Table, timeout, ct);
        if (computed)
            foreach (var key in values.Keys.ToArray())
                if (values[key] is decimal decimalValue)
                    values[key] = SqlRecordSchema.ComputedDecimal(columns, key, decimalValue);
        SqlRecordSchema.Validate(columns, values, id == 0);
        var saved = await SqlRecordWriter.Write(connection, t, Table, "Id", id, values, timeout, ct);
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 13, 3, saved,
            "Bilanço Ana Kayıtları", id == 0, ct);
        return saved;
    }

    private async Task<T> Transaction<T>(Func<SqlTransaction, Task<T>> action, CancellationToken ct)
    {
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Commit happens only after the action finishes without throwing.
        try { var result = await action(transaction); await transaction.CommitAsync(ct); return result; }
        catch { if (transaction.Connection != null) await transaction.RollbackAsync(CancellationToken.None); throw; }
    }

    internal async Task<int[]> Save(BalancePlanChange[] changes, CancellationToken ct)
    {
        return await Transaction(async t =>
        {
            // A batch needs 1 to 1000 non-null entries, and no positive Id may repeat; several Id
            // 0 entries (new rows) are allowed.
            if (changes == null || changes.Length is < 1 or > 1000 || changes.Any(c => c == null) || changes.Where(c => c.Id > 0).GroupBy(c => c.Id).Any(g => g.Count() > 1))
                throw new ArgumentException("Bilanço kayıt listesi geçersiz.");
            var rows = await Read(t, ct);
            // Rule conversion runs for every change before any check or write, so a rule failure
            // aborts with nothing written.
            var data = changes.Select(BrivoVel.Application.BalancePlanRules.Values).ToArray();
            for (var i = 0; i < changes.Length; i++)
            {
                // A new row (Id 0) finds no match; an unknown positive Id also gives null, which
                // Check rejects.
                var c = changes[i]; var current = rows.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == c.Id);
                if (c.Id > 0) Check(current, c.Version);
                // current is non-null here for positive Ids because Check already threw, and for
                // Id 0 the first condition short-circuits.
                if (c.Id == 0 || Convert.ToString(current!["Kod"]) != c.Kod)
                {
                    // Id<>@id stops an edited row from matching its own record.
                    var duplicate = await SqlRowReader.Read(connection, t,
                        "SELECT Id FROM dbo." + Table + " WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code AND Id<>@id", timeout, ct,
                        ("@company", context.Company), ("@code", c.Kod), ("@id", c.Id));
                    // Swapping codes in one batch fails: if row A goes from 1 to 2 and row B from
                    // 2 to 1, the query for A still finds B holding 2 in the table.
                    if (duplicate.Count > 0 || changes.Where((_, n) => n != i).Any(x => string.Equals(x.Kod, c.Kod, StringComparison.OrdinalIgnoreCase)))
                        throw new ArgumentException(c.Kod + " Bilanço Kodu Kayıtlı Lütfen Değiştirin!");
                }
            }
            // Writes begin only after every change has passed its checks, and the returned Ids
            // follow input order, with new rows getting their generated Ids.
            var ids = new List<int>();
            for (var i = 0; i < changes.Length; i++)
                ids.Add(await Write(t, changes[i].Id, data[i], ct));
            return ids.ToArray();
        }, ct);
    }

    internal Task<int> Seed(string version, CancellationToken ct) => Transaction(async t =>
    {
        var rows = await Read(t, ct);
        // Seeding requires the caller to have seen the current full list.
        if (Snapshot(rows) != version) throw new CardRuleException("Bilanço listesi değişti. Yenileyin.", 409);
        var count = 0;
        foreach (var s in BalancePlanRules.Standards)
        {
            var existing = await SqlRowReader.Read(connection, t, "SELECT Id FROM dbo." + Table + " WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code", timeout, ct,
                ("@company", context.Company), ("@code", s.Kod));
            // Standard codes already present are left untouched, so repeat calls insert nothing
            // and return 0.
            if (existing.Count > 0) continue;
            await Write(t, 0, new()
            {
                ["Kod"] = s.Kod, ["Adi"] = s.Adi, ["Grup"] = s.Grup, ["AltGrup"] = s.AltGrup, ["Aktif"] = s.Aktif, ["NameEnglish"] = s.NameEnglish,
                ["DovizTuru"] = 1
            }, ct);
            count++;
        }
        return count;
    }, ct);

    internal async Task<bool> Delete(BalancePlanCommand input, CancellationToken ct) => await Transaction(async t =>
    {
        // Rejects zero and negative Ids before any read.
        if (input.Id <= 0) throw new ArgumentException("Silinecek bilanço kaydını seçin.");
        var rows = await Read(t, ct); Check(rows.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == input.Id), input.Version);
        // The company filter stops deleting another company's row even with a valid Id.
        using var command = new SqlCommand("DELETE dbo.MuhasebeBilancoPlani WHERE Id=@id AND SirketKodu=@company", connection, t)
        { CommandTimeout = timeout };
        command.Parameters.AddWithValue("@id", input.Id); command.Parameters.AddWithValue("@company", context.Company);
        await command.ExecuteNonQueryAsync(ct);
        // The trailing true marks this log entry as a deletion.
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 13, 3, input.Id,
            "Bilanço Ana Kayıtları · Sil", false, ct, true);
        return true;
    }, ct);

    /// <summary>
    /// Static, so a caller can read the calculation inputs with or without a transaction and hand
    /// the result to Calculate as prior.
    /// </summary>
    internal static async Task<(BrivoVel.Application.BalancePlanAccount[] Accounts, BrivoVel.Application.BalancePlanMovement[] Movements)> ReadCalculation(SqlConnection c, SqlTransaction? t,
        BalancePlanContext ctx, BrivoVel.Application.BalancePlanCalculation input, int timeout, CancellationToken ct)
    {
        var accounts = await SqlRowReader.Read(c, t,
            "SELECT Id,Kod,Adi,BilancodaGizle FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company", timeout,
            ct, ("@company", ctx.Company));
        // A restricted user who has even one posting in the range from a department outside their
        // list is refused the whole calculation, rather than being given a silently partial total.
        if (!ctx.Access.Unrestricted)
        {
            var denied = await SqlRowReader.Read(c, t,
                "SELECT TOP(1) d.Id FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@end AND d.Turu<99 AND NOT EXISTS(SELECT 1 FROM " + SqlXmlList.Rows("@departments") + " WHERE value=d.BolumKodu)",
                timeout, ct, ("@company", ctx.Company), ("@from", input.From.ToDateTime(TimeOnly.MinValue)), ("@end", input.To.AddDays(1).ToDateTime(TimeOnly.MinValue)),
                ("@departments", SqlXmlList.Serialize(ctx.Access.Departments)));
            if (denied.Count > 0) throw new ErpAccessDeniedException();
        }
        // Debits and credits are summed per account and hidden flag, with null amounts counting as
        // 0. Hidden documents are dropped unless the context allows them.
        var rows = await SqlRowReader.Read(c, t,
            @"SELECT d.HesapId,d.GizliBelge,SUM(ISNULL(d.Borc,0)) Borc,SUM(ISNULL(d.Alacak,0)) Alacak
FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani p ON p.Id=d.HesapId AND p.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND d.Tarih>=@from AND d.Tarih<@end AND d.Turu<99
 AND (@unrestricted=1 OR EXISTS(SELECT 1 FROM " + SqlXmlList.Rows("@departments") + @" WHERE value=d.BolumKodu))
 AND (@hidden=1 OR d.GizliBelge IS NULL OR d.GizliBelge=0)
GROUP BY d.HesapId,d.GizliBelge", timeout, ct,
            ("@company", ctx.Company), ("@from", input.From.ToDateTime(TimeOnly.MinValue)),
            ("@end", input.To.AddDays(1).ToDateTime(TimeOnly.MinValue)), ("@unrestricted", ctx.Access.Unrestricted),
            ("@departments", SqlXmlList.Serialize(ctx.Access.Departments)), ("@hidden", ctx.CanHidden));
        // BilancodaGizle counts as hidden only when it is a true bool, so null reads as false.
        // Every movement is dated at From.
        return (accounts.Select(r => new BrivoVel.Application.BalancePlanAccount(Convert.ToInt32( r["Id"]),
            Convert.ToString(r["Kod"]) ?? "", Convert.ToString(r["Adi"]) ?? "",
            r["BilancodaGizle"] is bool hidden && hidden)).ToArray(),
            rows.Select(r => new BrivoVel.Application.BalancePlanMovement(Convert.ToInt32(r["HesapId"]), input.From.ToDateTime(TimeOnly.MinValue),
                0, r["GizliBelge"] as bool?,
                Convert.ToDecimal(r["Borc"]), Convert.ToDecimal(r["Alacak"]))).ToArray());
    }

    internal async Task<int> Calculate(BrivoVel.Application.BalancePlanCalculation input,
        (BrivoVel.Application.BalancePlanAccount[] Accounts, BrivoVel.Application.BalancePlanMovement[] Movements)? prior, CancellationToken ct) => await Transaction(async t =>
    {
        var rows = await Read(t, ct);
        // Aborts if any row changed since the client loaded the list it asked to calculate.
        if (Snapshot(rows) != input.Version)
            throw new CardRuleException("Bilanço listesi hesaplama öncesinde değişti. Yenileyin.", 409);
        var data = prior ?? await ReadCalculation(connection, t, context, input, timeout, ct);
        foreach (var r in rows)
        {
            decimal value = BrivoVel.Application.BalancePlanRules.Calculate(
                Convert.ToString(r["Kod"]) ?? "", Convert.ToString(r["Adi"]) ?? "", data.Accounts, data.Movements, input, context.Actual);
            // Any period other than "current" writes the previous-period columns.
            var column = input.Period == "current" ? "MevcutDonem" : "OncekiDonem";
            // Each row is written with computed set, so the value goes through ComputedDecimal.
            // The range text has the form dd.MM.yyyy/dd.MM.yyyy.
            await Write(t, Convert.ToInt32(r["Id"]), new()
            {
                ["DovizTuru"] = 1, [column] = value, [column + "Dovizli"] = value, ["HesaplamaZamani"] = DateTime.Now,
                [column + "Tarihleri"] = input.From.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) + "/" +
                    input.To.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)
            }, ct, true);
        }
        // The count is every company row, because each one is recalculated.
        return rows.Count;
    }, ct);
}
