/*
 * Reads and saves a supplier's five criterion ratings and note on three document tables. Every
 * read first confirms the supplier through Customer, whose query adds the caller's access scope,
 * then queries Belgeler, MalzemeFisleri and Siparisler and tags each row with its table, labels,
 * composite id and version. Save rereads each line inside one serializable transaction, rejects
 * version mismatches, then writes the values and a log entry before committing.
 */
namespace BrivoVel.Server;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;

/// <summary>
/// Persistence of the suppliers' document evaluation ratings.
/// </summary>
internal sealed class SupplierEvaluationStore(
    SqlConnection connection, string company, int timeout, CustomerAccess access, bool hidePrices, bool allowHidden = true)
{
    /// <summary>
    /// The supplier's access row; throws when the customer is outside the
    /// caller's access scope.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Customer(
        int id, SqlTransaction? tx, CancellationToken ct)
    {
        using var command = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
        // Builds the access fragment for alias c on this same command; it is appended last to the
        // WHERE clause.
        string scope = SqlAccessScope.Customer(command, access, "c");
        // Inside a transaction the customer row gets UPDLOCK,HOLDLOCK so it stays fixed until
        // commit; reads without a transaction use no hints.
        command.CommandText =
            "SELECT c.CariId,c.Kodu,c.Adi,c.VergiNo,c.Aktif " +
            $"FROM dbo.Cariler c {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE c.CariId=@id AND c.SirketKodu=@company AND " + scope;
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@company", company);
        var rows = await SqlRowReader.Read(command, ct);
        // A customer in another company or outside the scope looks the same as a missing one.
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Documents of the customer in every kind. Optionally scoped to one
    /// document.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Read(
        int customer, CancellationToken ct, SqlTransaction? tx = null, string? table = null, int id = 0)
    {
        // Checked first so no document is read for a customer the caller cannot see; the returned
        // row is discarded.
        await Customer(customer, tx, ct);
        var result = new List<Dictionary<string, object?>>();
        // With no table all three kinds are read; a given name is used as is and resolved through
        // SupplierRules.Document.
        foreach (string name in table is null ? ["Belgeler", "MalzemeFisleri", "Siparisler"] : new[] { table })
        {
            var (key, types, label) = SupplierRules.Document(name);
            using var command = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = timeout };
            string scope = SqlAccessScope.Material(command, access, "b");
            // hidePrices returns NULL instead of GenelToplam; the table name is bracket-quoted
            // with ] doubled; allowHidden false keeps only rows whose GizliBelge is 0 or NULL; id
            // above 0 narrows to one document.
            command.CommandText =
                $"SELECT b.{key} BelgeId,b.No BelgeNo,b.Tarih,b.Turu,{(hidePrices ? "NULL" : "b.GenelToplam")} GenelToplam,b.Aciklama," +
                string.Join(',', Enumerable.Range(1, 5).Select(n => $"b.TedarikciDegerlendirmeKriter{n}")) + ",b.TedarikciDegerlendirmeNotu " +
                $"FROM dbo.[{name.Replace("]", "]]")}] b {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE b.SirketKodu=@company AND b.CariId=@customer AND b.Turu IN({types}) AND {scope} " +
                (allowHidden ? "" : "AND ISNULL(b.GizliBelge,0)=0") +
                (id > 0 ? $" AND b.{key}=@id" : "");
            command.Parameters.AddWithValue("@company", company);
            command.Parameters.AddWithValue("@customer", customer);
            // Always added, even when id is 0 and the text does not use it.
            command.Parameters.AddWithValue("@id", id);
            foreach (var row in await SqlRowReader.Read(command, ct))
            {
                row["Tablo"] = name;
                row["BelgeTuru"] = label;
                short type = Convert.ToInt16(row["Turu"]);
                row["BelgeTuruAdi"] = name == "Belgeler" ? ErpDocumentLabels.Fatura_Turu_SozelGetir(type)
                    : name == "MalzemeFisleri" ? ErpDocumentLabels.MalzemeFisi_Turu_SozelGetir(type) : "Verilen Sipariş";
                // A composite id such as Belgeler:42 keeps ids distinct across the three tables.
                row["id"] = $"{name}:{row["BelgeId"]}";
                // Derived from the row's values; Save compares it with the client's copy to detect
                // edits.
                row["version"] = CardRecordValues.Version(row);
                result.Add(row);
            }
        }
        // Newest first across all tables; rows whose Tarih is not a DateTime become null and sort
        // last.
        return result.OrderByDescending(r => r["Tarih"] as DateTime?).ToList();
    }

    /// <summary>
    /// Saves the ratings of the given documents; a stale version is rejected
    /// with 409.
    /// </summary>
    internal async Task Save(SupplierEvaluationSave input, int user, string actor,
        CancellationToken ct, Func<Task>? reauthorize = null)
    {
        // Runs before the transaction, so invalid input opens nothing.
        SupplierRules.Validate(input);
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        // Lines go in a fixed order of table name then id, so concurrent saves lock rows in the
        // same sequence.
        foreach (var line in input.Lines.OrderBy(l => l.Table, StringComparer.Ordinal).ThenBy(l => l.Id))
        {
            // Rereading with tx locks the customer and document rows and rechecks access and the
            // hidden filter for every line; a missing row is denied.
            var old = (await Read(input.CustomerId, ct, tx, line.Table, line.Id)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Ordinal comparison, so any difference gives 409; the uncommitted transaction is
            // rolled back on dispose and no line is saved.
            if (!string.Equals(Convert.ToString(old["version"]), line.Version, StringComparison.Ordinal))
                throw new CardRuleException("Belge değerlendirmesi değişti. Listeyi yenileyin.", 409);
            // Ratings[0] to Ratings[4] become Kriter1 to Kriter5, each converted by
            // SupplierRules.Rating.
            var values = Enumerable.Range(1, 5).ToDictionary(
                n => "TedarikciDegerlendirmeKriter" + n, n => (object?)SupplierRules.Rating(line.Ratings[n - 1]));
            // Blank or whitespace notes are stored as NULL.
            values["TedarikciDegerlendirmeNotu"] = string.IsNullOrWhiteSpace(line.Note) ? null : line.Note;
            // Values are checked against the table's schema read inside the same transaction.
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, line.Table, timeout, ct), values, false);
            // Item1 is the key column, the same one Read returns as BelgeId.
            await SqlRecordWriter.Write(connection, tx, line.Table,
                SupplierRules.Document(line.Table).Item1, line.Id, values, timeout, ct);
            // One entry per line in the same transaction, so it commits or rolls back with the
            // write.
            await ErpBusinessLog.Write(connection, tx, timeout, company, user, actor, 3, 3, line.Id,
                "Tedarikçi değerlendirmesi kaydedildi", false, ct,
                details: ErpBusinessLog.Fields(("Belge", old["BelgeNo"]), ("Tür", old["BelgeTuru"]), ("Cari", input.CustomerId)));
        }
        // Runs after every write but before commit; if it throws, nothing is committed.
        if (reauthorize is not null) await reauthorize();
        await tx.CommitAsync(ct);
    }
}
