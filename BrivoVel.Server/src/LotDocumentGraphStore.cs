/*
 * Reads, checks, deletes and moves the lot movement rows in dbo.TBL_DEPO_LOTHAREKET that document
 * lines in dbo.BelgeDetaylari point at through LotId and LotHareketId, and removes lot cards in
 * dbo.TBL_DEPO_LOTURUNYERI once nothing uses them. Read is the common gate: Delete,
 * PreservedConsignmentMovement and Transfer all call it first, so each movement they act on has
 * been matched to its line, lot, document, module and direction. All queries and writes run on the
 * caller's connection and transaction, and reads take UPDLOCK/HOLDLOCK, so the rows checked stay
 * locked until that transaction ends.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using static BrivoVel.Server.LotStore;

using Row = System.Collections.Generic.Dictionary<string, object?>;
namespace BrivoVel.Server;

/// <summary>
/// module is compared with each movement's Modul column and also decides how the expected direction
/// is derived in Read.
/// </summary>
sealed class LotDocumentGraphStore(
    SqlConnection connection,
    SqlTransaction? transaction,
    string company,
    int timeout,
    int module = 3)
{
    /// <summary>
    /// A missing key or a null value reads as 0 (or "" in S), so a line without LotId counts as
    /// having no lot.
    /// </summary>
    static int I(Row row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
    static decimal N(Row row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0m);
    static string S(Row row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";

    /// <summary>
    /// Consignment ownership and alias checks use the same connection, transaction, company and
    /// timeout as this store.
    /// </summary>
    readonly LotConsignmentLinks consignmentLinks = new(connection, transaction, company, timeout);

    /// <summary>
    /// Queries run inside the caller's transaction, so the lock hints below hold until it commits
    /// or rolls back.
    /// </summary>
    Task<List<Row>> Rows(string sql, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);

    /// <summary>
    /// Matches the movement table's own BelgeDetayId column, in the same shape as the reference
    /// predicates passed to SqlRecordReferenceGuard below.
    /// </summary>
    internal static bool OwnReference(string schema, string table, string field)
        => schema == "dbo" && table == "TBL_DEPO_LOTHAREKET" && field == "BelgeDetayId";

    /// <summary>
    /// Returns a map from line ID to its validated movement; lines with no lot, lots without a
    /// movement, and movements owned by another line are left out, and any inconsistency throws.
    /// </summary>
    internal async Task<Dictionary<int, Row>> Read(IReadOnlyCollection<Row> lines, CancellationToken ct)
    {
        var result = new Dictionary<int, Row>();
        // Ordering by lot, then ID, makes rows get visited and locked in the same order on every
        // call.
        foreach (var line in lines.OrderBy(l => I(l, "LotId")).ThenBy(l => I(l, "ID")))
        {
            int id = I(line, "ID"), lotId = I(line, "LotId"), moveId = I(line, "LotHareketId");
            // Finds both the movement that points at this line and the one this line points at; if
            // these are two different rows the count is 2 and the check below throws.
            var movements = await Rows("""
                SELECT * FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK)
                WHERE BelgeDetayId=@detail OR (ID=@move AND @move>0)
                """, ct, ("@detail", id), ("@move", moveId));
            // A line with no lot, no movement pointer and no movement pointing at it has nothing
            // to check.
            if (lotId == 0 && moveId == 0 && movements.Count == 0)
                continue;
            var card = await DocumentCard(connection, transaction, lotId, company, timeout, ct);
            // The lot card must exist, belong to the same material as the line, and the line must
            // belong to this store's company.
            if (card == null || I(card, "MalzemeID") != I(line, "MalzemeId") || S(line, "SirketKodu") != company)
                throw new ErpAccessDeniedException();
            // A lot assigned to the line with no movement yet is valid and simply not returned.
            if (moveId == 0 && movements.Count == 0)
                continue;
            if (movements.Count != 1)
                throw new CardRuleException("Lot hareketinin belge bağlantısı eksik veya yinelenmiş. Lot: " + lotId);
            var move = movements.Single();
            int owner = await consignmentLinks.Owner(line, move, ct);
            // A movement claimed by a different line through a consignment link is that line's to
            // handle, so it is skipped rather than rejected.
            if (owner > 0 && owner != id) continue;
            // Example: a line with LotHareketId 0 but a movement whose BelgeDetayId is this line
            // fails the ID comparison. With module 1 the expected TUR is the line's
            // GirisCikisKodu, otherwise DocumentLotRules.Direction of its Turu.
            if (I(move, "ID") != moveId || I(move, "LOTURUNYERIID") != lotId ||
                I(move, "BelgeDetayId") != id || I(move, "IlgiliFisId") != I(line, "BelgeId") ||
                I(move, "Modul") != module || I(move, "TUR") != (module == 1
                    ? I(line, "GirisCikisKodu") : DocumentLotRules.Direction(I(line, "Turu"))))
                throw new CardRuleException("Lot hareketi belge kalemiyle uyuşmuyor. Kalem: " + id);
            await consignmentLinks.HasAliases(line, move, ct);
            result[id] = move;
        }
        return result;
    }

    /// <summary>
    /// With preserveCards the lines keep existing but lose their lot fields; otherwise lot cards
    /// left unused by the removed movements are deleted too.
    /// </summary>
    internal async Task Delete(IReadOnlyCollection<Row> lines, CancellationToken ct, bool preserveCards = false)
    {
        // Every line is checked for consignment shipments that use it as a source before anything
        // is deleted, so a refusal leaves no partial deletion.
        foreach (var source in lines.OrderBy(l => I(l, "ID")))
        {
            var consumers = await Rows("""
                SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK)
                WHERE EmanetSevkId=@source
                """, ct, ("@source", I(source, "ID")));
            if (consumers.Count > 0)
                throw new CardRuleException("Kaynak kalem silinmeden önce bağlı emanet sevkiyatı geri alınmalıdır.");
        }
        var moves = await Read(lines, ct);
        foreach (var move in moves.Values)
        {
            // The predicate singles out BelgeDetaylari.LotHareketId, the lines' own pointers to
            // this movement.
            await SqlRecordReferenceGuard.DemandNone(connection,
                transaction, timeout, "TBL_DEPO_LOTHAREKET", "ID", I(move, "ID"),
                ["LotHareketId"], static (schema, table, field) => schema == "dbo"
                    && table == "BelgeDetaylari" && field == "LotHareketId", ct);
            await using var command = new SqlCommand("DELETE dbo.TBL_DEPO_LOTHAREKET WHERE ID=@id", connection, transaction) { CommandTimeout = timeout };
            command.Parameters.AddWithValue("@id", I(move, "ID"));
            // Any count other than one means the row vanished or changed since Read locked it.
            if (await command.ExecuteNonQueryAsync(ct) != 1)
                throw new CardRuleException("Lot hareketi değişmiş.");
        }
        // Only lines that had a lot or movement are rewritten; lot cards are left in place.
        if (preserveCards)
        {
            foreach (var line in lines.Where(l => I(l, "LotId") > 0 || I(l, "LotHareketId") > 0))
                await SqlRecordWriter.Write(connection, transaction, "BelgeDetaylari", "ID", I(line, "ID"), new Row
                {
                    ["LotId"] = 0,
                    ["LotHareketId"] = 0,
                    ["LotYeniOlustu"] = false
                }, timeout, ct);
            return;
        }
        // All line IDs are passed so a card referenced only by lines in this batch still counts as
        // unused.
        foreach (var lotId in moves.Values.Select(m => I(m, "LOTURUNYERIID")).Distinct().Order())
            await DeleteEmptyCard(lotId, lines.Select(l => I(l, "ID")).ToArray(), ct);
    }

    internal Task<bool> HasConsignmentAliases(Row source, Row movement, CancellationToken ct)
        => consignmentLinks.HasAliases(source, movement, ct);

    /// <summary>
    /// Returns 0 when the line is missing, has no movement pointer, or points at a movement that no
    /// longer exists; otherwise the pointer must still be owned by this line, on the same lot, with
    /// consignment aliases, or the call throws.
    /// </summary>
    internal async Task<int> PreservedConsignmentMovement(int detail, int lot, CancellationToken ct)
    {
        if (detail <= 0) return 0;
        var lines = await Rows("""
            SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK)
            WHERE ID=@id AND SirketKodu=@company
            """, ct, ("@id", detail), ("@company", company));
        var source = lines.SingleOrDefault();
        if (source is null || I(source, "LotHareketId") <= 0) return 0;
        var moves = await Rows("SELECT * FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id", ct, ("@id", I(source, "LotHareketId")));
        if (moves.Count == 0) return 0;
        var owners = await Read([source], ct);
        return owners.TryGetValue(detail, out var owner) && I(source, "LotId") == lot
            && await HasConsignmentAliases(source, owner, ct)
            ? I(owner, "ID")
            : throw new CardRuleException("Önceki lot hareketi kaldırılmadı veya emanet sahipliği değişti. İşlem geri alındı.");
    }

    /// <summary>
    /// Deletes the card only if no movement and no line outside removedDetails refer to it, no
    /// other reference is found, and it belongs to this company.
    /// </summary>
    internal async Task DeleteEmptyCard(int lotId, int[] removedDetails, CancellationToken ct)
    {
        var remainingMove = await Rows("SELECT TOP(1) ID FROM dbo.TBL_DEPO_LOTHAREKET WITH(UPDLOCK,HOLDLOCK) WHERE LOTURUNYERIID=@id",
            ct, ("@id", lotId));
        if (remainingMove.Count > 0) return;
        var otherDetails = await Rows("SELECT ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE LotId=@id",
            ct, ("@id", lotId));
        if (otherDetails.Any(d => !removedDetails.Contains(I(d, "ID")))) return;
        try
        {
            // The exemptions cover lines' LotId, already checked above, and the card's own ID
            // column.
            await SqlRecordReferenceGuard.DemandNone(connection, transaction, timeout,
                "TBL_DEPO_LOTURUNYERI", "ID", lotId,
                ["LotId", "LotUrunYeriId", "LOTURUNYERIID", "URETILENLOTURUNYERIID"],
                static (schema, table, field) => schema == "dbo"
                    && ((table == "BelgeDetaylari" && field == "LotId") ||
                        (table == "TBL_DEPO_LOTURUNYERI" && field == "ID")), ct);
        }
        catch (CardRuleException)
        {
            // A reference found here keeps the card instead of failing the caller's deletion.
            return;
        }

        // AND binds before OR, so a card with no FIRMA is deleted only when its material belongs
        // to this company; when nothing matches, nothing is deleted and no error is raised.
        await using var command = new SqlCommand("""
            DELETE dbo.TBL_DEPO_LOTURUNYERI WHERE ID=@id
            AND (FIRMA=@company OR ISNULL(FIRMA,'')=''
                 AND EXISTS(SELECT 1 FROM dbo.Malzemeler
                    WHERE Malzemeler.MalzemeId=TBL_DEPO_LOTURUNYERI.MalzemeID
                    AND Malzemeler.SirketKodu=@company))
            """, connection, transaction) { CommandTimeout = timeout };
        command.Parameters.AddWithValue("@id", lotId);
        command.Parameters.AddWithValue("@company", company);
        await command.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Moves all or part of the original line's movement to targetDetail, splitting the movement
    /// row when only part is moved, and repoints both lines.
    /// </summary>
    internal async Task Transfer(Row original, int targetDetail, int targetDocument, decimal quantity, Row targetValues, CancellationToken ct)
    {
        // The target line's movement pointer is reset first, and the row count confirms that the
        // target line exists under this company.
        if (targetDetail != I(original, "ID"))
        {
            await using var clear = new SqlCommand("""
                UPDATE dbo.BelgeDetaylari SET LotHareketId=0 WHERE ID=@id AND SirketKodu=@company
                """, connection, transaction) { CommandTimeout = timeout };
            clear.Parameters.AddWithValue("@id", targetDetail);
            clear.Parameters.AddWithValue("@company", company);
            if (await clear.ExecuteNonQueryAsync(ct) != 1) throw new ErpAccessDeniedException();
        }
        var moves = await Read([original], ct);
        // The target stays cleared when the original has no movement of its own to give.
        if (moves.Count == 0)
            return;
        var move = moves[I(original, "ID")];
        decimal total = N(move, "ANAMIKTAR"), remaining;
        if ((remaining = N(original, "AnaMiktari")) <= decimal.Zero || quantity <= decimal.Zero || quantity > remaining)
            throw new ArgumentException("Aktarılacak lot belge miktarı geçersiz.");
        decimal documentQuantity = quantity;
        bool full = quantity == remaining;
        // Converts from document units to movement units. Example: line quantity 10, movement
        // ANAMIKTAR 25, transferring 4 gives 4*25/10 = 10, leaving 15 on the original.
        quantity = quantity * total / remaining;
        // Because quantity and remaining are positive here, a negative movement total makes the
        // converted amount negative and fails.
        if (quantity < decimal.Zero || quantity > total)
            throw new ArgumentException("Aktarılacak lot ana miktarı geçersiz.");

        // The checker is built from each movement column's scale, and the derived amounts are
        // passed to it with their target column names before being written.
        var exact = SqlDecimalPrecision.Checker(await Rows("""
            SELECT name,scale FROM sys.columns
            WHERE object_id=OBJECT_ID('dbo.TBL_DEPO_LOTHAREKET')
            """, ct));
        exact(quantity, "ANAMIKTAR");
        var fields = new Dictionary<string, object?>(move);
        fields.Remove("ID"); fields["ANAMIKTAR"] = quantity;
        fields["BelgeDetayId"] = targetDetail; fields["IlgiliFisId"] = targetDocument;
        // A partial transfer keeps the original row with the leftover amounts and moves the rest
        // to a copy.
        if (!full)
        {
            await SqlRecordWriter.Write(connection, transaction, "TBL_DEPO_LOTHAREKET", "ID",
                I(move, "ID"), new Row { ["ANAMIKTAR"] = total - quantity }, timeout, ct);
            if (fields.TryGetValue("ParcaAdeti", out var pieces) && pieces != null)
            {
                // Pieces move in the same ratio. Example: 8 pieces, 4 of 10 transferred gives 3.2,
                // which must fit the ParcaAdeti scale.
                decimal movedPieces = N(move, "ParcaAdeti") * documentQuantity / remaining;
                exact(movedPieces, "ParcaAdeti");
                fields["ParcaAdeti"] = movedPieces;
                await SqlRecordWriter.Write(connection, transaction, "TBL_DEPO_LOTHAREKET", "ID",
                    I(move, "ID"), new Row { ["ParcaAdeti"] = N(move, "ParcaAdeti") - movedPieces }, timeout, ct);
            }
        }
        // A full transfer rewrites the existing row; a partial one passes key 0, and the returned
        // ID is what the target line is pointed at.
        int id = await SqlRecordWriter.Write(connection, transaction, "TBL_DEPO_LOTHAREKET", "ID", full ? I(move, "ID") : 0, fields, timeout, ct);
        // After a full move to another line the original must stop pointing at the movement it no
        // longer owns.
        if (full && targetDetail != I(original, "ID"))
            await SqlRecordWriter.Write(connection, transaction, "BelgeDetaylari", "ID", I(original, "ID"), new Row { ["LotHareketId"] = 0 }, timeout, ct);
        // LotYeniOlustu is copied from the original, defaulting to false when absent.
        await SqlRecordWriter.Write(connection, transaction, "BelgeDetaylari", "ID", targetDetail, new Row
        {
            ["LotId"] = I(original, "LotId"),
            ["LotHareketId"] = id,
            ["LotYeniOlustu"] = original.GetValueOrDefault("LotYeniOlustu") ?? false
        }, timeout, ct);
    }
}
