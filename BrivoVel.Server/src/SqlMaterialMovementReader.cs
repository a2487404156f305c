/*
 * Builds and runs the SQL that lists material movements from BelgeDetaylari for one company,
 * returning totals, per-warehouse and per-type summaries and a paged grid. Projection turns each
 * catalog column into a SQL expression over the aliases declared in Joins. Read wraps those
 * expressions in a "movements" CTE limited by company, access and document scope, then a
 * "filtered" CTE that applies search, grid filters and dates. One SqlCommand is reused for several
 * batches, so parameters added early serve every later query, and the CTE text is resent with each
 * batch.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

// Malzeme hareket günlüğü: satırın kaynak belge alanları faturalarda Belgeler/BelgeDetaylari'ndan,
// irsaliyelerde MalzemeFisleri'nden gelir; kaynakta bulunmayan alanlar BelgeDetayı'ndan tamamlanır.
internal sealed class SqlMaterialMovementReader(ErpDatabaseSettings settings, MaterialMovementCatalog catalog)
{
    /// <summary>
    /// Copies a database row with an ordinal comparer, drops the internal __direction helper column
    /// and adds a lowercase "id" taken from "ID". The source indexer throws if "ID" is absent.
    /// </summary>
    internal static Dictionary<string, object?> GridRow(Dictionary<string, object?> source)
    {
        var row = new Dictionary<string, object?>(source, StringComparer.Ordinal);
        row.Remove("__direction");
        row["id"] = source["ID"];
        return row;
    }

    // Plasiyer hareketten gelir; hareketteki plasiyer yoksa turu>10 (irsaliye/fiş) için kaynak fişin,
    // diğerlerinde belge başlığının plasiyeri.
    internal const string SalespersonExpression = "CASE WHEN ISNULL(h.PlasiyerId,0)<>0 THEN h.PlasiyerId WHEN h.Turu>10 THEN i.PlasiyerId ELSE b.PlasiyerId END";

    /// <summary>
    /// Returns the SQL expression for one grid field. A known expression is taken first, then a
    /// plain BelgeDetaylari column listed in data.Direct, and any other field throws. The
    /// expression map is rebuilt on every call.
    /// </summary>
    internal static string Projection(string field, MaterialMovementData data)
    {
        var salespersonId = SalespersonExpression;
        // Each type key must parse as an integer or int.Parse throws. Single quotes in names are
        // doubled so the text stays a valid N'' literal, and unknown codes yield an empty string.
        var type = "CASE h.Turu " + string.Join(' ', data.Types.Select(t => $"WHEN {int.Parse(t.Key)} THEN N'{t.Value.Replace("'", "''")}'")) + " ELSE N'' END";
        // Bakiye is a running sum computed inside the movements CTE, ordered by date then ID. It
        // therefore sees scope filters such as warehouse and document types, but not the later
        // search, date or grid filters. For example, an entry of 5 followed by an exit of 2 gives
        // balances 5 and 3. The running sum is 0 when no material is selected.
        var sql = new Dictionary<string, string>
        {
            // GirisCikisKodu=0 → sipariş/teklif/irsaliye vb. henüz stok etkisiz.
            ["Durumu"] = "CASE WHEN h.GirisCikisKodu=0 THEN 0 ELSE 1 END",
            ["Giren"] = "CASE WHEN h.GirisCikisKodu=1 THEN h.Miktar ELSE 0 END",
            ["Cikan"] = "CASE WHEN h.GirisCikisKodu=-1 THEN h.Miktar ELSE 0 END",
            // Ana birim kolonları (kaydedilen ana miktar/giren-çıkan-bakiye).
            ["GirenAnaMiktar"] = "CASE WHEN h.GirisCikisKodu=1 THEN h.AnaMiktari ELSE 0 END",
            ["CikanAnaMiktar"] = "CASE WHEN h.GirisCikisKodu=-1 THEN h.AnaMiktari ELSE 0 END",
            ["AnaMiktariGC"] = "h.GirisCikisKodu*h.AnaMiktari",
            ["Bakiye"] = "CASE WHEN @material>0 THEN COALESCE(SUM(h.GirisCikisKodu*h.AnaMiktari) OVER(ORDER BY h.Tarih,h.ID ROWS UNBOUNDED PRECEDING),0) ELSE 0 END",
            ["TuruSozel"] = type,
            // Tur 1..9 depo/teknik servis, 11/12/13/16..27/90 fatura hareketi.
            ["HareketModul"] = "CASE WHEN h.Turu BETWEEN 1 AND 9 THEN 3 WHEN h.Turu IN(11,12,13,16,17,18,19,20,21,22,23,24,25,26,27,90) THEN 1 ELSE 0 END",
            ["MKodu"] = Ref("m", "MalzemeId", "Kodu"),
            ["MAdi"] = Ref("m", "MalzemeId", "Adi"),
            ["CKodu"] = Ref("c", "CariId", "Kodu"),
            ["CAdi"] = Ref("c", "CariId", "Adi"),
            // VergiNo/TckNo CARİ KARTINDAN gelir.
            ["CariVergiNo"] = Ref("c", "CariId", "VergiNo"),
            ["CariTckNo"] = Ref("c", "CariId", "TckNo"),
            ["CariSube"] = Ref("cs", "CariSubeId", "Adi", "0"),
            ["PlasiyerId"] = salespersonId,
            ["PKodu"] = Ref("p", "PlasiyerId", "Kodu"),
            ["PAdi"] = Ref("p", "PlasiyerId", "Adi"),
            // İrsaliye alanları kaynak fişten (MalzemeFisleri); fiş yoksa tarih BelgeDetayı'ndan gelir.
            ["IrsaliyeTarihi"] = "COALESCE(i.Tarih,h.Tarih)",
            ["IrsaliyeNumarasi"] = "COALESCE(i.No,N'')",
            ["FisGenelAciklama"] = "CASE WHEN h.Turu>10 THEN i.Aciklama ELSE b.Aciklama END",
            // Özel kod belge başlığından (b) ve irsaliye fişinden (i) ayrı kolonlar olarak gelir.
            ["BelgeOzelKodu"] = Ref("b", "BelgeId", "Ozelkod"),
            ["IrsaliyeOzelKodu"] = Ref("i", "Id", "Ozelkod"),
            ["OdemeKodu"] = Ref("b", "BelgeId", "EfaturaOdemeKodu"),
            ["Kategorikodu"] = "m.Kategorikodu",
            ["AltKategorikodu"] = "m.AltKategorikodu",
            ["GrupKodu"] = "m.GrupKodu",
            ["Bolum"] = "bol.Adi",
            ["AmbarAdi"] = Ref("a", "ID", "Adi"),
            ["MasmerKodu"] = Ref("mm", "Id", "Kodu"),
            ["MasmerAdi"] = Ref("mm", "Id", "Adi"),
            ["KarsiMasmerKodu"] = "CASE WHEN mk.Id IS NULL THEN N'' ELSE mk.Kodu END",
            ["KarsiMasmerAdi"] = "CASE WHEN mk.Id IS NULL THEN N'' ELSE mk.Adi END",
            ["LotNo"] = Ref("lot", "ID", "LOTNO"),
            ["LotPartiNo"] = Ref("lot", "ID", "URETIMPARTINO"),
            ["LotSertifikaNo"] = Ref("lot", "ID", "SertifikaNo"),
            ["LotSertifikaTarihi"] = "lot.SertifikaTarihi",
            ["LotGirisMiktari"] = "lot.ANAMIKTAR",
            ["ProjeKodu"] = Ref("pr", "Id", "Kodu"),
            ["ProjeAdi"] = Ref("pr", "Id", "Adi"),
            // Net birim fiyatlarda sıfır miktar 1'e bölünür; döviz birim fiyatı yoksa birim fiyat kullanılır.
            ["NetAnaBrmFiyat"] = "h.Net/(CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END)",
            ["NetBrmFiyat"] = "h.Net/(CASE WHEN h.Miktar=0 THEN 1 ELSE h.Miktar END)",
            ["MasrafDahilNetBrmMaliyeti"] = "h.Net/(CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END)+h.YansiyanDisTicaretMasraflariFiyat-h.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat",
            ["DovizBirimFiyat"] = "CASE WHEN h.DovizBirimFiyat IS NULL OR h.DovizBirimFiyat=0 THEN h.BrmFiyati ELSE h.DovizBirimFiyat END",
            ["DovizTuruYazi"] = Ref("d", "ID", "MerkezBankasıKodu", "TRY"),
            ["DepoAdresUrunYeriKodu"] = Ref("yer", "Id", "Kodu"),
            ["DepoAdresUrunYeriAciklamasi"] = Ref("yer", "Id", "Aciklama"),
            ["TeknikServisSeriNo"] = Ref("ts", "Id", "SeriNo"),
            ["TeknikServisSeriAdi"] = Ref("ts", "Id", "Adi"),
            ["TeknikServisSeriKodu"] = Ref("ts", "Id", "Kodu"),
            // İhracat/İthalat numaraları kaynak fişten (turu>10 irsaliye, değilse belge).
            ["KarmaKoli"] = "CASE WHEN m.Turu=11 THEN N'Karma Koli' WHEN h.KarmaKoliKalemi=1 THEN N'Karma Koli Alt Kalemi' ELSE N'Normal Hareket' END",
            ["IhracatNo"] = "(SELECT TOP(1) x.No FROM dbo.DisTicaretIhracatFisleri x WHERE x.Id=CASE WHEN h.Turu>10 THEN i.IhracatId ELSE b.IhracatId END ORDER BY x.Id)",
            ["IthalatNo"] = "(SELECT TOP(1) x.No FROM dbo.DisTicaretIthalatFisleri x WHERE x.Id=CASE WHEN h.Turu>10 THEN i.IthalatId ELSE b.IthalatId END ORDER BY x.Id)",
        };
        // Taşıyıcı: irsaliye fişi varsa ondan, yoksa belge başlığından; ikisi de yoksa boş.
        foreach (var taşıyıcı in new[] { "TasiyiciPlaka", "TasiyiciAdi", "TasiyiciVkno" })
            sql[taşıyıcı] = $"CASE WHEN i.Id IS NOT NULL THEN i.[{taşıyıcı}] WHEN b.BelgeId IS NULL THEN N'' ELSE b.[{taşıyıcı}] END";
        // A field with a mapped expression wins over a same-named direct column, so these fields
        // are never read raw from h.
        if (sql.TryGetValue(field, out var projection)) return projection;
        if (data.Direct.ContainsKey(field)) return "h.[" + field + "]";
        throw new InvalidOperationException("Kaynak hareket alanının projeksiyonu eksik: " + field);
    }

    /// <summary>
    /// The salesperson join reuses SalespersonExpression so PKodu/PAdi match the resolved
    /// PlasiyerId column. The inner joins on Malzemeler and Bolumler drop movements that have no
    /// matching material or department row. Every other lookup is a LEFT JOIN, so its columns may
    /// be NULL and need Ref.
    /// </summary>
    internal static readonly string Joins = $$"""
        FROM dbo.BelgeDetaylari h
         JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu
         JOIN dbo.Bolumler bol ON bol.BolumKodu=h.BolumKodu AND bol.SirketKodu=h.SirketKodu
         LEFT JOIN dbo.Belgeler b ON b.BelgeId=h.BelgeId AND b.SirketKodu=h.SirketKodu
         LEFT JOIN dbo.MalzemeFisleri i ON i.Id=h.IrsaliyeId AND i.SirketKodu=h.SirketKodu
         LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId={{SalespersonExpression}} AND p.SirketKodu=h.SirketKodu
         LEFT JOIN dbo.Cariler c ON c.CariId=h.CariHesapId AND c.SirketKodu=h.SirketKodu
         LEFT JOIN dbo.CariSube cs ON cs.CariSubeId=h.CariHesapSubeId
         LEFT JOIN dbo.MalzemeAmbarlari a ON a.AmbarKodu=h.AmbarKodu AND a.SirketKodu=h.SirketKodu
         LEFT JOIN dbo.MasrafMerkezleri mm ON mm.Id=h.MasrafMerkeziId
         LEFT JOIN dbo.MasrafMerkezleri mk ON mk.Id=h.MasrafMerkeziIdKarsi
         LEFT JOIN dbo.TBL_DEPO_LOTURUNYERI lot ON lot.ID=h.LotId
         LEFT JOIN dbo.ProjeKodlari pr ON pr.Id=h.ProjeId
         LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
         LEFT JOIN dbo.DepoAdresUrunYerleriListesi yer ON yer.Id=h.DepoAdresUrunYeriId
         LEFT JOIN dbo.TeknikServisMalzemeler ts ON ts.Id=h.TeknikServisMalzemeId
        """;
    /// <summary>
    /// Tests the joined row's key rather than the value, so a missing lookup row yields the literal
    /// placeholder. For example, Ref("d","ID","MerkezBankasıKodu","TRY") gives N'TRY' when no
    /// currency row matched.
    /// </summary>
    internal static string Ref(string alias, string id, string column, string missing = "") => $"CASE WHEN {alias}.[{id}] IS NULL THEN N'{missing}' ELSE {alias}.[{column}] END";

    /// <summary>
    /// AnaBrmFiyat has no Projection entry; it is gross amount per main-unit quantity, dividing by
    /// 1 when the quantity is zero.
    /// </summary>
    string Selected(MaterialColumn col) => (col.Field == "AnaBrmFiyat" ? "h.Brut/(CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END)" : Projection(col.Field, catalog.Data)) + " AS [" + col.Field + "]";

    /// <summary>
    /// Builds the column list, runs a summary query, optional per-material summaries, the paged row
    /// query and a warehouse list, then returns them as one anonymous object. A non-null
    /// documentTypes switches on price-history mode.
    /// </summary>
    internal async Task<object> Read(SqlConnection c, string company, CustomerAccess access, bool hidePrices, bool hideCancelled, MaterialMovementRequest r, Dictionary<string, object?>? material, CancellationToken ct, bool hiddenDocumentFilter = true, short[]? documentTypes = null)
    {
        var columns = catalog.Columns(hidePrices, r.MaterialId == 0);
        if (documentTypes is not null && !hidePrices)
            columns = [.. columns, new("AnaBrmFiyat", "Brüt Ana Birim Fiyatı", 135, true, "number", false)];
        // Maps each field to "number" or "text"; this map both validates the sort column and is
        // handed to GridSqlFilters.Build.
        var data = columns.ToDictionary(x => x.Field, x => x.Format == "number" ? "number" : "text");
        // r.Sort is concatenated into ORDER BY, so it must be one of the selected column names.
        if (!data.ContainsKey(r.Sort)) throw new ArgumentException("Hareket sıralama sütunu geçersiz.");
        await using var cmd = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        cmd.Parameters.AddWithValue("@company", company);
        cmd.Parameters.AddWithValue("@material", r.MaterialId);
        cmd.Parameters.AddWithValue("@search", r.Search ?? "");
        // Both the @material=0 branch and MaterialService.Scope are part of the base scope that
        // every later query reuses.
        var scope = "h.SirketKodu=@company AND (@material=0 OR h.MalzemeId=@material) AND " + MaterialService.Scope(cmd, access, "m");
        if (r.CustomerId > 0) { cmd.Parameters.AddWithValue("@customer", r.CustomerId); scope += " AND h.CariHesapId=@customer"; }
        // Hareket kapsamı her zaman uygulanır (hiddenDocumentFilter bu nedenle yok sayılır).
        scope += " AND " + MaterialService.MovementScope(cmd, access);
        if (documentTypes is not null)
        {
            // An empty type list matches nothing. Otherwise each type gets its own numbered
            // parameter, for example @documentType0,@documentType1 for two types.
            if (documentTypes.Length == 0) scope += " AND 1=0";
            else
            {
                scope += " AND h.Turu IN(" + string.Join(',', documentTypes.Select((_, i) => "@documentType" + i)) + ")";
                for (var i = 0; i < documentTypes.Length; i++) cmd.Parameters.AddWithValue("@documentType" + i, documentTypes[i]);
            }
        }
        if (hideCancelled) scope += " AND h.GirisCikisKodu<>0";
        if (r.Visibility == "normal") scope += " AND (h.GizliBelge IS NULL OR h.GizliBelge<>1)";
        if (r.Visibility == "hidden") scope += " AND (h.GizliBelge IS NULL OR h.GizliBelge<>0)";
        // Captured before the warehouse filter, so the per-material warehouse and type breakdowns
        // cover all warehouses even when the grid is limited to one.
        var summaryScope = scope;
        if (!string.IsNullOrEmpty(r.Warehouse)) { scope += " AND h.AmbarKodu=@warehouse"; cmd.Parameters.AddWithValue("@warehouse", r.Warehouse); }
        // Search and grid filters refer to projected column names, so they can only run on the
        // movements CTE output, not on h.
        var grid = "(@search=N'' OR CHARINDEX(@search,MKodu)>0 OR CHARINDEX(@search,MAdi)>0 OR CHARINDEX(@search,No)>0 OR CHARINDEX(@search,Aciklama)>0 OR CHARINDEX(@search,CKodu)>0 OR CHARINDEX(@search,CAdi)>0 OR CHARINDEX(@search,TuruSozel)>0) AND " + GridSqlFilters.Build(r.Filters, cmd, data);
        if (r.From is { } from) { grid += " AND Tarih>=@from"; cmd.Parameters.AddWithValue("@from", from.ToDateTime(TimeOnly.MinValue)); }
        // The end date is made inclusive by comparing with midnight of the following day, so a To
        // of day D keeps every movement on D.
        if (r.To is { } to) { grid += " AND Tarih<@to"; cmd.Parameters.AddWithValue("@to", to.AddDays(1).ToDateTime(TimeOnly.MinValue)); }
        // SourceDocumentId points at the delivery slip for types above 10 and at the document
        // header otherwise, matching how Projection picks i or b.
        var source = "WITH movements AS(SELECT h.GirisCikisKodu AS __direction,CASE WHEN h.Turu>10 THEN h.IrsaliyeId ELSE h.BelgeId END AS SourceDocumentId," +
            string.Join(',', columns.Select(col => (col.Field == "AnaBrmFiyat" ? "h.Brut/(CASE WHEN h.AnaMiktari=0 THEN 1 ELSE h.AnaMiktari END)" : Projection(col.Field, catalog.Data)) + " AS [" + col.Field + "]")) + " " + Joins + " WHERE " + scope + "),filtered AS(SELECT * FROM movements WHERE " + grid + ") ";
        // Totals use the filtered set, so they follow search and date filters. They refer to
        // GirenAnaMiktar, CikanAnaMiktar, AnaMiktariGC and, with prices shown, Net, so those
        // fields must be among the selected columns or the batch fails. Net totals are split by
        // the hidden __direction column.
        cmd.CommandText = source + "SELECT COUNT_BIG(*) AS count,COALESCE(SUM(GirenAnaMiktar),0) AS incoming,COALESCE(SUM(CikanAnaMiktar),0) AS outgoing,COALESCE(SUM(AnaMiktariGC),0) AS balance" +
            (hidePrices ? "" : ",COALESCE(SUM(CASE WHEN __direction=1 THEN Net ELSE 0 END),0) AS incomingNet,COALESCE(SUM(CASE WHEN __direction=-1 THEN Net ELSE 0 END),0) AS outgoingNet") + " FROM filtered";
        var summary = (await MaterialService.Read(cmd, ct)).Single();
        var count = Convert.ToInt64(summary["count"]);
        // Malzeme seçiliyken özet: hareket dağılımı (ambar/tür) ve depo stok rakamları.
        var warehouses = new List<Dictionary<string, object?>>();
        var typeBreakdown = new List<Dictionary<string, object?>>();
        if (r.MaterialId > 0)
        {
            // These breakdowns read h directly with summaryScope, ignoring search, grid filters,
            // dates and warehouse, and excluding direction-0 rows.
            var scoped = " FROM dbo.BelgeDetaylari h JOIN dbo.Malzemeler m ON m.MalzemeId=h.MalzemeId AND m.SirketKodu=h.SirketKodu LEFT JOIN dbo.MalzemeAmbarlari a ON a.AmbarKodu=h.AmbarKodu AND a.SirketKodu=h.SirketKodu WHERE " + summaryScope + " AND h.GirisCikisKodu<>0";
            cmd.CommandText = "SELECT h.AmbarKodu AS code,a.Adi AS name,SUM(CASE WHEN h.GirisCikisKodu=1 THEN h.AnaMiktari ELSE 0 END) AS incoming,SUM(CASE WHEN h.GirisCikisKodu=-1 THEN h.AnaMiktari ELSE 0 END) AS outgoing,SUM(h.GirisCikisKodu*h.AnaMiktari) AS balance" + scoped + " GROUP BY h.AmbarKodu,a.Adi ORDER BY h.AmbarKodu";
            warehouses = await MaterialService.Read(cmd, ct);
            cmd.CommandText = "SELECT h.Turu AS code,COUNT_BIG(*) AS count,SUM(h.AnaMiktari) AS quantity" + (hidePrices ? "" : ",SUM(h.Net) AS net") + scoped + " GROUP BY h.Turu ORDER BY h.Turu";
            typeBreakdown = await MaterialService.Read(cmd, ct);
            // Type codes are looked up as strings; a code missing from SummaryTypes gets a null
            // name.
            foreach (var t in typeBreakdown) t["name"] = catalog.Data.SummaryTypes.GetValueOrDefault(Convert.ToString(t["code"]) ?? "");
        }
        else
            summary = new() { ["count"] = count };
        // Page is treated as starting at 1: page 3 with size 50 skips 100 rows.
        cmd.Parameters.AddWithValue("@offset", (r.Page - 1) * r.PageSize);
        cmd.Parameters.AddWithValue("@size", r.PageSize);
        // The ID tie-breaker in the same direction keeps paging stable when many rows share a sort
        // value.
        cmd.CommandText = source + "SELECT * FROM filtered ORDER BY [" + r.Sort + "] " + (r.Descending ? "DESC" : "ASC") + (r.Sort == "ID" ? "" : ",ID " + (r.Descending ? "DESC" : "ASC")) + " OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY";
        // A price-history mode row also gets a selectionVersion built from its values and the
        // requested material.
        var rows = (await MaterialService.Read(cmd, ct)).Select(GridRow).ToList();
        // Fiyat geçmişi seçimi için satır sürümü.
        if (documentTypes is not null && !hidePrices)
            foreach (var row in rows) row["selectionVersion"] = MaterialPriceHistoryVersion.Create(row, r.MaterialId);
        // Lists every warehouse of the company, independent of the movement filters, on a separate
        // command.
        var movementWarehouses = await SqlRowReader.Read(c, null, "SELECT AmbarKodu AS code,Adi AS name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu,ID", settings.CommandTimeoutSeconds, ct, ("@company", company));
        object? stock = null;
        if (r.MaterialId > 0)
        {
            // Stock figures are computed against the current time in Turkey Standard Time,
            // converted from UTC.
            var turkey = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Turkey Standard Time");
            var depot = await new SqlMaterialStockReader(settings).Read(c, company, access, r.MaterialId, r.Warehouse, turkey, ct);
            // With prices hidden, only the four quantity and stock-day fields of the depot result
            // are exposed.
            stock = hidePrices ? new { depot.Incoming, depot.Outgoing, depot.Balance, depot.StockDays } : depot;
        }
        // summaryScope tells the client whether summary holds material totals or only the row
        // count.
        return new {
            rows, count, columns, sort = r.Sort, dir = r.Descending ? "desc" : "asc",
            summary, summaryScope = r.MaterialId > 0 ? "material" : "page", material, materialStock = stock, materialWarehouses = warehouses, materialTypes = typeBreakdown, movementWarehouses
        };
    }
}
