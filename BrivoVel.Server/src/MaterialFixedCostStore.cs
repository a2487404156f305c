/*
 * Reads filter options for the fixed-cost screen and performs the assignment against the company
 * database. Execute works inside one serializable transaction. It checks the selected warehouses
 * and locks the materials matching the filters, then copies their ids into a temp table. Next it
 * reads their movements up to the end date and, for methods 3 and 4, their current general prices.
 * Each cost is then computed by MaterialFixedCostRules and written to the chosen cost column. Any
 * exception before the commit leaves the transaction uncommitted, so nothing is written.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

// Filtre, filtreyle birebir aynı malzeme kapsamı, hareketler ve uygulama aynı şirket transaction'ı içinde çalışır.
internal sealed class MaterialFixedCostStore(FormMenu menu, ErpDatabaseSettings settings)
{
    internal async Task<object> Options(CustomerAccess access, CancellationToken ct)
    {
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Warehouses are listed for the whole company, while the categories below are limited to
        // materials inside the caller's access scope.
        var warehouses = await SqlRowReader.Read(connection, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        using var command = new SqlCommand { Connection = connection, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", menu.SirketNo);
        // A null category is returned as an empty code, matching the COALESCE used in Execute so
        // that uncategorized materials can be selected.
        command.CommandText = "SELECT DISTINCT COALESCE(m.Kategorikodu,N'') code,(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " + MaterialService.Scope(command, access, "m") + " ORDER BY code";
        var categories = await MaterialService.Read(command, ct);
        return new { warehouses, categories, stockDate = DateOnly.FromDateTime(DateTime.Today) };
    }

    internal async Task<int> Execute(MaterialFixedCostRequest input, CustomerAccess access, CancellationToken ct)
    {
        MaterialFixedCostRules.Validate(input);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation plus the HOLDLOCK and UPDLOCK hints keep the rows read, and their
        // ranges, locked until commit, so costs are computed from data that cannot change before
        // the updates run.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        using var command = new SqlCommand { Connection = connection, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };
        command.Parameters.AddWithValue("@company", menu.SirketNo);
        command.Parameters.AddWithValue("@code", input.Code);
        command.Parameters.AddWithValue("@end", MaterialFixedCostRules.End(input.Date));
        command.Parameters.AddWithValue("@now", DateTime.Now);
        // Duplicate categories are removed before serialising; the prefix from Materialize must
        // precede any query that reads the list through Rows.
        command.Parameters.Add("@categories", SqlDbType.Xml).Value = SqlXmlList.Serialize(input.Categories.Distinct()).Xml;
        var lists = SqlXmlList.Materialize("@categories");
        command.CommandText = "SELECT AmbarKodu code FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company";
        var warehouses = await MaterialService.Read(command, ct);
        // Any selected warehouse code missing for the company fails as ArgumentException, which
        // the endpoint maps to 400; an empty selection passes.
        if (input.Warehouses.Except(warehouses.Select(r => Convert.ToString(r["code"]) ?? "")).Any())
            throw new ArgumentException("Seçilen ambar şirket kapsamında bulunamadı.");
        // TOP(10001) fetches one row past the limit, so exceeding 10,000 is detected without a
        // separate count. Status "all" adds no filter, "active" requires Aktif=1 and any other
        // value requires Aktif=0. An empty code skips the code filter.
        command.CommandText = lists + "SELECT TOP(10001) m.MalzemeId FROM dbo.Malzemeler m WITH(UPDLOCK,HOLDLOCK) WHERE m.SirketKodu=@company AND m.Turu IN(0,1,2,3,7,8,9,10) AND COALESCE(m.Kategorikodu,N'') IN(SELECT COALESCE(value,N'') FROM " + SqlXmlList.Rows("@categories") + ") AND " + MaterialService.Scope(command, access, "m") + (input.Status == "all" ? "" : " AND m.Aktif=" + (input.Status == "active" ? "1" : "0")) + (input.Code.Length == 0 ? "" : " AND m.Kodu=@code") + " ORDER BY m.MalzemeId";
        var cards = await MaterialService.Read(command, ct);
        if (cards.Count > 10000) throw new CardRuleException("10.000 malzeme işlem sınırı aşıldı. Kategori veya tek malzeme kodu seçimini daraltın; hiçbir maliyet atanmadı.");
        // The temp table exists only on this connection; it lets the movement and price queries
        // join on the chosen ids instead of repeating the filter.
        using (var temp = new SqlCommand("CREATE TABLE #FixedCostMaterials(MalzemeId int PRIMARY KEY)", connection, tx)) await temp.ExecuteNonQueryAsync(ct);
        var table = new DataTable();
        table.Columns.Add("MalzemeId", typeof(int));
        foreach (var row in cards) table.Rows.Add(Convert.ToInt32(row["MalzemeId"]));
        using (var bulk = new SqlBulkCopy(connection, SqlBulkCopyOptions.Default, tx) { DestinationTableName = "#FixedCostMaterials", BulkCopyTimeout = settings.CommandTimeoutSeconds }) await bulk.WriteToServerAsync(table, ct);
        // Movements are read newest first, by date and then ID descending, up to the end date, and
        // again capped one row past the 250,000 limit.
        command.CommandText = "SELECT TOP(250001) h.ID,h.MalzemeId,h.Tarih,h.GirisCikisKodu,h.Turu,h.AnaMiktari,h.Net,h.YansiyanAntrepoMasraflariNet,h.YansiyanAntrepoMasraflariFiyat,h.YansiyanGiderlerNet,h.YansiyanGiderlerNetFiyat,h.YansiyanDisTicaretMasraflari,h.YansiyanDisTicaretMasraflariFiyat,h.YansiyanFiyatFarkiHizmetBedeliGelirleri,h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,h.AmbarKodu FROM dbo.BelgeDetaylari h WITH(HOLDLOCK) JOIN #FixedCostMaterials m ON m.MalzemeId=h.MalzemeId WHERE h.SirketKodu=@company AND h.Tarih<=@end AND " + MaterialService.MovementScope(command, access) + " ORDER BY h.Tarih DESC,h.ID DESC";
        var movements = await MaterialService.Read(command, ct);
        if (movements.Count > 250000) throw new CardRuleException("250.000 hareket işlem sınırı aşıldı. Filtreyi daraltın; hiçbir maliyet atanmadı.");
        command.CommandText = "SELECT TOP(100001) p.MalzemeId,p.Turu,p.Fiyat FROM dbo.Fiyatlar p WITH(HOLDLOCK) JOIN #FixedCostMaterials m ON m.MalzemeId=p.MalzemeId WHERE p.SirketKodu=@company AND p.Turu IN(0,1) AND p.CariGrupKodu=N'*' AND p.CariAltGrupKodu=N'*' AND p.CariKodu=N'*' AND p.Aktif=1 AND p.BaslangicTarihi<=@now AND p.BitisTarihi>=@now";
        // Prices are read only for methods 3 and 4; other methods get an empty list, so both
        // prices reach Calculate as null.
        var prices = input.Method is 3 or 4 ? await MaterialService.Read(command, ct) : [];
        if (prices.Count > 100000) throw new CardRuleException("Fiyat işlem sınırı aşıldı; hiçbir maliyet atanmadı.");
        // Grouping keeps the newest-first order within each material; a material with no movements
        // later gets an empty array.
        var byMaterial = movements.GroupBy(r => Id(r,"MalzemeId")).ToDictionary(g => g.Key, g => g.Select(r => new MaterialCostMovement(Convert.ToInt64(r["ID"]),Convert.ToDateTime(r["Tarih"]),Id(r,"GirisCikisKodu"),Id(r,"Turu"),Money(r,"AnaMiktari"),Money(r,"Net"),Money(r,"YansiyanAntrepoMasraflariNet"),Money(r,"YansiyanAntrepoMasraflariFiyat"),Money(r,"YansiyanGiderlerNet"),Money(r,"YansiyanGiderlerNetFiyat"),Money(r,"YansiyanDisTicaretMasraflari"),Money(r,"YansiyanDisTicaretMasraflariFiyat"),Money(r,"YansiyanFiyatFarkiHizmetBedeliGelirleri"),Money(r,"YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat"),Convert.ToString(r["AmbarKodu"]) ?? "")).ToArray());
        var byPrice = prices.GroupBy(r => Id(r,"MalzemeId")).ToDictionary(g => g.Key, g => g.ToArray());
        var user = menu.AktifKullanici;
        var column = MaterialFixedCostRules.Column(input.Target);
        foreach (var card in cards)
        {
            var id = Id(card, "MalzemeId");
            var priceRows = byPrice.GetValueOrDefault(id) ?? [];
            // The first price row with Turu 0 and the first with Turu 1 are passed separately; a
            // missing row becomes an empty dictionary, so Money returns null for it.
            var cost = MaterialFixedCostRules.Calculate(input, byMaterial.GetValueOrDefault(id) ?? [], Money(priceRows.FirstOrDefault(x => Id(x,"Turu") == 0) ?? new Dictionary<string, object?>(),"Fiyat"), Money(priceRows.FirstOrDefault(x => Id(x,"Turu") == 1) ?? new Dictionary<string, object?>(),"Fiyat"));
            // The column name comes from MaterialFixedCostRules.Column rather than from request
            // text; only that column and the editor fields change.
            using var update = new SqlCommand("UPDATE dbo.Malzemeler SET " + column + "=@cost,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdiSoyadi=@name,DuzeltmeZamani=@now WHERE MalzemeId=@id AND SirketKodu=@company", connection, tx) { CommandTimeout = settings.CommandTimeoutSeconds };
            update.Parameters.AddWithValue("@cost", cost);update.Parameters.AddWithValue("@user", user.Id);update.Parameters.AddWithValue("@name", user.DisplayName + " · Web App");update.Parameters.AddWithValue("@now", DateTime.Now);update.Parameters.AddWithValue("@id", id);update.Parameters.AddWithValue("@company", menu.SirketNo);
            // Each update must affect exactly one row; otherwise the assignment stops before the
            // commit and the transaction rolls back.
            if (await update.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Malzeme kaydı değişti; maliyet ataması geri alındı.");
        }
        // The log entry joins the same transaction and is written only when at least one material
        // was updated, so a run with no matches logs nothing.
        if (cards.Count > 0) await ErpBusinessLog.Write(connection, tx, settings.CommandTimeoutSeconds, menu.SirketNo, user.Id, user.DisplayName, 1, 8, 0, "Malzeme Sabit Maliyet Ataması", false, ct, details: ErpBusinessLog.Fields(("Kart sayısı", cards.Count), ("Maliyet alanı", input.Target + 1), ("Yöntem", MaterialFixedCostRules.Methods[input.Method]), ("Stok son tarihi", input.Date.ToDateTime(TimeOnly.MinValue))));
        await tx.CommitAsync(ct);
        return cards.Count;
    }
    /// <summary>
    /// A missing or null value becomes 0.
    /// </summary>
    internal static int Id(Dictionary<string,object?> row,string key)=>Convert.ToInt32(row.GetValueOrDefault(key)??0);
    /// <summary>
    /// A missing or null value stays null rather than becoming 0; a value outside the decimal range
    /// throws OverflowException, which the endpoint reports as 409.
    /// </summary>
    internal static decimal? Money(Dictionary<string,object?> row,string key){var v=row.GetValueOrDefault(key);return v is null?null:Convert.ToDecimal(v);}
}
