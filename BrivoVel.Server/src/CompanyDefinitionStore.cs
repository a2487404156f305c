/*
 * Reads, checks and writes company definition data in SQL Server inside a transaction the caller
 * supplies. A company row, its divisions and its bank accounts are loaded under update locks, and
 * the snapshot is hashed into a version string. Writes go only to three allowed tables and are
 * checked against the live column schema first. Deletes are refused while other rows still
 * reference the target, and each change is logged to a Log table in a named database. A second
 * class keeps a per-record company mapping with a GUID version for four record kinds, and two
 * records carry consignment dispatch data.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>Company, division and bank rows, their state snapshot and reference checks.</summary>
internal sealed class CompanyDefinitionStore(ErpDatabaseSettings settings)
{
    /// <summary>
    /// Every query here goes through SqlRowReader with the configured command timeout and the
    /// caller's connection and transaction, so it runs inside that transaction.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction t, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);
    /// <summary>
    /// Returns the affected row count, which the delete methods check against 1.
    /// </summary>
    internal async Task<int> Execute(SqlConnection c, SqlTransaction t, string sql, CancellationToken ct, params (string, object?)[] args)
    {
        using var q = new SqlCommand(sql, c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        // A null value becomes DBNull.Value so SQL receives NULL; a parameter whose Value is left
        // null would not be sent at all.
        foreach (var (n, v) in args) q.Parameters.AddWithValue(n, v ?? DBNull.Value);
        return await q.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Lists insertable columns of dbo.&lt;table&gt;, leaving out computed and identity columns;
    /// max_length is the byte length that sys.columns reports.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Schema(SqlConnection c, SqlTransaction t, string table, CancellationToken ct) => Read(c, t, "SELECT name,TYPE_NAME(system_type_id) type,max_length length,precision,scale,is_nullable nullable FROM sys.columns WHERE object_id=OBJECT_ID(@table) AND is_computed=0 AND is_identity=0", ct, ("@table", "dbo." + table));
    /// <summary>
    /// UPDLOCK,HOLDLOCK keeps the company, division and bank rows and their key ranges locked until
    /// the transaction ends. A missing company throws a 404 CardRuleException before the child
    /// queries run. ORDER BY keeps row order fixed so Version hashes the same data to the same
    /// string.
    /// </summary>
    internal async Task<Dictionary<string, object?>> State(SqlConnection c, SqlTransaction t, int id, CancellationToken ct)
    {
        var comp = (await Read(c, t, "SELECT * FROM dbo.Sirketler WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Şirket bulunamadı.", StatusCodes.Status404NotFound);
        var code = comp["SirketKodu"];
        return new()
        {
            ["company"] = comp,
            ["divisions"] = await Read(c, t, "SELECT * FROM dbo.Bolumler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@code ORDER BY ID", ct, ("@code", code)),
            ["bankAccounts"] = await Read(c, t, "SELECT * FROM dbo.SirketBankaHesaplari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@code ORDER BY Id", ct, ("@code", code))
        };
    }
    /// <summary>
    /// Serializes the snapshot to UTF-8 JSON and returns the uppercase hex SHA-256, which is 64
    /// characters. A change to any column value, or an added or removed row, gives a different
    /// string.
    /// </summary>
    internal static string Version(Dictionary<string, object?> state) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(state)));
    internal async Task<int> Write(SqlConnection c, SqlTransaction t, string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        // Only these three table names pass, so nothing else can reach the schema read or the
        // writer; any other name throws before SQL runs.
        if (table is not ("Sirketler" or "Bolumler" or "SirketBankaHesaplari")) throw new InvalidOperationException();
        // Empty values write nothing and return the given id unchanged, even when it is 0.
        if (values.Count == 0) return id;
        var schema = await SqlRecordSchema.Read(c, t, table, settings.CommandTimeoutSeconds, ct);
        // The third argument is true exactly when id is 0.
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(c, t, table, "ID", id, values, settings.CommandTimeoutSeconds, ct);
    }
    internal async Task DemandBankUnreferenced(SqlConnection c, SqlTransaction t, int id, string company, string businessDatabase, CancellationToken ct)
    {
        // These two column names are the ones searched for this bank account Id in other tables.
        string[] references = ["SirketBankaHesapId", "SirketBankaHesabiId"];
        // The predicate always returns false, so no table or column is excluded from the search.
        await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "SirketBankaHesaplari", "Id", id, references, (_, _, _) => false, ct);
        // When the business database differs from the connection's database, the same search runs
        // there too, so both are covered. When they match, it runs once.
        if (!string.Equals(c.Database, businessDatabase, StringComparison.OrdinalIgnoreCase))
            await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "SirketBankaHesaplari", "Id", id, references, (_, _, _) => false, ct, businessDatabase);
    }
    internal async Task DeleteBankAccount(SqlConnection c, SqlTransaction t, int id, string company, string businessDatabase, CancellationToken ct)
    {
        await DemandBankUnreferenced(c, t, id, company, businessDatabase, ct);
        // Matching on SirketKodu means an Id that belongs to another company deletes 0 rows and
        // raises a 409.
        var rows = await Execute(c, t, "DELETE dbo.SirketBankaHesaplari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", company));
        if (rows != 1) throw new CardRuleException("Şirket banka hesabı silinemedi; işlem geri alındı.", StatusCodes.Status409Conflict);
    }
    internal async Task DemandDivisionUnreferenced(SqlConnection c, SqlTransaction t, int id, string company, string businessDatabase, CancellationToken ct)
    {
        // Locks the division row and confirms it belongs to this company. It throws 409 otherwise,
        // and the BolumKodu read here drives the code checks below.
        var row = (await Read(c, t, "SELECT BolumKodu FROM dbo.Bolumler WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", company))).SingleOrDefault() ?? throw new CardRuleException("Bölüm bu şirkete ait değil.", StatusCodes.Status409Conflict);
        // First checks references by ID through BolumId columns, then references by code.
        await SqlRecordReferenceGuard.DemandNone(c, t, settings.CommandTimeoutSeconds, "Bolumler", "ID", id, ["BolumId"], (_, _, _) => false, ct);
        // The code search is scoped to this company. Its predicate is true only for
        // dbo.Bolumler.BolumKodu, the column that holds the division's own code.
        await SqlRecordReferenceGuard.DemandNoCode(c, t, settings.CommandTimeoutSeconds, Convert.ToString(row["BolumKodu"]), company, ["BolumKodu", "BolumNo", "AktifBolum"], (s, table, col) => s == "dbo" && table == "Bolumler" && col == "BolumKodu", ct);
        // The business-database pass uses a predicate that is always false.
        if (!string.Equals(c.Database, businessDatabase, StringComparison.OrdinalIgnoreCase)) await SqlRecordReferenceGuard.DemandNoCode(c, t, settings.CommandTimeoutSeconds, Convert.ToString(row["BolumKodu"]), company, ["BolumKodu", "BolumNo", "AktifBolum"], (_, _, _) => false, ct, businessDatabase);
    }
    internal async Task DeleteDivision(SqlConnection c, SqlTransaction t, int id, string company, string businessDatabase, CancellationToken ct)
    {
        await DemandDivisionUnreferenced(c, t, id, company, businessDatabase, ct);
        var rows = await Execute(c, t, "DELETE dbo.Bolumler WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", company));
        if (rows != 1) throw new CardRuleException("Bölüm silinemedi.", StatusCodes.Status409Conflict);
    }
    internal async Task Audit(SqlConnection c, SqlTransaction t, ErpIdentity actor, string scope, string database, int id, bool added, CancellationToken ct, IReadOnlyList<int>? deletedBankAccountIds = null, IReadOnlyList<int>? deletedDivisionIds = null, bool removedCompany = false, Dictionary<string, object?>? removedCompanyRow = null)
    {
        // A blank log database name is rejected before any SQL text is built.
        if (string.IsNullOrWhiteSpace(database)) throw new CardRuleException("İşlem günlüğü veritabanı belirlenemedi.", StatusCodes.Status409Conflict);
        // Example: deletedDivisionIds [4,7], added false and removedCompany false give Ekleme 0,
        // Degistirme 1 and Silme 1, and the details end with " Silinen bölüm ID: 4,7".
        var deleted = (removedCompany || deletedBankAccountIds is { Count: > 0 } || deletedDivisionIds is { Count: > 0 });
        // With a null removedCompanyRow, all three fields are null. Yıl uses GetValueOrDefault, so
        // a row without that key yields null, while a row missing SirketKodu or Adi throws.
        var recordText = removedCompany
            ? "Web App · Yalnız şirket tanım kaydı silindi. Şirket verileri, bölümler ve banka hesapları korundu. · " + BusinessAuditText.Fields(("Kod", removedCompanyRow?["SirketKodu"]), ("Ad", removedCompanyRow?["Adi"]), ("Yıl", removedCompanyRow?.GetValueOrDefault("Yıl")))
            : "Web App · Şirket tanımı, bölümler ve banka hesapları kaydedildi.";
        var details = recordText
            + (deletedBankAccountIds is { Count: > 0 } ? " Silinen şirket banka hesabı ID: " + string.Join(',', deletedBankAccountIds) : "")
            + (deletedDivisionIds is { Count: > 0 } ? " Silinen bölüm ID: " + string.Join(',', deletedDivisionIds): "");
        // The database name is bracket-quoted with "]" doubled so it stays one identifier. Tarih
        // uses local server time from DateTime.Now.
        await Execute(c, t, $"INSERT [{database.Replace("]", "]]")}].dbo.Log(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@date,N'Web App · Şirket Tanımı',@details,@actor,@name,99,2,@id,@scope,@add,@edit,@removed)", ct, ("@date", DateTime.Now), ("@actor", actor.Id), ("@name", actor.DisplayName + " · Web App"), ("@id", id), ("@scope", scope), ("@add", added), ("@edit", !added && !removedCompany), ("@details", details), ("@removed", deleted));
    }
}
internal sealed class CompanyRecordOwnership(SqlConnection connection, string company, int timeout, CompanyOwnershipKind kind)
{
    /// <summary>
    /// Table and key names come only from this switch, so the interpolated SQL below can name just
    /// these four table and column pairs. An unknown kind throws on every method call.
    /// </summary>
    private (string Table, string Key) Definition => kind switch
    {
        CompanyOwnershipKind.CrmMeeting => ("WebCrmMeetingCompany", "MeetingId"),
        CompanyOwnershipKind.SupplierMeeting => ("WebTedarikciGorusmeCompany", "MeetingId"),
        CompanyOwnershipKind.CrmSupport => ("WebCrmSupportCompany", "SupportId"),
        CompanyOwnershipKind.StationShift => ("WebStationShiftCompany", "ShiftId"),
        _ => throw new ArgumentException("Şirket eşlemesi kayıt türü geçersiz.")
    };
    private Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    /// <summary>
    /// Maps each record ID that belongs to this company to its version as 32 hex digits without
    /// hyphens. A duplicate record ID would make ToDictionary throw.
    /// </summary>
    internal async Task<Dictionary<int, string>> Assigned(SqlTransaction? tx, CancellationToken ct)
    {
        var (Table, Key) = Definition;
        var rows = await Rows(tx, $"SELECT [{Key}] RecordId,Version FROM dbo.[{Table}] WHERE CompanyCode=@company", ct, ("@company", company));
        return rows.ToDictionary(r => Convert.ToInt32(r["RecordId"])!, r => ((Guid)r["Version"]!).ToString("N"));
    }
    internal async Task<string> Demand(int id, SqlTransaction? tx, CancellationToken ct)
    {
        var (Table, Key) = Definition;
        // Locks the mapping row only when a transaction is passed; without one, it is a plain
        // read.
        var row = (await Rows(tx, $"SELECT CompanyCode,Version FROM dbo.[{Table}] {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")}WHERE [{Key}]=@id", ct, ("@id", id))).SingleOrDefault();
        // A missing mapping and a mapping owned by another company both throw the same
        // access-denied exception.
        if (row is null || !string.Equals(Convert.ToString(row["CompanyCode"]), company, StringComparison.Ordinal)) throw new ErpAccessDeniedException();
        return ((Guid)row["Version"]!).ToString("N");
    }
    /// <summary>
    /// An existing mapping for this company is left as it is, with the same version. One owned by
    /// another company is denied, and a missing one is inserted with a fresh GUID version. HOLDLOCK
    /// covers the missing key too, so two Ensure calls for one id in concurrent transactions take
    /// turns.
    /// </summary>
    internal async Task Ensure(int id, int user, SqlTransaction tx, CancellationToken ct)
    {
        var (Table, Key) = Definition;
        var current = await Rows(tx, $"SELECT CompanyCode FROM dbo.[{Table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{Key}]=@id", ct, ("@id", id));
        if (current.Count > 0) { if (!string.Equals(Convert.ToString(current[0]["CompanyCode"]), company, StringComparison.Ordinal)) throw new ErpAccessDeniedException(); return; }
        await Rows(tx, $"INSERT dbo.[{Table}]([{Key}],CompanyCode,Version,ChangedAt,ChangedBy) VALUES(@id,@company,@version,SYSDATETIME(),@user)", ct, ("@id", id), ("@company", company), ("@version", Guid.NewGuid()), ("@user", user));
    }
    /// <summary>
    /// Deletes only a mapping owned by this company; otherwise no row changes and no error is
    /// raised.
    /// </summary>
    internal Task Remove(int id, SqlTransaction tx, CancellationToken ct) { var d = Definition; return Rows(tx, $"DELETE dbo.[{d.Table}] WHERE [{d.Key}]=@id AND CompanyCode=@company", ct, ("@id", id), ("@company", company)); }
}
/// <summary>One negative-stock consignment candidate for dispatch.</summary>
internal sealed record ConsignmentDispatchSource(Dictionary<string, object> Row, decimal Remaining, string Material, bool Tracked, bool NegativeSerialStock, int[] OriginalSerials, string Version);
/// <summary>
/// Holds two boolean flags and no behaviour.
/// </summary>
internal sealed record ConsignmentDispatchCompany(bool Electronic, bool AllElectronic);
