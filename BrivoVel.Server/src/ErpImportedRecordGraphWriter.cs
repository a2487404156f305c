/*
 * Writes an imported graph of related records in one transaction, replacing each declared
 * reference with the id of a record written earlier in the same graph. A first pass checks every
 * record before anything is written, so an invalid record stops this method before it inserts
 * anything. A second pass inserts in array order and returns the new ids by record index.
 */
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class ErpImportedRecordGraphWriter
{
    static readonly HashSet<string> Tables = ["Belgeler", "MalzemeFisleri", "BelgeDetaylari", "CariHareketleri", "KasaFisleri", "CariHareketFisleri", "BankaFisleri", "BankaHareketleri"];

    internal static async Task<int[]> Write(SqlConnection db, SqlTransaction tx, string company, ImportedRecordGraph graph, int timeout, CancellationToken ct, bool ncrSource = false)
    {
        if (graph.Records.Length == 0 || graph.Root < 0 || graph.Root >= graph.Records.Length)
            throw new ArgumentException("Aktarım kayıt planı boş veya geçersiz.");

        var ids = new int[graph.Records.Length];
        var schemas = new Dictionary<string, List<Dictionary<string, object?>>>();
        for (int i = 0; i < graph.Records.Length; i++)
        {
            var record = graph.Records[i];
            // Each table must use its expected key column (BelgeId for Belgeler, Id for
            // MalzemeFisleri, ID for the rest) and carry the caller's company in SirketKodu.
            if (!Tables.Contains(record.Table) || record.Key != (record.Table == "Belgeler" ? "BelgeId" : record.Table == "MalzemeFisleri" ? "Id" : "ID") || Convert.ToString(record.Values.GetValueOrDefault("SirketKodu")) != company)
                throw new ErpAccessDeniedException();
            // References may point only to earlier records, so their ids exist by the time this
            // record is written. A referenced field must not also be given a value.
            if (record.References.Any(r => r.Record < 0 || r.Record >= i || record.Values.ContainsKey(r.Field)))
                throw new ArgumentException("Aktarım kayıt bağlantısı geçersiz.");
            if (!schemas.ContainsKey(record.Table))
                schemas[record.Table] = await SqlRecordSchema.Read(db, tx, record.Table, timeout, ct);
            var trial = new Dictionary<string, object?>(record.Values);
            // Reference fields are set to 1 only so validation sees them filled, because the real
            // ids are known only in the second pass.
            foreach (var reference in record.References) trial[reference.Field] = 1;
            SqlRecordSchema.Validate(schemas[record.Table], trial, true);
        }

        for (int i = 0; i < graph.Records.Length; i++)
        {
            var record = graph.Records[i];
            var values = new Dictionary<string, object?>(record.Values);
            // Example: with records [Belgeler, BelgeDetaylari referencing record 0 in field
            // BelgeId], the detail row gets ids[0] from the first write.
            foreach (var reference in record.References) values[reference.Field] = ids[reference.Record];
            // When ncrSource is set, two extra byte values go to the writer: 8 for CariHareketleri
            // and 5 for other tables, then 28. Otherwise both are null.
            ids[i] = await SqlRecordWriter.Write(db, tx, record.Table, record.Key, 0, values, timeout, ct,
                ncrSource ? (byte)(record.Table == "CariHareketleri" ? 8 : 5) : null,
                ncrSource ? (byte)28 : null);
        }
        return ids;
    }
}
