/*
 * Builds and runs the SQL behind a paged, searchable material grid, along with the warehouse and
 * company context it depends on. Context reads up to five warehouse slots and whether the company
 * sector is construction. Columns turns the catalog's columns into grid columns from that context.
 * ValidateSchema uses Requirements to confirm that every table column the Projections expressions
 * touch exists before any query runs. List then calls BuildCte twice: once over dbo.Malzemeler to
 * count rows and pick the page's ids, and once over a temp table that holds only that page's
 * cards. After that, RestoreSourcePrecision recomputes the last-price fields in C# for each
 * returned row.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class SqlMaterialListReader(FormMenu menu, ErpDatabaseSettings settings, MaterialCatalog catalog)
{
    /// <summary>
    /// Number of warehouse slots; the query in Context hard-codes the same range, 1 to 5.
    /// </summary>
    internal const int WarehouseCount = 5;
    internal const string SearchPredicate = "(@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),Adi))>0)";

    /// <summary>
    /// When the company is not construction, these fields default to hidden, and Projections emits
    /// constants for them.
    /// </summary>
    internal static readonly IReadOnlySet<string> ConstructionFields = new HashSet<string>
    {
        "TasinmazTipiYazi", "InsaatBlok", "InsaatKat", "InsaatNo", "InsaatBrutM2",
        "InsaatNetM2", "InsaatAda", "InsaatParsel", "SatisDurumu",
    };

    /// <summary>
    /// Computed only in the second CTE, materials, from the source columns, so Bakiye,
    /// RezerveMiktar, EmanetMiktar and UretimEmirleri must be among the selected columns or these
    /// expressions cannot resolve.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> Derived = new Dictionary<string, string>()
    {
        ["gridColumn35"] = "COALESCE(Bakiye,0)-COALESCE(RezerveMiktar,0)",
        ["gridColumnEmanetSonuStok"] = "COALESCE(Bakiye,0)-COALESCE(EmanetMiktar,0)",
        ["gridColumnUEmirSonuStok"] = "COALESCE(Bakiye,0)+COALESCE(UretimEmirleri,0)",
        ["gridColumnToplamNetStokSevkveEmir"] = "COALESCE(Bakiye,0)+COALESCE(UretimEmirleri,0)-COALESCE(RezerveMiktar,0)",
    };
    private static readonly string[] LastPriceFields = ["Net", "YansiyanAntrepoMasraflariNet", "YansiyanGiderlerNet", "YansiyanDisTicaretMasraflari", "YansiyanFiyatFarkiHizmetBedeliGelirleri", "AnaMiktari"];

    /// <summary>
    /// Range(6, 5) yields 6 to 10, so Bakiye6 through Bakiye10 are dropped while Bakiye and Bakiye1
    /// to Bakiye5 stay.
    /// </summary>
    internal static bool Included(string field) => !Enumerable.Range(6, WarehouseCount).Any(i => field == "Bakiye" + i);

    /// <summary>
    /// Ordering by Id before DistinctBy keeps the lowest-Id warehouse for each sequence; for
    /// example, ids 7 and 3 both on sequence 2 keep id 3. Sequences outside 1 to WarehouseCount are
    /// discarded, so List's SingleOrDefault sees at most one match per slot.
    /// </summary>
    internal static MaterialWarehouse[] SelectWarehouses(IEnumerable<(int Id, MaterialWarehouse Warehouse)> rows) =>
        rows.OrderBy(r => r.Id).Select(r => r.Warehouse).Where(w => w.Sequence is >= 1 and <= WarehouseCount).DistinctBy(w => w.Sequence).OrderBy(w => w.Sequence).ToArray();

    internal async Task<MaterialListContext> Context(SqlConnection c, CancellationToken ct)
    {
        // Runs on the ERP connection, filtered to the current company number.
        var rows = await SqlRowReader.Read(c, null, "SELECT ID,RehberSira,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND RehberSira BETWEEN 1 AND 5 ORDER BY RehberSira,ID", settings.CommandTimeoutSeconds, ct, ("@company", menu.SirketNo));
        var warehouses = SelectWarehouses(rows.Select(r => (Convert.ToInt32(r["ID"]), new MaterialWarehouse(Convert.ToInt32(r["RehberSira"]), Convert.ToString(r["AmbarKodu"]) ?? "", Convert.ToString(r["Adi"]) ?? ""))));
        // Sector data comes from a separate system connection that is opened and disposed here,
        // not from c.
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        var company = await SqlRowReader.Read(system, null, "SELECT SirketSektor FROM dbo.Sirketler WHERE ID=@id", settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id));
        // Single requires exactly one company row; sector 5 switches the construction projections
        // and columns on.
        return new(warehouses, Convert.ToInt32(company.Single()["SirketSektor"] ?? 0) == 5);
    }

    /// <summary>
    /// Bakiye1 to Bakiye5 become numeric columns titled with the warehouse name, or "Ambar n" when
    /// the slot is empty. Other special fields only have DefaultVisible turned off.
    /// </summary>
    internal MaterialColumn[] Columns(MaterialListContext context) => [.. catalog.Data.Columns.Where(c => Included(c.Field)).Select(c =>
    {
        var warehouse = Enumerable.Range(1, WarehouseCount).FirstOrDefault(i => c.Field == "Bakiye" + i);
        if (warehouse > 0) return c with { Title = (context.Warehouses.FirstOrDefault(w => w.Sequence == warehouse)?.Name ?? "Ambar " + warehouse) + " Stoğu", Format = "number" };
        if (!context.Construction && ConstructionFields.Contains(c.Field)) return c with { DefaultVisible = false };
        return c.Field is "HizmetTutari" or "HizmetTutariKdvli" or "GiderTuru" or "GiderKategorisi" ? c with { DefaultVisible = false } : c;
    })];

    /// <summary>
    /// Maps each computed field to a SQL expression correlated to alias m, plus "Table.Column"
    /// dependencies that Requirements checks against the schema.
    /// </summary>
    internal static Dictionary<string, MaterialProjection> Projections(bool construction)
    {
        var p = new Dictionary<string, MaterialProjection>(StringComparer.Ordinal);
        void Add(string key, string sql, params string[] dependencies) => p.Add(key, new MaterialProjection(sql, dependencies));
        string DocumentBalance(string aggregate, string where = "") => $"(SELECT {aggregate} FROM dbo.BelgeDetaylari d WHERE d.MalzemeId=m.MalzemeId AND d.SirketKodu=m.SirketKodu {where})";
        // The CASE follows the order of MaterialCatalog.Types: index i becomes WHEN i, and unknown
        // types give an empty string.
        Add("TurAdi", "CASE m.Turu "+string.Join(' ', MaterialCatalog.Types.Select((name, i)=>$"WHEN {i} THEN N'{name}'"))+" ELSE N'' END",
            "Malzemeler.Turu");
        // Takes the active price with wildcard customer codes whose validity window covers @asOf;
        // ties go to the lowest ID.
        string Price(int type) => $"(SELECT TOP(1) f.Fiyat FROM dbo.Fiyatlar f WHERE f.MalzemeId=m.MalzemeId AND f.SirketKodu=m.SirketKodu AND f.Turu={type} AND f.Aktif=1 AND f.CariGrupKodu=N'*' AND f.CariAltGrupKodu=N'*' AND f.CariKodu=N'*' AND f.BaslangicTarihi<=@asOf AND f.BitisTarihi>=@asOf ORDER BY f.ID)";
        // Only open work orders count: Kapatildi must be 0 or NULL on the joined ie row.
        string SumProduction(string table, string joins, string alias)
            => $"(SELECT SUM({alias}.Miktar*{alias}.BrmCarpani) FROM dbo.[{table}] {alias} {joins} WHERE {alias}.MalzemeId=m.MalzemeId AND (ie.Kapatildi=0 OR ie.Kapatildi IS NULL))";
        // SQL SUM returns NULL for no rows; every arithmetic on it stays null.
        string MissingGroupIsZero(string sum) => $"CASE WHEN {sum.Replace("SUM(ie.Miktar*ie.BrmCarpani)","COUNT_BIG(*)").Replace("SUM(u.Miktar*u.BrmCarpani)","COUNT_BIG(*)")}=0 THEN 0 ELSE {sum} END";
        Add("Bakiye",DocumentBalance("SUM(d.AnaMiktari*d.GirisCikisKodu)"),"BelgeDetaylari.AnaMiktari","BelgeDetaylari.GirisCikisKodu");
        // Each slot filters on @warehouseN; List binds DBNull for empty slots, so the equality
        // matches nothing and the sum is NULL.
        for(var i=1;i<=WarehouseCount;i++) Add("Bakiye"+i,DocumentBalance("SUM(d.AnaMiktari*d.GirisCikisKodu)", $"AND d.AmbarKodu=@warehouse{i}"),"BelgeDetaylari.AnaMiktari","BelgeDetaylari.GirisCikisKodu","BelgeDetaylari.AmbarKodu");
        // Brm1Barkodu and Brm2Barkodu take the lowest-ID barcode for unit sequence 1 and 2.
        for(var i=1;i<=2;i++) Add("Brm"+i+"Barkodu",
            $"(SELECT TOP(1) b.Barkod FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.SirketKodu=m.SirketKodu AND b.BirimSira={i} ORDER BY b.ID)",
            "MalzemeBarkodlari.Barkod","MalzemeBarkodlari.BirimSira");
        var priceSources=new[]{"Fiyatlar.Fiyat","Fiyatlar.Turu","Fiyatlar.Aktif","Fiyatlar.CariGrupKodu","Fiyatlar.CariAltGrupKodu","Fiyatlar.CariKodu","Fiyatlar.BaslangicTarihi","Fiyatlar.BitisTarihi"};
        Add("SatisFiyati",Price(0),priceSources);
        Add("AlisFiyati",Price(1),priceSources);
        Add("KdvliSatisFiyati",Price(0)+"*(1+m.Kdv/100)",[.. priceSources,"Malzemeler.Kdv"]);
        Add("KdvliAlisFiyati",Price(1)+"*(1+m.AlisKdv/100)",[.. priceSources,"Malzemeler.AlisKdv"]);
        // The SQL versions reference the lastPurchase/lastProduction aliases that only BuildCte's
        // OUTER APPLY joins provide. For example, Net 100, YansiyanGiderlerNet 20, fiyat farki 10
        // and AnaMiktari 4 give (100+20-10)/4 = 27.5; a zero quantity returns the total undivided.
        foreach (var (field, type) in new[] { ("SonAlisFiyati", 1), ("SonUretimdenGirisFiyati", 26) })
        {
            var prefix = type == 1 ? "lastPurchase" : "lastProduction";
            var total = $"(COALESCE({prefix}.Net,0)+COALESCE({prefix}.YansiyanAntrepoMasraflariNet,0)+COALESCE({prefix}.YansiyanGiderlerNet,0)+COALESCE({prefix}.YansiyanDisTicaretMasraflari,0)-COALESCE({prefix}.YansiyanFiyatFarkiHizmetBedeliGelirleri,0))";
            Add(field, $"CASE WHEN {prefix}.AnaMiktari=0 THEN {total} WHEN {prefix}.AnaMiktari IS NULL THEN NULL ELSE {total}/NULLIF({prefix}.AnaMiktari,0) END",
                "BelgeDetaylari.Net", "BelgeDetaylari.YansiyanAntrepoMasraflariNet", "BelgeDetaylari.YansiyanGiderlerNet", "BelgeDetaylari.YansiyanDisTicaretMasraflari", "BelgeDetaylari.YansiyanFiyatFarkiHizmetBedeliGelirleri", "BelgeDetaylari.AnaMiktari", "BelgeDetaylari.Turu", "BelgeDetaylari.Tarih");
        }
        // Open quantity per reserved order line, with delivered quantity capped at the ordered
        // amount. Ordered 10 and delivered 4 gives 6; delivered 12 gives 0, not -2.
        Add("RezerveMiktar","(SELECT SUM(s.AnaMiktari-CASE WHEN s.GerceklesenAnaMiktar>s.AnaMiktari THEN s.AnaMiktari ELSE s.GerceklesenAnaMiktar END) FROM dbo.SiparisDetaylari s WHERE s.MalzemeId=m.MalzemeId AND s.SirketKodu=m.SirketKodu AND s.RezerveEdilsin=1)",
            "SiparisDetaylari.AnaMiktari","SiparisDetaylari.GerceklesenAnaMiktar","SiparisDetaylari.RezerveEdilsin");
        // The second sum is COALESCEd to 0, but the first is not, so a material with no matching
        // deposit lines yields NULL.
        Add("EmanetMiktar",DocumentBalance("SUM(d.AnaMiktari)","AND d.Emanet=1 AND d.EmanetStoktanDusulsun=0 AND d.Turu IN(8,7,6)")+"-COALESCE("+DocumentBalance("SUM(d.AnaMiktari)", "AND d.EmanetSevkId>0 AND d.Turu IN(18,16)")+",0)",
            "BelgeDetaylari.AnaMiktari","BelgeDetaylari.Emanet","BelgeDetaylari.EmanetStoktanDusulsun","BelgeDetaylari.EmanetSevkId","BelgeDetaylari.Turu");
        // Only material types 4 and 9 sum document amounts; every other type is 0.
        Add("HizmetTutari","CASE WHEN m.Turu IN(4,9) THEN "+DocumentBalance("SUM(d.Net*d.GirisCikisKodu)","")+" ELSE 0 END","Malzemeler.Turu","BelgeDetaylari.Net","BelgeDetaylari.GirisCikisKodu");
        Add("HizmetTutariKdvli","CASE WHEN m.Turu IN(4,9) THEN "+DocumentBalance("SUM(d.GenelTutar*d.GirisCikisKodu)","")+" ELSE 0 END","Malzemeler.Turu","BelgeDetaylari.GenelTutar","BelgeDetaylari.GirisCikisKodu");
        var ie="(SELECT SUM(ie.Miktar*ie.BrmCarpani) FROM dbo.UretimIsEmirleri ie WHERE ie.MalzemeId=m.MalzemeId AND (ie.Kapatildi=0 OR ie.Kapatildi IS NULL))";
        var u=SumProduction("Uretimler","JOIN dbo.UretimIsEmirleri ie ON ie.IsEmriId=u.IsEmriId","u");
        var ied=SumProduction("UretimIsEmriDetaylari","JOIN dbo.UretimIsEmirleri ie ON ie.IsEmriId=u.IsEmriId","u");
        var ud=SumProduction("UretimDetaylari","JOIN dbo.Uretimler ur ON ur.UretimId=u.UretimId JOIN dbo.UretimIsEmirleri ie ON ie.IsEmriId=ur.IsEmriId","u");
        // Work orders minus production minus order details plus production details, with each NULL
        // group turned into 0. For example, 100 - 40 - 0 + 5 = 65.
        Add("UretimEmirleri",$"({MissingGroupIsZero(ie)})-({MissingGroupIsZero(u)})-({MissingGroupIsZero(ied)})+({MissingGroupIsZero(ud)})",
            "UretimIsEmirleri.Miktar","UretimIsEmirleri.BrmCarpani","UretimIsEmirleri.Kapatildi","Uretimler.Miktar","Uretimler.BrmCarpani","Uretimler.IsEmriId","UretimIsEmriDetaylari.Miktar","UretimIsEmriDetaylari.BrmCarpani","UretimIsEmriDetaylari.IsEmriId","UretimDetaylari.Miktar","UretimDetaylari.BrmCarpani","UretimDetaylari.UretimId");
        Add("TedarikTuruYazi","CASE m.TedarikTuru WHEN 0 THEN N'Termin İle Satın Alma' WHEN 1 THEN N'Üretim İmalat ile ' WHEN 2 THEN N'Fason' WHEN 3 THEN N'Diğer' ELSE N'' END","Malzemeler.TedarikTuru");
        Add("HksUrunCinsi","(SELECT TOP(1) h.Adi FROM dbo.HksUrunCinsleri h WHERE h.HksId=m.HksUrunCinsId ORDER BY h.HksId)","HksUrunCinsleri.Adi","HksUrunCinsleri.HksId","Malzemeler.HksUrunCinsId");
        foreach (var (field, source) in new[] { ("ProjeKodu", "Kodu"), ("ProjeAdi", "Adi") })
            Add(field,"(SELECT p.["+source+"] FROM dbo.ProjeKodlari p WHERE p.Id=m.ProjeId)","ProjeKodlari."+source,"Malzemeler.ProjeId");
        Add("BayiAdi","(SELECT b.Adi FROM dbo.BayiClientTanimlari b WHERE b.Id=m.BayiClientId)","BayiClientTanimlari.Adi","Malzemeler.BayiClientId");
        // stockCard 33/41 reversed these two source fields;
        // the aliases still keep their original names.
        Add("MuhasebeKoduAlis","m.MuhasebeHesapSatis","Malzemeler.MuhasebeHesapSatis");
        Add("MuhasebeKoduSatis","m.MuhasebeHesapAlis","Malzemeler.MuhasebeHesapAlis");
        // Outside construction companies these become constants with no dependencies, so
        // ValidateSchema never demands the construction tables.
        foreach (var(field,source)in new[]{("TasinmazTipiYazi","Adi"),("InsaatBrutM2","BrutM2"),("InsaatNetM2","NetM2")})Add(field,construction?"(SELECT t.["+source+"] FROM dbo.TasinmazTipi t WHERE t.Id=m.TasinmazTipi)":source=="Adi"?"N''":"0",construction?["TasinmazTipi."+source,"Malzemeler.TasinmazTipi"]:[]);
        foreach (var field in new[] { "InsaatBlok", "InsaatKat", "InsaatNo" }) Add(field,construction?$"m.[{field}]":"N''",construction?["Malzemeler."+field]:[]);
        foreach (var field in new[] { "InsaatAda", "InsaatParsel" }) Add(field,construction?"(SELECT p.["+field+"] FROM dbo.ProjeKodlari p WHERE p.Id=m.ProjeId)":"N''",construction?["ProjeKodlari."+field,"Malzemeler.ProjeId"]:[]);
        // A signed contract with Durumu=1 takes precedence over a reservation; with neither, the
        // fallback label is returned.
        Add("SatisDurumu",construction?"CASE WHEN EXISTS(SELECT 1 FROM dbo.SatisSozlesmeDetaylari sd JOIN dbo.SatisSozlesmeleri sh ON sh.Id=sd.SozlesmeId WHERE sd.MalzemeId=m.MalzemeId AND sh.Durumu=1) THEN N'Satıldı' WHEN EXISTS(SELECT 1 FROM dbo.SatisSozlesmeDetaylari sd WHERE sd.MalzemeId=m.MalzemeId AND sd.RezerveEdilsin=1) THEN N'Rezerve' ELSE N'Bekliyor' END":"N''",construction?["SatisSozlesmeDetaylari.SozlesmeId","SatisSozlesmeDetaylari.RezerveEdilsin","SatisSozlesmeleri.Durumu"]:[]);
        return p;
    }

    /// <summary>
    /// scope, typeClause and active are SQL fragments inserted as-is into WHERE. The returned text
    /// ends with a space so the caller can append a SELECT over materials.
    /// </summary>
    internal static string BuildCte(MaterialColumn[] columns, bool construction, string scope, string typeClause, string active)
    {
        var projections = Projections(construction);
        // Fields without a projection are read straight from the m column of the same name.
        var safe = columns.Where(c => !Derived.ContainsKey(c.Field)).Select(c => (projections.TryGetValue(c.Field, out var p) ? p.Expression : "m.[" + c.Field + "]") + " AS [" + c.Field + "]");
        var prices = new List<string>();
        var joins = new List<string>();
        // Latest document per material for Turu 1 and 26, by Tarih and then ID descending; OUTER
        // APPLY keeps materials that have no such document.
        foreach(var (prefix,type)in new[]{("Purchase",1),("Production",26)}){var alias="last"+prefix;joins.Add($"OUTER APPLY(SELECT TOP(1) d.Net,d.YansiyanAntrepoMasraflariNet,d.YansiyanGiderlerNet,d.YansiyanDisTicaretMasraflari,d.YansiyanFiyatFarkiHizmetBedeliGelirleri,d.AnaMiktari FROM dbo.BelgeDetaylari d WHERE d.MalzemeId=m.MalzemeId AND d.SirketKodu=m.SirketKodu AND d.Turu={type} ORDER BY d.Tarih DESC,d.ID DESC) {alias}");
        foreach(var field in LastPriceFields)prices.Add($"{alias}.[{field}] AS [__erp{prefix}{field}]");}
        var derived = string.Join(',', Derived.Select(p => p.Value + " AS [" + p.Key + "]"));
        return $"WITH source AS(SELECT {string.Join(',', safe.Concat(prices))} FROM dbo.Malzemeler m {string.Join(' ', joins)} WHERE m.SirketKodu=@company AND {scope} AND {typeClause} AND {active}), materials AS(SELECT source.*,{derived} FROM source) ";
    }

    /// <summary>
    /// Replaces the SQL-computed SonAlisFiyati and SonUretimdenGirisFiyati with LastDocumentPrice
    /// over the raw __erp values, where a missing or NULL column becomes null. It then removes the
    /// helper columns from the row.
    /// </summary>
    internal static void RestoreSourcePrecision(Dictionary<string, object?> row)
    {
        foreach (var (prefix, field) in new[] { ("Purchase", "SonAlisFiyati"), ("Production", "SonUretimdenGirisFiyati") })
        {
            decimal? Value(string field)
            {
                var source = "__erp" + prefix + field;
                return row.GetValueOrDefault(source) is { } value ? Convert.ToDecimal(value) : null;
            }
            row[field] = BrivoVel.Application.MaterialListCalculations.LastDocumentPrice(Value("Net"), Value("YansiyanAntrepoMasraflariNet"), Value("YansiyanGiderlerNet"), Value("YansiyanDisTicaretMasraflari"), Value("YansiyanFiyatFarkiHizmetBedeliGelirleri"), Value("AnaMiktari"));
            foreach (var suffix in LastPriceFields) row.Remove("__erp" + prefix + suffix);
        }
    }

    /// <summary>
    /// Dependencies are grouped by table, case-insensitively. Each must contain a dot, because
    /// Require reads the part after the first one.
    /// </summary>
    internal static Dictionary<string, HashSet<string>> Requirements(MaterialColumn[] columns, bool construction)
    {
        var projections = Projections(construction);
        var required = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        void Require(string dependency)
        {
            var p = dependency.Split('.');
            if (!required.TryGetValue(p[0], out var fields)) required[p[0]] = fields = new(StringComparer.OrdinalIgnoreCase);
            fields.Add(p[1]);
        }
        foreach (var c in columns.Where(c => !Derived.ContainsKey(c.Field)))
        {
            if (projections.TryGetValue(c.Field, out var p)) foreach (var d in p.Dependencies) Require(d); else Require("Malzemeler." + c.Field);
        }
        // Keys used by joins, correlation and scope filters, which are needed whatever columns are
        // shown.
        foreach (var c in new[] { "Malzemeler.SirketKodu", "Malzemeler.YetkiKodu", "Malzemeler.BolumKodu", "BelgeDetaylari.MalzemeId", "BelgeDetaylari.SirketKodu", "BelgeDetaylari.ID", "MalzemeBarkodlari.MalzemeId", "MalzemeBarkodlari.SirketKodu", "MalzemeBarkodlari.ID", "Fiyatlar.MalzemeId", "Fiyatlar.SirketKodu", "Fiyatlar.ID", "SiparisDetaylari.MalzemeId", "SiparisDetaylari.SirketKodu", "UretimIsEmirleri.IsEmriId", "UretimIsEmirleri.MalzemeId", "Uretimler.UretimId", "Uretimler.MalzemeId", "UretimIsEmriDetaylari.MalzemeId", "UretimDetaylari.MalzemeId", "ProjeKodlari.Id", "BayiClientTanimlari.Id" })
            Require(c);
        if (construction) foreach (var c in new[] { "TasinmazTipi.Id", "SatisSozlesmeDetaylari.MalzemeId", "SatisSozlesmeleri.Id" }) Require(c);
        return required;
    }

    /// <summary>
    /// Compares the required set with every dbo table column. Any gap throws CardRuleException with
    /// status 409 and lists the missing names instead of running a partial query.
    /// </summary>
    internal async Task ValidateSchema(SqlConnection c, MaterialColumn[] columns, bool construction, CancellationToken ct)
    {
        var required = Requirements(columns, construction);
        var available = (await SqlRowReader.Read(c, null, "SELECT t.name AS TableName,c.name AS FieldName FROM sys.tables t JOIN sys.schemas s ON s.schema_id=t.schema_id JOIN sys.columns c ON c.object_id=t.object_id WHERE s.name=N'dbo'", settings.CommandTimeoutSeconds, ct))
            .Select(r => r["TableName"] + "." + r["FieldName"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var missing = required.SelectMany(t => t.Value.Select(f => t.Key + "." + f)).Where(f => !available.Contains(f)).ToArray();
        if (missing.Length > 0) throw new BrivoVel.Application.CardRuleException("ERP malzeme listesi için gerekli şema eksik; kısmi hesap gösterilmedi: " + String.Join(", ", missing), 409);
    }

    internal async Task<object> List(SqlConnection c, CustomerAccess access, MaterialListContext context, int page, int size, string search, string sort, bool descending, string? filters, string? status, int? type, CancellationToken ct, int? classId = null, bool services = false)
    {
        var columns = Columns(context);
        var kinds = columns.ToDictionary(x => x.Field, x => x.Format == "number" ? "number" : "text");
        sort = String.IsNullOrEmpty(sort) ? "Kodu" : sort;
        // sort is pasted into ORDER BY, so only known column fields are accepted.
        if (!kinds.ContainsKey(sort)) throw new ArgumentException("Sıralama sütunu geçersiz.");
        using var q = new SqlCommand { Connection = c, CommandTimeout = settings.CommandTimeoutSeconds };
        // MaterialService.Scope adds its own parameters to q and returns the access filter for
        // alias m.
        var scope = MaterialService.Scope(q, access, "m");
        q.Parameters.AddWithValue("@company", menu.SirketNo); q.Parameters.AddWithValue("@search", search ?? ""); q.Parameters.AddWithValue("@asOf", DateTime.Now);
        // Empty slots get DBNull, so their warehouse sums stay NULL.
        for (var i = 1; i <= WarehouseCount; i++) q.Parameters.AddWithValue("@warehouse"+i, (object?)context.Warehouses.SingleOrDefault(w => w.Sequence == i)?.Code ?? DBNull.Value);
        // services forces type 4. Without a type, types 4 and 6 are excluded.
        if (services) type = 4;
        if (type is not null) q.Parameters.AddWithValue("@type", type);
        var cte = BuildCte(columns,context.Construction,scope,type is null ? "m.Turu NOT IN(4,6)" : "m.Turu=@type",status=="active"?"m.Aktif=1":status=="inactive"?"m.Aktif=0":"1=1");
        if (classId is not null)
        {
            q.Parameters.AddWithValue("@classId", classId.Value);
            q.Parameters.AddWithValue("@classType", services ? 6 : 5);
            // Prepends a recursive classTree that starts at the class row and walks children
            // through MalzemeSinifId. Only class-type nodes expand, and the path string blocks
            // revisiting an id, so cycles end.
            cte = cte.Replace("WITH source AS", "WITH classTree AS(SELECT MalzemeId,Turu,CAST('/'+CAST(MalzemeId AS varchar(12))+'/' AS varchar(max)) AS path FROM dbo.Malzemeler WHERE MalzemeId=@classId AND SirketKodu=@company AND Turu=@classType UNION ALL SELECT m.MalzemeId,m.Turu,CAST(t.path+CAST(m.MalzemeId AS varchar(12))+'/' AS varchar(max)) FROM dbo.Malzemeler m JOIN classTree t ON m.MalzemeSinifId=t.MalzemeId WHERE t.Turu=@classType AND m.SirketKodu=@company AND CHARINDEX('/'+CAST(m.MalzemeId AS varchar(12))+'/',t.path)=0),source AS");
        }
        // The class row itself is excluded; only its descendants are listed.
        var where = (classId is null ? "" : "MalzemeId<>@classId AND MalzemeId IN(SELECT MalzemeId FROM classTree) AND ") + SearchPredicate + " AND " + GridSqlFilters.Build(filters, q, kinds);
        // MAXRECURSION 0 removes SQL Server's default recursion limit of 100 for classTree.
        q.CommandText = cte + "SELECT COUNT_BIG(*) FROM materials WHERE " + where; q.CommandText += " OPTION(MAXRECURSION 0,MAXDOP 1)";
        var total = Convert.ToInt64(await q.ExecuteScalarAsync(ct));
        // An empty result skips the page query entirely.
        if (total == 0) return new { rows = Array.Empty<Dictionary<string, object?>>(), total, hasMore = false, columns = context.Warehouses };
        // Page is 1-based; page 3 with size 50 gives offset 100.
        q.Parameters.AddWithValue("@offset", (page - 1) * size); q.Parameters.AddWithValue("@size", size);
        // MalzemeId is appended as a tie-breaker so that equal sort values page in a stable order.
        var order = "ORDER BY [" + sort + "] " + (descending ? "DESC" : "ASC") + (sort == "MalzemeId" ? "" : ",MalzemeId");
        // The second CTE reads only the page's cards from #materialListCards, so the per-row
        // subqueries run for at most size rows rather than for the whole filtered set.
        var pageCte = BuildCte(columns, context.Construction, scope, type is null ? "m.Turu NOT IN(4,6)" : "m.Turu=@type", status == "active" ? "m.Aktif=1" : status == "inactive" ? "m.Aktif=0" : "1=1").Replace("FROM dbo.Malzemeler m", "FROM #materialListCards m");
        // Page ids are chosen with the full CTE, the cards are copied to a temp table, rows are
        // selected in the same order, and both temp tables are dropped, all in one batch on q.
        q.CommandText = cte + $"SELECT MalzemeId INTO #materialListPage FROM materials WHERE {where} {order} OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY OPTION(MAXRECURSION 0,MAXDOP 1); " +
            "SELECT m.* INTO #materialListCards FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.MalzemeId IN(SELECT MalzemeId FROM #materialListPage); " + pageCte + $"SELECT * FROM materials {order} OPTION(MAXRECURSION 0,MAXDOP 1); DROP TABLE #materialListCards; DROP TABLE #materialListPage;";
        var rows = await MaterialService.Read(q, ct);
        // Each row also gets an id key copied from MalzemeId.
        foreach (var row in rows) { RestoreSourcePrecision(row); row["id"] = row["MalzemeId"]; }
        return new { rows, total, hasMore = false, columns = context.Warehouses };
    }
}
