/*
 * Builds two material reports from the company ERP database: a deposit movement listing and
 * per-material stock totals. Each method opens a connection from menu and runs all its queries on
 * one SqlCommand inside a serializable transaction. It commits only after the rows are shaped.
 * Filters are spliced in as SQL fragments whose values travel as parameters, and lists go in as
 * one JSON parameter that SqlSelection expands with OPENJSON. Each query asks for one row more
 * than its limit, so an oversized result is rejected with a 409 CardRuleException instead of being
 * returned partially.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;
/// <summary>
/// Carries a stock menu filter plus an optional layout id, material id list and version, which
/// default to 0, null and null.
/// </summary>
internal sealed record MaterialMenuWorkspaceOpen(MaterialStockMenuFilter Filter, int LegacyLayoutId = 0,
    int[]? MaterialIds = null, string? Version = null);
/// <summary>
/// Runs report queries for the company that menu connects to, and settings supplies the timeout for
/// every command.
/// </summary>
internal sealed class MaterialStockMenuStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Lists deposit movements in the stock date range, joined to material and customer data and
    /// ordered by date then id. Signs are flipped so that GirisCikisKodu -1 gives a positive
    /// quantity.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Deposit(MaterialStockMenuFilter input, CustomerAccess material, CustomerAccess customer, bool hidePrices, CancellationToken ct)
    {
        var filter = input.Stock;
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        using var q = new SqlCommand { Connection = c, Transaction = (SqlTransaction)tx, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        // The end date is pushed to 23:59:59 so movements during the last selected day are still
        // included.
        q.Parameters.AddWithValue("@from", filter.From.ToDateTime(TimeOnly.MinValue)); q.Parameters.AddWithValue("@to", filter.To.ToDateTime(new TimeOnly(23, 59, 59)));
        var materialScope = MaterialService.Scope(q, material, "m");
        using var cq = new SqlCommand();
        var customerScope = MaterialService.Scope(cq, customer, "c");
        // Both scopes come from the same builder, so their parameter names could collide. Each
        // customer parameter is renamed, for example @x to @customer_x, only where it is followed
        // by a comma or closing parenthesis in the fragment, and then copied into q.
        foreach (SqlParameter parameter in cq.Parameters) { var name = parameter.ParameterName.Replace("@", "@customer_"); customerScope = customerScope.Replace(parameter.ParameterName + ",", name + ",").Replace(parameter.ParameterName + ")", name + ")"); q.Parameters.AddWithValue(name, parameter.Value); }
        var movementScope = MaterialService.MovementScope(q, material);
        // Hidden customer types are only applied below when the customer access is not
        // unrestricted.
        var hiddenTypes = SqlSelection.Json(q, "@hiddenTypes", customer.HiddenTypes);
        var customerSelection = "";
        // ISNULL maps a missing sector or use to -1, so such customers match only when -1 is in
        // the chosen list.
        if (input.Sectors != null) customerSelection += " AND ISNULL(c.SektorKodu,-1) IN(" + SqlSelection.Json(q, "@sectors", input.Sectors) + ")";
        if (input.Uses != null) customerSelection += " AND ISNULL(c.KullanimTuru,-1) IN(" + SqlSelection.Json(q, "@uses", input.Uses) + ")";
        // TOP(50001) fetches one row past the limit so the check after reading can tell that the
        // result was cut off.
        q.CommandText = $@"SELECT TOP(50001) h.ID id,c.Kodu CariKodu,c.Adi CariAdi,c.Il,c.Ilce,c.Ozelkod1 CariOzelkod1,c.Ozelkod2 CariOzelkod2,c.Ozelkod3 CariOzelkod3,c.Ozelkod4 CariOzelkod4,c.Ozelkod5 CariOzelkod5,c.GrupKodu CariGrupKodu,
 (SELECT TOP(1) g.Adi FROM dbo.CariGruplari g WHERE g.SirketKodu=@company AND g.GrupKodu=c.GrupKodu) CariGrup,
 c.KullanimAdi [Cari Kullanım Türü],c.SektorAdi [Cari Sektör],
 (SELECT TOP(1) g.Adi FROM dbo.CariAltGruplari g WHERE g.SirketKodu=@company AND g.AltGrupKodu=c.AltGrupKodu) CariAltGrup,
 (SELECT TOP(1) p.Adi FROM dbo.Plasiyer p WHERE p.SirketKodu=@company AND p.PlasiyerId=c.PlasiyerId) CariPlasiyer,
 h.Aciklama,CAST(h.Tarih AS date) Tarih,MONTH(h.Tarih) Ay,CONCAT(DATEPART(quarter,h.Tarih),'.Quarter') Quarter,YEAR(h.Tarih) Yil,h.No FisNo,
 m.Adi MalzemeAdi,m.Kodu MalzemeKodu,m.Ozelkod1 MalzemeOzelKodu1,m.Ozelkod2 MalzemeOzelKodu2,m.Ozelkod3 MalzemeOzelKodu3,m.Ozelkod4 MalzemeOzelKodu4,m.Ozelkod5 MalzemeOzelKodu5,
 (SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) Kategori,
 (SELECT TOP(1) k.Adi FROM dbo.MalzemeAltKategoriler k WHERE k.SirketKodu=@company AND k.AltKategorikodu=m.AltKategorikodu) AlKategori,
 CASE h.Turu WHEN 1 THEN N'Giriş Fişi' WHEN 2 THEN N'Çıkış Fişi' ELSE N'' END Turu,
 h.Miktar*h.GirisCikisKodu*-1 AnaMiktar,h.Miktar*h.GirisCikisKodu*-1 Miktar,
 CASE WHEN h.GirisCikisKodu=-1 THEN h.Miktar ELSE 0 END Giden,CASE WHEN h.GirisCikisKodu=1 THEN h.Miktar ELSE 0 END Gelen,
 h.ToplamTutar*h.GirisCikisKodu*-1 Tutar,h.Fiyat BrimFiyat,c.VergiNo,c.VergiDaire,c.TckNo,
 h.Miktar*h.GirisCikisKodu*-1*m.Brm1NetKg NetKg,h.Miktar*h.GirisCikisKodu*-1*m.Brm1BrutKg BrutKg
FROM dbo.BelgeDetayDepozito h JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu
WHERE h.SirketKodu=@company AND h.Tarih>=@from AND h.Tarih<=@to AND (m.RaporlardaGizle=0 OR m.RaporlardaGizle IS NULL)
 AND {materialScope} AND {customerScope} AND {movementScope} AND {(customer.Unrestricted ? "1=1" : "(c.Turu IS NULL OR c.Turu NOT IN(" + hiddenTypes + "))")} {customerSelection} ORDER BY h.Tarih,h.ID";
        var rows = await MaterialService.Read(q, ct);
        if (rows.Count > 50000)
            throw new CardRuleException("Depozito raporu 50.000 satırı aşıyor. Tarihi daraltın; kısmi toplam üretilmedi.", 409);
        string[] months = ["Ocak","Şubat","Mart","Nisan","Mayıs","Haziran","Temmuz","Ağustos","Eylül","Ekim","Kasım","Aralık"];
        // Month 3 becomes "03-" followed by the third name in months. Price columns are dropped
        // per row when hidePrices is set.
        foreach (var row in rows) { var month = Convert.ToInt32(row["Ay"]); row["Ay"] = month.ToString("00") + "-" + months[month - 1]; if (hidePrices) { row.Remove("Tutar"); row.Remove("BrimFiyat"); } }
        // The commit comes after shaping the rows, so the transaction stays open until the method
        // returns.
        await tx.CommitAsync(ct); return rows;
    }

    /// <summary>
    /// Reads material cards, then their movements up to the end date, and, unless opening is set,
    /// their current default prices and barcodes. Each card is combined through
    /// MaterialTotalsRules.Calculate into one result row.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Totals(StockStatusFilter filter, CustomerAccess access, bool opening, bool hidePrices, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var tx = await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        using var q = new SqlCommand { Connection = c, Transaction = (SqlTransaction)tx, CommandTimeout = settings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", menu.SirketNo);
        var categories = SqlSelection.Json(q, "@categories", filter.Categories);
        var materialScope = MaterialService.Scope(q, access, "m");
        // A status of "all" adds no filter, "active" keeps Aktif=1, and any other value keeps
        // Aktif=0.
        string selectedStatus = filter.Status == "all" ? "" : " AND m.Aktif=" + (filter.Status == "active" ? "1" : "0");
        // COALESCE turns a null category into an empty string, so uncategorised materials match
        // only when an empty code is among the selected categories.
        q.CommandText = $@"SELECT TOP(10001) {string.Join(',', MaterialTotalsRules.CardFields.Select(f => "m.[" + f + "]"))},m.Turu,(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) KategoriAdi,(SELECT TOP(1) k.Adi FROM dbo.MalzemeAltKategoriler k WHERE k.SirketKodu=@company AND k.AltKategorikodu=m.AltKategorikodu) AltKategoriAdi FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Turu IN(0,1,2,3) AND COALESCE(m.Kategorikodu,N'') IN({categories}) AND {materialScope}{selectedStatus} ORDER BY m.Kodu,m.MalzemeId";
        var cards = await MaterialService.Read(q, ct);
        if (cards.Count > 10000)
            throw new CardRuleException("Rapor 10.000 malzemeyi aşıyor. Kategori seçimini daraltın; kısmi toplam üretilmedi.", 409);
        // Starts a fresh parameter set so @company can be added again next to the id list and
        // movement scope. Later queries reuse exactly these parameters.
        q.Parameters.Clear();
        q.Parameters.AddWithValue("@company", menu.SirketNo);q.Parameters.AddWithValue("@until", ReportPrintRules.End(filter.To));
        // The id list holds only the cards that passed the first query, so movements, prices and
        // barcodes are limited to them.
        var ids = SqlSelection.Json(q, "@ids", cards.Select(r => Convert.ToInt32(r["MalzemeId"])));
        var movementScope = MaterialService.MovementScope(q, access);
        q.CommandText = $@"SELECT TOP(250001) h.MalzemeId,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Net,h.AmbarKodu FROM dbo.BelgeDetaylari h WHERE h.SirketKodu=@company AND h.MalzemeId IN({ids}) AND h.Tarih<=@until AND {movementScope} ORDER BY h.ID";
        var movements = await MaterialService.Read(q, ct);
        if (movements.Count > 250000)
            throw new CardRuleException("Rapor hareket sınırını aşıyor; kısmi toplam üretilmedi.", 409);
        // Only prices set for every customer group, subgroup and customer (code '*') that are
        // active and valid right now are read; type 0 and 1 feed the sales and purchase columns.
        q.CommandText = $@"SELECT p.MalzemeId,p.Turu,p.Fiyat FROM dbo.Fiyatlar p WHERE p.SirketKodu=@company AND p.MalzemeId IN({ids}) AND p.Turu IN(0,1) AND p.Aktif=1 AND p.CariGrupKodu=N'*' AND p.CariAltGrupKodu=N'*' AND p.CariKodu=N'*' AND p.BaslangicTarihi<=GETDATE() AND p.BitisTarihi>=GETDATE() ORDER BY p.ID";
        // For opening totals, prices and barcodes are not queried, so those columns end up null.
        var prices = opening ? [] : await MaterialService.Read(q, ct);
        q.CommandText = $@"SELECT b.MalzemeId,b.BirimSira,b.Barkod FROM dbo.MalzemeBarkodlari b WHERE b.SirketKodu=@company AND b.MalzemeId IN({ids}) AND b.BirimSira IN(1,2) ORDER BY b.ID";
        var barcodes = opening ? [] : await MaterialService.Read(q, ct);
        // Movements are grouped per material while keeping their ID order from the query.
        var movementMap = movements.GroupBy(r => IntValue(r, "MalzemeId")).ToDictionary(static g => g.Key, g => g.Select(r => new MaterialTotalMovement(Convert.ToDateTime(r["Tarih"]), IntValue(r, "GirisCikisKodu"), IntValue(r, "Turu"), DecimalValue(r, "AnaMiktari"), DecimalValue(r, "Net"), Convert.ToString(r["AmbarKodu"]) ?? "")).ToArray());
        var priceMap = prices.GroupBy(r => IntValue(r, "MalzemeId")).ToDictionary(static g => g.Key, g => g.ToArray());
        var barcodeMap = barcodes.GroupBy(r => IntValue(r, "MalzemeId")).ToDictionary(static g => g.Key, g => g.ToArray());
        var result = new List<Dictionary<string, object?>>();
        foreach (var r in cards)
        {
            // Turu is limited to 0 through 3 by the card query, which keeps the index into the
            // four type names in range.
            var id = IntValue(r, "MalzemeId");r["TurAdi"] = new[] { "Ticari Malzeme", "Hammadde", "Yarı Mamül", "Mamül" }[IntValue(r, "Turu")];
            // With several matching prices, the first by price ID wins; the barcode loop below
            // does the same per unit 1 and 2.
            foreach (var (column, type) in new[] { ("SatisFiyati", 0), ("AlisFiyati", 1) })
                r[column] = priceMap.GetValueOrDefault(id)?.FirstOrDefault(row => IntValue(row, "Turu") == type)?.GetValueOrDefault("Fiyat");
            for (var i = 1; i <= 2; i++) r["Brm" + i + "Barkodu"] = barcodeMap.GetValueOrDefault(id)?.FirstOrDefault(row => IntValue(row, "BirimSira") == i)?.GetValueOrDefault("Barkod");
            // A material with no movements is passed an empty array rather than null.
            var total = MaterialTotalsRules.Calculate(filter, r, movementMap.GetValueOrDefault(id) ?? [], opening);
            // With hidePrices set, every column listed in MaterialTotalsRules.Monetary is removed
            // after calculation.
            if (hidePrices) foreach (var column in MaterialTotalsRules.Monetary) total.Remove(column);
            result.Add(total);
        }
        await tx.CommitAsync(ct);return result;
    }

    /// <summary>
    /// A missing key or a null value reads as 0.
    /// </summary>
    internal static int IntValue(Dictionary<string, object?> r, string k) => Convert.ToInt32(r.GetValueOrDefault(k) ?? 0);

    /// <summary>
    /// A missing key or a null value stays null instead of becoming zero.
    /// </summary>
    internal static decimal? DecimalValue(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is { } value ? Convert.ToDecimal(value) : null;
}
internal static class SqlSelection
{
    /// <summary>
    /// Adds values as one NVARCHAR(MAX) JSON array parameter and returns a subquery yielding one
    /// value row per element. An empty list serializes to [], so an IN over it matches nothing.
    /// </summary>
    internal static string Json<T>(SqlCommand q, string name, IEnumerable<T> values)
    {
        q.Parameters.Add(name, System.Data.SqlDbType.NVarChar, -1).Value = System.Text.Json.JsonSerializer.Serialize(values);
        return "SELECT value FROM OPENJSON(" + name + ")";
    }
}
