/*
 * Builds the lookup lists and the stock cost report from the company database. Options reads the
 * company's warehouses, then the distinct category and group codes of materials inside the
 * caller's access scope, all over one connection. Report runs inside one serializable transaction.
 * It first fills the temp table #CostMaterials with matching material ids. It then reuses a single
 * SqlCommand, whose parameters and XML list preamble persist between statements, to read cards,
 * movements and, when the method needs them, prices joined to that table. Each card then goes to
 * StockCostRules.Calculate. Exceeding a row cap throws, so no partial report is returned.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class StockCostStore(FormMenu menu, ErpDatabaseSettings settings, MaterialMovementCatalog catalog)
{
    private readonly FormMenu _menu = menu;
    private readonly ErpDatabaseSettings _settings = settings;
    private readonly MaterialMovementCatalog _catalog = catalog;
    internal async Task<object> Options(CustomerAccess access, CancellationToken ct)
    {
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var w = await SqlRowReader.Read(c, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", _settings.CommandTimeoutSeconds, ct, ("@company", _menu.SirketNo));
        // Column and table names are spliced into the SQL text, while the company number goes
        // through the @company parameter.
        var c1 = await ReadCodes("Kategorikodu", "MalzemeKategorileri", "Kategorikodu");
        var g = await ReadCodes("GrupKodu", "MalzemeGruplari", "GrupKodu");
        return new { warehouses = w, categories = c1, groups = g, date = DateOnly.FromDateTime(DateTime.Today) };

        async Task<List<Dictionary<string, object?>>> ReadCodes(string field, string table, string code)
        {
            await using var q = new SqlCommand { Connection = c, CommandTimeout = _settings.CommandTimeoutSeconds };
            q.Parameters.AddWithValue("@company", _menu.SirketNo);
            // COALESCE folds null codes into N'' so uncoded materials form one entry; the name
            // comes from a correlated TOP(1) lookup and is null when no row matches. Scope both
            // adds parameters to q and returns the predicate, so it must run before the command
            // executes.
            q.CommandText = $"SELECT DISTINCT COALESCE(m.{field},N'') code,(SELECT TOP(1) x.Adi FROM dbo.{table} x WHERE x.SirketKodu=@company AND x.{code}=m.{field}) name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu NOT IN(4,5,6) AND {MaterialService.Scope(q, access, "m")} ORDER BY code";
            return await MaterialService.Read(q, ct);
        }
    }

    internal async Task<List<StockCostItem>> Report(StockCostFilter f, CustomerAccess access, CancellationToken ct)
    {
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Every later statement reads under this serializable transaction. #CostMaterials lives in
        // this connection's session, so the joins in the later statements see the ids inserted
        // here.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await using (var temp = new SqlCommand("CREATE TABLE #CostMaterials(MalzemeId int NOT NULL PRIMARY KEY)", c, tx)) { temp.CommandTimeout = _settings.CommandTimeoutSeconds; await temp.ExecuteNonQueryAsync(ct); }
        await using var q = new SqlCommand { Connection = c, Transaction = tx, CommandTimeout = _settings.CommandTimeoutSeconds };
        // @day is the report date at midnight and drives price validity; @end is whatever
        // StockCostRules.End derives from the same date.
        q.Parameters.AddWithValue("@company", _menu.SirketNo); q.Parameters.AddWithValue("@end", StockCostRules.End(f.Date)); q.Parameters.AddWithValue("@day", f.Date.ToDateTime(TimeOnly.MinValue));
        // Each list is deduplicated before serialization. The returned Materialize text has to
        // precede any statement that reads the list.
        string AddList(string parameter, string[] values) { q.Parameters.Add(parameter, SqlDbType.Xml).Value = SqlXmlList.Serialize(values.Distinct()).Xml; return SqlXmlList.Materialize(parameter); }
        // The three XML parameters stay on q, so the same lists prefix is prepended to each later
        // command text that uses them.
        var lists = AddList("@warehouses", f.Warehouses) + AddList("@categories", f.Categories) + AddList("@groups", f.Groups);
        q.CommandText = lists + "SELECT AmbarKodu code FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company";
        var w = await MaterialService.Read(q, ct);
        var warehouseCodes = w.Select(r => Convert.ToString(r["code"]) ?? "").ToHashSet();
        // For example, a company with warehouses {A,B} and a request for [C] throws
        // ArgumentException.
        if (f.Warehouses.Any(warehouse => !warehouseCodes.Contains(warehouse))) throw new ArgumentException("Seçilen ambar şirket kapsamında bulunamadı.");
        // SetEquals ignores order and duplicates. For {A,B}, a request of [B,A,A] gives true, so
        // the warehouse filter is dropped from the movement query.
        var allWarehouses = warehouseCodes.SetEquals(f.Warehouses);
        var d = MaterialService.Scope(q, access, "m");
        // TOP(10001) fetches one row past the limit so the overflow check can tell "exactly
        // 10,000" from "more". An empty category or group list adds no filter. COALESCE matches
        // the N'' codes offered by Options. Produced is computed per card from BelgeDetaylari rows
        // up to @end.
        q.CommandText = lists + "INSERT INTO #CostMaterials(MalzemeId) SELECT TOP(10001) m.MalzemeId FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu NOT IN(4,5,6) AND " + d + (f.Categories.Length == 0 ? "" : " AND COALESCE(m.Kategorikodu,N'') IN(SELECT value FROM " + SqlXmlList.Rows("@categories") + ")") + (f.Groups.Length == 0 ? "" : " AND COALESCE(m.GrupKodu,N'') IN(SELECT value FROM " + SqlXmlList.Rows("@groups") + ")") + ";SELECT m.MalzemeId,m.Kodu,m.Adi,m.Turu,m.Brm1,m.FiyatM1,m.FiyatA1,m.FiyatS1,CAST(CASE WHEN EXISTS(SELECT 1 FROM dbo.BelgeDetaylari p WHERE p.SirketKodu=@company AND p.MalzemeId=m.MalzemeId AND p.Tarih<=@end AND p.GirisCikisKodu=1 AND p.Turu=26) THEN 1 ELSE 0 END AS bit) Produced FROM dbo.Malzemeler m JOIN #CostMaterials r ON r.MalzemeId=m.MalzemeId WHERE m.SirketKodu=@company ORDER BY m.Kodu,m.MalzemeId";
        var cards = await MaterialService.Read(q, ct);
        // Throwing here leaves the transaction uncommitted, and its disposal rolls it back,
        // discarding the temp table work.
        if (cards.Count > 10000) throw new CardRuleException("10.000 malzeme sınırı aşıldı. Kategori veya grup seçimini daraltın; kısmi rapor oluşturulmadı.", 409);
        var e = MaterialService.MovementScope(q, access);
        // Movements are ordered newest first by Tarih then ID. A missing currency lookup yields
        // null, which becomes "TRY" below.
        q.CommandText = lists + "SELECT TOP(250001) h.ID,h.MalzemeId,h.Tarih,h.No,h.Turu,h.GirisCikisKodu,h.AnaMiktari,h.Net,h.YansiyanAntrepoMasraflariNet,h.YansiyanAntrepoMasraflariFiyat,h.YansiyanGiderlerNet,h.YansiyanGiderlerNetFiyat,h.YansiyanDisTicaretMasraflari,h.YansiyanDisTicaretMasraflariFiyat,h.YansiyanFiyatFarkiHizmetBedeliGelirleri,h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,h.AmbarKodu,h.DovizKuru,(SELECT TOP(1) d.[MerkezBankasıKodu] FROM dbo.Dovizturleri d WHERE d.DovizTuru=h.DovizTuru) Currency FROM dbo.BelgeDetaylari h JOIN #CostMaterials m ON m.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.Tarih<=@end AND " + e + (allWarehouses ? "" : " AND h.AmbarKodu IN(SELECT value FROM " + SqlXmlList.Rows("@warehouses") + ")") + " ORDER BY h.Tarih DESC,h.ID DESC";
        var movements = await MaterialService.Read(q, ct);
        if (movements.Count > 250000) throw new CardRuleException("250.000 hareket sınırı aşıldı. Filtreleri daraltın; kısmi rapor oluşturulmadı.", 409);
        q.CommandText = "SELECT TOP(100001) p.MalzemeId,p.Turu,p.Fiyat FROM dbo.Fiyatlar p JOIN #CostMaterials m ON m.MalzemeId=p.MalzemeId WHERE p.SirketKodu=@company AND p.Aktif=1 AND p.BaslangicTarihi<=@day AND p.BitisTarihi>=@day AND (p.CariKodu IS NULL OR p.CariKodu IN(N'',N'*')) AND (p.CariGrupKodu IS NULL OR p.CariGrupKodu IN(N'',N'*')) AND (p.CariAltGrupKodu IS NULL OR p.CariAltGrupKodu IN(N'',N'*')) AND p.Turu IN(0,1,2) AND ISNULL(p.VaryantTablosuId,0)=0";
        // Prices are only queried when f.Method is 3 or more; otherwise an empty list is used, and
        // the text set above is never executed.
        var prices = f.Method >= 3 ? await MaterialService.Read(q, ct) : [];
        if (prices.Count > 100000) throw new CardRuleException("Tanımlı fiyat sınırı aşıldı; kısmi rapor oluşturulmadı.", 409);
        // Grouping keeps the query's newest-first order within each material. A null DovizKuru
        // becomes 1, and an unknown Turu maps to an empty type name.
        var moves = movements.GroupBy(r => ToInt(r, "MalzemeId")).ToDictionary(g => g.Key, g => g.Select(r => new StockCostMovement(new(Convert.ToInt64(r["ID"]), Convert.ToDateTime(r["Tarih"]), ToInt(r, "GirisCikisKodu"), ToInt(r, "Turu"), ToDecimal(r, "AnaMiktari"), ToDecimal(r, "Net"), ToDecimal(r, "YansiyanAntrepoMasraflariNet"), ToDecimal(r, "YansiyanAntrepoMasraflariFiyat"), ToDecimal(r, "YansiyanGiderlerNet"), ToDecimal(r, "YansiyanGiderlerNetFiyat"), ToDecimal(r, "YansiyanDisTicaretMasraflari"), ToDecimal(r, "YansiyanDisTicaretMasraflariFiyat"), ToDecimal(r, "YansiyanFiyatFarkiHizmetBedeliGelirleri"), ToDecimal(r, "YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"), Convert.ToString(r["AmbarKodu"]) ?? ""), Convert.ToString(r["No"]) ?? "", (_catalog.Data.Types.GetValueOrDefault(Convert.ToString(r["Turu"]) ?? "", "")), ToDecimal(r, "DovizKuru") ?? 1, Convert.ToString(r["Currency"]) ?? "TRY")).ToArray());
        var prc = prices.GroupBy(r => ToInt(r, "MalzemeId")).ToDictionary(g => g.Key, g => g.Select(r => new StockCostPrice(ToInt(r, "Turu"), ToDecimal(r, "Fiyat") ?? 0)).ToArray());
        var result = new List<StockCostItem>();
        foreach (var r in cards)
        {
            // ProducedOnly is applied here, and the filter is passed on with it cleared because
            // the cards were already filtered.
            if (f.ProducedOnly && r["Produced"] is not true) continue;
            var id = ToInt(r, "MalzemeId");
            // Materials with no movements or prices get empty arrays; a null result from Calculate
            // drops the card.
            if (StockCostRules.Calculate(f with { ProducedOnly = false }, r, moves.GetValueOrDefault(id) ?? [], allWarehouses, prc.GetValueOrDefault(id) ?? []) is { } x) result.Add(x);
        }
        // Commit happens only after every read and calculation succeeded.
        await tx.CommitAsync(ct); return result;
    }
    /// <summary>
    /// A missing or null key yields 0.
    /// </summary>
    internal static int ToInt(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    /// <summary>
    /// A missing or null key yields null rather than 0, so callers can supply their own default.
    /// </summary>
    internal static decimal? ToDecimal(Dictionary<string, object?> r, string k) { var a = r.GetValueOrDefault(k); return a is null ? null : Convert.ToDecimal(a); }
}
