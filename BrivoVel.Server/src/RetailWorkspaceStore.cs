/*
 * Reads, saves, deletes and approves retail workspace records in one of two SQL tables, chosen by
 * the context's Kind. Each write method opens a serializable transaction and re-reads the target
 * row under update locks through Locked. A version mismatch there rejects the change with a 409;
 * otherwise the method writes, logs and commits. Any exception rolls the transaction back and is
 * rethrown. Save and Delete accept only the parameters kind, and DayEnd accepts only the dayends
 * kind.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using System.Data.Common;
using BrivoVel.Application;
namespace BrivoVel.Server;

/// <summary>
/// The connection, context and timeout are shared by every call, and timeout is applied as the
/// command timeout in seconds.
/// </summary>
internal sealed class RetailWorkspaceStore(SqlConnection connection, RetailWorkspaceContext context, int timeout)
{
    /// <summary>
    /// Any Kind other than "parameters" maps to the day-end table, so Read with an unknown kind
    /// returns day-end rows.
    /// </summary>
    private string Table => context.Kind == "parameters" ? "PerakendeParametre" : "PerakendeGunSonu";
    internal async Task<List<Dictionary<string, object?>>> Read(SqlTransaction? transaction, CancellationToken ct)
    {
        // Without a transaction this is a plain read; with one it takes update and range locks
        // that hold until commit. Rows come newest Id first.
        List<Dictionary<string, object?>> rows = await SqlRowReader.Read(connection, transaction, $"SELECT * FROM dbo.[{Table}] {(transaction == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} ORDER BY Id DESC", timeout, ct);
        foreach (Dictionary<string, object?> row in rows)
        {
            // Each row gets a computed version token that callers send back for the optimistic
            // check in Locked, and SqlUserPass is stripped from parameter rows before they are
            // returned.
            row["version"] = RetailPosStore.Version(row);
            if (context.Kind == "parameters") row.Remove("SqlUserPass");
        }

        return rows;
    }

    private async Task<Dictionary<string, object?>> Locked(SqlTransaction transaction, int id, string version, CancellationToken ct)
    {
        // UPDLOCK with HOLDLOCK keeps other transactions from changing this row until commit, so
        // the version compared below stays valid for the whole write.
        Dictionary<string, object?>? old = (await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.[" + Table + "] WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", timeout, ct, ("@id", id))).SingleOrDefault();
        // A missing row and a stale version both raise the same 409 conflict, which asks the user
        // to refresh the list.
        if (old is null || RetailPosStore.Version(old) != version) throw new CardRuleException("Kayıt değişti. Listeyi yenileyin.", 409);
        return old;
    }
    internal async Task<int> Save(RetailWorkspaceChange input, CancellationToken ct)
    {
        if (context.Kind != "parameters") throw new ArgumentException("Kayıt türü geçersiz.");
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // Id 0 means a new record, so there is no lock or version check and Parse receives
            // null as the old row.
            Dictionary<string, object?>? old = input.Id == 0 ? null : await Locked(transaction, input.Id, input.Version, ct);
            Dictionary<string, object?> values = RetailParameterRules.Parse(new RetailPosChange(input.Id, input.Version, input.Values), old);
            List<Dictionary<string, object?>> schema = await SqlRecordSchema.Read(connection, transaction, Table, timeout, ct);
            // Values are checked against live column metadata; the last argument marks an insert.
            SqlRecordSchema.Validate(schema, values, input.Id == 0);
            int id = await SqlRecordWriter.Write(connection, transaction, Table, "Id", input.Id, values, timeout, ct);
            // KasaNo can only be set once the Id exists, so a second write stores it as invariant
            // text, e.g. Id 42 becomes "42".
            await SqlRecordWriter.Write(connection, transaction, Table, "Id", id, new Dictionary<string, object?> { ["KasaNo"] = id.ToString(System.Globalization.CultureInfo.InvariantCulture) }, timeout, ct);
            await Log(transaction, id, "Perakende Parametreleri", input.Id == 0, ct);
            await transaction.CommitAsync(ct);
            return id;
        }
        catch { if (transaction.Connection is not null) await transaction.RollbackAsync(CancellationToken.None); throw; }
    }

    internal async Task Delete(RetailPosDelete input, CancellationToken ct)
    {
        // Ids at or below zero are rejected before any transaction starts.
        if (context.Kind != "parameters" || input.Id <= 0) throw new ArgumentException("Silinecek parametreyi seçin.");
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            // The locked row is kept so that the log can still record its KasaNo and KasaPcAdi
            // after the row is gone.
            Dictionary<string, object?> old = await Locked(transaction, input.Id, input.Version, ct);
            using SqlCommand command = new("DELETE dbo.PerakendeParametre WHERE Id=@id", connection, transaction) { CommandTimeout = timeout };
            command.Parameters.AddWithValue("@id", input.Id);
            await command.ExecuteNonQueryAsync(ct);
            await Log(transaction, input.Id, "Perakende Parametreleri · Sil", false, ct, true, ErpBusinessLog.Card(old.GetValueOrDefault("KasaNo"), old.GetValueOrDefault("KasaPcAdi"), null));
            await transaction.CommitAsync(ct);
        }
        catch { if (transaction.Connection is not null) await transaction.RollbackAsync(CancellationToken.None); throw; }
    }

    internal async Task DayEnd(RetailDayEndAction input, CancellationToken ct)
    {
        // Only the four listed actions are accepted, and each maps to a column prefix and an
        // approval flag.
        if (context.Kind != "dayends" || input.Id <= 0) throw new ArgumentException("Gün sonu kaydını seçin.");
        (string prefix, bool approved) = input.Action switch
        {
            "accounting-approve" => ("Muhasebe", true),
            "accounting-revoke" => ("Muhasebe", false),
            "management-approve" => ("Yonetim", true),
            "management-revoke" => ("Yonetim", false),
            _ => throw new ArgumentException("Gün sonu komutu geçersiz.")
        };
        if (prefix == "Yonetim" && !context.Admin) throw new ErpAccessDeniedException(); // Restricted role is denied before lock or column selection.
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            await Locked(transaction, input.Id, input.Version, ct);
            // Column names are built from the prefix. For example, management-approve sets
            // YonetimOnay to true, YonetimOnaylayan to the user name plus " · Web App", and
            // YonetimOnayTarihi to local time. A revoke writes only the flag and leaves the
            // approver and date as they were.
            Dictionary<string, object?> values = new() { [prefix + "Onay"] = approved };
            if (approved) { values[prefix + "Onaylayan"] = context.UserName + " · Web App"; values[prefix + "OnayTarihi"] = DateTime.Now; }
            // Passing false validates this as an update of an existing row.
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, transaction, Table, timeout, ct), values, false);
            await SqlRecordWriter.Write(connection, transaction, Table, "Id", input.Id, values, timeout, ct);
            await Log(transaction, input.Id, "Perakende Gün Sonları · " + prefix + (approved ? " Onayı" : " Onay İptali"), false, ct);
            await transaction.CommitAsync(ct);
        }
        catch { if (transaction.Connection is not null) await transaction.RollbackAsync(CancellationToken.None); throw; }
    }
    /// <summary>
    /// Every entry uses code 10, plus 4 for parameter records or 11 for day ends, together with the
    /// context's company and user. Only Delete passes details.
    /// </summary>
    private Task Log(SqlTransaction transaction, int id, string description, bool added, CancellationToken ct, bool deleted = false, string? details = null) => ErpBusinessLog.Write(connection, transaction, timeout, context.Company, context.UserId, context.UserName, 10, context.Kind == "parameters" ? 4 : 11, id, description, added, ct, deleted, null, details, null);
}
