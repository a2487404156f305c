/*
 * Reads and rewrites dbo.Dovizturleri with optimistic concurrency. The version is a SHA-256 hex of
 * scope, company and rows, and Mutate fails with 409 when the rows read under lock hash
 * differently. Mutate runs in one serializable transaction: authorize, verify the version, delete
 * one row or all rows for reset, then insert or update rows, logging each change. On any exception
 * the transaction is disposed uncommitted, which rolls it back.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
using System.Data;
using System.Security.Cryptography; using System.Text; using System.Text.Json;
namespace BrivoVel.Server;
internal sealed class CurrencyTypeStore(SqlConnection c, string company, int timeout, string scope)
{
    private readonly SqlConnection _connection = c;
    private readonly string _company = company;
    private readonly int _timeout = timeout;
    private readonly string _scope = scope;
    /// <summary>
    /// Inside a transaction, UPDLOCK and HOLDLOCK keep the rows locked until commit, so the version
    /// check and the writes see the same data. Ordering by ID keeps the hash stable.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlTransaction? tx, CancellationToken ct)
        => SqlRowReader.Read(_connection, tx, "SELECT ID id,DovizTuru,Aciklama,[MerkezBankasıKodu],KurDovizTuru FROM dbo.Dovizturleri " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "ORDER BY ID", _timeout, ct);

    /// <summary>
    /// The hash depends on the serialized values and the row order, so any changed cell gives a new
    /// version.
    /// </summary>
    internal string Version(IEnumerable<Dictionary<string, object?>> rows)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { scope = _scope, company = _company, rows }))));
    internal async Task Mutate(string version, CurrencyTypeChange[]? changes, int? deleteId, bool reset, int user, string name, Func<SqlTransaction, string, Task> authorize, CancellationToken ct)
    {
        // Checked only for a plain save. Rows must be non-empty, with no null entry, no negative
        // Id and no repeated positive Id. Id 0 marks a new row and may repeat, so Ids [0,0,5] pass
        // while [5,5] fail.
        if (!reset && !deleteId.HasValue && (changes is null || changes.Length == 0
            || changes.Any(r => r is null || r.Id < 0)
            || changes.Where(r => r.Id > 0).GroupBy(r => r.Id).Any(g => g.Count() > 1)))
            throw new ArgumentException("Kaydedilecek döviz satırları geçersiz.");

        var tx = _connection.BeginTransaction(IsolationLevel.Serializable);
        try
        {
            await authorize(tx, "Oku");
            // Reset needs Ekle and Cikar, and delete needs Cikar. Save needs Ekle when any row is
            // new and Duzenle when any row already exists.
            if (reset) { await authorize(tx, "Ekle"); await authorize(tx, "Cikar"); }
            else if (deleteId.HasValue) await authorize(tx, "Cikar");
            else { if (changes!.Any(r => r.Id == 0)) await authorize(tx, "Ekle"); if (changes!.Any(r => r.Id > 0)) await authorize(tx, "Duzenle"); }
            var rows = await Read(tx, ct);
            if (Version(rows) != version) throw new CardRuleException("Döviz türleri veya kullanıcı/şirket kapsamı değişti. Listeyi yenileyin.", 409);
            if (reset || deleteId.HasValue)
            {
                // A delete whose id is absent from the locked rows fails with 409 before any SQL
                // runs.
                if (!reset && !rows.Any(r => Convert.ToInt32(r["id"]) == deleteId)) throw new CardRuleException("Döviz türü bulunamadı.", 409);
                await using var del = new SqlCommand("DELETE dbo.Dovizturleri" + (reset ? "" : " WHERE ID=@id"), _connection, tx) { CommandTimeout = _timeout };
                if (!reset) del.Parameters.AddWithValue("@id", deleteId!.Value);
                await del.ExecuteNonQueryAsync(ct);
                // The delete log walks the rows read before the delete, writing one entry per
                // removed row.
                foreach (var r in rows.Where(r => reset || Convert.ToInt32(r["id"]) == deleteId)) await Log(tx, Convert.ToInt32(r["id"]), user, name, false, true, ct);
                // Clearing rows means no default row can match an old row during the insert pass.
                if (reset) { rows.Clear(); changes = CurrencyTypeRules.Defaults(); }
            }
            // Runs for save and reset but is skipped for a single delete.
            if (!deleteId.HasValue || reset)
            {
                var schema = await SqlRecordSchema.Read(_connection, tx, "Dovizturleri", _timeout, ct);
                foreach (var row in changes!)
                {
                    var old = rows.SingleOrDefault(r => Convert.ToInt32(r["id"]) == row.Id);
                    if (row.Id > 0 && old is null) throw new CardRuleException("Döviz türü silinmiş. Listeyi yenileyin.", 409);
                    var code = CurrencyTypeRules.Code(row.DovizTuru);
                    // The duplicate-code lookup runs only when the code is new or changed, and it
                    // excludes the row's own ID.
                    if (old is null || Convert.ToInt32(old["DovizTuru"]) != code)
                    {
                        var same = await SqlRowReader.Read(_connection, tx, "SELECT ID FROM dbo.Dovizturleri WITH(UPDLOCK,HOLDLOCK) WHERE DovizTuru=@code AND ID<>@id", _timeout, ct, ("@code", code), ("@id", row.Id));
                        if (same.Count > 0) throw new CardRuleException($"{code} Döviz Tipi Kayıtlı Lütfen Kodunu Değiştirin!", 400);
                    }
                    var values = new Dictionary<string, object?> { ["DovizTuru"] = code, ["Aciklama"] = row.Aciklama ?? "", ["MerkezBankasıKodu"] = row.MerkezBankasıKodu ?? "", ["KurDovizTuru"] = CurrencyTypeRules.Base(row) };
                    // The last argument marks the record as an insert when Id is 0.
                    SqlRecordSchema.Validate(schema, values, row.Id == 0);
                    // The returned id is logged, so new rows are logged under their created id.
                    var id = await SqlRecordWriter.Write(_connection, tx, "Dovizturleri", "ID", row.Id, values, _timeout, ct);
                    await Log(tx, id, user, name, row.Id == 0, false, ct);
                }
            }
            // Commit happens only after every row has been written and logged.
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }
    /// <summary>
    /// The entry text is Silme for delete, Ekleme for add and Düzeltme otherwise. The delete flag
    /// is passed separately as well.
    /// </summary>
    private Task Log(SqlTransaction tx, int id, int user, string name, bool add, bool delete, CancellationToken ct)
        => ErpBusinessLog.Write(_connection, tx, _timeout, _company, user, name, 4, 8, id, "Döviz Türleri · " + (delete ? "Silme" : add ? "Ekleme" : "Düzeltme"), add, ct, delete);
}
