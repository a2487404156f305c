/*
 * Reads and saves the data-transfer company definitions held in dbo.VeriAktarimSirketleri, inside
 * serializable transactions on a caller-supplied connection. List hashes the locked rows together
 * with the caller's scope, protects that hash as a version token, and returns the rows without
 * their connection strings. Save expects that scope and token back and re-reads the rows under
 * lock. It rejects the request with 409 if anything changed, then applies deletions, inserts and
 * updates, writing a business-log entry for each. A client therefore needs a fresh List result
 * before every Save.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;
internal sealed class DataTransferCompanyStore(SqlConnection connection, int timeout, string company, int companyId, int userId, string userName, IDataProtector protector)
{
    /// <summary>
    /// Combining user id, company id and company code makes a token issued to one user or company
    /// fail verification for any other.
    /// </summary>
    string Scope => $"{userId}:{companyId}:{company}";
    /// <summary>
    /// UPDLOCK,HOLDLOCK keep the read rows locked until commit, so verification and the writes see
    /// the same data; ORDER BY Id keeps the serialized fingerprint stable.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Rows(SqlTransaction tx, CancellationToken ct) =>
        await SqlRowReader.Read(connection, tx, "SELECT Id,SirketKodu,SirketAdi,AktarimCariAc,AktarimStokAc,ConnectionString FROM dbo.VeriAktarimSirketleri WITH(UPDLOCK,HOLDLOCK) ORDER BY Id", timeout, ct);
    /// <summary>
    /// The hash covers every selected column, including ConnectionString, so changing a hidden
    /// connection string also invalidates outstanding tokens.
    /// </summary>
    string Fingerprint(object rows) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { Scope, Rows = rows }))));
    void Verify(TransferCompanyCommand command, object rows)
    {
        string? token = null;
        // A malformed or foreign token makes Unprotect throw; token then stays null and can never
        // match a hex hash, so it is reported as the same 409 conflict.
        try { token = protector.Unprotect(command.Version); }
        catch (CryptographicException) { }
        if (command.Scope != Scope || token != Fingerprint(rows))
            throw new CardRuleException("Şirket tanımları veya işlem kapsamı değişti. Listeyi yenileyin.", 409);
    }
    internal async Task<object> List(CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var rows = await Rows(tx, ct);
        // Only a flag is returned for the connection string, so the stored value never leaves the
        // server through this listing.
        var result = new { Scope, Version = protector.Protect(Fingerprint(rows)), Items = rows.Select(r => new { Id = Convert.ToInt32(r["Id"]), Code = r["SirketKodu"], Name = r["SirketAdi"], OpenCustomers = r["AktarimCariAc"], OpenMaterials = r["AktarimStokAc"], HasConnectionString = !string.IsNullOrEmpty(Convert.ToString(r["ConnectionString"])) }).ToArray() };
        await tx.CommitAsync(ct);
        return result;
    }
    internal async Task<object> Save(TransferCompanyCommand input, CancellationToken ct)
    {
        DataTransferRules.ValidateCompanies(input);
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var before = await Rows(tx, ct);
        Verify(input, before);
        var ids = before.Select(r => Convert.ToInt32(r["Id"])).ToHashSet();
        // Items with Id 0 are new rows; every positive item id and every deleted id must exist in
        // the locked snapshot.
        if (input.Items.Any(r => r.Id > 0 && !ids.Contains(r.Id)) || (input.DeletedIds ?? []).Any(id => !ids.Contains(id)))
            throw new CardRuleException("Şirket tanımı bulunamadı; listeyi yenileyin.", 409);
        var schema = await SqlRecordSchema.Read(connection, tx, "VeriAktarimSirketleri", timeout, ct);
        foreach (var id in input.DeletedIds ?? [])
        {
            await using var q = new SqlCommand("DELETE dbo.VeriAktarimSirketleri WHERE Id=@id", connection, tx) { CommandTimeout = timeout };
            q.Parameters.AddWithValue("@id", id);
            int deleted = await q.ExecuteNonQueryAsync(ct);
            // Any count other than one means the row vanished despite the lock, and the whole
            // transaction is abandoned.
            if (deleted != 1) throw new CardRuleException("Şirket tanımı değişti.", 409);
            await Audit(tx, id, "Veri aktarım şirket tanımı silindi.", false, ct, true);
        }
        foreach (var row in input.Items)
        {
            var previous = before.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == row.Id);
            // A null incoming connection string keeps the stored one (or "" for new rows), so
            // clients can save without resending it.
            var values = new Dictionary<string, object?>
            { ["SirketKodu"] = row.Code, ["SirketAdi"] = row.Name, ["AktarimCariAc"] = row.OpenCustomers, ["AktarimStokAc"] = row.OpenMaterials, ["ConnectionString"] = row.ConnectionString ?? previous?.GetValueOrDefault("ConnectionString") ?? "" };
            SqlRecordSchema.Validate(schema, values, row.Id == 0);
            // Running inside the same transaction, this check also sees codes written by earlier
            // items of this batch.
            await using var duplicate = new SqlCommand("SELECT COUNT(*) FROM dbo.VeriAktarimSirketleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@code AND Id<>@id", connection, tx);
            duplicate.CommandTimeout = timeout;
            duplicate.Parameters.AddWithValue("@code", row.Code); duplicate.Parameters.AddWithValue("@id", row.Id);
            if (Convert.ToInt32(await duplicate.ExecuteScalarAsync(ct)) > 0) throw new CardRuleException("Aynı kodlu veri aktarım şirketi zaten kayıtlı. Kodunu değiştirin.", 409);
            var fields = values.Keys.ToArray();
            // Column names come only from the fixed dictionary keys; values bind positionally as
            // @p0, @p1 and so on.
            string sql = row.Id == 0
                ? $"INSERT dbo.VeriAktarimSirketleri({string.Join(',', fields.Select(f => $"[{f}]"))}) OUTPUT INSERTED.Id VALUES({string.Join(',', fields.Select((_, i) => "@p" + i))})"
                : "UPDATE dbo.VeriAktarimSirketleri SET " + string.Join(',', fields.Select((f, i) => $"[{f}]=@p{i}")) + " OUTPUT INSERTED.Id WHERE Id=@id";
            await using var q = new SqlCommand(sql, connection, tx) { CommandTimeout = timeout };
            for (int i = 0; i < fields.Length; i++) q.Parameters.AddWithValue("@p" + i, values[fields[i]] ?? DBNull.Value);
            q.Parameters.AddWithValue("@id", row.Id);
            // OUTPUT INSERTED.Id yields the new identity for inserts and the existing id for
            // updates, which the audit entry records.
            int saved = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
            await Audit(tx, saved, "Veri aktarım şirket tanımı kaydedildi.", row.Id == 0, ct);
        }
        await tx.CommitAsync(ct);
        return new { Message = "Şirket tanımları kaydedildi." };
    }
    Task Audit(SqlTransaction tx, int id, string description, bool added, CancellationToken ct, bool deleted = false) => ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 98, 12, id, description, added, ct, deleted);
}
/// <summary>
/// Carries spreadsheet rows as string arrays with a column mapping, plus optional scope and version
/// tokens and a confirmation flag.
/// </summary>
internal sealed record DataTransferExcelCommand(int Mode, IReadOnlyList<string[]> Rows, IReadOnlyList<int> Mapping, string? Scope = null, string? Version = null, bool Confirmed = false);
