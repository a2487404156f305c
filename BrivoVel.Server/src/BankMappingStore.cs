using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Bank movement mapping definitions (program 4-1-16): an operation type, a debit/credit side, a
/// description and the labels that pick a live bank movement for it, scoped to the context company.
/// </summary>
sealed class BankMappingStore(SqlConnection connection, BankContext context, int timeout) {
    const string Table = "BankaHareketEslestirme", LabelTable = "BankaHareketEslestirmeEtiketleri";
    /// <summary>
    /// Save and Delete compare this string with the scope the client got from Open, so a record
    /// opened under another user or company is refused with 409.
    /// </summary>
    string Scope => $"{context.UserId}:{context.Company}:{context.CompanyId}";
    Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction? t, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    async Task<(Dictionary<string, object?> Row, List<Dictionary<string, object?>> Labels)> Read(int id, SqlTransaction? t, CancellationToken ct) {
        if (id < 0) throw new ArgumentException("Eşleştirme seçimi geçersiz.");
        // Id 0 stands for a new definition: it gets an empty row and no labels, and its version is
        // built from that empty data.
        if (id == 0) return ([], []);
        // Inside a transaction, UPDLOCK and HOLDLOCK keep the row locked until commit, so the
        // version checked in Save or Delete cannot change before the write. A row that is missing
        // or belongs to another company is reported as access denied.
        var row = (await Rows($"SELECT ID,IslemTuru,BA,Aciklama FROM dbo.{Table} {(t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE ID=@id AND SirketKodu=@company", t, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Labels are ordered by ID so the same data always yields the same version.
        return (row, await Rows($"SELECT ID Id,Etiket FROM dbo.{LabelTable} {(t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE EslestirmeId=@id ORDER BY ID", t, ct, ("@id", id)));
    }
    /// <summary>
    /// The version covers the row and its labels together, so a change to the labels alone also
    /// makes a stale save fail.
    /// </summary>
    static string Version(Dictionary<string, object?> row, List<Dictionary<string, object?>> labels) => CashCardStore.Version(new(row) { ["Labels"] = labels });
    internal Task<List<Dictionary<string, object?>>> List(CancellationToken ct) =>
        Rows($"SELECT m.ID,m.IslemTuru,m.BA,m.Aciklama,(SELECT COUNT(*) FROM dbo.{LabelTable} l WHERE l.EslestirmeId=m.ID) Etiketler FROM dbo.{Table} m WHERE m.SirketKodu=@company ORDER BY m.ID", null, ct, ("@company", context.Company));
    internal async Task<object> Open(int id, CancellationToken ct) {
        var (row, labels) = await Read(id, null, ct);
        return new { scope = Scope, version = Version(row, labels), row, labels };
    }
    internal async Task<int> Save(BankMappingSave input, CancellationToken ct) {
        // A null label list counts as empty and is then rejected. Each label is trimmed before it
        // is checked and stored.
        var labels = (input.Labels ?? []).Select(l => (l?.Etiket ?? "").Trim()).ToArray();
        // Duplicates are found ignoring case, so "Fee" and "fee" conflict.
        if (labels.Length == 0 || labels.Any(l => l == "" || l.Length > 250) || labels.Distinct(StringComparer.OrdinalIgnoreCase).Count() != labels.Length) throw new ArgumentException("Eşleştirme etiketleri boş, tekrarlı veya çok uzun olamaz.");
        if (input.BA is not (null or 0 or 1)) throw new ArgumentException("Borç/alacak seçimi geçersiz.");
        if ((input.Aciklama ?? "").Length > 4000) throw new ArgumentException("Açıklama çok uzun.");
        using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The locked read comes before the scope and version checks, so both are compared with
        // data that cannot change until commit.
        var (old, oldLabels) = await Read(input.Id, t, ct);
        if (input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Kaydı yeniden açın.", 409);
        if (input.Version != Version(old, oldLabels)) throw new CardRuleException("Kayıt başka bir kullanıcı tarafından değiştirildi. Yeniden açın.", 409);
        var values = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["IslemTuru"] = input.IslemTuru, ["BA"] = input.BA, ["Aciklama"] = input.Aciklama ?? "" };
        int id = await SqlRecordWriter.Write(connection, t, Table, "ID", input.Id, values, timeout, ct);
        // Labels are replaced wholesale: every old row is deleted and the submitted list is
        // inserted again in order.
        await using (var delete = new SqlCommand($"DELETE FROM dbo.{LabelTable} WHERE EslestirmeId=@id", connection, t) { CommandTimeout = timeout }) { delete.Parameters.AddWithValue("@id", id); await delete.ExecuteNonQueryAsync(ct); }
        foreach (var label in labels) {
            await using var insert = new SqlCommand($"INSERT INTO dbo.{LabelTable}(EslestirmeId,Etiket) VALUES(@id,@label)", connection, t) { CommandTimeout = timeout };
            insert.Parameters.AddWithValue("@id", id); insert.Parameters.AddWithValue("@label", label); await insert.ExecuteNonQueryAsync(ct);
        }
        // Nothing is visible to others before this commit. An exception disposes the transaction
        // and rolls back the row and its labels together.
        await t.CommitAsync(ct);
        return id;
    }
    internal async Task Delete(BankMappingCommand input, CancellationToken ct) {
        using var t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var (old, labels) = await Read(input.Id, t, ct);
        // Delete needs a positive id. Id 0 passes Read as an empty record and is refused here.
        if (input.Id <= 0 || input.Scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Kaydı yeniden açın.", 409);
        if (input.Version != Version(old, labels)) throw new CardRuleException("Kayıt başka bir kullanıcı tarafından değiştirildi. Yeniden açın.", 409);
        // Both deletes run in one batch under the locked transaction, labels first and then the
        // definition, which is limited to this company.
        await using (var q = new SqlCommand($"DELETE FROM dbo.{LabelTable} WHERE EslestirmeId=@id; DELETE FROM dbo.{Table} WHERE ID=@id AND SirketKodu=@company", connection, t) { CommandTimeout = timeout }) {
            q.Parameters.AddWithValue("@id", input.Id); q.Parameters.AddWithValue("@company", context.Company); await q.ExecuteNonQueryAsync(ct);
        }
        await t.CommitAsync(ct);
    }
}
