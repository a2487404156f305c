/*
 * Checks whether a message is a document warning, and writes warning entries to the error log
 * table. Write opens a serializable transaction and reads the table's schema. It fills the known
 * fields, adds the form name only if that column exists, and allocates an Id when the column is
 * not an identity. It then validates the record and inserts it with numbered parameters before
 * committing.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class ErpWarningLog
{
    /// <summary>
    /// Ordinal prefix match, so case and trailing details after a listed prefix do not matter
    /// beyond the prefix itself.
    /// </summary>
    internal static bool IsDocumentWarning(string message) =>
        new[] { "Maliyet altında satış var.", "Zararına satış engellendi.", "Stok seviyesi için onay gerekiyor.", "Stok seviyesi nedeniyle kayıt durduruldu.", "Risk limiti için onay gerekiyor.", "Risk limiti aşıldı.", "Sıfır fiyatlı kalemler için onay gerekiyor.", "Tevkifat sınırının altındaki işlem için kullanıcı onayı gerekiyor." }
            .Any(prefix => message.StartsWith(prefix, StringComparison.Ordinal));

    internal static async Task Write(SqlConnection connection, int timeout, string company, int user, string name, string form, string message, CancellationToken ct)
    {
        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var schema = await SqlRecordSchema.Read(connection, transaction, "LogHataBilgi", timeout, ct);
        var record = new Dictionary<string, object?>
        {
            ["Tarih"] = DateTime.Now,
            ["Header"] = "Web App · Belge kayıt uyarısı",
            ["Details"] = "Web App · " + message,
            ["KullaniciId"] = user,
            ["KullaniciAdiSoyadi"] = WebAppAudit.UserLabel(name),
            ["SirketKodu"] = company
        };
        if (schema.Any(c => Convert.ToString(c["name"]) == "FormAdi")) record["FormAdi"] = form;
        // Single throws if the table has no Id column, compared case-insensitively.
        var id = schema.Single(c => string.Equals(Convert.ToString(c["name"]), "Id", StringComparison.OrdinalIgnoreCase));
        // Only an explicit false flag triggers manual allocation; a missing or non-boolean flag
        // leaves Id unset.
        if (id["identityColumn"] is bool generated && !generated)
        {
            // The exclusive lock is held until commit, so concurrent writers cannot read the same
            // maximum. For example, a max of 41 gives 42, and an empty table gives 1.
            using var lockCommand = new SqlCommand("SELECT ISNULL(MAX(Id),0)+1 FROM dbo.LogHataBilgi WITH(TABLOCKX,HOLDLOCK)", connection, transaction) { CommandTimeout = timeout };
            record[Convert.ToString(id["name"])!] = await lockCommand.ExecuteScalarAsync(ct);
        }
        SqlRecordSchema.Validate(schema, record, true);
        var names = record.Keys.ToArray();
        // Column names are bracketed and values are bound as @p0, @p1 and so on, in the same order
        // as the keys.
        using var command = new SqlCommand($"INSERT dbo.LogHataBilgi ({string.Join(',', names.Select(f => "[" + f + "]"))}) VALUES ({string.Join(',', names.Select((_, i) => "@p" + i))})", connection, transaction) { CommandTimeout = timeout };
        for (var i = 0; i < names.Length; i++) command.Parameters.AddWithValue("@p" + i, record[names[i]]);
        await command.ExecuteNonQueryAsync(ct);
        await transaction.CommitAsync(ct);
    }
}
