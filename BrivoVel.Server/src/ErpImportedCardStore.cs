/*
 * Updates or inserts a customer (Cariler) or material (Malzemeler) card inside the caller's
 * transaction. Each call stamps audit columns, validates the values against the table's live
 * schema, writes through SqlRecordWriter and records a business-log entry. The caller's values
 * dictionary is changed in place, so afterwards it holds the audit fields and, on insert, the
 * company and type.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class ErpImportedCardStore
{
    internal static async Task Update(SqlConnection connection, SqlTransaction transaction, string table, string key, int id, Dictionary<string, object?> values, string company, int user, string username, int timeout, CancellationToken ct)
    {
        // Only these two table names pass, so the log type below is always 4 for Cariler or 1 for
        // Malzemeler.
        if (table is not ("Cariler" or "Malzemeler"))
            throw new ArgumentException("Aktarılan kart türü geçersiz.");
        var schema = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
        // Each audit value is added only when the schema has a column of that name, so tables
        // without those columns still validate. The user's name gets " · Web App" appended.
        foreach (var audit in new Dictionary<string, object?> { ["DuzeltenKullaniciId"] = user, ["DuzeltenKullaniciAdiSoyadi"] = username + " · Web App", ["DuzeltmeZamani"] = DateTime.Now })
            if (schema.Any(c => Convert.ToString(c["name"]) == audit.Key))
                values[audit.Key] = audit.Value;
        SqlRecordSchema.Validate(schema, values, false);
        await SqlRecordWriter.Write(connection, transaction, table, key, id, values, timeout, ct);
        await ErpBusinessLog.Write(connection, transaction, timeout, company, user, username, table == "Cariler" ? 4 : 1, 0, id, "Aktarım kartı güncellendi", false, ct);
    }

    internal static async Task<int> Insert(SqlConnection connection, SqlTransaction transaction, string table, string key, Dictionary<string, object?> values, string company, int user, string username, int timeout, CancellationToken ct, int type = 0)
    {
        if (table is not ("Cariler" or "Malzemeler"))
            throw new ArgumentException("Aktarılan kart türü geçersiz.");
        var schema = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
        foreach (var audit in new Dictionary<string, object?> { ["EkleyenKullaniciId"] = user, ["EkleyenKullaniciAdiSoyadi"] = username + " · Web App", ["EklemeZamani"] = DateTime.Now })
            if (schema.Any(c => Convert.ToString(c["name"]) == audit.Key))
                values[audit.Key] = audit.Value;
        values["SirketKodu"] = company;
        values["Turu"] = type;
        // Validation runs after the audit, company and type values are set, so those values are
        // checked too.
        SqlRecordSchema.Validate(schema, values, true);
        // Write is given id 0 here, and the id it returns is logged with Kodu and Adi, then
        // returned.
        int id = await SqlRecordWriter.Write(connection, transaction, table, key, 0, values, timeout, ct);
        await ErpBusinessLog.Write(connection, transaction, timeout, company, user, username, table == "Cariler" ? 4 : 1, 0, id, "Aktarım kartı eklendi", true, ct, details: ErpBusinessLog.Card(id, Convert.ToString(values.GetValueOrDefault("Kodu")), Convert.ToString(values.GetValueOrDefault("Adi"))));
        return id;
    }
}
