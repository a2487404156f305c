/*
 * Builds and runs one batched SQL query that returns a page of dbo.Cariler rows for the current
 * company, with debit, credit and balance figures summed from dbo.CariHareketleri. ReadAsync loads
 * menu and access data through formMenu, then reads the dbo column catalog once and uses it to
 * check required columns and to swap absent optional columns for empty text or NULL. Filters are
 * collected as SQL fragments with bound parameters on a single SqlCommand, joined with AND, and
 * used to fill the temporary tables #cards and #grid. The batch returns grid totals, per-currency
 * balances and then the page rows, and they are read in that order.
 */
using System.Data;
using System.Text;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed class SqlCustomerReader(FormMenu formMenu, ErpDatabaseSettings settings) : ICustomerReader
{
    public async Task<CustomerPage> ReadAsync(CustomerListRequest request, CancellationToken ct)
    {
        await formMenu.YukleAsync(ct);
        var access = await formMenu.CariYetkileriniYukleAsync(ct);
        using var conn = formMenu.SirketBaglantisiOlustur();
        await conn.OpenAsync(ct);
        // Lists every column of every dbo table. The resulting map drives the required-column
        // checks and CustomerExtraSql.Expression, so a column missing from a company's database
        // yields an empty value instead of a SQL error.
        using var schema = new SqlCommand("SELECT OBJECT_NAME(c.object_id),c.name FROM sys.columns c INNER JOIN sys.tables t ON t.object_id=c.object_id WHERE SCHEMA_NAME(t.schema_id)=N'dbo'", conn) { CommandTimeout = settings.CommandTimeoutSeconds };
        var schemaTables = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
        // Names are compared case-insensitively, so a lookup of "cariler" finds "Cariler".
        using (var r = await schema.ExecuteReaderAsync(ct)) while (await r.ReadAsync(ct)) { var table = r.GetString(0); if (!schemaTables.TryGetValue(table, out var tableColumns)) schemaTables[table] = tableColumns = new(StringComparer.OrdinalIgnoreCase); tableColumns.Add(r.GetString(1)); }
        // If the Cariler table itself is absent this gives an empty set, so the check below throws
        // instead of the later query failing.
        var columns = schemaTables.GetValueOrDefault("Cariler") ?? [];
        foreach (var required in new[] { "CariId", "SirketKodu", "Kodu", "Adi", "Turu", "Aktif" })
            if (!columns.Contains(required))
                throw new InvalidOperationException("Şirketin cari şeması beklenen yapıda değil.");
        var filters = new List<string> { "SirketKodu=@company" };
        using var command = new SqlCommand { Connection = conn, CommandTimeout = settings.CommandTimeoutSeconds };
        MapName(command, "@company", formMenu.SirketNo);
        // A restricted user needs the YetkiKodu and BolumKodu columns. Without them access is
        // denied rather than left unfiltered.
        if (!access.Unrestricted)
        {
            foreach (var required in new[] { "YetkiKodu", "BolumKodu" })
                if (!columns.Contains(required)) throw new ErpAccessDeniedException();
            filters.Add(InList("YetkiKodu", access.Codes, "grant"));
            filters.Add(InList("BolumKodu", access.Departments, "dept"));
            // Each hidden type gets its own smallint parameter. For example, two hidden types add
            // @hidden0 and @hidden1 and two Turu<> conditions.
            for (var i = 0; i < access.HiddenTypes.Count; i++)
            {
                var name = $"@hidden{i}";
                command.Parameters.Add(name, SqlDbType.SmallInt).Value = access.HiddenTypes[i];
                filters.Add($"Turu<>{name}");
            }
        }
        if (columns.Contains("PotansiyelMusteri")) filters.Add("(PotansiyelMusteri IS NULL OR PotansiyelMusteri=0)");
        // BeforeCode and AfterCode are strict bounds on Kodu, so the boundary code itself is
        // excluded.
        if (!string.IsNullOrEmpty(request.BeforeCode)) { MapName(command, "@beforeCode", request.BeforeCode); filters.Add("Kodu<@beforeCode"); }
        if (!string.IsNullOrEmpty(request.AfterCode)) { MapName(command, "@afterCode", request.AfterCode); filters.Add("Kodu>@afterCode"); }
        // A row matches when any of these columns contains the search text. Columns the schema
        // lacks become N'', which never contains a non-blank search. Unlike EqualsText, the search
        // text is not trimmed.
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            MapName(command, "@search", request.Search);
            var searchable = new[] { "Kodu", "Adi", "KullanimAdi", "SektorAdi", "Il", "Ilce", "Adi2", "TckNo", "VergiNo", "VergiDaire", "CepTel", "Email", "Adres" }
                .Select(Search);
            filters.Add("(" + string.Join(" OR ", searchable) + ")");
        }
        EqualsText(request.Code, "@code", "Kodu");
        EqualsText(request.Name, "@name", "Adi");
        EqualsText(request.City, "@city", Column("Il"));
        // Any other Status value adds no Aktif condition.
        if (request.Status == "active") filters.Add("Aktif=1");
        else if (request.Status == "passive") filters.Add("Aktif=0");
        else if (request.Status == "allactive") filters.Add("(Aktif IS NULL OR Aktif=1)");
        filters.Add(CustomerListSqlFilters.TypeCondition(command, request.Type));
        if (!string.IsNullOrEmpty(request.Usage)) { MapName(command, "@usage", request.Usage); filters.Add(Column("KullanimAdi") + "=@usage"); }
        if (!string.IsNullOrEmpty(request.Sector)) { MapName(command, "@sector", request.Sector); filters.Add(Column("SektorAdi") + "=@sector"); }
        var where = string.Join(" AND ", filters);
        // These conditions are applied to #grid rather than Cariler, so they can refer to computed
        // columns such as balance.
        var gridWhere = GridSqlFilters.Build(request.Filters, command, null);
        // Page is 1-based: page 3 with size 50 gives @skip 100 and @take 50.
        command.Parameters.Add("@skip", SqlDbType.Int).Value = (request.Page - 1) * request.PageSize;
        command.Parameters.Add("@take", SqlDbType.Int).Value = request.PageSize;
        // Keys become result aliases that the row mapping reads back with Text; values are Cariler
        // columns passed through Column.
        var textColumns = new Dictionary<string, string> { ["usage"] = "KullanimAdi", ["sector"] = "SektorAdi", ["city"] = "Il", ["district"] = "Ilce", ["alias"] = "Adi2", ["taxId"] = "TckNo", ["taxNumber"] = "VergiNo", ["taxOffice"] = "VergiDaire", ["phone"] = "CepTel", ["email"] = "Email", ["address"] = "Adres" };
        var fiili = command.Parameters.Add("@fiili", SqlDbType.Bit);
        fiili.Value = await formMenu.FiiliGercekBelgeYapisiAsync(ct);
        // Extra columns whose SourceField is in CustomerExtraSql.Movement come from the movement
        // aggregate. All others are computed from Cariler here.
        var extraColumns = CustomerExtraColumns.All.Where(c => !CustomerExtraSql.Movement.ContainsKey(c.SourceField)).ToArray();
        var extraList = string.Join(',', extraColumns.Select(c => CustomerExtraSql.Expression(c, schemaTables) + " AS [" + c.Field + "]"));
        // Fields whose expression falls back to a NULL cast are returned with the page.
        var nullMovement = extraColumns.Where(c => CustomerExtraSql.Expression(c, schemaTables).StartsWith("CAST(NULL", StringComparison.Ordinal)).Select(c => c.Field).ToArray();
        // Each movement field reads the m column named by the Movement map. COALESCE gives 0 to
        // customers with no movement rows.
        var movementList = string.Join(',', CustomerExtraColumns.All.Where(c => CustomerExtraSql.Movement.ContainsKey(c.SourceField)).Select(c => $"COALESCE(m.[{CustomerExtraSql.Movement[c.SourceField]}],0) AS [{c.Field}]"));
        // Joins the numbers of payment-blocked documents with ", ", or gives an empty string when
        // there are none. If either table is missing, the value is NULL.
        var blocked = schemaTables.ContainsKey("AlisFaturaUyusmazlik") && schemaTables.ContainsKey("Belgeler")
            ? "COALESCE((SELECT STRING_AGG(CONVERT(nvarchar(max),b.No),N', ') FROM dbo.AlisFaturaUyusmazlik u INNER JOIN dbo.Belgeler b ON b.BelgeId=u.BelgeId WHERE u.SirketKodu=@company AND u.OdemeBloklu=1 AND b.CariId=Cariler.CariId),N'')"
            : "CAST(NULL AS nvarchar(max))";
        // #cards holds the filtered cards, and #grid LEFT JOINs the per-customer movement sums so
        // cards without movements still appear with zeros. For example, debit 100 and credit 40
        // give balance 60. currencyBalance uses the fx sum when currencyId is above 1. fx adds
        // DovizTutar on debit lines and subtracts it on credit lines. Ties in the sort column are
        // broken by id so that pages stay stable.
        command.CommandText = $@"
 SELECT CariId AS id,Kodu AS code,Adi AS name,Turu AS type,Aktif AS active,
 CASE Turu WHEN 1 THEN N'Alıcı' WHEN 2 THEN N'Satıcı' WHEN 0 THEN N'Alıcı+Satıcı' WHEN 3 THEN N'E-Ticaret' WHEN 4 THEN N'Toptancı' WHEN 5 THEN N'Kefil' WHEN 6 THEN N'Müstahsil' WHEN 7 THEN N'Avukat' WHEN 8 THEN N'Diğer' WHEN 10 THEN N'Potansiyel Müşteri' WHEN 90 THEN N'Arşiv' ELSE N'' END AS typeName,
 {string.Join(',', textColumns.Select(f => Column(f.Value) + " AS [" + f.Key + "]"))},{extraList},{blocked} AS blocked,
 COALESCE(DovizTuru,0) AS currencyId,COALESCE((SELECT MAX(d.[MerkezBankasıKodu]) FROM dbo.Dovizturleri d WHERE d.DovizTuru=Cariler.DovizTuru),CONCAT(N'Döviz #',COALESCE(DovizTuru,0))) AS currencyCode INTO #cards FROM dbo.Cariler WHERE {where};
 SELECT c.*,{movementList},COALESCE(m.debit,0) AS debit,COALESCE(m.credit,0) AS credit,
 COALESCE(m.debit,0)-COALESCE(m.credit,0) AS balance,
 CASE WHEN c.currencyId>1 THEN COALESCE(m.fx,0) ELSE COALESCE(m.debit,0)-COALESCE(m.credit,0) END AS currencyBalance
 INTO #grid FROM #cards c LEFT JOIN (
 SELECT h.CariId,SUM(COALESCE(h.Borc,0)) debit,SUM(COALESCE(h.Alacak,0)) credit,
 SUM(CASE WHEN h.Borc>0 THEN COALESCE(h.DovizTutar,0) ELSE 0 END-CASE WHEN h.Alacak>0 THEN COALESCE(h.DovizTutar,0) ELSE 0 END) fx, SUM(CASE WHEN h.DovizTuru=2 THEN (CASE WHEN h.Alacak>0 THEN -1 ELSE 1 END)*COALESCE(h.DovizTutar,0) ELSE 0 END) usd,
 SUM(CASE WHEN h.DovizTuru=3 THEN (CASE WHEN h.Alacak>0 THEN -1 ELSE 1 END)*COALESCE(h.DovizTutar,0) ELSE 0 END) eur,
 SUM(CASE WHEN h.DovizTuru=5 THEN (CASE WHEN h.Alacak>0 THEN -1 ELSE 1 END)*COALESCE(h.DovizTutar,0) ELSE 0 END) gbp,
 SUM(CASE WHEN h.DovizTuru IS NULL OR h.DovizTuru<2 THEN COALESCE(h.Borc,0)-COALESCE(h.Alacak,0) ELSE 0 END) local,
 SUM(CASE WHEN h.GizliBelge=1 OR (@fiili=1 AND h.GizliBelge IS NULL) THEN COALESCE(h.Borc,0)-COALESCE(h.Alacak,0) ELSE 0 END) hidden,
 SUM(CASE WHEN h.GizliBelge=0 OR h.GizliBelge IS NULL THEN COALESCE(h.Borc,0)-COALESCE(h.Alacak,0) ELSE 0 END) normal
 FROM dbo.CariHareketleri h INNER JOIN #cards scope ON scope.id=h.CariId
 WHERE h.SirketKodu=@company GROUP BY h.CariId) m ON m.CariId=c.id;
 SELECT COUNT(*),COALESCE(SUM(balance),0),COALESCE(SUM(debit),0),COALESCE(SUM(credit),0) FROM #grid WHERE {gridWhere};
 SELECT currencyCode,SUM(currencyBalance) FROM #grid WHERE {gridWhere} GROUP BY currencyId,currencyCode;
 SELECT * FROM #grid WHERE {gridWhere} ORDER BY [{request.Sort?.Replace("]", "]]")}] {(request.Descending ? "DESC" : "ASC")},id OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY;";
        using var reader = await command.ExecuteReaderAsync(ct);
        // The first result set is an ungrouped aggregate and so always has exactly one row.
        await reader.ReadAsync(ct);
        var total = reader.GetInt32(0); var balance = reader.GetDecimal(1); var debit = reader.GetDecimal(2); var credit = reader.GetDecimal(3);
        // Moves to the per-currency balances, which cover every filtered row, not only the current
        // page.
        await reader.NextResultAsync(ct);
        var currencies = new List<CurrencyTotal>();
        while (await reader.ReadAsync(ct)) currencies.Add(new(reader.GetString(0), reader.GetDecimal(1)));
        // Moves to the page rows. These are already cut by OFFSET @skip and FETCH @take.
        await reader.NextResultAsync(ct);
        var rows = new List<CustomerRow>();
        while (await reader.ReadAsync(ct))
            rows.Add(new(Text(reader, "code"), Text(reader, "name"))
            {
                Id = Convert.ToInt32(reader["id"]), Type = Convert.ToInt16(reader["type"]), Active = reader["active"] is DBNull ? null : Convert.ToBoolean(reader["active"]), Usage = Text(reader, "usage"), Sector = Text(reader, "sector"), City = Text(reader, "city"), District = Text(reader, "district"), Alias = Text(reader, "alias"), TaxId = Text(reader, "taxId"), TaxNumber = Text(reader, "taxNumber"), TaxOffice = Text(reader, "taxOffice"), Phone = Text(reader, "phone"), Email = Text(reader, "email"), Address = Text(reader, "address"),
                Balance = Convert.ToDecimal(reader["balance"]), CurrencyBalance = Convert.ToDecimal(reader["currencyBalance"]), CurrencyCode = Text(reader, "currencyCode"), Blocked = Text(reader, "blocked"),
                Extra = CustomerExtraColumns.All.ToDictionary(c => c.Field, c => Extra(reader, c))
            });
        // The debit, credit and balance totals cover the whole filtered set, while rows holds only
        // the current page.
        return new(rows, request.Page, request.PageSize, total, false, new(debit, credit, balance, currencies), nullMovement);
        // Blank values add no filter. Otherwise the trimmed value must occur anywhere in the
        // expression, so "ist" matches a city containing it.
        void EqualsText(string? value, string key, string expression) { if (string.IsNullOrWhiteSpace(value)) return; MapName(command, key, value.Trim()); filters.Add($"CHARINDEX({key},{expression})>0"); }
        // An absent column becomes the literal N'' so that the query still compiles.
        string Column(string field) => columns.Contains(field) ? "COALESCE([" + field + "],N'')" : "N''";
        string Search(string field) => "CHARINDEX(@search," + Column(field) + ")>0";
        // Rows with a NULL or empty code stay visible, and with an empty list these are the only
        // rows allowed. ["A","B"] with prefix grant yields ([YetkiKodu] IS NULL OR [YetkiKodu]=N''
        // OR [YetkiKodu] IN (@grant0,@grant1)). Lists longer than 500 values are denied outright.
        string InList(string field, IReadOnlyList<string> values, string prefix)
        {
            if (values.Count > 500) throw new ErpAccessDeniedException();
            var items = values.Select((value, index) => { var name = $"@{prefix}{index}"; MapName(command, name, value); return name; }).ToArray();
            return $"([{field}] IS NULL OR [{field}]=N''" + (items.Length == 0 ? "" : " OR [" + field + "] IN (" + string.Join(',', items) + ")") + ")";
        }
    }
    /// <summary>
    /// Every text parameter is bound as nvarchar with size 200.
    /// </summary>
    static void MapName(SqlCommand command, string key, string value) => command.Parameters.Add(key, SqlDbType.NVarChar, 200).Value = value;
    /// <summary>
    /// Returns "" for NULL, so string properties on the row are never null.
    /// </summary>
    static string Text(SqlDataReader reader, string name) => reader[name] is DBNull ? "" : Convert.ToString(reader[name]) ?? "";
    /// <summary>
    /// Keeps the provider's value type, and gives null for NULL.
    /// </summary>
    static object? Extra(SqlDataReader reader, ScreenColumn column) => reader[column.Field] is DBNull ? null : reader[column.Field];
}
