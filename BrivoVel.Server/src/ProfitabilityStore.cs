/*
 * Builds and runs a profitability report against SQL Server. Validate checks the filter, BuildSql
 * assembles a sales or cost query from SQL text held in a JSON manifest, and Read runs queries
 * into DataTables with a row cap. Report ties these together: cost modes (expenses, income,
 * returns) return the query result as it is, while sales modes also load inbound stock layers,
 * stock balances or card prices depending on Method. It passes these to ProfitabilityRules and
 * computes cost, profit and margin for each line. The connection, company code, timeout, access
 * scope and manifest are fixed per instance and shared by every query.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Globalization;
using System.Text.Json;
using static BrivoVel.Server.DynamicSalesStore;

namespace BrivoVel.Server;

/// <summary>
/// Each instance serves a single company and caller access scope; every query it runs is filtered
/// by that company code.
/// </summary>
internal sealed class ProfitabilityStore
{
    private readonly SqlConnection c;
    private readonly string company;
    private readonly int timeout;
    private readonly CustomerAccess access;
    private readonly string department;
    /// <summary>
    /// Supplies the SQL text (mainSql and one property per cost mode) and the "details" array that
    /// defines the output columns of Report.
    /// </summary>
    private readonly JsonElement manifest;
    /// <summary>
    /// Chooses which card price column the Method 5 fallback reads; null is treated as list 1
    /// inside that query.
    /// </summary>
    private readonly int? priceList;

    public ProfitabilityStore(SqlConnection c, string company, int timeout, CustomerAccess access, string department, JsonElement manifest, int? priceList = null)
    { this.c = c; this.company = company; this.timeout = timeout; this.access = access; this.department = department; this.manifest = manifest; this.priceList = priceList; }

    /// <summary>
    /// Rejects a filter before any SQL runs, so Report can assume all of these ranges hold.
    /// </summary>
    internal static void Validate(ProfitabilityFilter f)
    {
        // Year bounds keep both dates inside the SQL datetime range; Method must be 0 to 5, ids
        // may be 0 but not negative, and Mode must be one of the eight names listed.
        if (f.From.Year is < 1753 or > 9998 || f.To.Year is < 1753 or > 9998 || f.From.Date > f.To.Date || f.Method is < 0 or > 5 || f.MaterialId < 0 || f.CustomerId < 0 || f.DocumentId < 0 || !new[] { "detail", "customer", "material", "document", "category", "expenses", "income", "returns" }.Contains(f.Mode)) throw new ArgumentException("Rapor tarihi, bağlamı veya maliyet türü geçersiz.");
        if ((f.Warehouses?.Length ?? 0) < 1) throw new ArgumentException("Ambar kodu seçilmemiş!");
        // Each list may be null, but a non-null list may hold at most 1000 entries, each non-null
        // and at most 100 characters.
        if (new[] { f.Warehouses, f.Categories, f.Subcategories, f.Groups }.Any(v => v is not null && (v.Length > 1000 || v.Any(x => x is null || x.Length > 100)))) throw new ArgumentException("Filtre seçimleri geçersiz.");
        // Service fields must be non-null, but an empty string is allowed and later means the
        // matching filter is skipped.
        if (f.ServiceFrom is null || f.ServiceTo is null || f.ServiceGroup is null || f.ServiceFrom.Length > 100 || f.ServiceTo.Length > 100 || f.ServiceGroup.Length > 100) throw new ArgumentException("Hizmet filtresi geçersiz.");
    }

    internal static string BuildSql(JsonElement manifest, ProfitabilityFilter f, CustomerAccess access)
    {
        // Cost modes read their own manifest query; every other mode shares mainSql.
        var cost = f.Mode is "expenses" or "income" or "returns";
        var sql = manifest.GetProperty(cost ? f.Mode + "Sql" : "mainSql").GetString()!;
        // The match needs the exact two-space text in the manifest SQL; if it is absent, the
        // OriginalQuantity columns are not selected and Report later fails when it reads them.
        if (!cost) sql = sql.Replace("Select  [CARIKODU]", "Select BelgeDetaylari.Miktar OriginalQuantity,BelgeDetaylari.AnaMiktari OriginalBaseQuantity,[CARIKODU]");
        // The manifest SQL must end in a WHERE clause, since these conditions are appended with a
        // leading AND.
        sql += " AND BelgeDetaylari.SirketKodu=@company AND Belgeler.SirketKodu=@company AND Malzemeler.SirketKodu=@company AND Belgeler.Tarih>=@from AND Belgeler.Tarih<=@to AND " + DepartmentSql(access, SqlXmlList.Rows).Replace("{{header}}", "Belgeler");
        if (!cost)
        {
            // Detail types 8 and 7 are always included, and 6 only when purchase returns are
            // requested.
            sql += " AND BelgeDetaylari.Turu IN (8,7" + (f.IncludePurchaseReturns ? ",6" : "") + ") AND BelgeDetaylari.AmbarKodu IN (SELECT value FROM " + SqlXmlList.Rows("@warehouses") + ") AND (Malzemeler.RaporlardaGizle=0 OR Malzemeler.RaporlardaGizle IS NULL) AND (BelgeDetaylari.GirisCikisKodu<>0 OR BelgeDetaylari.Emanet=1) AND (BelgeDetaylari.EmanetSevkId=0 OR BelgeDetaylari.EmanetSevkId IS NULL) AND Belgeler.Durumu=0 AND Malzemeler.Turu IN (0,1,2,3,6,7,8,9,10,11)";
            // ISNULL maps a missing code to an empty string, so an empty entry in the list also
            // matches materials that have no code.
            foreach (var (vals, col, xml) in new[] { (f.Categories, "Kategorikodu", "categories"), (f.Subcategories, "AltKategorikodu", "subcategories"), (f.Groups, "GrupKodu", "groups") }) if (vals?.Length > 0) sql += $" AND ISNULL(Malzemeler.{col},'') IN (SELECT value FROM {SqlXmlList.Rows("@" + xml)})";
            // Zero means no filter for material, customer and document alike.
            if (f.MaterialId > 0) sql += " AND Malzemeler.MalzemeId=@material";
            if (f.CustomerId > 0) sql += " AND Belgeler.CariId=@customer";
            if (f.DocumentId > 0) sql += " AND Belgeler.BelgeId=@document";
        }
        else if (f.Mode != "returns") { if (f.ServiceGroup != "") sql += " AND Malzemeler.GrupKodu=@serviceGroup"; if (f.ServiceFrom != "" && f.ServiceTo != "") sql += " AND Malzemeler.Kodu BETWEEN @serviceFrom AND @serviceTo"; }
        // Cost results are ordered by date ascending; sales results put the newest document first,
        // with BelgeId breaking ties within a date.
        return sql + (cost ? " ORDER BY Belgeler.Tarih" : " ORDER BY Belgeler.Tarih DESC, Belgeler.BelgeId DESC");
    }

    /// <summary>
    /// Parameters that the SQL does not reference are still added, so Report can pass a single
    /// fixed set to every mode.
    /// </summary>
    internal async Task<DataTable> Read(string sql, CancellationToken ct, SqlTransaction? tx = null, params (string, object?)[] parameters)
    {
        using var q = new SqlCommand(sql, c, tx) { CommandTimeout = timeout };
        // An XML list parameter also prepends the SQL that turns it into rows, so each list is set
        // up before the query text that reads it.
        foreach (var (name, value) in parameters) if (value is SqlXmlList.Parameter xml) { q.Parameters.Add(name, SqlDbType.Xml).Value = xml.Xml; q.CommandText = SqlXmlList.Materialize(name) + q.CommandText; } else q.Parameters.AddWithValue(name, value ?? DBNull.Value);
        using var reader = await q.ExecuteReaderAsync(ct); var table = new DataTable();
        for (var i = 0; i < reader.FieldCount; i++) table.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
        // Up to 50,000 rows are accepted; reading a 50,001st row throws with status 409 and
        // nothing is returned.
        while (await reader.ReadAsync(ct)) { if (table.Rows.Count == 50000) throw new CardRuleException("Rapor verisi 50.000 satırı aşıyor. Filtreyi daraltın; kısmi sonuç üretilmedi.", 409); var row = new object[reader.FieldCount]; reader.GetValues(row); table.Rows.Add(row); }
        return table;
    }

    /// <summary>
    /// DBNull becomes null; decimals and doubles become invariant-culture strings (a double is
    /// converted to decimal first), and other values pass through unchanged.
    /// </summary>
    internal static List<Dictionary<string, object?>> Rows(DataTable table) => table.AsEnumerable().Select(r => table.Columns.Cast<DataColumn>().ToDictionary(col => col.ColumnName, col => r[col] is DBNull ? null : r[col] is decimal d ? d.ToString(CultureInfo.InvariantCulture) : r[col] is double db ? Convert.ToDecimal(db).ToString(CultureInfo.InvariantCulture) : r[col])).ToList();

    internal async Task<DataTable> Report(ProfitabilityFilter f, CancellationToken ct, SqlTransaction? tx = null)
    {
        Validate(f);
        var cardPrices = new Dictionary<(int Id, DateTime Date), decimal>();
        var cost = f.Mode is "expenses" or "income" or "returns";
        // With WholeYear, a cost report widens to January 1 through December 31 of the year of To,
        // and From is ignored.
        var dayFrom = cost && f.WholeYear ? new DateTime(f.To.Year, 1, 1) : f.From.Date;
        var dayTo = cost && f.WholeYear ? new DateTime(f.To.Year, 12, 31) : f.To.Date;
        // Ends the range at 23:59:59 so lines dated anywhere on the last day are included.
        var to = dayTo.AddHours(23).AddMinutes(59).AddSeconds(59);
        var main = await Read(BuildSql(manifest, f, access), ct, tx, ("@company", company), ("@from", dayFrom), ("@to", to), ("@departments", SqlXmlList.Serialize(access.Departments)), ("@warehouses", SqlXmlList.Serialize(f.Warehouses)), ("@categories", SqlXmlList.Serialize(f.Categories ?? Array.Empty<string>())), ("@subcategories", SqlXmlList.Serialize(f.Subcategories ?? Array.Empty<string>())), ("@groups", SqlXmlList.Serialize(f.Groups ?? Array.Empty<string>())), ("@material", f.MaterialId), ("@customer", f.CustomerId), ("@document", f.DocumentId), ("@serviceFrom", f.ServiceFrom), ("@serviceTo", f.ServiceTo), ("@serviceGroup", f.ServiceGroup));
        if (cost) return main;
        // Only materials that appear in the main result are loaded for layers and balances.
        var ids = SqlXmlList.Serialize(main.AsEnumerable().Select(r => Convert.ToInt32(r["MALZEMEID"])).Distinct());
        // Inbound lines (GirisCikisKodu=1) up to the end date serve as cost layers; Method 5
        // prices from cards instead and skips this query.
        var layers = f.Method == 5 ? new DataTable() : await Read("SELECT d.MalzemeId,d.ID,d.Tarih,d.Turu,d.AmbarKodu,d.BolumKodu,d.AnaMiktari,d.GirisCikisKodu,d.Net,d.YansiyanGiderlerNet,d.YansiyanDisTicaretMasraflari,d.YansiyanFiyatFarkiHizmetBedeliGelirleri,d.YansiyanAntrepoMasraflariFiyat,d.YansiyanAntrepoMasraflariNet,d.YansiyanGiderlerNetFiyat,d.YansiyanDisTicaretMasraflariFiyat,d.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat,m.Kodu StokKodu FROM BelgeDetaylari d JOIN Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.GirisCikisKodu=1 AND d.Tarih<=@to AND d.MalzemeId IN (SELECT value FROM " + SqlXmlList.Rows("@ids") + ")", ct, tx, ("@company", company), ("@to", to), ("@ids", ids));
        // Only Method 0 needs balances, summed per stock code and warehouse as base quantity times
        // the direction code.
        var balances = f.Method == 0 ? await Read("SELECT m.Kodu StokKodu,ISNULL(d.AmbarKodu,'') AmbarKodu,SUM(ISNULL(d.AnaMiktari,0)*ISNULL(d.GirisCikisKodu,0)) Bakiye FROM BelgeDetaylari d JOIN Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.Tarih<=@to AND d.MalzemeId IN(SELECT value FROM " + SqlXmlList.Rows("@ids") + ") GROUP BY m.Kodu,ISNULL(d.AmbarKodu,'')", ct, tx, ("@company", company), ("@to", to), ("@ids", ids)) : new DataTable();
        // Each distinct material and day is priced once and cached in cardPrices.
        if (f.Method == 5) foreach (var m in main.AsEnumerable())
            {
                var materialId = Convert.ToInt32(m["MALZEMEID"]);
                // The key is the end of that day plus 99 ms; the rules callback indexes the
                // dictionary directly, so a request for any key not built here throws.
                var dt = Convert.ToDateTime(m["TARIH"]).Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99);
                if (cardPrices.ContainsKey((materialId, dt))) continue;
                // Takes an active price row whose customer pattern columns match an empty
                // customer, with '*' treated as a wildcard.
                var p = await Read("SELECT TOP(1) Fiyat FROM Fiyatlar WHERE SirketKodu=@company AND Turu=1 AND DovizTuru=1 AND Aktif=1 AND (VaryantTablosuId=0 OR VaryantTablosuId IS NULL) AND BaslangicTarihi<=@date AND BitisTarihi>=@date AND MalzemeId=@id AND '' LIKE REPLACE(CariKodu,'*','%') AND '' LIKE REPLACE(CariGrupKodu,'*','%') AND '' LIKE REPLACE(CariAltGrupKodu,'*','%') AND '' LIKE REPLACE(CariOzelKod1,'*','%') AND '' LIKE REPLACE(CariOzelKod2,'*','%') AND '' LIKE REPLACE(CariOzelKod3,'*','%') AND '' LIKE REPLACE(CariOzelKod4,'*','%') AND '' LIKE REPLACE(CariOzelKod5,'*','%') ORDER BY CariKodu DESC,CariAltGrupKodu DESC,CariGrupKodu DESC", ct, tx, ("@company", company), ("@id", materialId), ("@date", dt));
                if (p.Rows.Count > 0) cardPrices[(materialId, dt)] = Convert.ToDecimal(p.Rows[0][0]);
                else { var list = await Read("SELECT CASE ISNULL(@list,1) WHEN 0 THEN CASE WHEN m.FiyatS1>0 THEN m.FiyatA1 WHEN m.FiyatS2>0 THEN m.FiyatA2 WHEN m.FiyatS3>0 THEN m.FiyatA3 WHEN m.FiyatS4>0 THEN m.FiyatA4 WHEN m.FiyatS5>0 THEN m.FiyatA5 ELSE 0 END WHEN 1 THEN m.FiyatA1 WHEN 2 THEN m.FiyatA2 WHEN 3 THEN m.FiyatA3 WHEN 4 THEN m.FiyatA4 WHEN 5 THEN m.FiyatA5 ELSE 0 END Fiyat FROM Malzemeler m WHERE m.MalzemeId=@id AND m.SirketKodu=@company", ct, tx, ("@list", priceList), ("@id", materialId), ("@company", company)); cardPrices[(materialId, dt)] = list.Rows.Count == 0 || list.Rows[0][0] is DBNull ? 0 : Convert.ToDecimal(list.Rows[0][0]); }
            }
        // A null department set means unrestricted access; otherwise names are compared
        // case-insensitively.
        var rules = new ProfitabilityRules(f.Method, f.Independent, f.ExcludeReturnCosts, department, access.Unrestricted ? null : access.Departments.ToHashSet(StringComparer.OrdinalIgnoreCase), f.Inflation, (id, date) => cardPrices[(id, date)]);
        // Rules must be loaded before Calculate is called for any line.
        rules.Load(balances, layers);
        var output = new DataTable();
        // Numeric fields become decimal columns, those with the date format become DateTime, and
        // all others become string.
        foreach (var property in manifest.GetProperty("details").EnumerateArray()) output.Columns.Add(property.GetProperty("field").GetString()!, property.GetProperty("numeric").GetBoolean() ? typeof(decimal) : property.GetProperty("format").GetString() == "date" ? typeof(DateTime) : typeof(string));
        output.Columns.Add("LineId", typeof(int)); output.Columns.Add("OriginalQuantity", typeof(decimal)); output.Columns.Add("OriginalBaseQuantity", typeof(decimal));
        // Values are added by position, so their order must match the manifest details followed by
        // the three extra columns. Margin is profit as a percent of cost: net 150 and cost 100
        // give profit 50 and margin 50/(100/100) = 50, while zero cost gives 0. A zero quantity is
        // shown as 1 and used as the divisor.
        foreach (DataRow r in main.Rows) { decimal N(string k) => r[k] is DBNull ? 0 : Convert.ToDecimal(r[k]); var qty = N("MIKTARANABRM"); var grossDoc = N("Net"); var date = Convert.ToDateTime(r["TARIH"]); var (lineCost, costInfo) = rules.Calculate(Convert.ToInt32(r["MALZEMEID"]), Convert.ToString(r["MALZEMEKODU"])!, Convert.ToString(r["AmbarKodu"])!, date, qty, grossDoc); var profit = grossDoc - lineCost; output.Rows.Add(r["CARIKODU"], r["CARIISMI"], r["SATICI"], date, r["FATURANO"], r["MALZEMEKODU"], r["MALZEMEACIKLAMASI"], qty == 0 ? 1 : qty, N("Brut"), grossDoc, N("IskTutar"), N("KdvTutar"), N("GenelTutar"), lineCost, profit, lineCost == 0 ? 0 : profit / (lineCost / 100), lineCost / (qty == 0 ? 1 : qty), grossDoc / (qty == 0 ? 1 : qty), costInfo, r["Kategori"], r["KategoriAdi"], r["AlKategori"], Convert.ToInt32(r["ID"]), N("OriginalQuantity"), N("OriginalBaseQuantity")); }
        return output;
    }
}
