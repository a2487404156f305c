/*
 * Serves stock figures for material vouchers, stock balances per warehouse location, and removal
 * of a voucher's accounting posting. Stocks builds on StockSnapshots, which sums signed movement
 * quantities (AnaMiktari × GirisCikisKodu) up to the voucher date and leaves out the voucher's own
 * lines. Unpost takes two calls. A call without a command returns a version hash of the voucher
 * and its posting preview. A later call must echo that hash with confirmation and the same scope
 * before the posting is removed and the voucher header reset, all in one serializable transaction.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class MaterialVoucherStore
{
    internal async Task<object> Stock(int materialId, DateTime date, int warehouseId, int targetWarehouseId, int documentId, int type, CancellationToken ct)
    {
        var row = await StockSnapshot(materialId, date, warehouseId, targetWarehouseId, documentId, type, ct);
        // TargetPrevious is null when no target warehouse applies, so targetPrevious is sent as
        // null rather than zero.
        return new { previous = DecimalText(row.Previous), targetPrevious = row.TargetPrevious is decimal target ? DecimalText(target) : null };
    }
    internal async Task<object> Stocks(MaterialVoucherStocksRequest input, CancellationToken ct)
    {
        var rows = await StockSnapshots(input, ct);
        // There is one entry per distinct material id, because StockSnapshots collapses duplicate
        // ids before it queries.
        return new { stocks = rows.Select(pair => new { materialId = pair.Key, previous = DecimalText(pair.Value.Previous), targetPrevious = pair.Value.TargetPrevious is decimal target ? DecimalText(target) : null }) };
    }
    internal async Task<object> LocationMaterials(string search, int warehouseId, CancellationToken ct)
    {
        if (search.Length > 100) throw new ArgumentException("Arama çok uzun.");
        var warehouse = await Lookup(null, "MalzemeAmbarlari", "ID", warehouseId, ct, true);
        // The query keeps only lines tied to a location (DepoAdresUrunYeriId>0) and groups with a
        // positive net balance. For example, an entry of 10 and an issue of 4 give 6 and are
        // listed, while 5 in and 5 out give 0 and are dropped. An empty search matches every
        // material.
        var rows = await Rows(null, "SELECT d.MalzemeId,d.DepoAdresUrunYeriId,COALESCE(SUM(d.AnaMiktari*d.GirisCikisKodu),0) quantity,m.Kodu code,m.Adi name FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.AmbarKodu=@warehouse AND d.DepoAdresUrunYeriId>0 AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0) AND " + MovementScope("d") + " GROUP BY d.MalzemeId,d.DepoAdresUrunYeriId,m.Kodu,m.Adi HAVING SUM(d.AnaMiktari*d.GirisCikisKodu)>0 ORDER BY m.Kodu,d.DepoAdresUrunYeriId", ct, ("@company", context.Company), ("@warehouse", S(warehouse, "AmbarKodu")), ("@search", search));
        var items = new List<object>();
        foreach (var row in rows)
        {
            // A row whose material lookup throws ErpAccessDeniedException is skipped silently.
            // scopedId joins material and location, e.g. material 12 at location 7 gives "12:7".
            try { var material = await Material(I(row, "MalzemeId"), null, ct); items.Add(new { scopedId = $"{I(row, "MalzemeId")}:{I(row, "DepoAdresUrunYeriId")}", materialId = I(row, "MalzemeId"), code = S(row, "code"), name = S(row, "name"), quantity = DecimalText(N(row, "quantity")), locationId = I(row, "DepoAdresUrunYeriId"), warehouseId = warehouseId, units = InvoiceUnits.Read(material) }); } catch (ErpAccessDeniedException) { }
        }
        return new { items };
    }
    internal async Task<object> Unpost(
        int id,
        MaterialVoucherCommand? input,
        AccountingVoucherContext accountingContext,
        Action verifyAccounting,
        CancellationToken ct)
    {
        // The serializable isolation keeps the snapshot, the posting preview and the later writes
        // consistent with each other until commit or rollback.
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);
        var record = await Snapshot(id, transaction, ct);
        var postingId = I(record.Header, "MuhasebeFisId");

        // Only a voucher linked to a posting can be unposted here.
        if (postingId <= 0)
        {
            throw new BrivoVel.Application.CardRuleException(
                "Bağlı muhasebe fişi bulunmuyor. Yalnız işaretlenmiş kaydın işaretini ayrı komutla kaldırabilirsiniz.",
                409);
        }

        // The voucher's date is checked against the period rules before anything is read for the
        // preview or written.
        await ErpDocumentPeriodRules.DemandDate(
            connection,
            transaction,
            context.Company,
            1,
            Convert.ToDateTime(record.Header["Tarih"]),
            timeout,
            ct);

        var accounting = new AccountingVoucherStore(
            connection,
            accountingContext,
            timeout,
            verifyAccounting);
        var preview = await accounting.PreviewSourcePosting(
            postingId,
            transaction,
            ct);
        // Both versions are hashed together, so a change to either the voucher or the posting
        // produces a different hex string.
        var version = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new { document = record.Version, posting = preview.Version })));

        // In preview mode nothing is written. The transaction commits only to release it, and the
        // caller receives the version to send back.
        if (input is null)
        {
            await transaction.CommitAsync(ct);
            return new { version, scope = context.Scope, postingId, postingPreview = preview.Number };
        }

        if (!input.Confirmed || input.Scope != context.Scope)
            throw new ErpAccessDeniedException();

        // A mismatch means data changed between the preview and the confirmation. The request is
        // refused with 409, and the transaction rolls back on dispose.
        if (input.Version != version)
        {
            throw new BrivoVel.Application.CardRuleException(
                "Malzeme veya muhasebe fişi onaydan sonra değişmiş. Önizlemeyi yenileyin.",
                409);
        }

        // The posting is removed first, using the previewed posting version, and then the header
        // link is cleared to 0. A failure before commit rolls back both.
        await accounting.RemoveSourcePosting(postingId, preview.Version, transaction, ct);
        await Write(transaction, "MalzemeFisleri", "Id", id, new Dictionary<string, object?>
        {
            ["Muhasebelesti"] = false,
            ["MuhasebeFisId"] = 0,
            ["DuzeltenKullaniciId"] = context.UserId,
            ["DuzeltenKullaniciAdiSoyadi"] = context.UserName + " · Web App",
            ["DuzeltmeZamani"] = DateTime.Now
        }, ct);
        await Log(transaction, "Muhasebe fişini sildi", record, record.Header, record.Lines, id, ct);
        await transaction.CommitAsync(ct);
        return new { id, confirmed = true };
    }
    private sealed record VoucherStockData(decimal Previous, decimal? TargetPrevious, IReadOnlyList<object?> Warehouses);
    /// <summary>
    /// Stock before the voucher, per material: the movements up to the voucher date in its warehouse,
    /// and in the target warehouse when one is given, leaving out the voucher's own lines. With
    /// includeRankedWarehouses the warehouses the guide ranks 1 to 5 (RehberSira) are listed too.
    /// </summary>
    private async Task<Dictionary<int, VoucherStockData>> StockSnapshots(MaterialVoucherStocksRequest input, CancellationToken ct, bool includeRankedWarehouses = false)
    {
        var warehouse = S(await Lookup(null, "MalzemeAmbarlari", "ID", input.WarehouseId, ct), "AmbarKodu");
        var target = input.TargetWarehouseId > 0 ? S(await Lookup(null, "MalzemeAmbarlari", "ID", input.TargetWarehouseId, ct), "AmbarKodu") : null;
        var ranked = includeRankedWarehouses ? await Rows(null, "SELECT ID,RehberSira,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND RehberSira BETWEEN 1 AND 5 ORDER BY RehberSira,ID", ct, ("@company", context.Company)) : [];
        var result = new Dictionary<int, VoucherStockData>();
        foreach (var id in input.MaterialIds.Distinct())
        {
            await Material(id, null, ct);
            // The voucher's own lines are excluded by document id and type, with types 21 and 22
            // treated as one pair. A document id of 0 excludes nothing. Tarih<=@date also counts
            // movements of other documents on the same date.
            async Task<decimal> Balance(string code) => N((await Rows(null, "SELECT COALESCE(SUM(AnaMiktari*GirisCikisKodu),0) Stock FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND MalzemeId=@id AND AmbarKodu=@warehouse AND Tarih<=@date AND NOT(@document>0 AND BelgeId=@document AND (Turu=@type OR (@type IN(21,22) AND Turu IN(21,22)))) AND " + MovementScope(),
                ct, ("@company", context.Company), ("@id", id), ("@warehouse", code), ("@date", input.Date), ("@document", input.DocumentId), ("@type", input.Type))).Single(), "Stock");
            var warehouses = new List<object?>();
            // Each ranked warehouse costs one balance query per material.
            foreach (var w in ranked) warehouses.Add(new { id = I(w, "ID"), rank = I(w, "RehberSira"), code = S(w, "AmbarKodu"), name = S(w, "Adi"), quantity = DecimalText(await Balance(S(w, "AmbarKodu"))) });
            // When no target warehouse is given, the target balance stays null and is not queried.
            result[id] = new(await Balance(warehouse), target is null ? null : await Balance(target), warehouses);
        }
        return result;
    }

    /// <summary>
    /// The replacements are ordinal, so they are case- and culture-sensitive, and are applied in
    /// the order written.
    /// </summary>
    internal static string PreviewMessage(string message) => message
        .Replace("güncellendi", "hesaplandı", StringComparison.Ordinal)
        .Replace("Güncellendi:", "Hesaplandı:", StringComparison.Ordinal)
        .Replace("Kayıtlar yazılıyor...", "Kayıt önizlemesi hazırlanıyor...", StringComparison.Ordinal)
        .Replace("Tamamlandı.", "Önizleme tamamlandı.", StringComparison.Ordinal);
    /// <summary>
    /// Longer texts are cut to their first 500 characters. Shorter ones are returned unchanged.
    /// </summary>
    internal static string AccountingError(string value) => value.Length <= 500 ? value : value[..500];
    internal static void Bind(Dictionary<string, object?> row, string names, int start, Action<int, object?> setter)
    {
        var keys = names.Split(',');
        // Each name maps to position start+i, and a missing key passes null. For example, "a,b"
        // with start 3 calls setter(3, row["a"]) and then setter(4, row["b"]). Names are not
        // trimmed, so spaces stay part of the key.
        for (var i = 0; i < keys.Length; i++) setter(start + i, row.GetValueOrDefault(keys[i]));
    }

}
