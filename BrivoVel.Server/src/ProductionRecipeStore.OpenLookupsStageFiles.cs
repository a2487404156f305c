/*
 * Serves the read side of production recipes and their stage attachments: opening a recipe,
 * listing other recipes as price sources, material and option lookups, numbering and currency-rate
 * queries, and purchase-price info for a material. Open reads a raw snapshot in one transaction,
 * enriches the header and row dictionaries with material code, name and units, marks which stages
 * have files, and strips price-like keys when the context has no price rights. Every stage file
 * endpoint first calls StageOwner to confirm the stage belongs to the recipe. StageFileChange also
 * checks scope and an optimistic version, applies the change, logs it and returns the new version,
 * all in one serializable transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    internal async Task<object> Open(string kind, int id, CancellationToken ct)
    {
        // RepeatableRead keeps the rows read by Raw and the later material lookups stable until
        // commit, so the returned version describes the data actually sent.
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        try
        {
            var snapshot = await Raw(kind, id, tx, ct);
            // The version is taken from the raw snapshot before enrichment, so added keys such as
            // Kodu or units never affect it; StageFileChange compares the client's copy against a
            // fresh Raw read.
            var version = SectoralDefinitionStore.Version(snapshot);
            if (I(snapshot.Header, "MalzemeId") > 0)
            {
                var material = await Material(I(snapshot.Header, "MalzemeId"), tx, ct);
                snapshot.Header["Kodu"] = material.GetValueOrDefault("Kodu");
                snapshot.Header["Adi"] = material.GetValueOrDefault("Adi");
                snapshot.Header["units"] = InvoiceUnits.Read(material);
            }
            // The four row groups share one enrichment. A row without a positive MalzemeId keeps
            // its stored fields but still gets id and price hiding.
            foreach (var row in snapshot.Lines.Concat(snapshot.Packaging).Concat(snapshot.Expenses).Concat(snapshot.Byproducts))
            {
                if (I(row, "MalzemeId") > 0)
                {
                    var material = await Material(I(row, "MalzemeId"), tx, ct);
                    row["Kodu"] = material.GetValueOrDefault("Kodu");
                    row["Adi"] = material.GetValueOrDefault("Adi");
                    row["units"] = InvoiceUnits.Read(material);
                }
                // Adds a lowercase id copied from the stored ID column, or null when that key is
                // absent.
                row["id"] = row.GetValueOrDefault("ID");
                if (!context.CanPrices)
                    HidePrices(row);
            }
            foreach (var row in snapshot.CommonOutputs)
            {
                var material = await Material(I(row, "UretilecekUrunId"), tx, ct);
                row["Kodu"] = material.GetValueOrDefault("Kodu");
                row["Adi"] = material.GetValueOrDefault("Adi");
                // Twelve packaging slots use two-digit suffixes: for i = 3 the code reads
                // AmbalajId03 and writes AmbalajKodu03. Slots holding zero or a negative id are
                // skipped.
                for (var i = 1; i <= 12; i++)
                {
                    if (I(row, $"AmbalajId{i:00}") <= 0)
                        continue;
                    var packaging = await Material(I(row, $"AmbalajId{i:00}"), tx, ct);
                    row[$"AmbalajKodu{i:00}"] = packaging.GetValueOrDefault("Kodu");
                }
            }
            if (I(snapshot.Header, "IscilikMasrafMalzemeId") > 0)
            {
                var labour = await Material(I(snapshot.Header, "IscilikMasrafMalzemeId"), tx, ct);
                snapshot.Header["_laborName"] = S(labour, "Adi");
            }
            foreach (var stage in snapshot.Stages)
            {
                // A stage is flagged when any image row's UretimReceteAsamaId equals the stage's
                // Id; the image and document lists are scanned once per stage.
                stage["ResimVar"] = snapshot.Images.Any(r => I(r, "UretimReceteAsamaId") == I(stage, "Id"));
                stage["DokumanVar"] = snapshot.Documents.Any(r => I(r, "UretimReceteAsamaId") == I(stage, "Id"));
            }
            await tx.CommitAsync(ct);
            // Header prices are hidden after commit; row prices were already removed inside the
            // loop above.
            if (!context.CanPrices)
                HidePrices(snapshot.Header);
            return new
            {
                recipe = new
                {
                    snapshot.Header,
                    lines = snapshot.Lines.ToArray(),
                    packaging = snapshot.Packaging.ToArray(),
                    expenses = snapshot.Expenses.ToArray(),
                    byproducts = snapshot.Byproducts.ToArray(),
                    stages = snapshot.Stages.ToArray(),
                    commonOutputs = snapshot.CommonOutputs.ToArray(),
                    quality = snapshot.Quality.ToArray(),
                    costCenters = snapshot.CostCenters,
                    images = snapshot.Images,
                    documents = snapshot.Documents,
                    stageControls = snapshot.StageControls
                },
                version,
                scope = context.Scope
            };
        }
        finally { tx.Dispose(); }
    }

    internal async Task<object> PriceSources(string kind, int exclude, string search, CancellationToken ct)
    {
        Cost(kind);
        // Price sources expose costs, so the request is refused outright without price rights.
        if (!context.CanPrices)
            throw new ErpAccessDeniedException();
        // Search is capped at 100 characters; an empty search matches every recipe because of the
        // @search='' branch in the query.
        if (search.Length > 100)
            throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // Selects the company's recipes except the excluded id, matching search as a substring of
        // No and Aciklama joined by a space.
        var rows = await Rows(null, """
            SELECT * FROM dbo.UretimReceteleri
            WHERE SirketKodu=@company AND ReceteId<>@exclude AND (@search='' OR CHARINDEX(@search,CONCAT(No,' ',Aciklama))>0)
            ORDER BY ReceteId
            """, ct, ("@company", context.Company), ("@exclude", exclude), ("@search", search));
        var result = new List<object>();
        // Recipes rejected by HeaderAllowed are dropped, and so are recipes whose material lookup
        // raises an access-denied error.
        foreach (var row in rows.Where(HeaderAllowed))
        {
            Dictionary<string, object?>? material = null;
            try
            {
                if (I(row, "MalzemeId") > 0)
                    material = await Material(I(row, "MalzemeId"), null, ct);
            }
            catch (ErpAccessDeniedException)
            {
                continue;
            }
            result.Add(new
            {
                id = I(row, "ReceteId"),
                no = S(row, "No"),
                description = S(row, "Aciklama"),
                materialName = material == null ? "" : S(material, "Adi"),
                quantity = N(row, "")
            });
            // Collecting one item past the limit shows whether more exist: adding the 101st item
            // breaks the loop, and the caller gets 100 items with hasMore true.
            if (result.Count > 100)
                break;
        }
        return new { items = result.Take(100), hasMore = result.Count > 100 };
    }

    internal async Task<object> Lookup(string kind, string search, CancellationToken ct)
    {
        // The allowed material types depend on the kind and on whether the policy value
        // TicariMalzemelerdeUretilebilsin is exactly boolean true.
        var types = ProductionRecipeMaterials.SqlTypes(kind, context.Policy?.GetValueOrDefault("TicariMalzemelerdeUretilebilsin") is true);
        if (search.Length > 100)
            throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        // The command starts with empty text so MaterialService.Scope can work on it before the
        // query exists; the fragment it returns is spliced into the WHERE clause for alias m.
        using var command = new SqlCommand("", connection){CommandTimeout=timeout};
        var scope = MaterialService.Scope(command, context.Access, "m");
        // TOP(101) fetches one extra row only to set hasMore. Only active materials of the allowed
        // types are returned, ordered by code.
        command.CommandText = $"SELECT TOP(101) m.MalzemeId id,m.Kodu code,m.Adi name,m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka,m.Brm1,m.Brm2,m.Brm3,m.Brm4,m.Brm2Carpan,m.Brm3Carpan,m.Brm4Carpan FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {scope} AND m.Aktif=1 AND m.Turu IN({types}) AND (@search='' OR CHARINDEX(@search,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu";
        command.Parameters.AddWithValue("@company", context.Company);
        command.Parameters.AddWithValue("@search", search);
        var rows = await MaterialService.Read(command, ct);
        // Unit choices for each row are built from its Brm and Carpan columns.
        foreach (var row in rows)
            row["units"] = InvoiceUnits.Read(row);
        return new { items = rows.Take(100), hasMore = rows.Count > 100 };
    }

    internal async Task<object> Options(string kind, CancellationToken ct)
    {
        Cost(kind);
        var departments = await Rows(null, "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", context.Company));
        var warehouses = await Rows(null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", context.Company));
        // Departments are filtered in memory; unrestricted access sees every department, and other
        // users see only the codes in their department list.
        var visibleDepartments = departments.Where(r => context.Access.Unrestricted || context.Access.Departments.Contains(S(r, "code")));
        var currencies = await Rows(null, "SELECT DovizTuru id,MerkezBankasıKodu code FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);
        // Machines with no company code are included for every company.
        var machines = await Rows(null, "SELECT Id id,Kodu code,Adi name FROM dbo.Makineler WHERE SirketKodu=@company OR SirketKodu IS NULL ORDER BY Kodu", ct, ("@company", context.Company));
        return new { Warehouses = warehouses, Departments = visibleDepartments, Currencies = currencies, Machines = machines };
    }

    internal async Task<object> Numbers(string department, CancellationToken ct)
    {
        // An empty department is allowed for restricted users; any other department must be in
        // their list.
        if (!context.Access.Unrestricted && department != "" && !context.Access.Departments.Contains(department))
            throw new ErpAccessDeniedException();
        var options = await ErpNumbering.Read(connection, null, new(context.Company, context.UserId, department, 9, 1), ct, false);
        return new { options };
    }

    internal async Task<object> CurrencyRate(int id, CancellationToken ct)
    {
        if (!context.CanPrices)
            throw new ErpAccessDeniedException();
        // A positive currency id is required before any rate lookup.
        if (id <= 0)
            throw new ArgumentException("Döviz türünü seçin.");
        var rate = await ErpCurrencyRateReader.Read(connection, null, context.Company, id, DateTime.Today, false, 7, timeout, ct);
        return new { value = rate.Value, date = rate.Date };
    }

    internal async Task<object> MaterialInfo(string kind, int id, DateTime date, int sequence, CancellationToken ct, string? mode = null)
    {
        // && binds tighter than ||, so AdvancedRecipes applies only when no mode is given. For
        // example, mode "standard" with Cost(kind) false gives standard pricing even when
        // AdvancedRecipes is on.
        var advanced = Cost(kind) || mode == "advanced" || mode == null && context.AdvancedRecipes;
        var material = await Material(id, null, ct);
        var units = InvoiceUnits.Read(material);
        // The sequence must match exactly one unit; no match raises the message above.
        var unit = units.SingleOrDefault(u => u.Sequence == sequence) ?? throw new ArgumentException("Malzeme birimini seçin.");
        decimal? purchase = null;
        if (context.CanPrices)
        {
            // Without a loaded policy, a minimal one is built with the company and
            // AlisFiyatListesiTipi set to 1.
            var policy = context.Policy ?? new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["AlisFiyatListesiTipi"] = 1 };
            // Advanced pricing uses today's date, and standard pricing uses the date part of the
            // requested date. The selected unit's factor is passed with the material.
            purchase = await new ErpPricingService(connection, context.Company, timeout).RequestPurchasePrice(
                material,
                policy,
                advanced ? DateTime.Today : date.Date,
                unit.Factor,
                ct,
                advanced ? 9 : 3);
        }
        // purchaseCost stays null when the user has no price rights.
        return new
        {
            id,
            code = S(material, "Kodu"),
            name = S(material, "Adi"),
            units,
            purchaseCost = purchase,
            stock = N(material, "")
        };
    }

    /// <summary>
    /// Removes every key that contains Fiyat, Maliyet, Tutar or Doviz, ignoring case, so BirimFiyat
    /// and DovizKuru both go. ToArray takes a copy of the keys first, so removing entries does not
    /// disturb the enumeration.
    /// </summary>
    internal static void HidePrices(Dictionary<string, object?> row)
    {
        foreach (var key in row.Keys.Where(k =>
            k.Contains("Fiyat", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("Maliyet", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("Tutar", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("Doviz", StringComparison.OrdinalIgnoreCase)).ToArray())
            row.Remove(key);
    }
    private async Task Audit(SqlTransaction tx, string kind, int id, Dictionary<string, object?> row, string action, CancellationToken ct)
    {
        // The log name defaults to Ozelkod and is replaced by the material's record name only when
        // RecordName returns non-null.
        var name = S(row, "Ozelkod");
        if (I(row, "MalzemeId") > 0)
        {
            var material = await Material(I(row, "MalzemeId"), tx, ct);
            name = ErpBusinessLog.RecordName(material.GetValueOrDefault("Kodu"), material.GetValueOrDefault("Adi")) ?? name;
        }
        // The title prefix depends on Cost(kind). The two flags come from whether the action is
        // Ekle or Sil.
        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.Name, 9, 1, id,
            (Cost(kind)?"Maliyet Reçetesi":"Üretim Reçetesi")+" · "+action, action=="Ekle", ct, action=="Sil", null,
            ErpBusinessLog.Card(row.GetValueOrDefault("No"), name, row.GetValueOrDefault("Aciklama")));
    }

    /// <summary>
    /// Each call creates a new attachments helper bound to the given transaction or to none.
    /// </summary>
    private ErpCardAttachments StageFiles(SqlTransaction? tx) => new(connection, tx, timeout, StageFilesSchema);

    /// <summary>
    /// The whole recipe is read through Raw. A stage that is not in it raises the same
    /// access-denied error as an inaccessible recipe, so stage ids from another recipe are
    /// rejected.
    /// </summary>
    private async Task<RecipeSnapshot> StageOwner(string kind, int recipe, int stage, SqlTransaction? tx, CancellationToken ct)
    {
        var snapshot = await Raw(kind, recipe, tx, ct);
        if (!snapshot.Stages.Any(r => I(r, "Id") == stage))
            throw new ErpAccessDeniedException();
        return snapshot;
    }

    internal async Task<object> StageFileMetadata(string kind, int recipe, int stage, CancellationToken ct)
    {
        await StageOwner(kind, recipe, stage, null, ct);
        var data = await StageFiles(null).Metadata(stage, ct);
        // centers lists the distinct GrupAdi values of the stage's images.
        return new { images = data.images, documents = data.documents, centers = data.images.Select(r => S(r, "GrupAdi")).Distinct() };
    }

    internal async Task<object> StageFile(string kind, int recipe, int stage, int file, bool image, CancellationToken ct)
    {
        await StageOwner(kind, recipe, stage, null, ct);
        var (bytes, name) = await StageFiles(null).Read(stage, file, image, ct);
        // Image types are detected from the bytes. When detection gives the generic type, the file
        // name is passed so the response becomes a named download; recognised images get no
        // download name.
        var mime = image ? ErpCardAttachments.ImageMime(bytes) : "application/octet-stream";
        return Results.File(bytes, mime, image && mime != "application/octet-stream" ? null : name, enableRangeProcessing: true);
    }

    internal async Task<object> StageFileChange(string kind, int recipe, int stage, ProjectFileCommand input, CancellationToken ct)
    {
        // Scope is compared before any transaction is opened.
        if (input.Scope != context.Scope)
            throw new ErpAccessDeniedException();
        // Serializable isolation holds the version check, the change, the log entry and the
        // recomputed version together until commit.
        var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var before = await StageOwner(kind, recipe, stage, tx, ct);
            // A stale version from Open or an earlier change gives HTTP 409 so the client reopens.
            if (SectoralDefinitionStore.Version(before) != input.Version)
                throw new CardRuleException("Reçete veya aşama dosyaları değişmiş. Yeniden açın.", 409);
            // Archived recipes are blocked for everyone; recipes in use are blocked only for
            // non-admins.
            if (before.Header.GetValueOrDefault("Arsivlendi") is true ||
                before.Header.GetValueOrDefault("Kullanimda") is true && !context.Admin)
                throw new CardRuleException("Arşivlenen veya kullanımda olan reçeteye ait aşama dosyaları değiştirilemez.", 409);
            // For delete actions, the file description is read before the change, because the file
            // is gone afterwards; the image- prefix chooses images over documents.
            string? details = input.Action.EndsWith("-delete", StringComparison.Ordinal)
                ? await StageFiles(tx).Describe(stage, input.FileId, input.Action.StartsWith("image-", StringComparison.Ordinal), ct)
                : null;
            // For document-add the MIME type is derived from the file name; every other action
            // uses the client's MIME value.
            var id = await StageFiles(tx).Change(stage, input.FileId, input.Action, input.Description, input.Group, input.Name,
                input.Action == "document-add" ? PropertyTypeCards.DocumentMime(input.Name) : input.Mime, input.Bytes,
                context.Company, context.UserId, ct);
            // Single cannot fail here because StageOwner has already confirmed the stage exists in
            // this snapshot.
            var stageRow = before.Stages.Single(r => I(r, "Id") == stage);
            await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.Name, 9, 1, recipe,
                "Üretim Reçete Aşaması · " + input.Action, false, ct,
                input.Action.EndsWith("-delete", StringComparison.Ordinal), null,
                ErpBusinessLog.Card(before.Header.GetValueOrDefault("No"), stageRow.GetValueOrDefault("Adi"), details));
            // The version is recomputed inside the transaction after the change, so the client can
            // make another change without reopening.
            var version = SectoralDefinitionStore.Version(await Raw(kind, recipe, tx, ct));
            await tx.CommitAsync(ct);
            return new { id, version };
        }
        finally { tx.Dispose(); }
    }

    private async Task<RecipeWrite> RepricedWrite(string kind, RecipeSnapshot snapshot, SqlTransaction tx, bool advanced, bool linked, decimal currencyRate, CancellationToken ct)
    {
        var overrides = new Dictionary<string, System.Text.Json.JsonElement>();
        // The DovizKuru override is set only for a positive rate; otherwise the stored rate is
        // left as it is.
        if (currencyRate > 0)
            overrides["DovizKuru"] = System.Text.Json.JsonSerializer.SerializeToElement(currencyRate, ErpDecimalJson.Api);
        var id = I(snapshot.Header, "ReceteId");
        // Lines are always repriced, but packaging only in advanced mode, where it is passed as
        // null otherwise. The mode string follows the same flag.
        return new RecipeWrite(context.Scope, id, SectoralDefinitionStore.Version(snapshot), overrides,
            await prices(snapshot.Lines, false, snapshot, tx, advanced, linked, ct), advanced ? await prices(snapshot.Packaging, true, snapshot, tx, advanced, linked, ct) : null,
            null, null, null, "manual", 0, null, advanced ? "advanced" : "standard", null, null, null, true);
    }
}
