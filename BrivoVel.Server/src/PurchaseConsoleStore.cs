/*
 * Reads purchase-console data from the company database, limited to what a customer access scope
 * allows. Warehouses and Read turn that scope into SQL predicates through SqlFinancialReportScope
 * and bind the parameters they refer to through ScopeParameters. Read snapshots each table into
 * #FC_ temp tables with FinancialConsoleSnapshot.Prepare, then runs either the analysis queries or
 * the PurchaseConsoleSql queries on top of that snapshot inside one serializable transaction.
 * Capabilities reads the current user's flags from the system database and caches them on the
 * instance.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class PurchaseConsoleStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Set only after a successful Capabilities call; an exception leaves it null, so the next call
    /// reads the database again.
    /// </summary>
    private UserCapabilities? capabilities;

    /// <summary>
    /// Returns the code and name of every warehouse the scope allows, ordered by AmbarKodu; the
    /// predicate from scope.Where uses alias s and the parameters from ScopeParameters.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Warehouses(CustomerAccess access,
        CancellationToken ct)
    {
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        var scope = new SqlFinancialReportScope(connection, transaction, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows);
        var where = await scope.Where("MalzemeAmbarlari", "s", ct);
        return await SqlRowReader.Read(connection, transaction,
            "SELECT s.AmbarKodu code,s.Adi name FROM dbo.MalzemeAmbarlari s WHERE " + where +
            " ORDER BY s.AmbarKodu", settings.CommandTimeoutSeconds, ct,
            ScopeParameters(access));
    }

    /// <summary>
    /// Binds every parameter that scope predicates may use, so any query that embeds a scope.Where
    /// result must pass this set, or a superset of it.
    /// </summary>
    private (string Name, object Value)[] ScopeParameters(CustomerAccess a) =>
    [
        new("@company", menu.SirketNo),
        new("@user", menu.AktifKullanici.Id),
        new("@codes", SqlXmlList.Serialize(a.Codes)),
        new("@departments", SqlXmlList.Serialize(a.Departments)),
        new("@types", SqlXmlList.Serialize(a.HiddenTypes))
    ];

    private (string Name, object Value)[] Parameters(PurchaseConsoleFilter f, CustomerAccess a)
    {
        // Today is taken in Istanbul time, so @today and @tomorrow form a half-open one-day range
        // that does not depend on the server's clock zone.
        var today = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(DateTime.UtcNow, "Europe/Istanbul").Date;
        return
        [
            .. ScopeParameters(a),
            new("@today", today),
            new("@tomorrow", today.AddDays(1)),
            new("@from", f.From.ToDateTime(TimeOnly.MinValue)),
            new("@until", f.To.AddDays(1).ToDateTime(TimeOnly.MinValue)),
            new("@stockFrom", new DateTime(1753, 1, 1)),
            new("@warehouses", SqlXmlList.Serialize(f.Warehouses))
        ];
    }

    /// <summary>
    /// Returns the cached result after the first success, so a change to the user's flags is not
    /// seen by this instance.
    /// </summary>
    internal async Task<UserCapabilities> Capabilities(CancellationToken ct)
    {
        if (capabilities != null) return capabilities;
        await using var connection = menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Some installations lack the optional user columns; they are replaced by constants.
        var columns = await SqlRecordSchema.Read(connection, null, "Kullanicilar",
            settings.CommandTimeoutSeconds, ct);
        // Column names are compared ignoring case.
        var names = columns.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A missing column is replaced by a constant with the same alias, so the row keys read
        // below are the same either way.
        var ai = names.Contains("YapayZekaYetkisi") ? "YapayZekaYetkisi" : "CAST(0 AS bit) YapayZekaYetkisi";
        var warehouse = names.Contains("AktifAmbarKodu") ? "AktifAmbarKodu" : "CAST(NULL AS nvarchar(100)) AktifAmbarKodu";
        var userRows = await SqlRowReader.Read(connection, null,
            $"SELECT DigerYetkiFiyatTutarsalAlanlarKapali,{ai},{warehouse} FROM dbo.Kullanicilar WHERE ID=@user",
            settings.CommandTimeoutSeconds, ct, ("@user", menu.AktifKullanici.Id));
        // No row, or more than one, for the user denies access, and nothing is cached.
        if (userRows.Count != 1) throw new ErpAccessDeniedException();
        var r = userRows[0];
        // Financial fields are allowed for admins, or when the flag is anything but true, so null
        // counts as allowed. AI is allowed only when its flag is true. The warehouse is trimmed,
        // and null becomes "".
        return this.capabilities = new UserCapabilities(
            menu.AktifKullanici.Admin || r.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is not true,
            r.GetValueOrDefault("YapayZekaYetkisi") is true,
            Convert.ToString(r.GetValueOrDefault("AktifAmbarKodu"))?.Trim() ?? "");
    }

    internal async Task<Dictionary<string, List<Dictionary<string, object?>>>> Read(PurchaseConsoleFilter filter,
        CustomerAccess access, CancellationToken ct, bool analysis = false)
    {
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation keeps the snapshot and every later query reading one consistent
        // state.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable, ct);
        var scope = new SqlFinancialReportScope(connection, transaction, access, settings.CommandTimeoutSeconds, SqlXmlList.Rows);
        var predicates = new Dictionary<string, string>();
        foreach (var table in new[] { "Cariler", "Malzemeler", "Belgeler", "BelgeDetaylari", "Siparisler",
                                       "SiparisDetaylari", "Teklifler", "Talepler", "MalzemeAmbarlari" })
            predicates[table] = await scope.Where(table, "s", ct);
        // Distinct aliases let these predicates sit inside EXISTS subqueries without clashing with
        // the outer alias s.
        var material = await scope.Where("Malzemeler", "scopeMaterial", ct);
        var warehouse = await scope.Where("MalzemeAmbarlari", "scopeWarehouse", ct);
        foreach (var table in new[] { "BelgeDetaylari", "SiparisDetaylari" })
        {
            // Detail lines with no material (null or 0) pass; any other line needs its material to
            // be in scope.
            predicates[table] += " AND (s.MalzemeId IS NULL OR s.MalzemeId=0 OR EXISTS(SELECT 1 FROM dbo.Malzemeler scopeMaterial WHERE scopeMaterial.MalzemeId=s.MalzemeId AND " + material + "))";
            // The warehouse check applies only to restricted access, and a null or empty warehouse
            // code passes.
            if (!access.Unrestricted)
                predicates[table] += " AND (s.AmbarKodu IS NULL OR s.AmbarKodu=N'' OR EXISTS(SELECT 1 FROM dbo.MalzemeAmbarlari scopeWarehouse WHERE scopeWarehouse.AmbarKodu=s.AmbarKodu AND " + warehouse + "))";
        }
        if (!access.Unrestricted)
        {
            await using var adminConnection = menu.SistemBaglantisiOlustur();
            await adminConnection.OpenAsync(ct);
            var settingsRow = (await SqlRowReader.Read(adminConnection, null,
                "SELECT SiparisHerKullaniciKendiKaydiniGorsun,TeklifHerKullaniciKendiKaydiniGorsun,MobilBekleyenSiparislerOnaylamadanGorunmesin FROM dbo.Sirketler WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", menu.AktifSirket.Id))).Single();
            // Records with a null EkleyenKullaniciId stay visible under the own-records-only
            // settings.
            if (settingsRow.GetValueOrDefault("SiparisHerKullaniciKendiKaydiniGorsun") is true)
                predicates["Siparisler"] += " AND (s.EkleyenKullaniciId=@user OR s.EkleyenKullaniciId IS NULL)";
            if (settingsRow.GetValueOrDefault("TeklifHerKullaniciKendiKaydiniGorsun") is true)
                predicates["Teklifler"] += " AND (s.EkleyenKullaniciId=@user OR s.EkleyenKullaniciId IS NULL)";
            if (settingsRow.GetValueOrDefault("MobilBekleyenSiparislerOnaylamadanGorunmesin") is true)
                predicates["Siparisler"] += " AND (ISNULL(s.MobilSiparis,0)=0 OR s.Onaylandi=1)";
        }
        // A header is dropped if any of its company's lines fails the detail predicate, reused
        // here with alias s rewritten to denied.
        foreach (var (table, child, key) in new[] { ("Belgeler", "BelgeDetaylari", "BelgeId"), ("Siparisler", "SiparisDetaylari", "SiparisId") })
        {
            var denied = predicates[child].Replace("s.", "denied.");
            predicates[table] += $" AND NOT EXISTS(SELECT 1 FROM dbo.{child} denied WHERE denied.{key}=s.{key} AND denied.SirketKodu=@company AND NOT({denied}))";
        }
        // Order lines are kept only when their header survived into #FC_Siparisler, so that
        // snapshot must exist before this predicate runs.
        predicates["SiparisDetaylari"] += " AND EXISTS(SELECT 1 FROM #FC_Siparisler p WHERE p.SiparisId=s.SiparisId)";
        // A document line is dropped only when its header exists for the company but is missing
        // from #FC_Belgeler; a line with no header row passes, unlike order lines.
        predicates["BelgeDetaylari"] += " AND NOT EXISTS(SELECT 1 FROM dbo.Belgeler p WHERE p.BelgeId=s.BelgeId AND p.SirketKodu=@company AND NOT EXISTS(SELECT 1 FROM #FC_Belgeler h WHERE h.BelgeId=p.BelgeId))";

        // Each tuple gives a table, the columns copied into its snapshot, and a third value passed
        // unchanged to FinancialConsoleInput.
        var definitions = new[]
        {
            ("Cariler", "CariId,SirketKodu,Kodu,Adi,SektorKodu,Il,Ilce,EklemeZamani", "CariId"),
            ("Malzemeler", "MalzemeId,SirketKodu,Kodu,Adi,Kategorikodu,GrupKodu,Brm1,Turu,EklemeZamani,RaporlardaGizle", "MalzemeId"),
            ("Belgeler", "BelgeId,Turu,SirketKodu,Durumu,Tarih,No,CariId,Net,DovizTuru,DovizGenelToplam," +
             "TedarikciDegerlendirmeKriter1,TedarikciDegerlendirmeKriter2,TedarikciDegerlendirmeKriter3,TedarikciDegerlendirmeKriter4,TedarikciDegerlendirmeKriter5", "BelgeId"),
            ("BelgeDetaylari", "ID,BelgeId,Turu,SirketKodu,Tarih,GirisCikisKodu,MalzemeId,Net,GenelTutar,Brut,Miktar,AnaMiktari,AmbarKodu", "MalzemeId,Tarih DESC"),
            ("Siparisler", "SiparisId,SirketKodu,Turu,Durumu,GerceklesmeDurumu,Tarih,CariId,Net",
             "SiparisId"),
            ("SiparisDetaylari", "SiparisId,SirketKodu,Turu,Tarih,GirisCikisKodu,Net,AnaMiktari," +
             "GerceklesenAnaMiktar,KalemSevkIptal,MalzemeId,AmbarKodu", "SiparisId"),
            ("Teklifler", "Turu,SirketKodu,Durumu,Tarih", "Tarih"), ("Talepler", "Turu,SirketKodu,Kapandi,Tarih", "Tarih"),
            ("MalzemeKategorileri", "Kategorikodu,Adi", "Kategorikodu"), ("MalzemeGruplari", "SirketKodu,GrupKodu,Adi", "GrupKodu")
        };
        var parameters = Parameters(filter, access);
        // Tables without an entry in predicates fall back to a company-only filter. The returned
        // prefix defines the table names that the queries below select from.
        var prefix = await FinancialConsoleSnapshot.Prepare(connection, transaction, settings.CommandTimeoutSeconds,
            definitions.Select(x => new FinancialConsoleInput(x.Item1, x.Item2, x.Item3,
                predicates.GetValueOrDefault(x.Item1, "s.SirketKodu=@company"))).ToArray(),
            parameters, ct);
        // Outside analysis mode the document net is recomputed from the snapshot lines of the
        // selected types and warehouses, excluding materials hidden from reports.
        if (!analysis)
        {
            // An empty type list becomes a placeholder so the IN list stays valid SQL.
            var types = filter.Types.Length==0 ? "-999" : string.Join(",", filter.Types);
            var warehouses = filter.Warehouses.Length==0 ? ""
                : " AND d.AmbarKodu IN (SELECT value FROM " + SqlXmlList.Rows("@warehouses") + ")";
            // Net is the signed sum of line nets, for example 100 at GirisCikisKodu 1 plus 30 at
            // -1 gives 70; with no matching lines SUM yields NULL.
            var net = $"(SELECT SUM(d.Net*d.GirisCikisKodu) FROM #FC_BelgeDetaylari d JOIN #FC_Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.BelgeId=h.BelgeId AND d.SirketKodu=h.SirketKodu AND d.Turu IN ({types}) AND ISNULL(m.RaporlardaGizle,0)=0" + warehouses + ")";
            // Column order follows the definition list, with only Net replaced by the subquery.
            var headerColumns = definitions.Single(x=>x.Item1=="Belgeler").Item2.Split(',')
                .Select(x=>x=="Net" ? net + " AS Net" : "h.[" + x + "]");
            // The match is exact and ordinal; if Prepare's text differs, nothing is replaced and
            // the stored Net stays.
            prefix = prefix.Replace("[Belgeler] AS (SELECT * FROM #FC_Belgeler)",
                "[Belgeler] AS (SELECT " + string.Join(',', headerColumns) + " FROM #FC_Belgeler h)", StringComparison.Ordinal);
        }
        var queries = analysis ? AnalysisQueries() : new PurchaseConsoleSql(filter).Queries();
        var result = new Dictionary<string, List<Dictionary<string, object?>>>();
        // Every query gets the full prefix and the same parameters, so each one can use any
        // snapshot table.
        foreach (var (id, sql) in queries)
            result[id] = await SqlRowReader.Read(connection, transaction, prefix + sql,
                settings.CommandTimeoutSeconds, ct, parameters);
        // Committed only after all queries succeed; an exception disposes the transaction without
        // committing.
        await transaction.CommitAsync(ct);
        return result;
    }
    private static Dictionary<string, string> AnalysisQueries() => new()
    {
        ["Sales"] = "SELECT COUNT(*) Adet,COALESCE(SUM(Net),0) Net FROM Belgeler WHERE Turu IN(6,7,8,9) AND Tarih>=@today AND Tarih<@tomorrow",
        ["Purchases"] = "SELECT COUNT(*) Adet,COALESCE(SUM(Net),0) Net FROM Belgeler WHERE Turu IN(1,2,3,4) AND Tarih>=@today AND Tarih<@tomorrow",
        ["NewCustomers"] = "SELECT TOP 10 Kodu,Adi FROM Cariler WHERE EklemeZamani>=@today AND EklemeZamani<@tomorrow ORDER BY EklemeZamani DESC",
        ["TopSales"] = "SELECT TOP 10 m.Kodu,m.Adi,SUM(ISNULL(d.Miktar,0)) Miktar,SUM(ISNULL(d.Net,0)) Tutar,COUNT(*) IslemSayisi FROM BelgeDetaylari d JOIN Belgeler b ON b.BelgeId=d.BelgeId JOIN Malzemeler m ON m.MalzemeId=d.MalzemeId WHERE d.Turu IN(7,8) AND b.Tarih>=@from AND b.Tarih<@until GROUP BY m.MalzemeId,m.Kodu,m.Adi ORDER BY SUM(ISNULL(d.Miktar,0)) DESC",
        ["NewMaterials"] = "SELECT TOP 10 Kodu,Adi FROM Malzemeler WHERE EklemeZamani>=@today AND EklemeZamani<@tomorrow ORDER BY EklemeZamani DESC"
    };
    /// <summary>
    /// FinancialAllowed, Ai and ActiveWarehouse hold the values worked out in Capabilities.
    /// </summary>
    internal sealed record UserCapabilities(bool FinancialAllowed, bool Ai, string ActiveWarehouse);
}
