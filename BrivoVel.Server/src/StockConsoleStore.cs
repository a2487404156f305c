/*
 * Builds a per-company stock report from the ERP database. Options lists the company's warehouses.
 * Read works in one serializable transaction: it checks the requested warehouses, fills a session
 * temp table with eligible material ids, loads each material's card and default prices, and then
 * streams stock movements in material order. Each material's movements go to
 * StockConsoleRules.CalculateItem, and the results go to Summarize. The static helpers turn
 * nullable reader values and dictionary rows into typed values.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class StockConsoleStore
{
    private readonly FormMenu menu;
    private readonly ErpDatabaseSettings settings;

    public StockConsoleStore(FormMenu menu, ErpDatabaseSettings settings) =>
        (this.menu, this.settings) = (menu, settings);

    /// <summary>
    /// Returns warehouse code and name pairs for the current company number, ordered by code.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await SqlRowReader.Read(c, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
    }

    internal async Task<StockConsoleResult> Read(StockConsoleFilter f, CustomerAccess access, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The temp table lives in this connection's session, so the later commands on c can join
        // it. Its primary key stops a material id from being inserted twice.
        using (var temp = new SqlCommand("CREATE TABLE #StockConsoleMaterials(MalzemeId int NOT NULL PRIMARY KEY)", c, t) { CommandTimeout = settings.CommandTimeoutSeconds })
            await temp.ExecuteNonQueryAsync(ct);
        using var q = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        // Covers the whole of the To day: day D becomes D at 23:59:59.990. Movements up to and
        // including that moment count, and prices must be valid across it.
        q.Parameters.AddWithValue("@until", f.To.ToDateTime(new TimeOnly(23, 59, 59, 990)));
        q.Parameters.AddWithValue("@from", f.CodeFrom);
        q.Parameters.AddWithValue("@to", f.CodeTo);
        q.CommandText = "SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company";
        var available = await ReadRows(q, ct);
        // Throws if any requested warehouse is not in the company's list, using case-sensitive
        // string comparison. An empty selection passes, and a null warehouse code compares as an
        // empty string.
        if (f.Warehouses.Except(available.Select(x => Convert.ToString(x["AmbarKodu"]) ?? "")).Any()) throw new ArgumentException("Seçili ambar şirket kapsamında bulunamadı.");
        // The returned predicate is spliced into the WHERE clause against alias m; it is built
        // with q before that command runs.
        string scope = MaterialService.Scope(q, access, "m");
        // Picks the grouping column and the SQL for its display name. Category and material group
        // look the name up in their own tables, brand uses the column itself, and any other value
        // throws.
        var (group, label) = f.GroupBy switch { "category" => ("Kategorikodu", "(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu ORDER BY k.Adi)"), "brand" => ("Marka", "m.Marka"), "material-group" => ("GrupKodu", "(SELECT TOP(1) k.Adi FROM dbo.MalzemeGruplari k WHERE k.SirketKodu=@company AND k.GrupKodu=m.GrupKodu ORDER BY k.Adi)"), _ => throw new ArgumentException("Sınıflandırma geçersiz.") };
        // Selects one row past the limit so an overflow can be seen: 10,001 inserted ids means
        // more than 10,000 eligible materials. If either code bound is empty, the code range is
        // ignored. Each price is the lowest-ID active row with wildcard customer fields that is
        // valid at @until: type 0 gives the sale price and type 1 the purchase price.
        q.CommandText = $"""
INSERT INTO #StockConsoleMaterials(MalzemeId)
 SELECT TOP(10001) m.MalzemeId FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu NOT IN(4,5,6) AND ISNULL(m.RaporlardaGizle,0)=0
  AND (@from=N'' OR @to=N'' OR m.Kodu BETWEEN @from AND @to) AND {scope} ORDER BY m.Kategorikodu,m.Kodu,m.MalzemeId;
SELECT m.MalzemeId,m.Kodu,m.Adi,m.{group} GroupCode,m.Brm1,m.EklemeZamani,
 {label} GroupName,
 (SELECT TOP(1) p.Fiyat FROM dbo.Fiyatlar p WHERE p.SirketKodu=@company AND p.MalzemeId=m.MalzemeId AND p.Turu=0 AND p.Aktif=1 AND p.DovizTuru<=1 AND p.CariKodu=N'*' AND p.CariGrupKodu=N'*' AND p.CariAltGrupKodu=N'*' AND p.BaslangicTarihi<@until AND p.BitisTarihi>@until ORDER BY p.ID) Sale,
 (SELECT TOP(1) p.Fiyat FROM dbo.Fiyatlar p WHERE p.SirketKodu=@company AND p.MalzemeId=m.MalzemeId AND p.Turu=1 AND p.Aktif=1 AND p.DovizTuru<=1 AND p.CariKodu=N'*' AND p.CariGrupKodu=N'*' AND p.CariAltGrupKodu=N'*' AND p.BaslangicTarihi<@until AND p.BitisTarihi>@until ORDER BY p.ID) Purchase
FROM dbo.Malzemeler m JOIN #StockConsoleMaterials selected ON selected.MalzemeId=m.MalzemeId WHERE m.SirketKodu=@company ORDER BY m.Kategorikodu,m.Kodu,m.MalzemeId
""" ;
        var selected = await ReadRows(q, ct);
        // Rejects the whole request with status 409 rather than returning a truncated report.
        if (selected.Count > 10000) throw new CardRuleException("Stok konsolu 10.000 malzeme sınırını aşıyor. Kod aralığını daraltın; kısmi rapor üretilmedi.", 409);
        // A missing sale or purchase price becomes 0. Ids are unique because of the temp table's
        // key.
        var cards = selected.Select(r => new StockConsoleCard(Int(r, "MalzemeId"), Str(r, "Kodu"), Str(r, "Adi"), Str(r, "GroupCode"), Str(r, "GroupName"), Str(r, "Brm1"), r.GetValueOrDefault("EklemeZamani") as DateTime?, Dec(r, "Sale") ?? 0, Dec(r, "Purchase") ?? 0)).ToDictionary(x => x.Id);
        // Ordering by material, then date, then ID keeps each material's movements together and in
        // time order, which the grouping loop below relies on.
        q.CommandText = $"""
SELECT h.ID,h.MalzemeId,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Net,h.AmbarKodu,
 h.YansiyanAntrepoMasraflariNet,h.YansiyanAntrepoMasraflariFiyat,h.YansiyanGiderlerNet,h.YansiyanGiderlerNetFiyat,h.YansiyanDisTicaretMasraflari,h.YansiyanDisTicaretMasraflariFiyat,h.YansiyanFiyatFarkiHizmetBedeliGelirleri,h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat
FROM dbo.BelgeDetaylari h JOIN #StockConsoleMaterials m ON m.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.Tarih<=@until AND {MaterialService.MovementScope(q, access)} ORDER BY h.MalzemeId,h.Tarih,h.ID
""";
        var items = new Dictionary<int, StockConsoleItem>();
        // Sequential access requires columns to be read in ordinal order, which this loop does
        // from 0 to 15.
        using (var r = await q.ExecuteReaderAsync(CommandBehavior.SequentialAccess, ct))
        {
            var history = new List<MaterialCostMovement>(); int? material = null;
            while (await r.ReadAsync(ct))
            {
                long id = Convert.ToInt64(r.GetValue(0));
                int line = r.GetInt32(1);
                // Control break: when the material id changes, the buffered history belongs to the
                // previous material. For rows 5, 5, 8, reading the row for 8 computes item 5 from
                // two movements.
                if (material is not null && material != line)
                {
                    ct.ThrowIfCancellationRequested();
                    items.Add(material.Value, StockConsoleRules.CalculateItem(f, cards[material.Value], history));
                    history.Clear();
                }
                material = line;
                DateTime date = r.GetDateTime(2); int motion = Convert.ToInt32(r.GetValue(3)), final = Convert.ToInt32(r.GetValue(4));
                decimal? qty = Number(r, 5), value = Number(r, 6);
                string warehouse = r.IsDBNull(7) ? string.Empty : r.GetString(7);
                history.Add(new MaterialCostMovement(id, date, motion, final, qty, value, Number(r, 8), Number(r, 9), Number(r, 10), Number(r, 11), Number(r, 12), Number(r, 13), Number(r, 14), Number(r, 15), warehouse));
            }
            // Flushes the last material's group; nothing runs when there were no movement rows.
            if (material is not null)
            {
                ct.ThrowIfCancellationRequested();
                items.Add(material.Value, StockConsoleRules.CalculateItem(f, cards[material.Value], history));
                history.Clear();
            }
        }
        // Materials with no movements still get an item, computed from an empty history.
        var result = StockConsoleRules.Summarize(f, cards.Values.Select(x => items.GetValueOrDefault(x.Id) ?? StockConsoleRules.CalculateItem(f, x, [])));
        // If anything throws before this point, the transaction is disposed uncommitted.
        await t.CommitAsync(ct); return result;
    }
    /// <summary>
    /// Database null becomes null; any other value is converted to decimal.
    /// </summary>
    private static decimal? Number(SqlDataReader reader, int ordinal) => reader.IsDBNull(ordinal) ? null : Convert.ToDecimal(reader.GetValue(ordinal));
    /// <summary>
    /// Buffers every row as a dictionary keyed by column name. If two columns share a name, the
    /// later one wins.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> ReadRows(SqlCommand q, CancellationToken ct)
    {
        var rows = new List<Dictionary<string, object?>>(); using var reader = await q.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) { var d = new Dictionary<string, object?>(); for (int i = 0; i < reader.FieldCount; i++) d[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i); rows.Add(d); }
        return rows;
    }
    /// <summary>
    /// A missing or null value becomes 0.
    /// </summary>
    internal static int Int(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);
    internal static decimal? Dec(Dictionary<string, object?> r, string k) { object? v = r.GetValueOrDefault(k); return v is null ? null : Convert.ToDecimal(v); }
    /// <summary>
    /// A missing or null value becomes an empty string.
    /// </summary>
    internal static string Str(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
}
