/*
 * Bulk-edits material purchase prices and USD/EUR purchase rates for production recipes, prepares
 * the bulk price list, and reprices in-use recipes. BulkSave and BulkUpdate open a serializable
 * transaction on the shared connection and reload the list through BulkRaw. They compare its
 * version with the one the client sent and reject with 409 if they differ. Only then do they write
 * and log each change, committing once at the end. BulkPrepare reads outside any transaction, but
 * makes the same version check before building per-material recipe and last prices.
 */
using System.Data;
using System.Globalization;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    internal async Task<object> BulkSave(
        string kind,
        RecipeBulkPrices input,
        ErpDatabaseSettings settings,
        string department,
        CancellationToken ct)
    {
        // Scope mismatch, null change or rate collections, or any rate code other than USD or EUR
        // are all treated as access denial rather than a validation error.
        if (input.Scope != context.Scope
            || input.Changes == null
            || input.Rates == null
            || input.Rates.Keys.Any(k => k is not "USD" and not "EUR"))
            throw new ErpAccessDeniedException();
        // An empty change list skips price validation but still lets the rate loop run.
        if (input.Changes.Length != 0) PriceRecordRules.Validate(new PriceRecordSave(input.Scope, input.Changes));
        // Serializable isolation keeps the rows read by BulkRaw locked until commit, so the
        // version check below stays valid through all writes.
        using var tx = (SqlTransaction)
            await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var raw = await BulkRaw(kind, tx, ct);
        if (SectoralDefinitionStore.Version(raw) != input.Version)
            throw new CardRuleException(
                "Fiyatlar, reçeteler, kurlar veya malzemeler değişmiş. Listeyi yenileyin.", 409);
        var store = new SqlMaterialPriceStore(settings, context.Company);
        // The price scale is read once inside the transaction and reused for every net price
        // calculation.
        var scale = await store.PriceScale(connection, tx, ct);
        foreach (var change in input.Changes)
        {
            if (change.Delete) throw new ArgumentException("Toplu reçete ekranından fiyat kartı silinmez.");
            Dictionary<string, object>? row = null;
            // Id 0 means a new price card; a positive Id must match a price row already in the
            // loaded list.
            if (change.Id > 0)
            {
                row = raw.Prices.SingleOrDefault(r => I(r, "ID") == change.Id)
                    ?? throw new ErpAccessDeniedException();
            }
            // The material must belong to the loaded list, so a change cannot reach materials
            // outside this kind and company.
            var material = raw.Materials.SingleOrDefault(r => I(r, "MalzemeId") == change.MaterialId)
                ?? throw new ErpAccessDeniedException();
            // Per-row optimistic check on top of the list version: both the material and any
            // existing price row must still match what the client saw.
            if (change.MaterialVersion != PriceRecordStore.Version(material)
                || row != null && change.Version != PriceRecordStore.Version(row))
                throw new CardRuleException("Fiyat veya malzeme değişmiş. Listeyi yenileyin.", 409);
            // Only fields listed in BulkPriceFields are accepted, minus the material link and the
            // named computed or category fields, which the client may not set here.
            if (change.Values == null || change.Values.Keys.Any(k =>
                !BulkPriceFields.Any(f => f.Field == k)
                || k == "MalzemeId" || k == "ReceteFiyati" || k == "SonAlisFiyat" || k == "TlTutari"
                || k == "MalzemeKategori" || k == "MalzemeAltKategori"))
                throw new ArgumentException("Fiyat alanlarını kontrol edin.");
            var values = PriceRecordRules.Prepare(
                1, row, change.Values, DateTime.Today);
            // The net price is recomputed from the material's sales and purchase VAT and the
            // scale; the last flag is true when an existing card is being moved to another
            // material.
            values["Fiyat"] = PriceRecordRules.NetPrice(
                1, row, change.Values, values,
                N(material, "Kdv"), N(material, "AlisKdv"), scale,
                row != null && I(row, "MalzemeId") != change.MaterialId);
            // The department is stamped after the price calculation and before reference checks
            // and saving, overriding whatever Prepare produced.
            values["BolumKodu"] = department;
            await store.ValidateReferences(
                connection, tx, change.MaterialId, values, ct,
                row, row != null && I(row, "MalzemeId") != change.MaterialId, true);
            // Any non-manual mode consumes a number from the chosen template. Manual mode on a new
            // card with an empty code falls back to the first standard template. Manual mode with
            // a code or on an existing card consumes nothing.
            if (change.NumberMode != "manual")
                await ErpNumbering.Consume(
                    connection, tx, new(context.Company, context.UserId, department, 1, 101),
                    change.NumberMode, change.NumberTemplateId, S(values, "No"), ct, false);
            else if (change.Id == 0 && S(values, "No") == "")
            {
                var scope = new ErpNumberScope(
                    context.Company, context.UserId, department, 1, 101);
                var opt = (await ErpNumbering.Read(connection, tx, scope, ct, false))
                    .FirstOrDefault(n => n.Mode == "standard")
                    ?? throw new CardRuleException(
                        "Fiyat kodu girin veya ERP numara şablonu tanımlayın.", 400);
                // The previewed number becomes the code and is consumed in the same transaction,
                // so a rollback also releases it.
                values["No"] = opt.Preview;
                await ErpNumbering.Consume(
                    connection, tx, scope, opt.Mode, opt.Id, opt.Preview, ct, false);
            }
            // Save returns the stored id, which the log entry needs; the entry is flagged as an
            // insert when Id was 0.
            var id = await store.Save(connection, tx, change.MaterialId, change.Id, values, ct);
            await ErpBusinessLog.Write(
                connection, tx, timeout, context.Company, context.UserId, context.Name,
                9,
                Cost(kind) ? 4 : 3, id, "Toplu Reçete Alış Fiyatı", change.Id == 0, ct, false, null,
                ErpBusinessLog.Card(
                    values.GetValueOrDefault("No"),
                    ErpBusinessLog.RecordName(
                        material.GetValueOrDefault("Kodu"),
                        material.GetValueOrDefault("Adi")),
                    values.GetValueOrDefault("Aciklama")),
                null);
        }
        // Rates are written after all price cards, in the same transaction.
        foreach (var pair in input.Rates)
        {
            // A value that does not parse to a decimal is rejected with 400.
            var parsed = MaterialCardEditing.Parse("AlisKuru", "number", pair.Value) as decimal?
                ?? throw new CardRuleException("Alış kurunu kontrol edin.", 400);
            var old = raw.Rates.Where(r => S(r, "MerkezBankasiKodu") == pair.Key).ToArray();
            // More than one existing row for the same code is a conflict the user must resolve in
            // the rate list.
            if (old.Length > 1)
                throw new CardRuleException(
                    $"Aynı gün için birden fazla {pair.Key} kur kaydı var. Kur rehberinde düzeltin.", 409);
            var values = new Dictionary<string, object?> { ["AlisKuru"] = parsed };
            // With no existing row a full record is built: the currency type is looked up under
            // HOLDLOCK, the other rate columns are zeroed, and the row is dated today.
            if (old.Length == 0)
            {
                var currency = await Rows(tx,
                    "SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE MerkezBankasıKodu=@code",
                    ct, ("@code", pair.Key));
                var found = currency.SingleOrDefault() ?? throw new CardRuleException(
                    $"{pair.Key} döviz türü bulunamadı.", 400);
                values["DovizTuru"] = found["DovizTuru"];
                values["MerkezBankasiKodu"] = pair.Key;
                values["SatisKuru"] = 0m;
                values["EfektAlis"] = 0m;
                values["EfektSatis"] = 0m;
                values["Tarih"] = DateTime.Today;
                values["GuncellemeZamani"] = DateTime.Now;
                values["SirketKodu"] = context.Company;
            }
            // Id 0 inserts; otherwise only the purchase rate of the existing row is updated.
            var storedRate = await Write(
                tx, "DovizKurlari", "ID",
                old.Length == 0 ? 0 : I(old[0], "ID"), values, ct);
            await ErpBusinessLog.Write(
                connection, tx, timeout, context.Company, context.UserId, context.Name,
                9,
                Cost(kind) ? 4 : 3, storedRate,
                "Toplu Reçete Alış Kuru",
                old.Length == 0, ct, false, null, DateTime.Today.ToString("dd.MM.yyyy")
                    + $" · {pair.Key} · Alış kuru: "
                    + parsed.ToString(CultureInfo.InvariantCulture),
                null);
        }
        // Nothing is committed until every price and rate is written; an exception leaves the
        // transaction uncommitted and disposal rolls it back.
        await tx.CommitAsync(ct);
        // The count covers price changes only, not rates.
        return new { saved = true, count = input.Changes.Length };
    }
    /// <summary>
    /// Builds the bulk list without a transaction. Last prices come from recipe unit costs for cost
    /// kinds, from the external callback otherwise, and stay empty if there is no callback.
    /// </summary>
    internal async Task<object> BulkPrepare(
        string kind, string version, CancellationToken ct,
        Func<Dictionary<string, object?>[], CancellationToken,
            Task<Dictionary<int, decimal>>>? external = null)
    {
        var raw = await BulkRaw(kind, null, ct);
        if (SectoralDefinitionStore.Version(raw) != version)
            throw new CardRuleException("Liste değişti. Yenileyin.", 409);
        var last = new Dictionary<int, decimal>();
        if (Cost(kind))
        {
            foreach (var m in raw.Materials)
            {
                // One query per material; the first header by ReceteId that passes HeaderAllowed
                // supplies the unit cost.
                var headers = await Rows(
                    null,
                    "SELECT * FROM dbo.UretimReceteleri WHERE SirketKodu=@company AND ReceteTuru=1 AND MalzemeId=@id AND Kullanimda=1 AND Aktif=1 AND ISNULL(Arsivlendi,0)=0 ORDER BY ReceteId",
                    ct, ("@company", context.Company), ("@id", I(m, "MalzemeId")));
                var head = headers.FirstOrDefault(HeaderAllowed);
                if (head != null) last[I(m, "MalzemeId")] = N(head, "BrmMaliyet");
            }
        }
        else if (external != null)
        {
            last = await external(raw.Materials, ct);
        }
        // Only recipes marked in use count toward recipe prices.
        var used = raw.Recipes.Where(r =>
            r.GetValueOrDefault("Kullanimda") is true).Select(r => I(r, "ReceteId")).ToHashSet();
        var materials = raw.Materials.Select(m =>
        {
            var id = I(m, "MalzemeId");
            var line = raw.Lines.Where(r => I(r, "MalzemeId") == id
                && r.GetValueOrDefault("BrmFiyati") != null
                && used.Contains(I(r, "ReceteId"))).OrderBy(r => N(r, "BrmFiyati")).FirstOrDefault();
            var packaging = raw.Packaging.Where(r => I(r, "MalzemeId") == id
                && r.GetValueOrDefault("BrmFiyati") != null && used.Contains(I(r, "ReceteId")))
                .OrderBy(r => N(r, "BrmFiyati")).FirstOrDefault();
            return new
            {
                id,
                recipePrice = packaging != null ? N(packaging, "BrmFiyati") : line == null ? 0 : N(line, "BrmFiyati"),
                lastPrice = last.GetValueOrDefault(id),
                hasLastPrice = last.ContainsKey(id)
            };
        });
        // Receipt ids are active materials that have no price card yet.
        return new { materials, receiptIds = raw.Materials.Where(m =>
            !raw.Prices.Any(p => I(p, "MalzemeId") == I(m, "MalzemeId"))
            && m.GetValueOrDefault("Aktif") is true).Select(m => I(m, "MalzemeId")), version };
    }
    /// <summary>
    /// Reprices every in-use, non-shared recipe inside one serializable transaction, reloading each
    /// recipe within it and applying the given currency rate; shared in-use recipes are only
    /// counted as skipped.
    /// </summary>
    internal async Task<object> BulkUpdate(
        string kind, string scope, string version, decimal currencyRate, CancellationToken ct)
    {
        if (scope != context.Scope) throw new ErpAccessDeniedException();
        using var tx = (SqlTransaction)
            await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var raw = await BulkRaw(kind, tx, ct);
        if (SectoralDefinitionStore.Version(raw) != version)
            throw new CardRuleException("Fiyat veya reçete bilgileri değişti. Listeyi yenileyin.", 409);
        var count = 0;
        foreach (var head in raw.Recipes.Where(r =>
            r.GetValueOrDefault("Kullanimda") is true
            && r.GetValueOrDefault("OrtakRecete") is not true))
        {
            var before = await Raw(kind, I(head, "ReceteId"), tx, ct);
            await SaveTransaction(
                kind,
                await RepricedWrite(kind, before, tx, true, false, currencyRate, ct),
                tx, ct);
            count++;
        }
        await tx.CommitAsync(ct);
        return new {
            count,
            skipped = raw.Recipes.Count(r =>
                r.GetValueOrDefault("Kullanimda") is true && r.GetValueOrDefault("OrtakRecete") is true)
        };
    }
}
