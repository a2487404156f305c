/*
 * Reads and writes one company's foreign-trade definition tables over a single SQL connection.
 * List returns the rows for a mode. For "languages" it returns active materials with their
 * translations from the Languages table. For other modes it reads the mode's table directly. Save,
 * Delete and Standards each open a serializable transaction and re-list under update locks. They
 * compare client-sent version strings with fresh fingerprints, then write, log through
 * ErpBusinessLog and commit. Any exception before commit disposes the transaction, so no partial
 * write survives.
 */
using System.Data;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;
namespace BrivoVel.Server;
internal sealed class ForeignTradeStore(SqlConnection connection, string company, int timeout) {
    private SqlConnection connection = connection;
    private string company = company;
    private int timeout = timeout;
    /// <summary>
    /// Sends every query through SqlRowReader with this store's connection and timeout, and with
    /// the caller's transaction when one is given.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Read(SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    /// <summary>
    /// Number fields are converted to nvarchar(100), so their values come back as strings. Id is
    /// aliased to lowercase "id", which the other methods key on. Only gtip rows carry
    /// OtomatikOlusan.
    /// </summary>
    private static string Columns(ForeignTradeMode m) => "Id id," + string.Join(',', m.Fields.Select(f => f.Kind == "number" ? $"CONVERT(nvarchar(100),[{f.Key}]) [{f.Key}]" : $"[{f.Key}]")) + (m.Kind == "gtip" ? ",OtomatikOlusan" : "");
    internal async Task<List<Dictionary<string, object?>>> List(string kind, SqlTransaction? t = null, CancellationToken ct = default) {
        var m = ForeignTrade.Mode(kind);
        // Inside a transaction, UPDLOCK with HOLDLOCK keeps the listed rows and key ranges locked
        // until commit. Versions checked later then cannot go stale before the write.
        var locked = t == null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        // @company is always passed, even when the mode has no company filter and the query
        // ignores it.
        if (kind != "languages") return await Read(t, $"SELECT {Columns(m)} FROM dbo.[{m.Table}]{locked} {(m.Company ? "WHERE SirketKodu=@company" : "")} ORDER BY Id", ct, ("@company", company));
        var rows = await Read(t, "SELECT MalzemeId id,Kodu,Adi FROM dbo.Malzemeler" + locked + " WHERE SirketKodu=@company AND Aktif=1 ORDER BY MalzemeId", ct, ("@company", company));
        var translations = await Read(t, "SELECT Id,SourceId,UlkeKodu,Ceviri,CevirTxtDat FROM dbo.Languages" + locked + " WHERE SirketKodu=@company AND Module=1 AND Turu=1 ORDER BY Id", ct, ("@company", company));
        // Groups translations by their material id. A material without translations gets an empty
        // group, and each of its language fields is set to null.
        var translation = translations.ToLookup(r => Convert.ToInt32(r["SourceId"]!));
        foreach (var r in rows) {
            var values = translation[Convert.ToInt32(r["id"]!)].ToArray();
            // When a country has several translation rows, the one with the lowest Id wins,
            // because translations are ordered by Id.
            foreach (var f in ForeignTrade.Languages) r[f.Key] = values.FirstOrDefault(x => Equals(x["UlkeKodu"], f.Country))?.GetValueOrDefault("Ceviri");
            // Adds a fingerprint of the material's raw translation rows. The row version checked
            // by Save therefore changes when any of those rows changes.
            r["translationVersion"] = Snapshot(values);
        }
        return rows;
    }
    /// <summary>
    /// Versions each row, joins the results with '|' and versions that string again. Row order
    /// therefore matters, and an empty list still yields a value.
    /// </summary>
    internal static string Snapshot(IEnumerable<Dictionary<string, object?>> rows) => CardRecordValues.Version(new Dictionary<string, object?> { ["rows"] = string.Join('|', rows.Select(CardRecordValues.Version)) });
    /// <summary>
    /// A row that is gone, or outside this company's filter, is reported with the same 409 as a row
    /// whose version no longer matches.
    /// </summary>
    private static void CheckVersion(Dictionary<string, object?>? row, ForeignTradeRow input) { if (row == null || CardRecordValues.Version(row) != input.Version) throw new CardRuleException("Kayıt değişti veya erişilemiyor. Listeyi yeniden açın.", 409); }
    internal async Task Save(string kind, ForeignTradeWrite input, int user, string name, CancellationToken ct) {
        // Only ids above zero must be unique. Several new rows with Id 0 may be sent together.
        if (input.Rows == null || input.Rows.Length == 0 || input.Rows.Where(r => r.Id > 0).GroupBy(r => r.Id).Any(g => g.Count() > 1)) throw new ArgumentException("Kaydedilecek satırlar geçersiz.");
        // Parsing happens before the transaction opens, so malformed input fails without taking
        // locks.
        var parsed = input.Rows.Select(r => (Dictionary<string, object?>)ForeignTrade.Parse(kind, r)).ToArray();
        var m = ForeignTrade.Mode(kind);
        using SqlTransaction t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var rows = await List(kind, t, ct);
        var schema = await SqlRecordSchema.Read(connection, t, m.Table, timeout, ct);
        for (var i = 0; i < input.Rows.Length; i++) {
            var item = input.Rows[i]; var values = parsed[i]; var row = rows.SingleOrDefault(r => Convert.ToInt32(r["id"]) == item.Id);
            // Translations can only be attached to an existing material. A new row in languages
            // mode is rejected.
            if (item.Id > 0) CheckVersion(row, item); else if (kind == "languages") throw new ArgumentException("Malzeme seçin.");
            if (kind == "languages") {
                foreach (var f in ForeignTrade.Languages) {
                    // Looks up the existing translation for this material and country. A result of
                    // 0 means a new Languages row is inserted.
                    var ex = await Read(t, "SELECT TOP(1) Id FROM dbo.Languages WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Module=1 AND Turu=1 AND SourceId=@id AND UlkeKodu=@country ORDER BY Id", ct, ("@company", company), ("@id", item.Id), ("@country", f.Country));
                    var languageId = ex.Count == 0 ? 0 : Convert.ToInt32(ex[0]["Id"]);
                    string value = (string)values[f.Key]!;
                    // The text is stored twice: as Ceviri and as its UTF-8 bytes in CevirTxtDat.
                    var fields = new Dictionary<string, object?> { ["Ceviri"] = value, ["CevirTxtDat"] = System.Text.Encoding.UTF8.GetBytes(value) };
                    // Key columns are set only on insert. An update rewrites just the two text
                    // columns.
                    if (languageId == 0) { fields["Module"] = 1; fields["Turu"] = 1; fields["SourceId"] = item.Id; fields["UlkeKodu"] = f.Country; fields["SirketKodu"] = company; }
                    SqlRecordSchema.Validate(schema, fields, languageId == 0);
                    await SqlRecordWriter.Write(connection, t, "Languages", "Id", languageId, fields, timeout, ct);
                }
                // Writes one log entry per material, not one per language.
                await Log(t, m, item.Id, user, name, false, false, ct);
                continue;
            }
            var code = kind == "vehicles" ? "Plaka" : "Kodu";
            // The uniqueness check runs only for new rows or when the code value changed. Vehicles
            // use Plaka as their code.
            if (item.Id == 0 || !Equals(row![code], values[code])) {
                // For a new package the duplicate lookup reads KdvIstisnaKodlari instead of the
                // mode's table.
                var table = kind == "packages" && item.Id == 0 ? "KdvIstisnaKodlari" : m.Table;
                var duplicate = await Read(t, $"SELECT TOP(1) Id FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{code}]=@code AND Id<>@id", ct, ("@code", values[code]), ("@id", item.Id));
                // The message names the mode's first field label.
                if (duplicate.Count > 0) throw new CardRuleException("Bu " + m.Fields[0].Label + " zaten kayıtlı. Değerini değiştirin.", 409);
            }
            // A manually saved gtip row is marked not auto-created. The Standards reset, which
            // deletes OtomatikOlusan=1 rows, then leaves it in place.
            if (kind == "gtip") values["OtomatikOlusan"] = false;
            if (m.Company && item.Id == 0) values["SirketKodu"] = company;
            SqlRecordSchema.Validate(schema, values, item.Id == 0);
            // Write returns the row id, which is the new id on insert, so the log points at the
            // real record.
            var id = await SqlRecordWriter.Write(connection, t, m.Table, "Id", item.Id, values, timeout, ct);
            await Log(t, m, id, user, name, item.Id == 0, false, ct);
        }
        await t.CommitAsync(ct);
    }
    /// <summary>
    /// Takes the first and third '-' separated parts of mode.Code as integers. A code "12-a-34"
    /// gives 12 and 34.
    /// </summary>
    private Task Log(SqlTransaction t, ForeignTradeMode mode, int id, int user, string name, bool added, bool deleted, CancellationToken ct) => ErpBusinessLog.Write(connection, t, timeout, company, user, name, int.Parse(mode.Code.Split('-')[0]), int.Parse(mode.Code.Split('-')[2]), id, (mode.Kind == "dispatch-types" ? "İrsaliye · " : "Dış Ticaret · ") + mode.Title, added, ct, deleted);
    internal async Task Delete(string kind, ForeignTradeCommand input, int user, string name, CancellationToken ct) {
        // Languages rows cannot be deleted here, and the id must be positive.
        var m = ForeignTrade.Mode(kind); if (kind == "languages" || input.Id <= 0) throw new ArgumentException("Silinecek tanım seçin.");
        using SqlTransaction t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var rows = await List(kind, t, ct);
        // Wraps the id and version in a ForeignTradeRow with empty values so the same version
        // check applies.
        CheckVersion(rows.SingleOrDefault(r => Convert.ToInt32(r["id"]) == input.Id), new ForeignTradeRow(input.Id, input.Version, new()));
        using var command = new SqlCommand("DELETE dbo.[" + m.Table + "] WHERE Id=@id" + (m.Company ? " AND SirketKodu=@company" : ""), connection, t) { CommandTimeout = timeout };
        // @company is added even when the statement has no company filter.
        command.Parameters.AddWithValue("@id", input.Id); command.Parameters.AddWithValue("@company", company);
        // Anything other than exactly one deleted row aborts the transaction with 409.
        if (await command.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Kayıt silinemedi.", 409);
        await Log(t, m, input.Id, user, name, false, true, ct);
        await t.CommitAsync(ct);
    }
    internal async Task Standards(string kind, ForeignTradeCommand input, ForeignTradeStandard[] standards, int user, string name, CancellationToken ct) {
        var m = ForeignTrade.Mode(kind); if (!m.Standards || standards.Length == 0) throw new ArgumentException("Standart listesi geçersiz.");
        using SqlTransaction t = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var rows = await List(kind, t, ct);
        // Compares one fingerprint of the whole list. Any change to any row since the client
        // loaded it fails the call.
        if (Snapshot(rows) != input.Version) throw new CardRuleException("Liste değişti. Yenileyerek tekrar deneyin.", 409);
        if (kind == "gtip") {
            // Removes every auto-created gtip code. Manually saved ones keep OtomatikOlusan 0 and
            // stay.
            using var reset = new SqlCommand("DELETE dbo.GtipKodlari WHERE OtomatikOlusan=1", connection, t) { CommandTimeout = timeout };
            await reset.ExecuteNonQueryAsync(ct);
            var table = new DataTable(); table.Columns.Add("Kodu", typeof(string)); table.Columns.Add("Aciklamasi", typeof(string)); table.Columns.Add("OtomatikOlusan", typeof(bool));
            foreach (var s in standards) table.Rows.Add(s.Code, s.Name, true);
            // SqlBulkCopy skips constraints and triggers by default. These options make the bulk
            // insert enforce and fire them inside the same transaction.
            using var bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.CheckConstraints | SqlBulkCopyOptions.FireTriggers, t) { DestinationTableName = "dbo.GtipKodlari", BulkCopyTimeout = timeout };
            // Columns are mapped by name, so the DataTable's column order does not matter.
            foreach (DataColumn c in table.Columns) bulk.ColumnMappings.Add(c.ColumnName, c.ColumnName);
            await bulk.WriteToServerAsync(table, ct);
        } else {
            var schema = await SqlRecordSchema.Read(connection, t, m.Table, timeout, ct);
            foreach (var s in standards) {
                // A standard whose Kodu already exists updates that row. Otherwise id 0 makes
                // Write insert a new row.
                var row = rows.FirstOrDefault(r => Equals(r["Kodu"], s.Code)); var id = row == null ? 0 : Convert.ToInt32(row["id"]);
                // Packages keep the name in Adi, and the other modes keep it in Aciklama.
                var values = new Dictionary<string, object?> { ["Kodu"] = s.Code, [kind == "packages" ? "Adi" : "Aciklama"] = s.Name };
                if (id == 0 && m.Company) values["SirketKodu"] = company;
                SqlRecordSchema.Validate(schema, values, id == 0);
                var writeId = await SqlRecordWriter.Write(connection, t, m.Table, "Id", id, values, timeout, ct);
                // Adds the inserted row to the list, so a later standard with the same code
                // updates it instead of inserting a second row.
                if (row == null) rows.Add(new() { ["id"] = writeId, ["Kodu"] = s.Code });
            }
        }
        // Logs the whole import once, with record id 0 and marked as an addition.
        await Log(t, m, 0, user, name, true, false, ct);
        await t.CommitAsync(ct);
    }
}
