/*
 * Writes a credit sale row and its ledger row in the caller's transaction and links them together.
 * The order is: insert the credit, optionally set the ledger's HareketBelgeId to the credit id,
 * insert the ledger, store the ledger id in the credit's CariHareketId, then mark the detail row
 * when one is given.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class StationCreditWriter {
    SqlConnection connection;
    int timeout;
    public StationCreditWriter(SqlConnection connection, int timeout) {
        this.connection = connection;
        this.timeout = timeout;
    }
    internal async Task<(int CreditId, int LedgerId)> Insert(int? detail, Dictionary<string, object?> credit, Dictionary<string, object?> ledger, bool linkLedgerDocument, Dictionary<string, object?>? detailChanges, SqlTransaction tx, CancellationToken ct, bool sourceParameters = false) {
        if (!ReferenceEquals(tx.Connection, connection)) throw new ArgumentException("Veresiye aynı işlem içinde kaydedilmelidir.");
        // A null detail is allowed only without detailChanges. A given detail must be positive.
        if (detail is <= 0 || detail is null && detailChanges is not null) throw new ArgumentException("Veresiye satış detayı ilişkisi geçersiz.");
        async Task<int> Insert(string table, string key, int id, Dictionary<string, object?> values) {
            // With sourceParameters, only a copy with decimals passed through
            // LinkedReceiptAmounts.Stored is checked against the table schema. Write still
            // receives the unconverted values.
            if (sourceParameters) {
                var stored = values.ToDictionary(p => p.Key, p => p.Value is decimal money ? LinkedReceiptAmounts.Stored(money, 8) : p.Value);
                SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, table, timeout, ct), stored, id == 0);
            }
            return await SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct, sourceParameters ? (byte)8 : null, sourceParameters ? (byte)28 : null);
        }
        int creditId = await Insert("IstasyonVardiyaVeresiye", "Id", 0, credit);
        // This writes into the caller's ledger dictionary, so the caller sees the changed
        // HareketBelgeId.
        if (linkLedgerDocument) ledger["HareketBelgeId"] = creditId;
        int ledgerId = await Insert("CariHareketleri", "ID", 0, ledger);
        await Insert("IstasyonVardiyaVeresiye", "Id", creditId, new() { ["CariHareketId"] = ledgerId });
        // Copies detailChanges so the caller's dictionary does not get the two added keys.
        var changes = detailChanges is null ? new() : new Dictionary<string, object?>(detailChanges);
        changes["VeresiyeOnayladi"] = true; changes["VeresiyeId"] = creditId;
        if (detail is int id) await Insert("IstasyonVardiyaDetay", "Id", id, changes);
        return (creditId, ledgerId);
    }
}
