/*
 * Deletes production documents and the serial/lot records tied to work orders, moves a serial/lot
 * to another work order, and offers a few read helpers. Delete, SeriesTransfer and SeriesDelete
 * each open a Serializable transaction, reload the record, and compare its computed Version with
 * the client's value, answering 409 on a mismatch. A client must therefore first obtain that
 * version from TreeVersion, SeriesList or SeriesOrders. Material and SeriesOrder are often called
 * only for their checks, whose ErpAccessDeniedException SeriesList catches. Each transaction is
 * disposed in a finally block, so an exception before commit leaves nothing applied.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionDocumentStore
{
    /// <summary>
    /// Pairs two lists of raw rows, Targets and Candidates, each row keyed by column name.
    /// </summary>
    internal sealed record ComponentData(List<Dictionary<string, object?>> Targets, List<Dictionary<string, object?>> Candidates);

    internal sealed partial record Snapshot(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, List<Dictionary<string, object?>> Quality, List<Dictionary<string, object?>> Vouchers, List<Dictionary<string, object?>> Movements, List<Dictionary<string, object?>> Lots, List<Dictionary<string, object?>> LotMoves, List<Dictionary<string, object?>> QualityResults, List<Dictionary<string, object?>> QualityResultDetails)
    {
        /// <summary>
        /// Declared as an init property with an empty default, so it sits outside the positional
        /// constructor and is never null unless explicitly set so.
        /// </summary>
        public List<Dictionary<string, object?>> Expenses { get; init; } = new();

        /// <summary>
        /// Recomputed on every access from the whole record, including child lists, so any changed
        /// child row changes the version.
        /// </summary>
        internal string Version => SectoralDefinitionStore.Version(this);
    }

    internal async Task<object> Delete(ProductionDocumentCommand input, CancellationToken ct)
    {
        // Scope is checked before the transaction opens, so a wrong scope never takes locks.
        Scope(input.Scope);
        if (!input.Confirmed)
        {
            throw new ArgumentException("Üretim silme onayı gerekiyor.");
        }
        // Serializable keeps the rows read for the version check from changing or gaining new
        // siblings until commit.
        var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            var s = await Read(input.Id, t, ct);
            // Optimistic concurrency: the client's version must equal the one computed from the
            // freshly read snapshot, else nothing is deleted.
            if (s.Version != input.Version)
            {
                throw new CardRuleException("Üretim veya bağlı kayıtlar değişti. Yeniden açın.", 409);
            }
            await RemoveVouchers(t, s, ct);
            // The locks hold the result ids so no result can be added or removed between listing
            // them and deleting their details.
            var results = await Rows(t, "SELECT Id FROM dbo.UretimKaliteKontrolSonuc WITH(UPDLOCK,HOLDLOCK) WHERE UretimId=@id", ct, ("@id", input.Id));
            foreach (var result in results)
            {
                // Details go first, one result id at a time, because they are keyed by result id
                // rather than by production id.
                await Exec(t, "DELETE dbo.UretimKaliteKontrolSonucDetaylari WHERE KaliteKontrolSonucId=@id", ct, ("@id", I(result, "Id")));
            }
            await Exec(t, "DELETE dbo.UretimKaliteKontrolSonuc WHERE UretimId=@id", ct, ("@id", input.Id));
            // In tree mode the quality rows live elsewhere and expense lines are removed instead;
            // outside it the reverse holds.
            if (!treeMode)
            {
                await Exec(t, "DELETE dbo.WebProductionQuality WHERE UretimId=@id AND SirketKodu=@c", ct, ("@id", input.Id), ("@c", context.Company));
            }
            await Exec(t, "DELETE dbo.UretimDetaylari WHERE UretimId=@id AND SirketKodu=@c", ct, ("@id", input.Id), ("@c", context.Company));
            if (treeMode)
            {
                await Exec(t, "DELETE dbo.UretimDetaylariMasraflar WHERE UretimId=@id AND SirketKodu=@c", ct, ("@id", input.Id), ("@c", context.Company));
            }
            // Runs after all child rows are gone, so any reference still found comes from
            // elsewhere; the predicate exempts the dbo.Uretimler.UretimId column itself.
            await SqlRecordReferenceGuard.DemandNone(connection, t, timeout, "Uretimler", "UretimId", input.Id, Array.Empty<string>(), (schema, table, field) => schema == "dbo" && table == "Uretimler" && field == "UretimId", ct);
            // Material is read before the header is deleted because its MalzemeId comes from the
            // snapshot and the result feeds the log entry.
            var material = await Material(I(s.Header, "MalzemeId"), t, ct, treeMode);
            await Exec(t, "DELETE dbo.Uretimler WHERE UretimId=@id AND SirketKodu=@c", ct, ("@id", input.Id), ("@c", context.Company));
            await Log(t, input.Id, "Sil", s.Header, material, ct);
            await transaction.CommitAsync(ct);
            return new { Id = input.Id, Deleted = true };
        }
        finally { if (transaction is not null) { transaction.Dispose(); } }
    }

    async Task<Dictionary<string, object?>> SeriesRead(int id, SqlTransaction t, CancellationToken ct)
    {
        // A missing row raises ErpAccessDeniedException, the same as a record the caller may not
        // see.
        var r = (await Rows(t, "SELECT * FROM dbo.UretimSeriLot WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // The result is discarded; the call is kept so material access is checked before the row
        // is returned.
        await Material(I(r, "MalzemeId"), t, ct);
        // Zero or negative IsEmriId means no work order is linked, so no order check is made.
        if (I(r, "IsEmriId") > 0)
        {
            await SeriesOrder(I(r, "IsEmriId"), t, ct);
        }
        return r;
    }
    async Task<Dictionary<string, object?>> SeriesOrder(int id, SqlTransaction t, CancellationToken ct)
    {
        // Loads the work order through Reference, then checks the order's material as well, so
        // both must pass for the row to be returned.
        var r = await Reference("UretimIsEmirleri", "IsEmriId", id, t, ct);
        await Material(I(r, "MalzemeId"), t, ct);
        return r;
    }

    internal async Task<object> SeriesList(int state, int order, CancellationToken ct)
    {
        // State 0 lists only rows not completed (null counts as not completed), 1 only completed
        // rows, 2 all rows; order 0 means no work order filter.
        if (state is < 0 or > 2 || order < 0)
        {
            throw new ArgumentException("Üretim seri filtresi geçersiz.");
        }
        var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            // An explicit order filter is checked up front, so an inaccessible order fails the
            // whole call instead of yielding an empty list.
            if (order > 0)
            {
                await SeriesOrder(order, t, ct);
            }

            var rows = await Rows(t, "SELECT s.* FROM dbo.UretimSeriLot s JOIN dbo.Malzemeler m ON m.MalzemeId=s.MalzemeId AND m.SirketKodu=@c WHERE (@o=0 OR s.IsEmriId=@o) AND (@state=2 OR @state=0 AND ISNULL(s.Tamamlandi,0)=0 OR @state=1 AND s.Tamamlandi=1) ORDER BY s.Id", ct, ("@c", context.Company), ("@o", order), ("@state", state));
            var result = new List<object?>();
            foreach (var row in rows)
            {
                Dictionary<string, object?>? orderRow = null;
                Dictionary<string, object?> material;
                // Rows whose material or work order fails the access check are skipped silently
                // rather than failing the list.
                try
                {
                    material = await Material(I(row, "MalzemeId"), t, ct);
                    if (I(row, "IsEmriId") > 0)
                    {
                        orderRow = await SeriesOrder(I(row, "IsEmriId"), t, ct);
                    }
                }
                catch (ErpAccessDeniedException)
                {
                    continue;
                }

                // Computed before any enrichment columns are added, so it matches the version
                // SeriesRead computes over the raw row in SeriesTransfer and SeriesDelete; moving
                // this line below would break those checks.
                row["version"] = SectoralDefinitionStore.Version(row);
                row["MalzemeAdi"] = S(material, "Adi");
                row["MalzemeKodu"] = S(material, "Kodu");
                row["IsemriNo"] = orderRow is null ? "" : S(orderRow, "No");
                row["IsEmriTarih"] = orderRow?.GetValueOrDefault("Tarih");
                row["IsEmriAciklama"] = orderRow is null ? "" : S(orderRow, "Aciklama");
                row["AktifAsama"] = "";
                // The stage is looked up by IsEmriAsamaId with the recipe stage restricted to the
                // company; at most the first match is used.
                var stages = await Rows(t, "SELECT a.Adi,a.BolumKodu,i.IsemriId FROM dbo.UretimIsEmriAsamalari i JOIN dbo.UretimReceteAsamalari a ON a.Id=i.AsamaId WHERE i.Id=@id AND a.SirketKodu=@c", ct, ("@id", I(row, "IsEmriAsamaId")), ("@c", context.Company));
                var stage = stages.FirstOrDefault();
                // AktifAsama stays empty unless the stage's department passes Department and its
                // work order passes the access check.
                if (stage is not null && Department(S(stage, "BolumKodu")))
                {
                    try
                    {
                        await SeriesOrder(I(stage, "IsemriId"), t, ct);
                        row["AktifAsama"] = S(stage, "Adi");
                    }
                    catch (ErpAccessDeniedException)
                    {
                    }
                }
                result.Add(row);
            }
            await transaction.CommitAsync(ct);
            // Prices.List is always true; Admin is passed along with it.
            return new { context.Scope, Prices = new { context.Admin, List = true }, items = result };
        }
        finally { if (transaction is not null) { transaction.Dispose(); } }
    }

    internal async Task<object> SeriesOrders(int id, CancellationToken ct)
    {
        var transaction = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            var serial = await SeriesRead(id, t, ct);
            // Lists open work orders of the company other than the serial's current one, which are
            // the targets SeriesTransfer will accept.
            var rows = await Rows(t, "SELECT * FROM dbo.UretimIsEmirleri WITH(HOLDLOCK) WHERE SirketKodu=@c AND IsEmriId<>@id AND ISNULL(Kapatildi,0)=0 ORDER BY IsEmriId", ct, ("@c", context.Company), ("@id", I(serial, "IsEmriId")));
            var items = new List<object?>();
            // Orders outside the allowed departments are filtered in memory; those with
            // inaccessible material are skipped.
            foreach (var row in rows.Where(r => Department(S(r, "BolumKodu"))))
            {
                Dictionary<string, object?> material;
                try
                {
                    material = await Material(I(row, "MalzemeId"), t, ct);
                }
                catch (ErpAccessDeniedException)
                {
                    continue;
                }
                items.Add(new { Id = I(row, "IsEmriId"), No = S(row, "No"), Tarih = row.GetValueOrDefault("Tarih"), MalzemeAdi = S(material, "Adi"), MalzemeKodu = S(material, "Kodu") });
            }
            await transaction.CommitAsync(ct);
            // The serial's version is returned so the client can pass it unchanged to
            // SeriesTransfer.
            return new { items, Version = SectoralDefinitionStore.Version(serial) };
        }
        finally { if (transaction is not null) { transaction.Dispose(); } }
    }
    internal async Task<object> SeriesTransfer(ProductionSeriesTransfer input, CancellationToken ct)
    {
        Scope(input.Scope);
        var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            var serial = await SeriesRead(input.Id, t, ct);
            if (SectoralDefinitionStore.Version(serial) != input.Version)
            {
                throw new CardRuleException("Seri/lot kaydı değişti. Yeniden yükleyin.", 409);
            }
            var target = await SeriesOrder(input.OrderId, t, ct);
            // A Kapatildi value of true, or the same order the serial already has, is rejected;
            // for example a serial on order 12 moved to order 12 gets 409.
            if (target.GetValueOrDefault("Kapatildi") is true || input.OrderId == I(serial, "IsEmriId"))
            {
                throw new CardRuleException("Mevcut iş emrinden farklı, açık bir iş emri seçin.", 409);
            }
            // The material follows the target order, so the serial always carries the same
            // MalzemeId as its new work order.
            await Exec(t, "UPDATE dbo.UretimSeriLot SET IsEmriId=@o,MalzemeId=@m WHERE Id=@id", ct, ("@o", input.OrderId), ("@m", I(target, "MalzemeId")), ("@id", input.Id));
            // The old order is logged by id and the new one by its No, read before commit from the
            // rows already loaded.
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, 1, input.Id, "Üretim Seri/Lot İş Emrine Aktar", false, ct, false, null, ErpBusinessLog.Fields(("Seri/Lot", S(serial, "SeriLotNo")), ("Eski İş Emri", I(serial, "IsEmriId")), ("Yeni İş Emri", S(target, "No"))));
            await transaction.CommitAsync(ct);
            return new { Ok = true };
        }
        finally { if (transaction is not null) { transaction.Dispose(); } }
    }
    internal async Task<object> SeriesDelete(ProductionDocumentCommand input, CancellationToken ct)
    {
        Scope(input.Scope);
        // Only admins may delete, and this is checked before confirmation or any database work.
        if (!context.Admin)
        {
            throw new ErpAccessDeniedException();
        }
        if (!input.Confirmed)
        {
            throw new ArgumentException("Seri/lot silme onayı gerekiyor.");
        }
        var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            var serial = await SeriesRead(input.Id, t, ct);
            if (SectoralDefinitionStore.Version(serial) != input.Version)
            {
                throw new CardRuleException("Seri/lot kaydı değişti. Yeniden yükleyin.", 409);
            }
            // Read before the delete so the log can record the material code and name.
            var material = await Material(I(serial, "MalzemeId"), t, ct);
            await Exec(t, "DELETE dbo.UretimSeriLot WHERE Id=@id", ct, ("@id", input.Id));
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.Name, 9, 1, input.Id, "Üretim Seri/Lot Sil", false, ct, true, null, ErpBusinessLog.Fields(("Seri/Lot", S(serial, "SeriLotNo")), ("Malzeme Kodu", S(material, "Kodu")), ("Malzeme Adı", S(material, "Adi")), ("İş Emri", I(serial, "IsEmriId")), ("Miktar", N(serial, "Miktar"))));
            await transaction.CommitAsync(ct);
            return new { Ok = true };
        }
        finally { if (transaction is not null) { transaction.Dispose(); } }
    }

    internal string TreeScope => context.Scope;

    /// <summary>
    /// ProductionColorRows is true only when the policy value is boolean true.
    /// </summary>
    internal object TreePresentation => new { context.CanPrices, ProductionColorRows = context.Policy.GetValueOrDefault("ProductionColorRows") is true };

    /// <summary>
    /// Returns only the snapshot version, which the client sends back to Delete for its concurrency
    /// check.
    /// </summary>
    internal async Task<object> TreeVersion(int id, CancellationToken ct)
    {
        var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var t = (SqlTransaction)transaction;
        try
        {
            var snapshot = await Read(id, t, ct);
            await transaction.CommitAsync(ct);
            return new { snapshot.Version };
        }
        finally { if (transaction is not null) { transaction.Dispose(); } }
    }

    /// <summary>
    /// An empty company code counts as shared, so such rows are visible to every company.
    /// </summary>
    bool Visible(Dictionary<string, object?> r) => S(r, "SirketKodu") == "" || S(r, "SirketKodu") == context.Company;

    RecipeMaterialAmount Amount(PlannedLine r)
    {
        // With the policy flag set, weights and volume come from the base unit columns scaled by
        // the line unit's factor; otherwise from the line unit's own columns unscaled.
        var basic = context.Policy.GetValueOrDefault("BirimHacimAgirlikBilgileriniAnaBrmGoreHesapla_BasitDuzen") is true;
        var unit = basic ? 1 : r.Unit.Sequence;
        var factor = basic ? r.Unit.Factor : 1m;
        // Example: unit sequence 2, factor 12, Brm1BrutKg 0.5; with the flag the gross value is
        // 0.5 × 12 = 6, without it Brm2BrutKg × 1.
        return new RecipeMaterialAmount(N(r.Values, "Miktar"), r.Unit.Factor, 0m, 0m, N(r.Material, $"Brm{unit}BrutKg") * factor, N(r.Material, $"Brm{unit}NetKg") * factor, N(r.Material, $"Brm{unit}Hacim") * factor);
    }
}
