/*
 * Carries out recipe commands (delete, archive, unarchive, use, unuse, move) inside one
 * serializable transaction, and builds and checks the plan for a recipe in "common" mode. Command
 * checks scope, rights and the client's version, then either removes the recipe and its dependent
 * rows or writes flag changes, auditing each step before it commits. Deleting a recipe first runs
 * UnlinkPrices, which clears other recipes' price links to it and asks LinkedOwner, or a supplied
 * callback, to approve each affected parent. PrepareCommon merges input with any previous snapshot
 * and derives ratios; database checks run only when persisting, so CalculateCommon can reuse it
 * for a preview without a transaction.
 */
using System.Text.Json;
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    /// <summary>
    /// Returns { yeniden = true } only after commit; authorizeLinked is handed to UnlinkPrices,
    /// which falls back to LinkedOwner when it is null.
    /// </summary>
    internal async Task<object> Command(string kind, RecipeCommand input, CancellationToken ct,
        Func<string, int, SqlTransaction, CancellationToken, Task<string>>? authorizeLinked = null)
    {
        // These checks run before any transaction is opened, so a rejected call takes no locks.
        if (input.Scope != context.Scope || !context.CanPrices || input.Id <= 0) throw new ErpAccessDeniedException();
        if (input.Action is not ("delete" or "archive" or "unarchive" or "use" or "unuse" or "move"))
            throw new ArgumentException("Reçete komutu geçersiz.");
        // A user who is not an admin may only delete; every other action requires Admin.
        if (input.Action is not "delete" && !context.Admin) throw new ErpAccessDeniedException();
        // Serializable isolation together with the UPDLOCK,HOLDLOCK reads below keeps the "not
        // used anywhere" checks true until commit; if anything throws first, disposing the
        // uncommitted transaction rolls it back.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var snapshot = await Raw(kind, input.Id, tx, ct);
        var row = snapshot.Header;
        // Optimistic concurrency: the version computed from the fresh snapshot must equal the one
        // the client loaded, otherwise 409.
        if (SectoralDefinitionStore.Version(snapshot) != input.Version)
            throw new CardRuleException("Reçete başka bir işlemde değişmiş. Yeniden açın.", 409);
        if (input.Action == "delete")
        {
            // "is true" treats a null or missing flag as false, so only an explicit true blocks
            // the delete.
            if (row.GetValueOrDefault("Kullanimda") is true) throw new CardRuleException("Kullanımda olan reçeteler silinemez.", 409);
            if (row.GetValueOrDefault("Arsivlendi") is true) throw new CardRuleException("Arşivlenen reçeteler silinemez.", 409);
            var workOrders = await Rows(tx, "SELECT TOP(1) IsEmriId FROM dbo.UretimIsEmirleri WITH(UPDLOCK,HOLDLOCK) WHERE ReceteId=@id", ct, ("@id", input.Id));
            if (workOrders.Count > 0) throw new CardRuleException("Üretim iş emirlerinde kullanılan reçete silinemez.", 409);
            var moves = await Rows(tx, "SELECT TOP(1) UretimId FROM dbo.Uretimler WITH(UPDLOCK,HOLDLOCK) WHERE ReceteId=@id", ct, ("@id", input.Id));
            if (moves.Count > 0) throw new CardRuleException("Bağlı üretim kaydı bulunan reçete silinemez.", 409);
            foreach (var stage in snapshot.Stages)
            {
                // Each stage is checked on its own; one production movement on any stage aborts
                // the whole delete.
                var movements = await Rows(tx, "SELECT TOP(1) Id FROM dbo.UretimAsamalari WITH(UPDLOCK,HOLDLOCK) WHERE AsamaId=@id", ct, ("@id", I(stage, "Id")));
                if (movements.Count > 0) throw new CardRuleException("Üretim hareketi bulunan reçete aşaması silinemez.", 409);
            }
            // Price links held by other recipes are cleared before the rows they point to
            // disappear.
            await UnlinkPrices(kind, input.Id, row, tx, authorizeLinked, ct);
            // The audit uses the header captured in the snapshot, since the row is deleted below.
            await Audit(tx, kind, input.Id, row, "Sil", ct);
            // Stage-dependent tables go first: their subqueries find stage ids in
            // UretimReceteAsamalari, which the loop at 41 empties, after which these deletes would
            // match nothing.
            await Rows(tx, "DELETE dbo.UretimReceteAsamaOtoKontrolDetaylari WHERE AsamaId IN(SELECT Id FROM dbo.UretimReceteAsamalari WHERE ReceteId=@id)", ct, ("@id", input.Id));
            foreach (var table in new[] { "UretimReceteAsamaResimleri", "UretimReceteAsamalariDokumanBelge" })
                await Rows(tx, $"DELETE dbo.[{table}] WHERE UretimReceteAsamaId IN(SELECT Id FROM dbo.UretimReceteAsamalari WHERE ReceteId=@id)", ct, ("@id", input.Id));
            // Table names are fixed literals; only the id is a parameter.
            foreach (var table in new[] { "UretimReceteDetaylari", "UretimReceteAmbalaj", "UretimReceteGiderleri", "UretimReceteCikanYanUrunler", "UretimReceteAsamalari", "UretimRecetesiMasrafMerkeziBaglanti", "KaliteKontrolSabitleriRecete" })
                await Rows(tx, $"DELETE dbo.[{table}] WHERE ReceteId=@id", ct, ("@id", input.Id));
            // The header row goes last and is further limited to the current company.
            await Rows(tx, "DELETE dbo.UretimRecetesiTemelOrtakUretilecekMalzeme WHERE TemelReceteId=@id;DELETE dbo.UretimReceteleri WHERE ReceteId=@id AND SirketKodu=@company", ct, ("@id", input.Id), ("@company", context.Company));
        }
        else
        {
            var values = new Dictionary<string, object?>();
            // archive writes true and unarchive writes false; the same pattern sets Kullanimda for
            // use and unuse.
            if (input.Action is "archive" or "unarchive") values["Arsivlendi"] = input.Action == "archive";
            if (input.Action is "use" or "unuse") values["Kullanimda"] = input.Action == "use";
            if (input.Action == "move" && row.GetValueOrDefault("OrtakRecete") is true)
                throw new CardRuleException("Ortak reçete maliyet reçetesine taşınamaz.", 409);
            // A move flips the type: a cost recipe is written as 1, otherwise 2, matching
            // UnlinkPrices, which reads 2 as "cost".
            if (input.Action == "move") values["ReceteTuru"] = Cost(kind) ? 1 : 2;
            // Applies only to "use" with DisablePrevious and a positive EskiReceteId; the earlier
            // recipe loses both Kullanimda and Aktif.
            if (input.Action == "use" && input.DisablePrevious && I(row, "EskiReceteId") > 0)
            {
                // The earlier recipe is read before it is written so its audit entry records the
                // header as it was.
                var previous = await Raw(kind, I(row, "EskiReceteId"), tx, ct);
                await Write(tx, "UretimReceteleri", "ReceteId", I(row, "EskiReceteId"), new()
                {
                    ["Kullanimda"] = false,
                    ["Aktif"] = false, ["Degistiren"] = $"{context.Login} · Web App",
                    ["DegistirenAdiSoyadi"] = $"{context.Name} · Web App", ["DegistirmeTarihi"] = DateTime.Now
                }, ct);
                await Audit(tx, kind, I(row, "EskiReceteId"), previous.Header, "Önceki Reçeteyi Kullanımdan Çıkar", ct);
            }
            // Every successful non-delete command stamps who changed the recipe, using local time.
            values["Degistiren"] = $"{context.Login} · Web App";
            values["DegistirenAdiSoyadi"] = $"{context.Name} · Web App";
            values["DegistirmeTarihi"] = DateTime.Now;
            await Write(tx, "UretimReceteleri", "ReceteId", input.Id, values, ct);
            // The default arm covers "move", the only action left after the validation at 15.
            await Audit(tx, kind, input.Id, row, input.Action switch
            {
                "archive" => "Arşivle", "unarchive" => "Arşivden Geri Al", "use" => "Kullanıma Al",
                "unuse" => "Kullanımdan Çıkar", _ => "Reçete Türünü Taşı"
            }, ct);
        }
        await tx.CommitAsync(ct);
        return new { yeniden = true };
    }

    /// <summary>
    /// Approves changing a price link held by another recipe and returns its description for the
    /// business log: archived recipes are always refused, and recipes in use are refused for
    /// non-admins.
    /// </summary>
    internal async Task<string> LinkedOwner(string kind, int id, SqlTransaction tx, CancellationToken ct)
    {
        var snapshot = await Raw(kind, id, tx, ct);
        if (snapshot.Header.GetValueOrDefault("Arsivlendi") is true)
            throw new CardRuleException("Fiyat bağlantısı arşivlenen bir reçetede kullanılıyor. Bağlantı değiştirilmeden önce ilgili reçete arşivden geri alınmalıdır.", 409);
        if (snapshot.Header.GetValueOrDefault("Kullanimda") is true && !context.Admin)
            throw new CardRuleException("Kullanımda olan bağlı reçetenin fiyat bağlantısını değiştirme yetkiniz bulunmuyor.", 409);
        // Ozelkod is the fallback name; a linked material replaces it only when RecordName yields
        // a non-null value.
        var name = S(snapshot.Header, "Ozelkod");
        if (I(snapshot.Header, "MalzemeId") > 0)
        {
            var material = await Material(I(snapshot.Header, "MalzemeId"), tx, ct);
            name = ErpBusinessLog.RecordName(material.GetValueOrDefault("Kodu"), material.GetValueOrDefault("Adi")) ?? name;
        }
        return ErpBusinessLog.Card(snapshot.Header.GetValueOrDefault("No"), name, snapshot.Header.GetValueOrDefault("Aciklama"));
    }

    /// <summary>
    /// Clears every detail line of other recipes that uses this recipe as its price source, leaving
    /// line prices and amounts unchanged.
    /// </summary>
    async Task UnlinkPrices(string kind, int id, Dictionary<string, object?> deleted, SqlTransaction tx,
        Func<string, int, SqlTransaction, CancellationToken, Task<string>>? authorize, CancellationToken ct)
    {
        // ISNULL(d.ReceteId,0)<>@id skips the recipe's own lines; ordering by ReceteId makes the
        // parents below run in id order.
        var rows = await Rows(tx, """
SELECT d.ID,d.ReceteId,d.SirketKodu,r.SirketKodu ParentCompany,r.ReceteTuru
FROM dbo.UretimReceteDetaylari d WITH(UPDLOCK,HOLDLOCK)
LEFT JOIN dbo.UretimReceteleri r WITH(UPDLOCK,HOLDLOCK) ON r.ReceteId=d.ReceteId
WHERE d.FiyatRecetesiId=@id AND ISNULL(d.ReceteId,0)<>@id ORDER BY d.ReceteId,d.ID
""", ct, ("@id", id));
        // All rows are checked before any update: a detail without a parent, a parent in another
        // company, or a detail stamped with another company denies the whole call. An empty detail
        // company is accepted.
        if (rows.Any(r => I(r, "ReceteId") <= 0 || S(r, "ParentCompany") != context.Company || (S(r, "SirketKodu") != "" && S(r, "SirketKodu") != context.Company)))
            throw new ErpAccessDeniedException();
        foreach (var parent in rows.GroupBy(r => I(r, "ReceteId")))
        {
            // The parent's kind comes from its ReceteTuru (2 means "cost"), not from the kind of
            // the recipe being deleted.
            var kindText = I(parent.First(), "ReceteTuru") == 2 ? "cost" : "production";
            // The callback, or LinkedOwner, may throw to abort the delete; otherwise its text
            // opens the log entry.
            var details = authorize is null ? await LinkedOwner(kindText, parent.Key, tx, ct) : await authorize(kindText, parent.Key, tx, ct);
            // Setting the link to 0 only detaches it; other columns of the line stay as they were.
            await Rows(tx, "UPDATE dbo.UretimReceteDetaylari SET FiyatRecetesiId=0 WHERE ReceteId=@parent AND FiyatRecetesiId=@id", ct,
                ("@parent", parent.Key), ("@id", id));
            await Write(tx, "UretimReceteleri", "ReceteId", parent.Key, new()
            {
                ["Degistiren"] = $"{context.Login} · Web App", ["DegistirenAdiSoyadi"] = $"{context.Name} · Web App", ["DegistirmeTarihi"] = DateTime.Now
            }, ct);
            await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.Name, 9, 1, parent.Key,
                "Reçete Fiyat Bağlantısını Kaldır", false, ct, false, null,
                details + $" · Silinen fiyat kaynağı reçete no: {S(deleted, "No")} · Satır fiyatları ve tutarları korundu.", null);
        }
    }

    /// <summary>
    /// Validates and enriches the common-mode header, lines, outputs and quality rows; with persist
    /// false, tx is null and checks that need the transaction are skipped.
    /// </summary>
    async Task<CommonPlan> PrepareCommon(string kind, RecipeWrite input, RecipeSnapshot? previous, SqlTransaction? tx, bool persist, CancellationToken ct)
    {
        const int priceCurrency = 1;
        // Cost recipes, any mode other than null or "common", and editing a previous recipe
        // without OrtakRecete are all refused.
        if (Cost(kind) || input.Mode is not (null or "common") || (previous is not null && previous.Header.GetValueOrDefault("OrtakRecete") is not true))
            throw new CardRuleException("Reçete modu değiştirilemez.", 409);
        var header = Merge(previous?.Header, ProductionDefinitions.Parse(ProductionRecipeSchema.Header(false, true), input.Header));
        // Schema defaults fill only a new recipe; an edit keeps the merged previous values.
        if (previous is null) Defaults(header, ProductionRecipeSchema.Header(false, true));
        var lines = PlanRows(input.Lines, previous?.Lines ?? [], ProductionRecipeSchema.CommonLines);
        var outputs = PlanRows(input.CommonOutputs, previous?.CommonOutputs ?? [], ProductionRecipeSchema.CommonOutputs);
        var quality = PlanRows(input.Quality, previous?.Quality ?? [], ProductionRecipeSchema.Quality);
        // Counts the submitted array, not the planned rows; a null Quality passes.
        if (input.Quality?.Length > 8) throw new ArgumentException("Ortak reçetede sekiz kalite kriteri bulunur.");
        if (persist)
        {
            // 1753 is the earliest year SQL Server's datetime type accepts.
            if (header.GetValueOrDefault("Tarih") is not DateTime date || date.Year < 1753) throw new CardRuleException("Reçete tarihini kontrol edin.", 400);
            // The pattern always matches; it only binds the department for the access check and
            // the lookup.
            if (S(header, "BolumKodu") is var department && !context.Access.Unrestricted && !context.Access.Departments.Contains(department))
                throw new ErpAccessDeniedException();
            var departmentRows = await Rows(tx, "SELECT ID FROM dbo.Bolumler WITH(HOLDLOCK) WHERE SirketKodu=@company AND BolumKodu=@department", ct,
                ("@company", context.Company), ("@department", department));
            if (departmentRows.Count == 0) throw new CardRuleException("Şb / Bölüm seçilmemiş veya geçersiz.", 400);
            await Warehouse(I(header, "AmbarId"), tx, ct); await Warehouse(I(header, "AmbarCiktiId"), tx, ct);
        }
        if (I(header, "IscilikMasrafMalzemeId") > 0)
        {
            var expenseMaterial = await Material(I(header, "IscilikMasrafMalzemeId"), tx, ct);
            if (I(expenseMaterial, "Turu") != 4) throw new CardRuleException("İşçilik masrafı için hizmet kartı seçin.", 400);
        }
        // The total includes lines without a material, which are skipped only below; e.g. amounts
        // 30 and 70 give Oran 30 and 70.
        var inputQuantity = lines.Sum(r => N(r.Values, "Miktar"));
        foreach (var item in lines)
        {
            var row = item.Values;
            // In a preview, rows with no material yet are skipped instead of rejected.
            if (I(row, "MalzemeId") <= 0) { if (persist) throw new CardRuleException("Tüketilecek malzemeyi seçin.", 400); continue; }
            var material = await Material(I(row, "MalzemeId"), tx, ct);
            if (I(material, "Turu") is < 0 or > 3) throw new CardRuleException("Malzeme ortak reçetede tüketilemez.", 400);
            // The unit order and multiplier are forced to 1 before Unit resolves the unit from the
            // material.
            row["BrmSira"] = 1; row["BrmCarpani"] = 1m; await Unit(row, material, true);
            row["Oran"] = ProductionRecipeMath.Divide(N(row, "Miktar"), inputQuantity) * 100;
            // Waste amount from the rate: Miktar 70 with FireOran 5 gives 3.5.
            row["FireMiktar"] = N(row, "Miktar") * N(row, "FireOran") / 100;
            if (persist && I(row, "AmbarId") > 0) await Warehouse(I(row, "AmbarId"), tx, ct);
        }
        foreach (var item in outputs)
        {
            var row = item.Values;
            if (I(row, "UretilecekUrunId") <= 0) { if (persist) throw new CardRuleException("Üretilecek ürünü seçin.", 400); continue; }
            var input_ = await Material(I(row, "UretilecekUrunId"), tx, ct);
            // Output materials must be of Turu 0, 2 or 3; Turu 0 also needs the
            // TicariMalzemelerdeUretilebilsin policy.
            if (I(input_, "Turu") is not (0 or 2 or 3) || (I(input_, "Turu") == 0 && context.Policy?.GetValueOrDefault("TicariMalzemelerdeUretilebilsin") is not true))
                throw new CardRuleException("Malzeme ortak reçetede üretilemez.", 400);
            row["UretilecekUrunKodu"] = S(input_, "Kodu"); row["UretilecekUrunAdi"] = S(input_, "Adi");
            var outputUnit = InvoiceUnits.Resolve(input_, new(0, I(row, "UretilecekUrunId"), S(row, "UretilecekUrunBirim"), N(row, "Miktar"), 0, 0, [], "", 1, priceCurrency));
            row["UretilecekUrunBirim"] = outputUnit.Name;
            var outputWarehouse = I(row, "UretimAmbarId");
            // An output without its own warehouse falls back to the header's output warehouse.
            if (outputWarehouse <= 0) outputWarehouse = I(header, "AmbarCiktiId");
            row["UretimAmbarId"] = outputWarehouse;
            if (persist)
            {
                await Warehouse(outputWarehouse, tx, ct);
                var w = await Rows(tx, "SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE ID=@id AND SirketKodu=@company", ct,
                    ("@id", outputWarehouse), ("@company", context.Company));
                // Single requires exactly one matching warehouse row for the company.
                row["UretimAmbarKodu"] = S(w.Single(), "AmbarKodu");
            }
            decimal packages = 0m;
            // Twelve package slots: codes are refreshed from the material card, or cleared when no
            // package is chosen.
            for (var field = 1; field <= 12; field++)
            {
                var number = field.ToString("00");
                var packageId = I(row, "AmbalajId" + number);
                if (packageId > 0) { var package = await Material(packageId, tx, ct); row["AmbalajKodu" + number] = S(package, "Kodu"); }
                else row["AmbalajKodu" + number] = "";
                // Slots 01-04 and 11-12 always take the output amount; slots 05-10 keep their
                // entered amounts.
                if (field is <= 4 or >= 11) row["AmbalajMiktar" + number] = N(row, "Miktar");
                if (packageId > 0) packages += N(row, "AmbalajMiktar" + number);
            }
            // Example: inputs 100, output Miktar 40, packages in slots 01 and 06 (06 entered as
            // 10) give packages 50, total 150 and Oran 26.67.
            var total = inputQuantity + packages;
            // Only a save rejects a non-zero output amount when the total is zero.
            if (persist && N(row, "Miktar") != 0 && total == 0) throw new CardRuleException("Ortak reçete miktarları toplamı sıfır olamaz.", 400);
            row["Oran"] = ProductionRecipeMath.Divide(N(row, "Miktar"), total) * 100;
            // Only slots 06-10 get ratios; with total 150, slot 06 amount 10 gives 6.67, and a
            // zero or negative amount gives 0.
            for (var field = 6; field <= 10; field++)
            {
                var number = field.ToString("00");
                var value = N(row, "AmbalajMiktar" + number);
                row["AmbalajMiktar" + number + "Oran"] = value <= 0 ? 0m : ProductionRecipeMath.Divide(value, total) * 100;
            }
        }
        return new(header, lines, outputs, quality);
    }

    /// <summary>
    /// Preview: runs PrepareCommon without a transaction or persistence and returns computed rows
    /// without saving.
    /// </summary>
    async Task<object> CalculateCommon(string kind, RecipeWrite input, RecipeSnapshot? previous, CancellationToken ct)
    {
        var plan = await PrepareCommon(kind, input, previous, null, false, ct);
        // For a change request copied from another recipe, the source must be the same kind and
        // unchanged since it was opened before its lines are compared.
        if (input.CopyFrom?.ChangeRequest == true)
        {
            if (input.CopyFrom.Kind != kind) throw new ErpAccessDeniedException();
            var source = await Raw(kind, input.CopyFrom.Id, null, ct);
            if (SectoralDefinitionStore.Version(source) != input.CopyFrom.Version) throw new CardRuleException("Kaynak ortak reçete değişti. Yeniden açın.", 409);
            MarkInitialChanges(plan.Lines, source);
        }
        // Totals stay empty for common recipes; unitTotals sums line amounts per unit, e.g. 30 kg
        // and 70 kg give one kg entry of 100.
        return new
        {
            header = plan.Header, siparisSatirlari = plan.Lines.Select(r => r.Values), recreler = plan.Outputs.Select(r => r.Values),
            toplamlar = new { },
            reRetentions = Array.Empty<object>(),
            unitTotals = plan.Lines.GroupBy(r => S(r.Values, "Brm")).Select(g => new { birim = g.Key, miktar = g.Sum(r => N(r.Values, "Miktar")) })
        };
    }
}
