/*
 * Resolves a scanned barcode or typed material code into materials that may be used in one recipe
 * section, and gathers active recipes with their lines, packaging, referenced materials, prices
 * and today's USD/EUR rates for bulk price editing. Barcode runs inside a repeatable-read
 * transaction on the shared connection, takes candidates from the barcode store or falls back to
 * an exact code match, then filters them by material type, section rules and invoice unit
 * sequence. BulkRaw reads with lock hints only when it is given a transaction, and BulkList calls
 * it without one. BulkList then reshapes the result into price rows, material summaries,
 * currencies and rates.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionRecipeStore
{
    private SqlConnection connection;

    /// <summary>
    /// Supplies the company, access scope, policy flags and admin or price rights that every query
    /// and check here reads.
    /// </summary>
    private ProductionRecipeContext context;

    /// <summary>
    /// Command timeout, forwarded to the barcode candidate lookup.
    /// </summary>
    private int timeout;

    /// <summary>
    /// Returns an object holding an items list of matching materials. The mode value matters only
    /// for the "lines" section when primary is false.
    /// </summary>
    internal async Task<object> Barcode(string value, string section, bool primary, CancellationToken ct,
        string? mode = null)
    {
        // Rejects a blank value, a value longer than 100 characters, or a section outside the five
        // known names.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 100 ||
            section is not ("lines" or "packaging" or "expenses" or "byproducts" or "commonOutputs"))
        {
            throw new ArgumentException("Barkod veya malzeme kodu girin.");
        }

        // Repeatable read keeps the rows read here from changing until the commit.
        var started = await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var tx = (SqlTransaction)started;
        try
        {
            var candidates = await SqlMaterialBarcodeStore.Candidates(connection, tx, context.Company, context.Access, value, timeout, ct);
            // With no barcode match, the trimmed value is tried as an exact material code within
            // the company.
            if (candidates.Count == 0)
            {
                var rows = await Rows(tx,
                    "SELECT MalzemeId FROM dbo.Malzemeler WHERE SirketKodu=@company AND Kodu=@value",
                    ct, ("@company", context.Company), ("@value", value.Trim()));
                foreach (var card in rows)
                {
                    // The fallback drops a card only when Aktif is false (so null still passes) or
                    // when Turu is 5. A card the user may not read raises ErpAccessDeniedException
                    // and is skipped silently. A kept card is added with sequence 1.
                    try { var material = await Material(I(card, "MalzemeId"), tx, ct); if (material.GetValueOrDefault("Aktif") is not false && I(material, "Turu") != 5) candidates.Add(new() { ["materialId"] = I(card, "MalzemeId"), ["sequence"] = 1 }); }
                    catch (ErpAccessDeniedException) { }
                }
            }
            var items = new List<object>();
            // The same material and sequence pair is handled once; for example, candidates (7,2)
            // and (7,2) yield a single item.
            var seen = new HashSet<(int MaterialId, int Sequence)>();
            foreach (var found in candidates)
            {
                var key = (I(found, "materialId"), I(found, "sequence"));
                if (!seen.Add(key))
                {
                    continue;
                }

                var material = await Material(I(found, "materialId"), tx, ct);
                // Maps the section to a recipe section: commonOutputs becomes products. Lines
                // becomes common-lines when primary; otherwise it becomes advanced-lines if mode
                // is "advanced" or the context enables advanced recipes, and standard-lines if
                // not. Any other section is passed on unchanged.
                var receteSection = section is "commonOutputs" ? "products" : section is "lines" ? primary ? "common-lines" : mode == "advanced" || context.AdvancedRecipes ? "advanced-lines" : "standard-lines" : section;
                // The policy flag lets commercial materials pass the type check.
                if (!ProductionRecipeMaterials.Allowed(I(material, "Turu"), receteSection, context.Policy?.GetValueOrDefault("TicariMalzemelerdeUretilebilsin") is true))
                {
                    continue;
                }

                var sequence = I(found, "sequence");
                // A sequence of 0 is treated as the first unit.
                if (sequence == 0) { sequence = 1; }
                // Primary lookups and the packaging, expenses and commonOutputs sections accept
                // only sequence 1, and expenses also require Turu 4. For example, a primary scan
                // at sequence 2 is dropped. The sequence must also match an invoice unit;
                // SingleOrDefault throws if two units share it.
                if (!((primary || section is "packaging" or "expenses" or "commonOutputs") && sequence != 1) && (section != "expenses" || I(material, "Turu") == 4) && InvoiceUnits.Read(material).SingleOrDefault(u => u.Sequence == sequence) is not null)
                {
                    items.Add(new
                    {
                        materialId = I(material, "MalzemeId"),
                        recipeMaterialId = I(material, "MalzemeId"),
                        code = S(material, "Kodu"),
                        name = S(material, "Adi"),
                        sequence
                    });
                }
            }

            // Any exception skips the commit, and disposing an uncommitted SqlTransaction rolls it
            // back.
            await tx.CommitAsync(ct);
            return new { items };
        }
        finally
        {
            tx.Dispose();
        }
    }

    /// <summary>
    /// Each entry is a column key, its Turkish label and its input type. The expression body builds
    /// a new array on every read.
    /// </summary>
    internal static ProductionField[] BulkPriceFields =>
    [new("MalzemeId", "Malzeme", "integer"), new("ReceteFiyati", "Reçete Fiyatı", "decimal"), new("SonAlisFiyat", "Son Alış Fiyatı", "decimal"), new("FiyatYeni", "Fiyatı", "decimal"), new("DovizTuru", "Döviz Türü", "integer"), new("TlTutari", "TL Tutar", "decimal"), new("KdvDahil", "KDV Dahil", "checkbox"), new("BaslangicTarihi", "Başlangıç Tarihi", "date"), new("BitisTarihi", "Bitiş Tarihi", "date"), new("CariKodu", "Cari Kodu", "text"), new("CariGrupKodu", "Cari Grup Kodu", "text"), new("Aktif", "Aktif", "checkbox"), new("No", "Fiyat Kodu", "text"), new("Aciklama", "Açıklama", "text"), new("OzelKodu", "Özel Kodu", "text"), new("MalzemeKategori", "Malzeme Kategori", "text"), new("MalzemeAltKategori", "Malzeme Alt Kategori", "text")];

    /// <summary>
    /// Only an admin with price rights may load this data. With a transaction, recipes, prices and
    /// rates are read with UPDLOCK and HOLDLOCK, and lines with HOLDLOCK only.
    /// </summary>
    private async Task<BulkState> BulkRaw(string kind, SqlTransaction? tx, CancellationToken ct)
    {
        if (!context.Admin || !context.CanPrices)
        {
            throw new ErpAccessDeniedException();
        }
        var cost = Cost(kind);
        // Cost(kind) selects recipe type 2 when true and 1 otherwise. HeaderAllowed filters the
        // rows after they are read.
        var recipes = (await Rows(tx,
                "SELECT * FROM dbo.UretimReceteleri " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE " +
                "SirketKodu=@company AND " +
                "ReceteTuru=@type AND " +
                "Aktif=1 AND " +
                "Arsivlendi=0 ORDER BY " +
                "ReceteId", ct,
                ("@company", context.Company),
                ("@type", cost ? 2 : 1)))
            .Where(HeaderAllowed)
            .ToArray();

        var lines = new List<Dictionary<string, object?>>();
        var packaging = new List<Dictionary<string, object?>>();
        // Runs two queries per recipe, one for detail lines and one for packaging, in ReceteId
        // order.
        foreach (var recipe in recipes)
        {
            foreach (var (table, output) in new[] {
                         ("UretimReceteDetaylari", lines),
                         ("UretimReceteAmbalaj", packaging) })
            {
                output.AddRange(await Rows(tx,
                    $"SELECT * FROM dbo.[{table}] {(tx is null ? "" : "WITH(HOLDLOCK)")} WHERE " +
                        "ReceteId=@id ORDER BY " +
                        "ID",
                    ct, ("@id", I(recipe, "ReceteId"))));
            }
        }

        // Material ids come from both line lists; ids of zero or less are ignored and duplicates
        // collapse.
        var ids = lines.Concat(packaging).Select(r => I(r, "MalzemeId")).Where(id => id > 0).ToHashSet();
        var materials = new List<Dictionary<string, object?>>();
        // Loads each material once, in ascending id order.
        foreach (var id in ids.Order())
        {
            materials.Add(await Material(id, tx, ct));
        }

        // Reads every type 1 price for the company, then keeps only those for materials referenced
        // by the recipes.
        var prices = (await Rows(tx,
                "SELECT * FROM dbo.Fiyatlar " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE " +
                "SirketKodu=@company AND Turu=1 ORDER BY ID", ct,
                ("@company", context.Company)))
            .Where(r => ids.Contains(I(r, "MalzemeId")))
            .ToArray();

        // Only rates dated DateTime.Today, the server's local date, are read.
        var rates = (await Rows(tx,
                "SELECT * FROM dbo.DovizKurlari " + (tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") +
                " WHERE SirketKodu=@company AND Tarih=@today AND MerkezBankasiKodu IN('USD','EUR') ORDER BY ID", ct,
                ("@company", context.Company), ("@today", DateTime.Today)))
            .ToArray();
        return new(recipes, prices, [.. materials], rates, [.. lines], [.. packaging]);
    }

    internal async Task<object> BulkList(string kind, CancellationToken ct)
    {
        // A null transaction means no lock hints and no transaction.
        var raw = await BulkRaw(kind, null, ct);
        var currencies = await Rows(null,
            "SELECT DovizTuru id,MerkezBankasıKodu code FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);
        var compactRows = new List<Dictionary<string, object?>>();
        foreach (var price in raw.Prices)
        {
            // Each price's MalzemeId was in ids, so its material was loaded above.
            var material = raw.Materials.Single(r => I(r, "MalzemeId") == I(price, "MalzemeId"));
            // Copies all price columns and then adds or overrides the display fields. ReceteFiyati
            // and SonAlisFiyat are set to zero here.
            compactRows.Add(new(price)
            {
                ["id"] = I(price, "ID"),
                ["version"] = PriceRecordStore.Version(price),
                ["materialVersion"] = PriceRecordStore.Version(material),
                ["Kodu"] = S(material, "Kodu"),
                ["Adi"] = S(material, "Adi"),
                ["MalzemeKategori"] = S(material, "Kategorikodu"),
                ["MalzemeAltKategori"] = S(material, "AltKategorikodu"),
                ["FiyatYeni"] = MaterialCardCalculations.Price(price.GetValueOrDefault("Fiyat") as decimal?, price.GetValueOrDefault("KdvDahil") is true, 1, N(material, "Kdv"), N(material, "AlisKdv")),
                ["ReceteFiyati"] = decimal.Zero,
                ["SonAlisFiyat"] = decimal.Zero
            });
        }

        // The version is computed over the whole raw state. Each rate is the AlisKuru of the first
        // row for that code, or zero when today has no row.
        return new
        {
            scope = context.Scope,
            version = SectoralDefinitionStore.Version(raw),
            fields = BulkPriceFields,
            prices = compactRows,
            materials = raw.Materials.Select(m => new Dictionary<string, object?>
            {
                ["id"] = I(m, "MalzemeId"),
                ["code"] = S(m, "Kodu"),
                ["name"] = S(m, "Adi"),
                ["Brm"] = S(m, "Brm1"),
                ["Kategori"] = S(m, "Kategorikodu"),
                ["AltKategori"] = S(m, "AltKategorikodu"),
                ["Marka"] = S(m, "Marka"),
                ["version"] = PriceRecordStore.Version(m),
                ["active"] = m.GetValueOrDefault("Aktif") is true
            }),
            currencies,
            rates = new Dictionary<string, object?>
            {
                ["USD"] = raw.Rates.FirstOrDefault(r => S(r, "MerkezBankasiKodu") == "USD")?.GetValueOrDefault("AlisKuru") ?? decimal.Zero,
                ["EUR"] = raw.Rates.FirstOrDefault(r => S(r, "MerkezBankasiKodu") == "EUR")?.GetValueOrDefault("AlisKuru") ?? decimal.Zero
            }
        };
    }
}
