/*
 * Reads, lists and saves production recipes, limited to the context's company, departments and,
 * when OwnOnly is set, the user's own records. Every query goes through Rows on the one shared
 * connection and timeout. Listing runs without a transaction, while saves run in one and use
 * HOLDLOCK or UPDLOCK hints so checks and writes see the same rows. Saves compare a version taken
 * from a Raw snapshot with the client's version and answer 409 on mismatch, then delete child rows
 * no longer planned, write the planned ones and record an Audit entry.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Globalization;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    /// <summary>
    /// Stores the connection, context and command timeout as given; nothing here opens or disposes
    /// the connection.
    /// </summary>
    public ProductionRecipeStore(
        SqlConnection connection, ProductionRecipeContext context, int timeout)
    {
        this.connection = connection; this.context = context; this.timeout = timeout;
    }
    internal bool CanPrices => context.CanPrices;
    /// <summary>
    /// A missing key or null value becomes 0 before conversion, and the invariant culture parses
    /// "1.5" the same on any server locale.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string, object?> r, string key)
        => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
    internal static int I(IReadOnlyDictionary<string, object?> r, string key)
        => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// Null becomes an empty string, so callers test blank fields against "" rather than null.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string, object?> r, string key)
        => Convert.ToString(r.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? string.Empty;
    private Task<List<Dictionary<string, object?>>> Rows(
        SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    /// <summary>
    /// List keeps rows where (ReceteTuru == 2) equals this result, so "cost" selects type-2 recipes
    /// and "production" selects all other types.
    /// </summary>
    private static bool Cost(string kind) => kind switch { "production" => false, "cost" => true,
        _ => throw new ArgumentException("Reçete modu geçersiz.") };
    /// <summary>
    /// Company must match. Department passes if access is unrestricted, the department is blank or
    /// it is in the allowed list. With OwnOnly, the creator must be the login or the login plus " ·
    /// Web App", the suffix saves append; login "ab" matches "ab" and "ab · Web App".
    /// </summary>
    private bool HeaderAllowed(IReadOnlyDictionary<string, object?> row)
        => S(row, "SirketKodu") == context.Company
            && (context.Access.Unrestricted || S(row, "BolumKodu") == "" || context.Access.Departments
                .Contains(S(row, "BolumKodu"))) && (!context.OwnOnly || S(row, "Ekleyen") == context.Login
                || S(row, "Ekleyen") == context.Login + " · Web App");
    private async Task<Dictionary<string, object?>> Material(
        int id, SqlTransaction? tx, CancellationToken ct)
    {
        // HOLDLOCK is added only inside a transaction, so saves keep the material row locked until
        // commit while plain listing takes no range lock.
        var hold = tx is null ? string.Empty : "WITH(HOLDLOCK)";
        // No row, including a row of another company, raises access denied rather than not-found.
        var row = (await Rows(
            tx, "SELECT * FROM dbo.Malzemeler " + hold + " WHERE MalzemeId=@id AND SirketKodu=@company",
            ct, ("@id", id), ("@company", context.Company))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        if (!MaterialCardRules.InScope(
            context.Access.Unrestricted, context.Access.Codes, context.Access.Departments,
            S(row, "YetkiKodu"), S(row, "BolumKodu")))
            throw new ErpAccessDeniedException();
        return row;
    }
    internal async Task<RecipeSnapshot> CopySource(
        RecipeCopySource input, SqlTransaction tx, CancellationToken ct)
    {
        // The source must still have the version the client opened; otherwise the copy fails with
        // 409 so the user reopens it.
        if (input.Id <= 0) throw new ArgumentException("Kaynak reçete geçersiz.");
        var source = await Raw(input.Kind, input.Id, tx, ct);
        if (SectoralDefinitionStore.Version(source) != input.Version)
            throw new CardRuleException("Kaynak reçete değişti. Yeniden açın.", 409);
        return source;
    }
    internal async Task<object> List(string kind, CancellationToken ct)
    {
        var trusted = Cost(kind);
        var rows = await Rows(null, "SELECT * FROM dbo.UretimReceteleri WHERE SirketKodu=@company " +
            "ORDER BY ReceteId DESC", ct, ("@company", context.Company));
        var items = new List<Dictionary<string, object?>>();
        // Rows failing the header scope or the requested recipe type are dropped before any
        // material lookup.
        foreach (var row in rows.Where(r => HeaderAllowed(r) && (I(r, "ReceteTuru") == 2) == trusted))
        {
            Dictionary<string, object?>? material = null;
            // A recipe whose material is out of scope is skipped silently; MalzemeId of zero or
            // below, such as the -1 on common recipes, leaves the material code and name null.
            try { if (I(row, "MalzemeId") > 0) material = await Material(I(row, "MalzemeId"), null, ct); }
            catch (ErpAccessDeniedException) { continue; }
            row["id"] = row["ReceteId"]; row["MKodu"] = material?.GetValueOrDefault("Kodu");
            row["MAdi"] = material?.GetValueOrDefault("Adi");
            // Prices are removed from each row when the context lacks price rights.
            if (!context.CanPrices) HidePrices(row); items.Add(row);
        }
        return items;
    }
    internal async Task<object> CostCenters(string kind, int id, CancellationToken ct)
    {
        // The snapshot supplies the version returned as v, which SaveCostCenters expects back.
        var snapshot = await Raw(kind, id, null, ct);
        var rows = await Rows(null, "SELECT Id,Kodu,Adi FROM dbo.MasrafMerkezleri " +
            "WHERE SirketKodu=@company ORDER BY Kodu,Id", ct, ("@company", context.Company));
        // A center is selected if any link points to it, and its rate is the sum of those links'
        // Oran values; two links of 40 and 60 give 100.
        return new { scope = context.Scope, v = SectoralDefinitionStore.Version(snapshot),
            items = rows.Select(row => new { id = I(row, "Id"), code = S(row, "Kodu"), name = S(row, "Adi"),
                selected = snapshot.CostCenters.Any(r => I(r, "MasrafMerkeziId") == I(row, "Id")),
                rate = snapshot.CostCenters.Where(r => I(r, "MasrafMerkeziId") == I(row, "Id"))
                    .Sum(r => N(r, "Oran")) }) };
    }
    internal async Task<object> SaveCostCenters(
        string kind, int id, RecipeCostCenters input, CancellationToken ct)
    {
        // Any scope mismatch, missing price right, null or oversized selection, non-positive id or
        // duplicate id is reported as access denied.
        if (input.Scope != context.Scope || !context.CanPrices || input.Selected is null
            || input.Selected.Length > 10_000 || input.Selected.Any(v => v <= 0)
            || input.Selected.Distinct().Count() != input.Selected.Length) throw new ErpAccessDeniedException();
        // Serializable isolation keeps the version check, the allowed set and the link writes
        // consistent until commit; disposing without commit rolls back.
        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        var snapshot = await Raw(kind, id, tx, ct);
        if (SectoralDefinitionStore.Version(snapshot) != input.Version)
            throw new CardRuleException("Reçete veya masraf bağlantıları değişti. Yeniden açın.",
                409);
        var allowed = (await Rows(tx, "SELECT Id FROM dbo.MasrafMerkezleri WITH(HOLDLOCK) " +
            "WHERE SirketKodu=@company", ct, ("@company", context.Company)))
            .Select(r => I(r, "Id")).ToHashSet();
        // Both the new selection and the existing links must refer to centers of this company.
        if (input.Selected.Any(v => !allowed.Contains(v))
            || snapshot.CostCenters.Any(r => !allowed.Contains(I(r, "MasrafMerkeziId"))))
            throw new ErpAccessDeniedException();
        // Links not in the selection are deleted by link id and recipe id. Example: existing
        // {3,5}, selected {5,7} deletes 3, inserts 7 with Oran 100 and leaves 5 with its current
        // rate.
        foreach (var row in snapshot.CostCenters.Where(r
            => !input.Selected.Contains(I(r, "MasrafMerkeziId"))))
            _ = await Rows(tx, "DELETE dbo.UretimRecetesiMasrafMerkeziBaglanti WHERE Id=@id " +
                "AND ReceteId=@recipe", ct, ("@id", I(row, "Id")), ("@recipe", id));
        foreach (var value in input.Selected.Where(v
            => !snapshot.CostCenters.Any(r => I(r, "MasrafMerkeziId") == v)))
            _ = await Write(tx, "UretimRecetesiMasrafMerkeziBaglanti", "Id", 0, new() {
                ["ReceteId"] = id, ["MasrafMerkeziId"] = value, ["Oran"] = 100m }, ct);
        // The header gets a modifier stamp even when only links changed.
        _ = await Write(tx, "UretimReceteleri", "ReceteId", id, new()
        { ["Degistiren"] = context.Login + " · Web App", ["DegistirenAdiSoyadi"] = context.Name + " · Web App",
          ["DegistirmeTarihi"] = DateTime.Now }, ct);
        await Audit(tx, kind, id, snapshot.Header, "Masraf Merkezi Bağlantıları", ct);
        await tx.CommitAsync(ct); return new { ok = true };
    }
    private async Task<object> SaveCommon(
        string kind, RecipeWrite input, RecipeSnapshot? previous,
        SqlTransaction tx, CancellationToken ct, RecipeSnapshot? source = null)
    {
        // PrepareCommon builds the header and child row plan from the input and the previous
        // snapshot.
        var plan = await PrepareCommon(kind, input, previous, tx, true, ct);
        var header = plan.Header;
        // The key is removed from the column set; Write receives the id separately.
        header.Remove("ReceteId");
        // For a change-request copy, the new recipe points back at the source and each line is
        // flagged against it.
        if (input.CopyFrom?.ChangeRequest == true && source is not null)
        {
            header["EskiReceteId"] = input.CopyFrom.Id;
            MarkInitialChanges(plan.Lines, source);
        }
        var code = S(header, "No");
        // UPDLOCK and HOLDLOCK hold the number range so two concurrent saves cannot both pass this
        // check; the recipe's own id is excluded.
        if (code != "" && (await Rows(tx,
            "SELECT ReceteId FROM dbo.UretimReceteleri WITH(UPDLOCK,HOLDLOCK) " +
            "WHERE SirketKodu=@company AND No=@no AND ReceteId<>@id", ct,
            ("@company", context.Company), ("@no", code), ("@id", input.Id)))
            .Count > 0) throw new CardRuleException("Bu numaralı reçete zaten kayıtlı.", 409);
        // New recipes get fixed defaults: common type 1, no material (-1), zero quantity and rate,
        // not in use or archived.
        if (previous is null)
        {
            header["SirketKodu"] = context.Company; header["ReceteTuru"] = 1;
            header["OrtakRecete"] = true; header["MalzemeId"] = -1; header["Brm"] = "";
            header["Miktar"] = 0m; header["Oran"] = 0m; header["Kullanimda"] = false;
            header["Arsivlendi"] = false; header["Ekleyen"] = context.Login + " · Web App";
            header["EkleyenAdiSoyadi"] = context.Name + " · Web App";
            header["EklemeTarihi"] = DateTime.Now;
        }
        else
        { header["Degistiren"] = context.Login + " · Web App"; header["DegistirenAdiSoyadi"] = context.Name + " · Web App";
            header["DegistirmeTarihi"] = DateTime.Now; }
        // Only new recipes with a typed number consume a number from ErpNumbering.
        if (input.Id == 0 && code != "") await ErpNumbering.Consume(connection, tx,
            new ErpNumberScope(context.Company, context.UserId, S(header, "BolumKodu"), 9, 1),
            input.NumberMode, input.NumberTemplateId, code, ct);
        var id = await Write(tx, "UretimReceteleri", "ReceteId", input.Id, header, ct);
        // With no number, the saved id becomes it: id 57 gives "57", which must not already be
        // used by another recipe before it is written back.
        if (code == "")
        {
            code = id.ToString(CultureInfo.InvariantCulture);
            if ((await Rows(tx,
                "SELECT ReceteId FROM dbo.UretimReceteleri WITH(UPDLOCK,HOLDLOCK) " +
                "WHERE SirketKodu=@company AND No=@no AND ReceteId<>@id",
                ct, ("@company", context.Company), ("@no", code), ("@id", id))) is { Count: > 0 })
                throw new CardRuleException("Otomatik reçete numarası kullanımda. Elle numara girin.",
                    409);
            header["No"] = code;
            _ = await Write(tx, "UretimReceteleri", "ReceteId", id,
                new() { ["No"] = code }, ct);
        }
        await Children(tx, "UretimReceteDetaylari", "ID", id,
            plan.Lines, previous?.Lines ?? [], header, true, ct);
        // Outputs with zero Miktar are left out of the plan, so earlier saved ones are deleted.
        await CommonChildren(tx, "UretimRecetesiTemelOrtakUretilecekMalzeme", "TemelReceteId", id,
            plan.Outputs.Where(r => N(r.Values, "Miktar") != 0).ToArray(),
            previous?.CommonOutputs ?? [], false, ct);
        // When no quality input is sent, existing quality rows stay untouched.
        if (input.Quality is not null)
            await CommonChildren(tx, "KaliteKontrolSabitleriRecete", "ReceteId", id,
                plan.Quality, previous?.Quality ?? [], true, ct);
        await Audit(tx, kind, id, header, previous is null ? "Ekle" : "Düzenle", ct);
        return new RecipeSaved(id, []);
    }
    /// <summary>
    /// Deletes previous rows whose Id is not planned, limited to this parent, then writes each
    /// planned row with its parent key and, when ordered, Sira 1 to n in plan order.
    /// </summary>
    private async Task CommonChildren(
        SqlTransaction tx, string table, string parentKey, int parent, PlannedRow[] planned,
        Dictionary<string, object?>[] previous, bool ordered, CancellationToken ct)
    {
        foreach (var row in previous.Where(r
            => !planned.Any(p => p.Id == I(r, "Id"))))
            _ = await Rows(tx, $"DELETE dbo.[{table}] WHERE Id=@id AND [{parentKey}]=@parent", ct,
                ("@id", I(row, "Id")), ("@parent", parent));
        for (var i = 0; i < planned.Length; i++)
        {
            // A copy is written so the planned row's values are not changed.
            var values = new Dictionary<string, object?>(planned[i].Values);
            values.Remove("Id"); values[parentKey] = parent;
            if (ordered) values["Sira"] = i + 1;
            _ = await Write(tx, table, "Id", planned[i].Id, values, ct);
        }
    }
    private static void MarkInitialChanges(Plan plan, RecipeSnapshot source)
        => MarkInitialChanges(plan.Lines, source);
    private static void MarkInitialChanges(PlannedRow[] lines, RecipeSnapshot source)
    {
        foreach (var line in lines)
        {
            // CopyLineId zero or below marks a new line; a positive id must exist in the source or
            // access is denied.
            var old = line.CopyLineId <= 0 ? null
                : source.Lines.SingleOrDefault(r => I(r, "ID") == line.CopyLineId)
                    ?? throw new ErpAccessDeniedException();
            line.Values["EskiReceteyeYeniEklendi"] = old is null;
            // Example: source Miktar 2 and line Miktar 3 sets the quantity flag, while the price
            // flag depends only on BrmFiyati.
            line.Values["EskiRecetedenMiktarDegisti"] = old is not null
                && N(old, "Miktar") != N(line.Values, "Miktar");
            line.Values["EskiRecetedenFiyatDegisti"] = old is not null
                && N(old, "BrmFiyati") != N(line.Values, "BrmFiyati");
        }
    }
    /// <summary>
    /// ids is parallel to stages and holds each stage's saved id, used as the target for copied
    /// rows.
    /// </summary>
    private async Task CopyStages(
        SqlTransaction tx, PlannedRow[] stages, int[] ids, RecipeSnapshot source,
        CancellationToken ct)
    {
        for (var index = 0; index < stages.Length; index++)
        {
            var stage = stages[index];
            if (stage.CopyStageId == 0) continue;
            // Only a new stage (Id 0) may copy, and only from a stage present in the source
            // snapshot.
            if (stage.Id != 0 || !source.Stages.Any(s
                => I(s, "Id") == stage.CopyStageId)) throw new ErpAccessDeniedException();
            var target = ids[index];
            // Source auto-controls are copied only when the stage brings no controls of its own.
            if (stage.Controls is null)
                foreach (var row in source.StageControls.Where(r
                    => I(r, "AsamaId") == stage.CopyStageId))
                {
                    var values = new Dictionary<string, object?>(row);
                    values.Remove("Id"); values["AsamaId"] = target;
                    values["SirketKodu"] = context.Company;
                    _ = await Write(tx, "UretimReceteAsamaOtoKontrolDetaylari", "Id", 0, values, ct);
                }
            // Images and documents are read under HOLDLOCK, stripped of their key and re-parented
            // to the new stage, so each is inserted as a new row.
            foreach (var (table, key) in new[] {
                ("UretimReceteAsamaResimleri", "ID"),
                ("UretimReceteAsamalariDokumanBelge", "Id") })
                foreach (var row in (await Rows(tx, "SELECT * FROM dbo.[" + table +
                    "] WITH(HOLDLOCK) WHERE UretimReceteAsamaId=@stage", ct,
                    ("@stage", stage.CopyStageId))).ToList())
                {
                    row.Remove(key); row["UretimReceteAsamaId"] = target;
                    _ = await Write(tx, table, key, 0, row, ct);
                }
        }
    }
}
