/*
 * Reads and writes dbo.CariBankaHesaplari rows for one customer on a connection opened by the
 * caller. Plain reads run without a transaction, and their queries restrict rows to the company
 * code given at construction. Save and Delete open a serializable transaction, lock the parent
 * customer row and the target row with UPDLOCK/HOLDLOCK, check the caller's access predicate and
 * an optimistic version, then write and log inside that transaction. Delete also rejects rows
 * still referenced through foreign keys and calls the delete guard again just before commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class CustomerBankStore
{
    /// <summary>
    /// _deleteGuard throws to block a delete. It is called at each check instead of being evaluated
    /// once.
    /// </summary>
    private readonly SqlConnection _connection; private readonly string _company; private readonly int _userId; private readonly string _userName, _scope; private readonly int _timeout; private readonly Action _deleteGuard;
    public CustomerBankStore(SqlConnection c, string company, int userId, string userName, string scope, int timeout, Action deleteGuard)
    { _connection = c; _company = company; _userId = userId; _userName = userName; _scope = scope; _timeout = timeout; _deleteGuard = deleteGuard; }
    /// <summary>
    /// A null transaction means an unlocked standalone read.
    /// </summary>
    private Task<List<Dictionary<string, object>>> Rows(SqlTransaction t, string sql, CancellationToken ct, params (string Name, object Value)[] args) => SqlRowReader.Read(_connection, t, sql, _timeout, ct, args);
    /// <summary>
    /// Inside a transaction the customer row stays locked until commit. A missing row, whether the
    /// id is wrong or the customer belongs to another company, raises access denied rather than a
    /// not-found error.
    /// </summary>
    internal async Task<Dictionary<string, object>> Parent(int customer, SqlTransaction t, CancellationToken ct)
    { var rows = await Rows(t, "SELECT * FROM dbo.Cariler " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customer), ("@company", _company)); return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException(); }
    /// <summary>
    /// The account must belong to this customer, and the customer to this company; otherwise access
    /// is denied.
    /// </summary>
    internal async Task<Dictionary<string, object>> Open(int customer, int id, SqlTransaction t, CancellationToken ct)
    { var rows = await Rows(t, "SELECT b.* FROM dbo.CariBankaHesaplari b " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " JOIN dbo.Cariler p ON p.CariId=b.CariId WHERE b.Id=@id AND b.CariId=@customer AND p.SirketKodu=@company", ct, ("@id", id), ("@customer", customer), ("@company", _company)); return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException(); }
    /// <summary>
    /// Id is returned under the alias id, and rows are ordered by Id.
    /// </summary>
    internal Task<List<Dictionary<string, object>>> List(int customer, CancellationToken ct) => Rows(null, "SELECT b.Id id,b.BankaId,b.BankaAdi,b.BankaSube,b.BankaHesapNo,b.BankaIban,b.SwiftCode,b.DovizTuru FROM dbo.CariBankaHesaplari b JOIN dbo.Cariler p ON p.CariId=b.CariId WHERE b.CariId=@customer AND p.SirketKodu=@company ORDER BY b.Id", ct, ("@customer", customer), ("@company", _company));
    internal Task<List<Dictionary<string, object>>> Banks(CancellationToken ct) => Rows(null, "SELECT ID id,SirketKodu,BolumKodu,Kodu,Adi,Aktif,DevirId,WebSite,EntegrasyonId FROM dbo.Bankalar WHERE SirketKodu=@company ORDER BY ID", ct, ("@company", _company));
    /// <summary>
    /// A request prepared under a different user or company session carries a different scope, so
    /// it is refused with 409 before any database work.
    /// </summary>
    private void Scope(string request) { if (request != _scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Banka hesabını yeniden açın.", 409); }
    internal async Task<int> Save(CustomerBankSave input, Func<Dictionary<string, object>, bool> access, CancellationToken ct)
    {
        // The scope, id and field checks run before a transaction is opened, so bad input takes no
        // locks.
        Scope(input.Scope);
        if (input.Id < 0) throw new CardRuleException("Banka hesap kimliği geçersiz.", 400);
        CustomerBankRules.Validate(input.Values);
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var parent = await Parent(input.CustomerId, tx, ct); if (!access(parent)) throw new ErpAccessDeniedException();
        var current = input.Id == 0 ? new Dictionary<string, object>() : await Open(input.CustomerId, input.Id, tx, ct);
        // For a new record both versions come from an empty row, so the client must send back the
        // version Open returned for id 0.
        if (CardRecordValues.Version(current) != input.Version) throw new CardRuleException("Banka hesabı başka bir işlemde değişti. Yeniden açın.", 409);
        // A new record starts from the defaults of editable fields only, and an existing one
        // starts from a copy of the stored row. The submitted values are laid over either one, so
        // Required also accepts fields the client left unchanged.
        var merged = input.Id == 0 ? CustomerBankRules.Write(CustomerBankRules.Defaults().Where(p => CustomerBankRules.Fields.Any(f => f.Key == p.Key && !f.ReadOnly)).ToDictionary(p => p.Key, p => p.Value)) : new Dictionary<string, object>(current);
        foreach (var p in CustomerBankRules.Write(input.Values)) merged[p.Key] = p.Value;
        CustomerBankRules.Required(merged);
        // An insert writes the whole merged set, while an update writes only the submitted fields.
        var values = input.Id == 0 ? new Dictionary<string, object>(merged) : CustomerBankRules.Write(input.Values);
        // An update with nothing to write commits and returns without writing or logging.
        if (input.Id > 0 && values.Count == 0) { await tx.CommitAsync(ct); return input.Id; }
        // BankaAdi is always derived and never taken from input. A positive BankaId copies Adi
        // from that bank in this company, with HOLDLOCK keeping the bank row until commit.
        // Otherwise a new row gets an empty name and an update keeps the stored name; for example,
        // an update sending BankaId 0 keeps the current BankaAdi.
        if (input.Id == 0 || input.Values.ContainsKey("BankaId"))
        {
            // A missing or null BankaId counts as 0.
            int bank = Convert.ToInt32(merged.GetValueOrDefault("BankaId") ?? 0);
            if (bank > 0)
            {
                var rows = await Rows(tx, "SELECT Adi FROM dbo.Bankalar WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", bank), ("@company", _company));
                var b = rows.SingleOrDefault() ?? throw new CardRuleException("Seçilen banka bu şirkette bulunamadı.", 409);
                values["BankaAdi"] = b["Adi"];
            }
            else values["BankaAdi"] = input.Id == 0 ? "" : current.GetValueOrDefault("BankaAdi");
        }
        // Owner and company for new rows are set on the server, never from client values.
        if (input.Id == 0) { values["CariId"] = input.CustomerId; values["SirketKodu"] = _company; }
        // The values are checked against the table's actual columns, in insert or update mode,
        // before writing.
        var schema = await SqlRecordSchema.Read(_connection, tx, "CariBankaHesaplari", _timeout, ct); SqlRecordSchema.Validate(schema, values, input.Id == 0);
        int id = await SqlRecordWriter.Write(_connection, tx, "CariBankaHesaplari", "Id", input.Id, values, _timeout, ct);
        // The log entry is written in the same transaction, so a rollback removes it along with
        // the change.
        await ErpBusinessLog.Write(_connection, tx, _timeout, _company, _userId, _userName, 2, 0, input.CustomerId, "Cari banka hesabı " + (input.Id == 0 ? "ekleme" : "düzeltme") + " · Satır ID: " + id, input.Id == 0, ct);
        await tx.CommitAsync(ct); return id;
    }
    /// <summary>
    /// Finds every foreign key column that references dbo.CariBankaHesaplari through the system
    /// catalog, then probes each referencing table for this id. Any match blocks the delete with
    /// 409. Inside a transaction, HOLDLOCK keeps new referencing rows out until commit.
    /// </summary>
    private async Task Dependencies(int id, SqlTransaction t, CancellationToken ct)
    {
        var fkRows = await Rows(t, "SELECT DISTINCT s.name [schema],tb.name [table],cl.name [column] FROM sys.foreign_key_columns fk JOIN sys.tables tb ON tb.object_id=fk.parent_object_id JOIN sys.schemas s ON s.schema_id=tb.schema_id JOIN sys.columns cl ON cl.object_id=tb.object_id AND cl.column_id=fk.parent_column_id WHERE fk.referenced_object_id=OBJECT_ID(N'dbo.CariBankaHesaplari')", ct);
        var fks = fkRows;
        // Table and column names come from the catalog and cannot be SQL parameters, so they are
        // quoted with Q.
        foreach (var fk in fks)
        { var rows = await Rows(t, $"SELECT TOP(1) 1 n FROM {Q(fk["schema"])}.{Q(fk["table"])} WITH(HOLDLOCK) WHERE {Q(fk["column"])}=@id", ct, ("@id", id)); if (rows.Count > 0) throw new CardRuleException("Banka hesabı bağlı kayıt içerdiğinden silinemez.", 409); }
    }
    /// <summary>
    /// Runs the guard, the ownership check and the dependency check without a transaction or locks,
    /// and returns the scope and version that Delete must receive back.
    /// </summary>
    internal async Task<object> Preview(int customer, int id, CancellationToken ct)
    { _deleteGuard(); var row = await Open(customer, id, null, ct); await Dependencies(id, null, ct); return new { Id = id, Scope = _scope, Version = CardRecordValues.Version(row) }; }
    internal async Task Delete(CustomerBankDelete input, Func<Dictionary<string, object>, bool> access, CancellationToken ct)
    {
        Scope(input.Scope); _deleteGuard();
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var parent = await Parent(input.CustomerId, tx, ct); if (!access(parent)) throw new ErpAccessDeniedException();
        var row = await Open(input.CustomerId, input.Id, tx, ct); if (CardRecordValues.Version(row) != input.Version) throw new CardRuleException("Banka hesabı değişti. Silme kontrolünü yenileyin.", 409);
        await Dependencies(input.Id, tx, ct);
        await using SqlCommand cmd = new("DELETE dbo.CariBankaHesaplari WHERE Id=@id AND CariId=@customer", _connection, tx) { CommandTimeout = _timeout };
        cmd.Parameters.AddWithValue("@id", input.Id); cmd.Parameters.AddWithValue("@customer", input.CustomerId);
        // Anything other than exactly one deleted row fails with 409 and rolls back.
        int deleted = await cmd.ExecuteNonQueryAsync(ct); if (deleted != 1) throw new CardRuleException("Banka hesabı silinemedi.", 409);
        await ErpBusinessLog.Write(_connection, tx, _timeout, _company, _userId, _userName, 2, 0, input.CustomerId, "Cari banka hesabı silme · Satır ID: " + input.Id, false, ct, true);
        // The guard runs again just before commit, so a rule change during the transaction still
        // blocks the delete.
        _deleteGuard(); await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Brackets the name and doubles any closing bracket; for example, a]b becomes [a]]b].
    /// </summary>
    internal static string Q(object v) => "[" + Convert.ToString(v).Replace("]", "]]") + "]";
}
