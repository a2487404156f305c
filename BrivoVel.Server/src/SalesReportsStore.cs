/*
 * Builds the sales report screens from the company ERP database: option lists, search lookups,
 * five report modes (pending orders, serial profitability, activity profitability, invoice price
 * control and merch visits), and a single visit's detail. Options, Lookup and Visit each open
 * their own company connection, while Report opens one serializable transaction and dispatches by
 * mode to a private builder that shares it. Builders compose parameterized SQL on one reused
 * command, join in access-scope predicates from SqlAccessScope, and read rows into name-to-value
 * dictionaries. Most builders then pass those rows to rule classes and return anonymous objects
 * holding rows with an "id" key, often with a summary. The N, I, S and D helpers read typed values
 * from those dictionaries with fixed defaults.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ImageMagick;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.SalesReports;
using static BrivoVel.Application.SalesReports.SerialSalesRules;

namespace BrivoVel.Server;

internal sealed partial class SalesReportsStore(FormMenu menu, ErpDatabaseSettings settings, CustomerAccess access)
{
    private string Company => menu.SirketNo;

    /// <summary>
    /// Returns 0 for a missing key, a null value or DBNull; any other value is converted with the
    /// invariant culture, so a non-numeric string throws instead of defaulting.
    /// </summary>
    private static decimal N(IReadOnlyDictionary<string, object?> r, string k) => r.GetValueOrDefault(k) == null ||
        r[k] is DBNull ? 0 : Convert.ToDecimal(r[k], CultureInfo.InvariantCulture);

    /// <summary>
    /// The decimal-to-int cast truncates toward zero, so 2.9 becomes 2, and a missing value becomes
    /// 0.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object?> r, string k) => (int)N(r, k);

    /// <summary>
    /// A missing key or null value yields an empty string, never null, so callers can compare
    /// against "" directly.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object?> r, string k) =>
        Convert.ToString(r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Any value that is not already a DateTime, including a missing one, becomes
    /// DateTime.MinValue, so callers cannot tell an absent date from the minimum.
    /// </summary>
    private static DateTime D(IReadOnlyDictionary<string, object?> r, string k) =>
        r.GetValueOrDefault(k) is DateTime d ? d : DateTime.MinValue;

    /// <summary>
    /// Standalone query path taking named parameter tuples, with the configured timeout applied.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? tx, string sql,
        CancellationToken ct, params (string n, object? v)[] args)
        => SqlRowReader.Read(c, tx, sql, settings.CommandTimeoutSeconds, ct, args);

    /// <summary>
    /// Every builder reuses one command from here, so the parameters added by earlier queries and
    /// scope predicates stay available to later CommandText values on the same command.
    /// </summary>
    private SqlCommand Command(SqlConnection c, SqlTransaction? tx = null) =>
        new() { Connection = c, Transaction = tx, CommandTimeout = settings.CommandTimeoutSeconds };

    /// <summary>
    /// Runs the command's current text against all parameters gathered so far and materializes
    /// every row before returning, so the reader is closed before the next query reuses the
    /// command.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Read(SqlCommand q, CancellationToken ct)
    {
        List<Dictionary<string, object?>> result = [];
        await using var reader = await q.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            Dictionary<string, object?> d = [];
            for (var i = 0; i < reader.FieldCount; i++)
                d[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            result.Add(d);
        }

        return result;
    }

    /// <summary>
    /// Maps each row onto a new T by matching public property names exactly against column names,
    /// converting values to the property's type (unwrapping Nullable). Null or absent columns leave
    /// the property at its default. The Select is lazy, so each enumeration of the result builds
    /// fresh objects unless the caller materializes it first.
    /// </summary>
    private static IQueryable<T> Models<T>(IEnumerable<Dictionary<string, object?>> rows) where T : new()
    {
        var props = typeof(T).GetProperties();
        return rows.Select(r =>
        {
            var item = new T();
            foreach (var p in props)
            {
                var value = r.GetValueOrDefault(p.Name);
                if (value != null)
                    p.SetValue(item, Convert.ChangeType(value, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType, CultureInfo.InvariantCulture));
            }

            return item;
        }).AsQueryable();
    }

    /// <summary>
    /// The extra "id" is the 1-based row position and replaces any column already named "id".
    /// </summary>
    private static List<Dictionary<string, object?>> Rows(DataTable table) =>
        table.Rows.Cast<DataRow>().Select((r, i) =>
        {
            // DBNull cells become null, matching the row dictionaries produced by Read.
            var row = table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c]);
            row["id"] = i + 1;
            return row;
        }).ToList();

    /// <summary>
    /// The property list comes from KarlilikSeriSatir itself rather than from item's runtime type,
    /// and "id" is added as an extra key holding the given index.
    /// </summary>
    private static Dictionary<string, object?> Row(object item, int index) =>
        new(typeof(KarlilikSeriSatir).GetProperties()
            .Select(p => new KeyValuePair<string, object?>(p.Name, p.GetValue(item))))
        {
            { "id", index }
        };

    internal static MaterialCostMovement Cost(
        Dictionary<string, object?> r)
    {
        var id = I(r, "ID");
        var when = D(r, "Tarih");
        var order = I(r, "GirisCikisKodu");
        var type = I(r, "Turu");
        decimal? a = r.GetValueOrDefault("AnaMiktari") is { } mainQuantity
            ? Convert.ToDecimal(mainQuantity) : null;
        decimal? n = r.GetValueOrDefault("Net") is { } net
            ? Convert.ToDecimal(net) : null;
        decimal? amountText = r.GetValueOrDefault("YansiyanAntrepoMasraflariNet") is { } amountNet
            ? Convert.ToDecimal(amountNet) : null;
        decimal? amountPrice = r.GetValueOrDefault("YansiyanAntrepoMasraflariFiyat") is { } amount
            ? Convert.ToDecimal(amount) : null;
        decimal? expense = r.GetValueOrDefault("YansiyanGiderlerNet") is { } expenseNet
            ? Convert.ToDecimal(expenseNet) : null;
        decimal? perUnit = r.GetValueOrDefault("YansiyanGiderlerNetFiyat") is { } expensePrice
            ? Convert.ToDecimal(expensePrice) : null;
        decimal? agency = r.GetValueOrDefault("YansiyanDisTicaretMasraflari") is { } textAgency
            ? Convert.ToDecimal(textAgency) : null;
        decimal? agencyPrice = r.GetValueOrDefault("YansiyanDisTicaretMasraflariFiyat") is { } agencyUnit
            ? Convert.ToDecimal(agencyUnit) : null;
        decimal? revenue = r.GetValueOrDefault("YansiyanFiyatFarkiHizmetBedeliGelirleri") is { }
            counterpartyRevenue ? Convert.ToDecimal(counterpartyRevenue) : null;
        decimal? revenueUnit = r.GetValueOrDefault("YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat") is { }
            revenueUnitValue ? Convert.ToDecimal(revenueUnitValue) : null;
        return new(id, when, order, type, a, n, amountText, amountPrice, expense, perUnit, agency,
            agencyPrice, revenue, revenueUnit, S(r, "AmbarKodu"));
    }

    /// <summary>
    /// Activity profitability runs three reads on one command. The first loads every material card
    /// in access scope, and the second collects the ids that pass the filter ranges. The third
    /// loads document movements up to the cutoff. A code-to-name lookup for categories or groups is
    /// then read, and ActivityProfitRules receives all cards, all movements, that lookup and the
    /// filtered cards.
    /// </summary>
    private async Task<object> Activity(SqlConnection c, SqlTransaction tx, SalesReportFilter f,
        CancellationToken ct)
    {
        using var q = Command(c, tx);
        q.Parameters.AddWithValue("@company", Company);
        // Used as d.Tarih<@until, so for To on day D movements dated before the start of D+2 are
        // read, which covers the whole of D+1 as well.
        q.Parameters.AddWithValue("@until", f.To.Date.AddDays(2));
        q.CommandText = "SELECT m.MalzemeId,m.Turu,m.Kodu,m.Adi,m.Kategorikodu,m.AltKategorikodu," +
                        $"m.GrupKodu FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {SqlAccessScope.Material(q, access, "m")}";
        List<Dictionary<string, object?>> materialRows = await this.Read(q, ct);
        // Cards are built from every in-scope material regardless of the filter ranges, so the
        // rules can still see materials outside the selection; the selection is applied separately
        // through the id set below.
        ActivityMaterial[] cards = materialRows.Select(r => new ActivityMaterial(I(r, "MalzemeId"), I(r, "Turu"),
            S(r, "Kodu"), S(r, "Adi"), r["Kategorikodu"] as string, r["AltKategorikodu"] as string,
            r["GrupKodu"] as string)).ToArray();
        // The group range is always applied, while the code, category and subcategory ranges are
        // added only when both ends are given.
        List<string> predicates =
            ["m.Turu NOT IN(4,5,6)", "m.GrupKodu BETWEEN @groupFrom AND @groupTo"];
        q.Parameters.AddWithValue("@groupFrom", f.GroupFrom);
        q.Parameters.AddWithValue("@groupTo", f.GroupTo);
        foreach ((var col, var from, var to, var prefix) in new[]
        {
            ("Kodu", f.MaterialFrom, f.MaterialTo, "material"),
            ("Kategorikodu", f.CategoryFrom, f.CategoryTo, "category"),
            ("AltKategorikodu", f.SubcategoryFrom, f.SubcategoryTo, "sub")
        })
        {
            // A range with only one end filled is skipped entirely rather than treated as
            // open-ended.
            if (from == "" || to == "") continue;
            // The prefix gives each range its own parameter pair, for example @categoryFrom and
            // @categoryTo, so the three ranges never collide on the shared command.
            predicates.Add($"m.{col} BETWEEN @{prefix}From AND @{prefix}To");
            q.Parameters.AddWithValue($"@{prefix}From", from);
            q.Parameters.AddWithValue($"@{prefix}To", to);
        }

        // @company and the earlier scope parameters are still on the command, so this query reuses
        // them with only the new text.
        q.CommandText = "SELECT m.MalzemeId FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " +
                        $"{SqlAccessScope.Material(q, access, "m")} AND {string.Join(" AND ", predicates)}";
        HashSet<int> ids =
            (await this.Read(q, ct)).Select(r => I(r, "MalzemeId")).ToHashSet();
        // Movement query: lines with no customer (null or 0) are kept, and lines with a customer
        // are kept only when that customer row exists; material, department and customer scopes
        // all apply.
        q.CommandText = "SELECT d.ID,d.MalzemeId,d.Tarih,d.Turu,d.GirisCikisKodu,d.AnaMiktari,d.Net," +
                        "d.AmbarKodu,d.YansiyanAntrepoMasraflariNet,d.YansiyanAntrepoMasraflariFiyat," +
                        "d.YansiyanGiderlerNet,d.YansiyanGiderlerNetFiyat,d.YansiyanDisTicaretMasraflari," +
                        "d.YansiyanDisTicaretMasraflariFiyat,d.YansiyanFiyatFarkiHizmetBedeliGelirleri," +
                        "d.YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat " +
                        "FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu " +
                        "LEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId AND c.SirketKodu=d.SirketKodu " +
                        $"WHERE d.SirketKodu=@company AND d.Tarih<@until AND {SqlAccessScope.Material(q, access, "m")} " +
                        $"AND {SqlAccessScope.Department(q, access, "d")} AND {this.CustomerScope(q)} " +
                        "AND (ISNULL(d.CariHesapId,0)=0 OR c.CariId IS NOT NULL)";
        List<Dictionary<string, object?>> movementRows = await this.Read(q, ct);
        ActivityMovement[] lines = movementRows.Select(r =>
            new ActivityMovement(I(r, "MalzemeId"), Cost(r))).ToArray();
        // Group 0 selects category codes and any other value selects group codes; the bracketed
        // identifiers come only from these two fixed pairs.
        var codeColumn = f.Group == 0 ? "MalzemeKategorileri" : "MalzemeGruplari";
        var codeField = f.Group == 0 ? "Kategorikodu" : "GrupKodu";
        // Rows are grouped by code, with a null code becoming "" through S; when a code appears
        // more than once, only the first row's name is used for the lookup.
        Dictionary<string, Dictionary<string, object?>[]> groups =
            (await this.Read(c, tx,
                $@"SELECT [{codeField}] code,Adi FROM dbo.[{codeColumn}] WHERE SirketKodu=@company",ct,(
                    "@company", this.Company))).GroupBy(r => S(r, "code")).ToDictionary(g => g.Key, g => g.ToArray());
        var lookup = groups.ToDictionary(g => g.Key, g => S(g.Value[0], "Adi"));
        // The first card array is the full card set and the last is only those whose ids passed
        // the filter query.
        List<Dictionary<string, object?>> rows = ActivityProfitRules.Calculate(f, cards, lines, lookup,
            cards.Where(m => ids.Contains(m.Id)).ToArray());
        // Row ids are assigned after the rules run, so they follow the order the rules return,
        // starting at 1.
        for (var i = 0; i < rows.Count; i++) rows[i]["id"] = i + 1;
        return new { rows };
    }

    /// <summary>
    /// Loads the filter choices for a report mode on a connection without a transaction. Categories
    /// are filled only for serial and prices, warehouses only for activity, and salespeople only
    /// for pending and visits. Any other mode string returns three empty lists rather than failing.
    /// </summary>
    internal async Task<object> Options(string mode, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        if (mode == "visits")
        {
            var columns =
                await this.Read(c, null, "SELECT COL_LENGTH(N'dbo.MerchZiyaret',N'CariSevkAdresiKodu') length",
                    ct);
            // COL_LENGTH returns NULL when the column or the table is missing, and the query
            // always returns exactly one row, so Single is enough. The visits report is then
            // refused with status 409 before any other data is read.
            if (columns.Single()["length"] == null)
                throw new CardRuleException(
                    "Merch ziyaretleri için CariSevkAdresiKodu kolonu eksik. ERP şeması güncellenmelidir; eksik veriyle rapor oluşturulmadı.",
                    409, null);
        }

        await using var q = this.Command(c);
        q.Parameters.AddWithValue("@company", this.Company);
        // The scope predicate is built before knowing whether the category query will run, so its
        // parameters are added even for modes that skip it.
        var scope = SqlAccessScope.Material(q, access, "m");
        // A null category becomes the empty value, and a category with no matching category row
        // gets a fallback label; DISTINCT collapses materials that share a category.
        q.CommandText = "SELECT DISTINCT ISNULL(m.Kategorikodu,N'') value,ISNULL((SELECT TOP(1) k.Adi " +
                        "FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu)," +
                        $"N'Tanımsız') label FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND {scope} ORDER BY value";
        List<Dictionary<string, object?>> categories = mode is "serial" or "prices"
            ? await this.Read(q, ct)
            : [];
        List<Dictionary<string, object?>> warehouses = mode == "activity"
            ? await this.Read(c, null,
                "SELECT AmbarKodu value,Adi label FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu",
                ct, ("@company", this.Company))
            : [];
        List<Dictionary<string, object?>> sales = mode is "pending" or "visits"
            ? await this.Read(c, null,
                "SELECT PlasiyerId value,Kodu+N' · '+ISNULL(Adi,N'') label FROM dbo.Plasiyer WHERE SirketKodu=@company " + (mode == "visits" ? "AND (Aktif IS NULL OR Aktif=1) AND Merch=1 " : "") + "ORDER BY Kodu",
                ct, ("@company", this.Company))
            : [];
        return new
        {
            categories,
            warehouses,
            salespeople = sales
        };
    }

    /// <summary>
    /// All queries of a mode run in one serializable transaction on one connection, and it is
    /// committed only after the builder returns. If a builder or the mode switch throws, disposal
    /// ends the transaction without a commit, which rolls it back. An unknown mode therefore fails
    /// only after the transaction has started.
    /// </summary>
    internal async Task<object> Report(string mode, SalesReportFilter f, bool hidePrices, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var result = mode switch
        {
            "pending" => await this.Pending(c, tx, f, hidePrices, ct),
            "serial" => await this.Serial(c, tx, f, ct),
            "activity" => await this.Activity(c, tx, f, ct),
            "prices" => await this.Prices(c, tx, f, ct),
            "visits" => await this.Visits(c, tx, f, ct),
            _ => throw new ArgumentException("Rapor geçersiz.")
        };
        await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// The default alias "c" matches the LEFT JOIN of dbo.Cariler used in most report queries.
    /// </summary>
    private string CustomerScope(SqlCommand q, string customer = "c") => SqlAccessScope.Customer(q, access, customer);

    private static string Selected(SqlCommand q, string field, string?[]? values, string prefix, bool emptyAll = false)
    {
        if (values is not { Length: > 0 }) return emptyAll ? "1=1" : "1=0";
        IEnumerable<string> names = values.Distinct().Select((value, i) =>
        {
            var name = "@" + prefix + i;
            q.Parameters.AddWithValue(name, value);
            return name;
        });
        return field + " IN(" + string.Join(',', names) + ")";
    }

    /// <summary>
    /// Pending orders: reads open sales order lines that still have outstanding quantity, groups
    /// them with PendingSalesReportRules, and builds a summary from the ungrouped lines. Price
    /// columns can be withheld through the hide flag.
    /// </summary>
    private async Task<object> Pending(SqlConnection c, SqlTransaction tx, SalesReportFilter f, bool hide,
        CancellationToken ct)
    {
        await using var q = Command(c, tx);
        q.Parameters.AddWithValue("@company", Company);
        q.Parameters.AddWithValue("@from", f.From.Date);
        // The upper bound is 23:59:59 on the To day, paired with b.Tarih<=@until.
        q.Parameters.AddWithValue("@until", f.To.Date.AddHours(23).AddMinutes(59).AddSeconds(59));
        // A customer id of 0, an empty customer code or a salesperson of 0 disables that filter
        // inside the SQL itself.
        q.Parameters.AddWithValue("@customer", f.CustomerId);
        q.Parameters.AddWithValue("@customerCode", f.CustomerCode);
        q.Parameters.AddWithValue("@salesperson", f.SalespersonId);
        // Material scope is applied under both the m and b aliases, alongside the department and
        // customer scopes.
        var scope = $"{SqlAccessScope.Material(q, access, "m")} AND {SqlAccessScope.Material(q, access, "b")} " +
                    $"AND {SqlAccessScope.Department(q, access, "d")} AND {this.CustomerScope(q)}";
        // Per the CASE in the query, GerceklesmeDurumu 2 means partial, 1 means fully shipped, and
        // anything else means waiting. Status 0 keeps waiting or partial, 2 keeps waiting only, 3
        // partial only, 4 fully shipped, and any other value applies no status filter.
        var status = f.Status switch
        {
            0 => "ISNULL(b.GerceklesmeDurumu,0) IN(0,2)", 2 => "ISNULL(b.GerceklesmeDurumu,0)=0",
            3 => "b.GerceklesmeDurumu=2", 4 => "b.GerceklesmeDurumu=1", _ => "1=1"
        };
        // Net and GenelTutar are multiplied by the direction code and by -1, so lines coded -1
        // come out positive. BekleyenTutar prorates the amount by the unshipped share and uses 0
        // when Miktar is 0 to avoid dividing by zero. For example, GenelTutar 1000 with Miktar 10
        // and 4 shipped gives 1000 × 6/10 = 600.
        q.CommandText =
            "SELECT b.Tarih,b.No,CASE b.GerceklesmeDurumu WHEN 2 THEN N'Kısmi' WHEN 1 THEN N'Tamamı Sevk Edildi' ELSE N'Bekliyor' END GenelSiparisDurumu,\r\n" +
            "c.Kodu CariKodu,c.Adi CariAdi,CAST(b.Aciklama AS nvarchar(max)) Aciklama,(SELECT TOP(1) s.Adi FROM dbo.CariSube s WHERE s.CariSubeId=b.CariSubeId AND s.SirketKodu=@company) SevkAdresiAdi,\r\n" +
            "m.Kodu MalzemeKodu,m.Adi MalzemeAdi,ISNULL(d.Miktar,0) Miktar,ISNULL(d.Brm,N'') Birim,ISNULL(d.GerceklesenMiktar,0) SevkEdilen,\r\n" +
            "ISNULL(d.Miktar,0)-ISNULL(d.GerceklesenMiktar,0) Bekleyen,ISNULL(d.Net,0)*ISNULL(d.GirisCikisKodu,0)*-1 Net,ISNULL(d.GenelTutar,0)*ISNULL(d.GirisCikisKodu,0)*-1 GenelTutar,\r\n" +
            "CASE WHEN ISNULL(d.Miktar,0)=0 THEN 0 ELSE ISNULL(d.GenelTutar,0)*ISNULL(d.GirisCikisKodu,0)*-1*((ISNULL(d.Miktar,0)-ISNULL(d.GerceklesenMiktar,0))/d.Miktar) END BekleyenTutar\r\n" +
            "FROM dbo.SiparisDetaylari d JOIN dbo.Siparisler b ON b.SiparisId=d.SiparisId AND b.SirketKodu=d.SirketKodu\r\n" +
            "JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu\r\n" +
            "LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=d.SirketKodu\r\n" +
            "WHERE d.SirketKodu=@company AND d.Turu=2 AND b.Durumu=0 AND ISNULL(d.KalemSevkIptal,0)=0 AND ISNULL(d.AnaMiktari,0)>ISNULL(d.GerceklesenAnaMiktar,0)\r\n" +
            "AND ISNULL(m.RaporlardaGizle,0)=0 AND b.Tarih>=@from AND b.Tarih<=@until AND (@customer=0 OR b.CariId=@customer) " +
            "AND (@customerCode=N'' OR c.Kodu=@customerCode) AND (@salesperson=0 OR b.PlasiyerId=@salesperson)\r\n" +
            $"AND (ISNULL(b.CariId,0)=0 OR c.CariId IS NOT NULL) AND {scope} AND {status} ORDER BY c.Kodu,c.Adi,b.Tarih,b.No,m.Kodu";
        // Loaded into a DataTable because the grouping rules take one; the same raw table also
        // supplies the detail rows for the summary.
        var raw = new DataTable();
        await using (var reader = await q.ExecuteReaderAsync(ct)) raw.Load(reader);
        List<Dictionary<string, object?>> rows = Rows(BrivoVel.Application.PendingSalesReportRules.Group(raw));
        DataRow[] details = raw.Rows.Cast<DataRow>().ToArray();
        // Hiding removes the three money columns from every grouped row and nulls the summary
        // amount, while quantities are still returned.
        if (hide)
            foreach (Dictionary<string, object?> r in rows)
                foreach (var key in new[] { "Net", "GenelTutar", "BekleyenTutar" }) r.Remove(key);
        // Totals come from the ungrouped detail lines, so count is the number of order lines, not
        // the number of grouped rows.
        var total = details.Sum(r => Convert.ToDecimal(r["Bekleyen"]));
        decimal? value = hide ? null : details.Sum(r => Convert.ToDecimal(r["BekleyenTutar"]));
        return new { rows, summary = new { count = details.Length, quantity = total, amount = value } };
    }

    /// <summary>
    /// Unit cost from the latest incoming entry (direction 1, Turu 90, 26, 1 or 2) dated on or
    /// before the date. It returns 0 when there is no such entry or its main quantity is null or 0.
    /// Otherwise it is (Net + expenses + foreign trade costs − price difference revenue) /
    /// quantity. For example, 1000, 100, 50 and 30 over 10 gives 100 + 10 + 5 − 3 = 112. Among
    /// entries on the same date, the first in snapshot order wins because the sort is stable.
    /// </summary>
    internal static decimal SerialLastEntry(SerialSnapshot data, int id, DateTime date)
    {
        BelgeDetaylari? r = data.BelgeDetaylari
            .Where(r => r.MalzemeId == id && r.GirisCikisKodu == 1 &&
                        (r.Turu == 90 || r.Turu == 26 || r.Turu == 1 || r.Turu == 2) && r.Tarih <= date)
            .OrderByDescending(r => r.Tarih).FirstOrDefault();
        if (r == null) return 0;
        var q = r.AnaMiktari ?? 0;
        return q == 0 ? 0 :
            (r.Net ?? 0) / q + (r.YansiyanGiderlerNet ?? 0) / q + (r.YansiyanDisTicaretMasraflari ?? 0) / q -
            (r.YansiyanFiyatFarkiHizmetBedeliGelirleri ?? 0) / q;
    }

    /// <summary>
    /// Sales of the chosen categories with their serial, last-entry or 1/90 purchase cost. Movements
    /// are read through the end of To, because costs come from entries dated before the sale.
    /// </summary>
    private async Task<object> Serial(SqlConnection c, SqlTransaction tx, SalesReportFilter f, CancellationToken ct)
    {
        await using var q = Command(c, tx);
        q.Parameters.AddWithValue("@company", Company);
        // Paired with x.Tarih<@until, so documents before the start of the day after To are
        // loaded.
        q.Parameters.AddWithValue("@until", f.To.Date.AddDays(1));
        // Selects exactly T's property names from the table under alias x, so every property of T
        // must exist as a column. The result is materialized with ToArray so the reflection
        // mapping runs once and the snapshot lives in memory.
        async Task<IQueryable<T>> Load<T>(string table, string where) where T : new()
        {
            q.CommandText = $"SELECT {string.Join(',', typeof(T).GetProperties().Select(p => "x.[" + p.Name + "]"))} FROM dbo.[{table}] x WHERE {where}";
            return Models<T>(await this.Read(q, ct)).ToArray().AsQueryable();
        }
        // The five loads run one after another on the same command, so scope parameters from
        // earlier loads remain attached; currency types are read without a company filter and
        // personnel with only the company filter.
        using var data = new SerialSnapshot
        {
            BelgeDetaylari = await Load<BelgeDetaylari>("BelgeDetaylari", "x.SirketKodu=@company AND x.Tarih<@until AND " + SqlAccessScope.Department(q, access, "x")),
            Malzemeler = await Load<Malzemeler>("Malzemeler", "x.SirketKodu=@company AND " + SqlAccessScope.Material(q, access, "x")),
            Cariler = await Load<Cariler>("Cariler", "x.SirketKodu=@company AND " + this.CustomerScope(q, "x")),
            Personel = await Load<Personel>("Personel", "x.SirketKodu=@company"),
            Dovizturleri = await Load<Dovizturleri>("Dovizturleri", "1=1")
        };
        // The period runs from the start of From to the last tick of To. The last-entry callback
        // binds SerialLastEntry to this same snapshot, and Categories is expected to be non-null
        // here.
        var rows = new SerialSalesRules(data, Company, (id, date) => SerialLastEntry(data, id, date))
            .Calculate(f.From.Date, f.To.Date.AddDays(1).AddTicks(-1), f.Categories!, f.LastEntryFallback);
        return new
        {
            rows = rows.Select((r, i) => typeof(KarlilikSeriSatir).GetProperties().ToDictionary(p => p.Name, p => p.GetValue(r)).Append(new("id", i + 1)).ToDictionary())
        };
    }

    /// <summary>
    /// Search lookup for customers, materials, categories, subcategories or groups. It reads up to
    /// 101 matches and returns the first 100, so "more" shows whether matches went past 100, and
    /// count is at most 101.
    /// </summary>
    internal async Task<object> Lookup(string kind, string? search, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var q = this.Command(c);
        q.Parameters.AddWithValue("@company", Company);
        // Escapes LIKE wildcards by bracketing them and wraps the text in % so it matches as a
        // literal substring; "10%_A" becomes "%10[%][_]A%". The [ replacement runs first, so
        // brackets added by the later replacements are not escaped again.
        q.Parameters.AddWithValue("@search", $"%{search!.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]")}%");
        List<Dictionary<string, object?>> all;
        switch (kind)
        {
            case "customers" or "materials":
            {
                var customer = kind == "customers";
                var table = customer ? "Cariler" : "Malzemeler";
                var key = customer ? "CariId" : "MalzemeId";
                // Both branches alias the table as m, so the customer scope is built for m instead
                // of the usual c.
                var scope = customer ? this.CustomerScope(q, "m") : SqlAccessScope.Material(q, access, "m");
                // Customers return id, code and name; materials also return unit (empty when
                // null), category, subcategory and brand.
                q.CommandText = $"SELECT TOP(101) m.[{key}] id,m.Kodu code,m.Adi name" +
                                (customer ? "" : ",ISNULL(m.Brm1,N'') unit,m.Kategorikodu category,m.AltKategorikodu subcategory,m.Marka brand");
                // Ordering by code and then key keeps results in a fixed order even when codes
                // repeat.
                q.CommandText += $" FROM dbo.[{table}] m WHERE m.SirketKodu=@company AND {scope} AND (m.Kodu LIKE @search OR m.Adi LIKE @search) ORDER BY m.Kodu,m.[{key}]";
                break;
            }
            case "categories" or "subcategories" or "groups":
            {
                (var table, var key) = kind switch
                {
                    "categories" => ("MalzemeKategorileri", "Kategorikodu"),
                    "subcategories" => ("MalzemeAltKategoriler", "AltKategorikodu"),
                    "groups" => ("MalzemeGruplari", "GrupKodu"),
                    _ => throw new ArgumentException("Rehber türü geçersiz.")
                };
                // EXISTS keeps only codes used by at least one material the caller may see.
                q.CommandText =
                    $"SELECT TOP(101) k.[{key}] id,k.[{key}] code,k.Adi name FROM dbo.[{table}] k WHERE k.SirketKodu=@company AND (k.[{key}] LIKE @search OR k.Adi LIKE @search) AND EXISTS(SELECT 1 FROM dbo.Malzemeler m WHERE m.SirketKodu=k.SirketKodu AND m.[{key}]=k.[{key}] AND {SqlAccessScope.Material(q, access, "m")}) ORDER BY k.[{key}]";
                break;
            }
            default:
                throw new ArgumentException("Rehber türü geçersiz.");
        }

        all = await this.Read(q, ct);
        return new
        {
            rows = all.Take(100), count = all.Count, more = all.Count > 100
        };
    }

    /// <summary>
    /// Invoice price control compares each wholesale invoice and dispatch line against the ERP
    /// price quote and discount conditions for its customer, material, day and variant. Material
    /// rows, customer rows, quotes and conditions are cached so repeated keys cost one database
    /// read. Rows are then filtered by the warning and view options and summarized.
    /// </summary>
    private async Task<object> Prices(SqlConnection c, SqlTransaction tx, SalesReportFilter f, CancellationToken ct)
    {
        await using var q = Command(c, tx);
        q.Parameters.AddWithValue("@company", Company);
        q.Parameters.AddWithValue("@from", f.From.Date);
        q.Parameters.AddWithValue("@until", f.To.Date.AddHours(23).AddMinutes(59).AddSeconds(59));
        q.Parameters.AddWithValue("@customer", f.CustomerId);
        q.Parameters.AddWithValue("@customerCode", f.CustomerCode);
        var scope = $"{SqlAccessScope.Material(q, access, "m")} AND {SqlAccessScope.Material(q, access, "b")} " +
                    $"AND {SqlAccessScope.Department(q, access, "d")} AND {this.CustomerScope(q)}";
        // emptyAll is true, so choosing no categories means all categories.
        var category = Selected(q, "ISNULL(m.Kategorikodu,N'')", f.Categories, "cat", true);
        // Builds one half of the union: Turu 8 lines joined to Belgeler are labelled as invoices,
        // and Turu 18 lines joined to MalzemeFisleri as dispatch notes; both halves reuse the same
        // parameter names.
        var detail = (bool dispatch) =>
        {
            var table = dispatch ? "MalzemeFisleri" : "Belgeler";
            var key = dispatch ? "Id" : "BelgeId";
            var turu = dispatch ? 18 : 8;
            var label = dispatch ? "Toptan Satış İrsaliyesi" : "Toptan Satış Faturası";
            // The customer comes from the header, or from the line when the header has none. For
            // Net, a null or 0 direction code counts as -1 before the -1 flip, so Net 500 with
            // code -1 or 0 becomes 500.
            return $"SELECT b.[{key}] BelgeId,d.ID DetayId,d.Turu,N'{label}' BelgeTuru,b.Tarih,b.No FaturaNo,ISNULL(b.CariId,d.CariHesapId) CariId,c.Kodu CariKodu,c.Adi CariAdi,\r\n" +
                   "d.MalzemeId,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,ISNULL((SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu),N'Tanımsız') KategoriAdi,\r\n" +
                   "ISNULL(d.Miktar,0) Miktar,ISNULL(d.Brm,N'') Birim,ISNULL(d.BrmCarpani,1) BrmCarpani,ISNULL(d.BrmFiyati,0) BrmFiyati,ISNULL(d.DovizBirimFiyat,0) DovizBirimFiyat,\r\n" +
                   "ISNULL(d.Isk1,0) Isk1,ISNULL(d.Isk2,0) Isk2,ISNULL(d.Isk3,0) Isk3,ISNULL(d.Isk4,0) Isk4,ISNULL(d.Isk5,0) Isk5,ISNULL(d.Isk6,0) Isk6,\r\n" +
                   "ISNULL(d.Net,0)*(CASE WHEN ISNULL(d.GirisCikisKodu,0)=0 THEN -1 ELSE d.GirisCikisKodu END)*-1 Net,ISNULL(d.VaryantMalzemeTabloId,0) VaryantId\r\n" +
                   $"FROM dbo.BelgeDetaylari d JOIN dbo.[{table}] b ON b.[{key}]=d.BelgeId AND b.SirketKodu=d.SirketKodu\r\n" +
                   "JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu\r\n" +
                   "LEFT JOIN dbo.Cariler c ON c.CariId=ISNULL(b.CariId,d.CariHesapId) AND c.SirketKodu=d.SirketKodu\r\n" +
                   $"WHERE d.SirketKodu=@company AND d.Turu={turu} AND b.Durumu=0 AND ISNULL(m.RaporlardaGizle,0)=0 AND b.Tarih>=@from AND b.Tarih<=@until\r\n" +
                   $"AND (@customer=0 OR ISNULL(b.CariId,d.CariHesapId)=@customer) AND (ISNULL(b.CariId,d.CariHesapId) IS NULL OR ISNULL(b.CariId,d.CariHesapId)=0 OR c.CariId IS NOT NULL)\r\n" +
                   $"AND (@customerCode=N'' OR c.Kodu=@customerCode) AND {scope} AND {category}";
        };
        // UNION ALL keeps both halves in full, and the ORDER BY uses the output aliases shared by
        // the two halves.
        q.CommandText = detail(false) + " UNION ALL " + detail(true) +
                        " ORDER BY Tarih,FaturaNo,MalzemeKodu";
        List<Dictionary<string, object?>> raw = await this.Read(q, ct);
        // The company record comes from the separate system connection, outside the report
        // transaction.
        await using var read = menu.SistemBaglantisiOlustur();
        await read.OpenAsync(ct);
        var selectedCompany = (await this.Read(read, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct,
                                   ("@id", menu.AktifSirket.Id))).Single();
        // The price cache key includes the variant, while the condition cache key does not.
        var materialsCache = new Dictionary<int, Dictionary<string, object?>>();
        var customersCache = new Dictionary<int, Dictionary<string, object?>>();
        var pricesCache = new Dictionary<(int customer, int material, DateTime date, int variant), ErpPriceQuote>();
        var conditions = new Dictionary<(int customer, int material, DateTime date), KosulIskontolar>();
        // Both services share the company connection and the report transaction, so their reads
        // fall under the same isolation.
        var pricing = new ErpPricingService(c, Company, settings.CommandTimeoutSeconds, tx);
        var discount = new ErpOrderConditions(c, Company, settings.CommandTimeoutSeconds, tx);
        List<Dictionary<string, object?>> rows = [];
        // Memoized discount conditions, where customer 0 means the general conditions read with no
        // customer row. The customer row must already be in customersCache, which the loop ensures
        // before calling. The first six returned values fill KosulIskontolar in order.
        async Task<KosulIskontolar> Conditions(int customer, Dictionary<string, object?> material, DateTime date)
        {
            var key = (customer, I(material, "MalzemeId"), date);
            if (conditions.TryGetValue(key, out KosulIskontolar? cached)) return cached;
            decimal[] values = await discount.ReadForReport(date, material,
                customer > 0 ? customersCache[customer] : null, ct);
            KosulIskontolar result = new(values[0], values[1], values[2], values[3], values[4], values[5]);
            conditions[key] = result;
            return result;
        }

        foreach (Dictionary<string, object?> r in raw)
        {
            // Checked per row because one row can trigger several database round trips.
            ct.ThrowIfCancellationRequested();
            var materialId = I(r, "MalzemeId");
            var customer = I(r, "CariId");
            // Time of day is dropped so quotes and conditions are cached per day.
            var date = D(r, "Tarih").Date;
            var variant = I(r, "VaryantId");
            // Single throws unless exactly one material row matches.
            if (!materialsCache.ContainsKey(materialId))
            {
                materialsCache[materialId] = (await this.Read(c, tx,
                    "SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND MalzemeId=@id", ct,
                    ("@company", this.Company), ("@id", materialId))).Single();
            }

            // Customer rows are loaded only for ids above 0, since 0 means no customer.
            if (customer > 0 && !customersCache.ContainsKey(customer))
            {
                customersCache[customer] = (await this.Read(c, tx, "SELECT * FROM dbo.Cariler WHERE SirketKodu=@company AND CariId=@id", ct,
                    ("@company", this.Company), ("@id", customer))).Single();
            }

            (int customer, int material, DateTime date, int variant) priceKey = (customer, materialId, date, variant);
            if (!pricesCache.TryGetValue(priceKey, out ErpPriceQuote? price))
            {
                Dictionary<string, object?>? priceCustomer = customer > 0 ? customersCache[customer] : null;
                price = await pricing.InvoiceControlQuote(materialsCache[materialId], priceCustomer, selectedCompany,
                    date, variant, tx, ct);
                pricesCache[priceKey] = price;
            }

            // Customer-specific and general conditions are both needed to classify the condition
            // type; for customer 0 both calls resolve to the same cache entry.
            KosulIskontolar cond = await Conditions(customer, materialsCache[materialId], date);
            KosulIskontolar generalConditions = await Conditions(0, materialsCache[materialId], date);
            var kind = InvoicePriceControlRules.KosulTipiBelirle(cond, generalConditions, customer);
            // The foreign-currency unit price is preferred, falling back to the local unit price
            // when it is 0 or less; a multiplier of 0 or less counts as 1. A quote of 12.5 with
            // multiplier 12 expects 150.
            var applied = N(r, "DovizBirimFiyat");
            if (applied <= 0) applied = N(r, "BrmFiyati");
            decimal quantity = N(r, "BrmCarpani");
            if (quantity <= 0) quantity = 1;
            var expected = price.Price * quantity;
            // The six line discounts Isk1 to Isk6, compared with the expected discounts derived
            // from the customer's conditions.
            var applied1 = Enumerable.Range(1, 6).Select(i => N(r, "Isk" + i)).ToArray();
            var expected1 =
                InvoicePriceControlRules.FormBelgeYeniGibiBeklenenIskonto(cond);
            var warning = InvoicePriceControlRules.UyariOlustur(applied, expected, price.Source, applied1,
                expected1, kind, out var priceError, out var discountError);
            var error = priceError || discountError;
            // && binds tighter than ||, so each test can skip a row on its own. With WarningsOnly,
            // rows without any error are dropped; View 1 keeps only price errors and View 2 only
            // discount errors.
            if (f.WarningsOnly && !error || f.View == 1 && !priceError || f.View == 2 && !discountError)
                continue;
            // Copies the raw row and adds the computed fields; the id is the document detail ID,
            // not the row position.
            Dictionary<string, object?> row = new(r){
                ["id"] = I(r, "DetayId"),
                ["Durum"] = error ? "Uyarı" : "Uygun",
                ["Uyari"] = warning,
                ["UygulananFiyat"] = applied,
                ["BeklenenFiyat"] = expected,
                ["FiyatFarki"] = applied - expected,
                ["FiyatKaynagi"] = price.Source,
                ["KosulTipi"] = kind,
                ["UygulananIskonto"] = DiscountText(applied1),
                ["BeklenenIskonto"] = DiscountText(expected1),
                ["FiyatHata"] = priceError,
                ["IskontoHata"] = discountError,
                ["HataVar"] = error
            };
            // Raw pricing inputs are dropped once they are reflected in the price and discount
            // fields.
            foreach (var id in new[]
                     {
                         "BrmCarpani", "BrmFiyati", "DovizBirimFiyat", "VaryantId",
                         "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6"
                     }) row.Remove(id);
            rows.Add(row);
        }

        // Summary counts cover only the rows that survived filtering.
        return new
        {
            rows,
            summary = new
            {
                count = rows.Count,
                errors = rows.Count(r => r["HataVar"] is true),
                priceErrors = rows.Count(r => r["FiyatHata"] is true),
                discountErrors = rows.Count(r => r["IskontoHata"] is true)
            }
        };
    }

    /// <summary>
    /// Formats each discount with two decimals in Turkish culture, joined by " / ", so 10 and 2.5
    /// print as "10,00 / 2,50".
    /// </summary>
    private static string DiscountText(decimal[] values) =>
        string.Join(" / ", values.Select(v => v.ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))));

    /// <summary>
    /// A visit without a customer always passes; otherwise the customer must exist and be in scope.
    /// SQL AND binds tighter than OR, so the last two tests form a single alternative.
    /// </summary>
    private string VisitScope(SqlCommand q) =>
        "(ISNULL(z.CariId,0)=0 OR c.CariId IS NOT NULL AND " + this.CustomerScope(q) + ")";

    /// <summary>
    /// Merch visit report. Visits, their checklist ids, customer coordinates and branch coordinates
    /// are read under the same scope, then MerchVisitRules produces the rows and the summary is
    /// built from them.
    /// </summary>
    private async Task<object> Visits(SqlConnection c, SqlTransaction tx, SalesReportFilter f, CancellationToken ct)
    {
        await using var q = Command(c, tx);
        q.Parameters.AddWithValue("@company", Company);
        q.Parameters.AddWithValue("@from", f.From.Date);
        // An exclusive upper bound at the start of the day after To; @all=1 disables the date
        // range entirely.
        q.Parameters.AddWithValue("@until", f.To.Date.AddDays(1));
        q.Parameters.AddWithValue("@person", f.SalespersonId);
        q.Parameters.AddWithValue("@all", f.AllDates);
        // Photo columns are replaced by null or a one-byte marker, so only whether a photo exists
        // is transferred, not the image bytes.
        var columns = string.Join(',', typeof(MerchZiyaret).GetProperties().Select(p => p.Name is "FotoOncesi" or "FotoSonrasi"
            ? $"CASE WHEN z.[{p.Name}] IS NULL THEN NULL ELSE CONVERT(varbinary(max),0x01) END [{p.Name}]" : "z.[" + p.Name + "]"));
        var predicate = "z.SirketKodu=@company AND (@all=1 OR z.BaslangicTarihi>=@from AND z.BaslangicTarihi<@until) " +
                        "AND (@person=0 OR z.MerchPlasiyerId=@person) AND " + this.VisitScope(q);
        q.CommandText = $"SELECT {columns} FROM dbo.MerchZiyaret z LEFT JOIN dbo.Cariler c ON c.CariId=z.CariId AND c.SirketKodu=z.SirketKodu WHERE {predicate}";
        List<Dictionary<string, object?>> visits = await this.Read(q, ct);
        // Reuses the visit predicate, so only checklist items of visible visits are counted.
        q.CommandText = "SELECT k.MerchChecklistId,k.MerchZiyaretId FROM dbo.MerchChecklist k JOIN dbo.MerchZiyaret z ON z.MerchZiyaretId=k.MerchZiyaretId " +
                        $"LEFT JOIN dbo.Cariler c ON c.CariId=z.CariId AND c.SirketKodu=z.SirketKodu WHERE {predicate}";
        List<Dictionary<string, object?>> checks = await this.Read(q, ct);
        q.CommandText = "SELECT c.CariId,c.KonumLatitude,c.KonumLongitude,c.Latide,c.Longutude FROM dbo.Cariler c WHERE c.SirketKodu=@company AND " + this.CustomerScope(q);
        List<Dictionary<string, object?>> customers = await this.Read(q, ct);
        q.CommandText = "SELECT s.CariSubeId,s.CariId,s.Kodu,s.Adi,s.Latide,s.Longutude,s.KonumLatitude,s.KonumLongitude,s.SirketKodu " +
                        "FROM dbo.CariSube s JOIN dbo.Cariler c ON c.CariId=s.CariId AND c.SirketKodu=s.SirketKodu WHERE s.SirketKodu=@company AND " +
                        this.CustomerScope(q);
        List<Dictionary<string, object?>> branches = await this.Read(q, ct);
        // The Models results are lazy queryables over the read rows, handed to the rules together
        // with the filter values.
        List<MerchVisitRules.ZiyaretSatir> rows = MerchVisitRules.Calculate(new()
        {
            MerchZiyaret = Models<MerchZiyaret>(visits),
            MerchChecklist = Models<MerchChecklist>(checks),
            Cariler = Models<VisitCustomer>(customers),
            CariSube = Models<VisitBranch>(branches)
        }, Company, f.From.Date, f.To.Date.AddDays(1), f.AllDates, f.SalespersonId, f.VisitStatus, f.Deviation);
        Dictionary<string, object?>[] data = rows.Select(r => typeof(MerchVisitRules.ZiyaretSatir).GetProperties()
            .ToDictionary(p => p.Name, p => p.GetValue(r))).ToArray();
        foreach (Dictionary<string, object?> x in data)
        {
            // The visit id doubles as the row id, and the completion flag is derived from the
            // status text.
            x["id"] = x["MerchZiyaretId"];
            x["Tamamlandi"] = MerchVisitRules.Completed(S(x, "Durum"));
        }

        // Only visits with a measured distance count toward the average, which is null when none
        // have one.
        var deviations = rows.Where(r => r.MesafeSapmaMetre.HasValue).Select(r => r.MesafeSapmaMetre!.Value).ToArray();
        return new
        {
            rows = data,
            summary = new
            {
                count = rows.Count,
                completed = rows.Count(r => MerchVisitRules.Completed(r.Durum)),
                photos = rows.Count(r => r.FotoOncesiVar || r.FotoSonrasiVar),
                averageDeviation = deviations.Length == 0 ? (decimal?)null : deviations.Average(),
                checklist = rows.Sum(r => r.ChecklistAdet)
            }
        };
    }

    /// <summary>
    /// Detail for one visit: its photos, note and checklist, read in a serializable transaction. A
    /// visit that does not exist and one outside the caller's scope both raise
    /// ErpAccessDeniedException, so the two cases look the same to the caller. The checklist query
    /// repeats the visit predicate, so its items are returned only for a visible visit.
    /// </summary>
    internal async Task<object?> Visit(int id, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await using var q = this.Command(c, tx);
        q.Parameters.AddWithValue("@company", Company);
        q.Parameters.AddWithValue("@id", id);
        var predicate = "z.SirketKodu=@company AND z.MerchZiyaretId=@id AND " + this.VisitScope(q);
        q.CommandText = "SELECT z.FotoOncesi,z.FotoSonrasi,z.PlasiyerNotu FROM dbo.MerchZiyaret z LEFT JOIN dbo.Cariler c ON c.CariId=z.CariId AND c.SirketKodu=z.SirketKodu WHERE " + predicate;
        // SingleOrDefault also throws if more than one row matches.
        Dictionary<string, object?> visit = (await this.Read(q, ct)).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var columns = string.Join(',', typeof(MerchChecklist).GetProperties().Select(p => "k.[" + p.Name + "]"));
        q.CommandText = $"SELECT {columns} FROM dbo.MerchChecklist k JOIN dbo.MerchZiyaret z ON z.MerchZiyaretId=k.MerchZiyaretId LEFT JOIN dbo.Cariler c ON c.CariId=z.CariId AND c.SirketKodu=z.SirketKodu WHERE {predicate} ORDER BY k.MerchChecklistId";
        List<Dictionary<string, object?>> checklistRows = await this.Read(q, ct);
        // Null required flags become false, and each item's photo goes through the same conversion
        // as the visit photos.
        Dictionary<string, object?>[] checklist = Models<MerchChecklist>(checklistRows).AsEnumerable().Select(r => new Dictionary<string, object?>{
            ["id"] = r.MerchChecklistId, ["SablonAdi"] = r.SablonAdi, ["SoruMetni"] = r.SoruMetni,
            ["SoruDetay"] = r.SoruDetay, ["SoruTipiAdi"] = MerchVisitRules.SoruTipiAdi(r.SoruTipi), ["Cevap"] = MerchVisitRules.CevapYaz(r), ["Zorunlu"] = r.Zorunlu ?? false,
            ["FotoZorunlu"] = r.FotoZorunlu ?? false, ["Foto"] = Photo(r.FotoData), ["PlasiyerAciklama"] = r.PlasiyerAciklama, ["CariKodu"] = r.CariKodu, ["Tarih"] = r.Tarih
        }).ToArray();
        await tx.CommitAsync(ct);
        return new
        {
            photo = Photo(visit["FotoOncesi"] as byte[]),
            photoAfter = Photo(visit["FotoSonrasi"] as byte[]),
            supplierNote = S(visit, "PlasiyerNotu"),
            checklist
        };
    }

    /// <summary>
    /// Turns image bytes into a data URL, returning null for null data or data of three bytes or
    /// fewer. TGA images are re-encoded as JPEG before encoding. A CardRuleException during
    /// identification or conversion yields null, while any other exception propagates.
    /// </summary>
    private static string? Photo(byte[]? data)
    {
        if (data == null || data.Length <= 3) return null;
        try
        {
            (MagickFormat format, var type) = ErpRasterImage.Identify(data);
            if (format == MagickFormat.Tga)
            {
                using MagickImage image = ErpRasterImage.Open(data);
                data = image.ToByteArray(MagickFormat.Jpeg);
            }

            return $"data:{type};base64,{Convert.ToBase64String(data)}";
        }
        catch (CardRuleException)
        {
            return null;
        }
    }
}
