/*
 * Builds accounting transfer reports from SQL Server under the caller's access rules.
 * AccountingTransferQuery wraps a report SELECT in CTEs that replace each listed table with a
 * row-filtered copy, then streams the result into a DataTable with a row cap.
 * AccountingTransferStore.Report checks the filter's IDs against the company. It then either loads
 * a typed snapshot through that query for AccountingInventoryProjection, or hands the query's Fill
 * method to AccountingTransferProjection. Both paths share one connection, optional transaction
 * and timeout, and Wire turns the finished table into a JSON-ready shape.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class AccountingTransferQuery
{
    /// <summary>
    /// Tables that Fill replaces with filtered CTEs. A table name absent from this list gets no
    /// CTE, so it is read without the access predicate.
    /// </summary>
    private static readonly string[] Tables =
    {
        "MuhasebeHesapPlani","MuhasebeFisDetaylari","MuhasebeFisleri",
        "Malzemeler","BelgeDetaylari","Belgeler","Cariler","CariHareketleri",
        "Plasiyer","ProjeKodlari","MasrafMerkezleri",
        "CariGruplari","CariAltGruplari",
        "MalzemeKategorileri","MalzemeAltKategoriler","MalzemeGruplari",
        "Fiyatlar","MalzemeBarkodlari","SiparisDetaylari",
        "DovizKurlari"
    };
    private SqlConnection connection;
    private SqlTransaction? transaction;
    private AccountingVoucherContext context;
    private int timeout;
    private CancellationToken ct;
    private readonly SqlFinancialReportScope scope;
    /// <summary>
    /// Holds one predicate per table, matched case-insensitively, for the life of this instance.
    /// Repeated Fill calls on the same object therefore build each predicate only once.
    /// </summary>
    private readonly Dictionary<string, string> predicates = new(StringComparer.OrdinalIgnoreCase);

    public AccountingTransferQuery(SqlConnection connection, SqlTransaction? transaction, AccountingVoucherContext context, int timeout, CancellationToken ct)
    {
        this.connection = connection; this.transaction = transaction; this.context = context; this.timeout = timeout; this.ct = ct;
        scope = new(connection, transaction, context.Access, timeout);
    }

    internal async Task<string> Predicate(string table)
    {
        if (predicates.TryGetValue(table, out var cached)) return cached;
        var fields = await scope.Columns(table, ct);
        var sql = await scope.Where(table, "h", ct, table == "MalzemeBarkodlari");
        // Restricted users see voucher headers and lines only for the departments in the
        // @departments JSON array; a null department is compared as an empty string.
        if (!context.Access.Unrestricted && table is "MuhasebeFisleri" or "MuhasebeFisDetaylari") sql += " AND ISNULL(h.BolumKodu,N'') IN(SELECT value FROM OPENJSON(@departments))";
        // Detail, price, barcode and order rows are kept only when their material also passes the
        // Malzemeler predicate.
        if (table is "BelgeDetaylari" or "Fiyatlar" or "MalzemeBarkodlari" or "SiparisDetaylari")
            sql += " AND EXISTS(SELECT 1 FROM dbo.Malzemeler authorizedMaterial WHERE authorizedMaterial.MalzemeId=h.MalzemeId AND " + await scope.Where("Malzemeler", "authorizedMaterial", ct) + ")";
        // Applied only to tables that actually have a GizliBelge column; a null flag counts as not
        // hidden.
        if (fields.Contains("GizliBelge") && !context.CanHidden) sql += " AND ISNULL(h.GizliBelge,0)=0";
        // For restricted users, document lines with no customer (null or 0) stay visible; the rest
        // need a customer that passes the Cariler predicate.
        if (table == "BelgeDetaylari" && !context.Access.Unrestricted)
            sql += " AND (ISNULL(h.CariHesapId,0)=0 OR EXISTS(SELECT 1 FROM dbo.Cariler authorizedCustomer WHERE authorizedCustomer.CariId=h.CariHesapId AND " + await scope.Where("Cariler", "authorizedCustomer", ct) + "))";
        // Voucher lines also inherit their header's rules: the header's own predicate, plus the
        // department and hidden checks when they apply.
        if (table == "MuhasebeFisDetaylari") sql += " AND EXISTS(SELECT 1 FROM dbo.MuhasebeFisleri authorizedHeader WHERE authorizedHeader.Id=h.FisId AND authorizedHeader.SirketKodu=h.SirketKodu AND " + await scope.Where("MuhasebeFisleri", "authorizedHeader", ct) + (context.Access.Unrestricted ? "" : " AND ISNULL(authorizedHeader.BolumKodu,N'') IN(SELECT value FROM OPENJSON(@departments))") + (context.CanHidden ? "" : " AND ISNULL(authorizedHeader.GizliBelge,0)=0") + ")";
        return predicates[table] = sql;
    }

    internal async Task Fill(DataTable target, string sql)
    {
        // String literals are blanked only for table detection, so a table name inside quotes does
        // not add a CTE; the SQL actually run keeps its literals.
        var query = Regex.Replace(sql, "'(?:''|[^'])*'", "''");
        // CTE içindeki her tablo için Predicate bir SELECT* +'e indirgenmiş yerel kaynak üretir.
        var used = Tables.Where(t => System.Text.RegularExpressions.Regex.IsMatch(query, @"(?:\bFROM\b|\bJOIN\b|,)\s*" + t + @"\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray();
        var ctes = new List<string>();
        foreach (var table in used)
        {
            // Each CTE takes the table's own name, so an unqualified FROM or JOIN in the caller's
            // SQL reads the filtered rows instead of the base table.
            ctes.Add("[" + table + "] AS (SELECT h.* FROM dbo.[" + table + "] h WHERE " + await Predicate(table) + ")");
        }
        // Table hints are removed because the names in the query now resolve to CTEs rather than
        // base tables.
        sql = Regex.Replace(sql, @"\s+WITH\s*\(NOLOCK\)", "", RegexOptions.IgnoreCase);
        using var command = new SqlCommand((ctes.Count == 0 ? "" : "WITH " + string.Join(',', ctes) + " ") + sql, connection, transaction) { CommandTimeout = timeout };
        // All four parameters are bound on every call, whichever of them the predicates and caller
        // SQL use.
        command.Parameters.AddWithValue("@company", context.Company);
        command.Parameters.AddWithValue("@codes", JsonSerializer.Serialize(context.Access.Codes));
        command.Parameters.AddWithValue("@departments", JsonSerializer.Serialize(context.Access.Departments));
        command.Parameters.AddWithValue("@types", JsonSerializer.Serialize(context.Access.HiddenTypes));
        using var reader = await command.ExecuteReaderAsync(ct);
        // Columns come from the reader's schema. A target that already holds a column of the same
        // name would make Columns.Add throw, so callers pass an empty table.
        for (var i = 0; i < reader.FieldCount; i++) target.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
        while (await reader.ReadAsync(ct))
        {
            // The check runs before each add, so reading row 250,001 throws a 409. Rows already
            // added stay in target, but no partial report is returned.
            if (target.Rows.Count >= 250_000) throw new BrivoVel.Application.CardRuleException("Rapor kaynak sınırını aşıyor. Filtreyi daraltın; kısmi toplam üretilmedi.", 409);
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            target.Rows.Add(row);
        }
    }
}

internal sealed class AccountingTransferStore
{
    private SqlConnection connection;
    private SqlTransaction? transaction;
    private AccountingVoucherContext context;
    private int timeout;

    public AccountingTransferStore(SqlConnection connection, SqlTransaction? transaction, AccountingVoucherContext context, int timeout)
    { this.connection = connection; this.transaction = transaction; this.context = context; this.timeout = timeout; }

    /// <summary>
    /// Loads, for each table the mode needs, every row into the Snapshot list property of the same
    /// name. It uses reflection over the list's element type, so property names must match column
    /// names.
    /// </summary>
    internal async Task<AccountingInventoryProjection.Snapshot> Snapshot(AccountingTransferFilter f, CancellationToken ct)
    {
        var result = new AccountingInventoryProjection.Snapshot();
        var query = new AccountingTransferQuery(connection, transaction, context, timeout, ct);
        // An unknown mode throws here, before any query runs.
        var tables = f.Mode switch
        {
            "official-inventory" => new[] { "Malzemeler","BelgeDetaylari","SiparisDetaylari","MalzemeKategorileri","MalzemeAltKategoriler","MalzemeBarkodlari","Fiyatlar" },
            "customer-control" => new[] { "Cariler","CariHareketleri","Plasiyer","Dovizturleri","MuhasebeHesapPlani","MuhasebeFisDetaylari" },
            "period-trial" => new[] { "MuhasebeHesapPlani","MuhasebeFisDetaylari","ProjeKodlari","MasrafMerkezleri" },
            "currency-trial" => new[] { "MuhasebeHesapPlani","MuhasebeFisDetaylari","Dovizturleri","DovizKurlari" },
            _ => throw new ArgumentException("Anlık görüntü rapor modu geçersiz.")
        };
        foreach (var name in tables)
        {
            // Each name must be a Snapshot property whose generic list implements IList; its first
            // type argument gives the row type.
            var property = typeof(AccountingInventoryProjection.Snapshot).GetProperty(name)!;
            var elementType = property.PropertyType.GetGenericArguments()[0];
            var properties = elementType.GetProperties();
            var table = new DataTable();
            var filter = "1=1";
            if (name is "BelgeDetaylari" or "SiparisDetaylari" or "CariHareketleri" or "MuhasebeFisDetaylari")
            {
                // The upper bound is the day after To minus a mode-specific offset. For
                // currency-trial that is the To day at 23:59:59.000; the other modes subtract the
                // milliseconds shown instead.
                var end = f.Mode == "period-trial" ? f.To.Date.AddDays(1).AddMilliseconds(-941) : f.Mode == "currency-trial" ? f.To.Date.AddDays(1).AddSeconds(-1) : f.To.Date.AddDays(1).AddMilliseconds(-901);
                filter = $"h.Tarih<=CONVERT(datetime,'{end:yyyy-MM-ddTHH:mm:ss.fff}',126)";
                // official-inventory reads everything up to the end date; the other modes also
                // require Tarih on or after From.
                if (f.Mode != "official-inventory") filter += $" AND h.Tarih>=CONVERT(datetime,'{f.From:yyyy-MM-dd}',126)";
            }
            // Selects exactly the element type's properties, so the Fill CTEs filter this SELECT
            // like any other.
            await query.Fill(table, $"SELECT {string.Join(',', properties.Select(p => "h.[" + p.Name + "]"))} FROM {name} h WHERE {filter}");
            var rows = (System.Collections.IList)property.GetValue(result)!;
            foreach (DataRow row in table.Rows)
            {
                ct.ThrowIfCancellationRequested();
                var item = Activator.CreateInstance(elementType)!;
                foreach (var prop in properties)
                {
                    // Null columns leave the property at its default value.
                    if (row[prop.Name] is DBNull) continue;
                    // Nullable properties convert to their underlying type, using invariant
                    // culture.
                    prop.SetValue(item, Convert.ChangeType(row[prop.Name], Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType, CultureInfo.InvariantCulture));
                }
                rows.Add(item);
            }
        }
        return result;
    }
    internal async Task<DataTable> Report(AccountingTransferFilter f, CancellationToken ct)
    {
        AccountingTransferRules.Validate(f);
        // Hidden mode 2 lists hidden records, which needs hidden-document permission.
        if (f.Hidden == 2 && !context.CanHidden) throw new ErpAccessDeniedException();
        if (f.Mode is "current-trial" or "currency-trial") if (f.ProjectId>0) await Selected("ProjeKodlari",[f.ProjectId]);
        if (f.Mode=="period-trial-2") await Selected("ProjeKodlari",f.Projects??[]);
        if (f.Mode is "period-trial" or "period-trial-2") await Selected("MasrafMerkezleri",f.CostCenters??[]);
        // Each distinct warehouse code must exist for the company; a missing code is treated as
        // access denied.
        if(f.Mode=="official-inventory"&&f.Warehouses is{Length:>0} scopedWarehouses)
        {
            // En.14: tüm istekte belirlenmiş bir ambar kodu bu girişim sırasında artık var olmalıdır.
            var selected=scopedWarehouses.Distinct().ToArray();
            var rows=await SqlRowReader.Read(connection,transaction,"SELECT AmbarKodu FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company AND AmbarKodu IN(SELECT value FROM OPENJSON(@codes))",timeout,ct,("@company",context.Company),("@codes",JsonSerializer.Serialize(selected)));
            // Duplicates were removed first, so a request naming the same code twice is checked
            // once.
            if(rows.Count!=selected.Length) throw new ErpAccessDeniedException();
        }

        // These four modes project from an in-memory snapshot; any other mode runs SQL through
        // AccountingTransferProjection.
        if (f.Mode is "official-inventory" or "customer-control" or "period-trial" or "currency-trial")
        {
            var snapshot = await Snapshot(f, ct);
            var projection = new AccountingInventoryProjection(snapshot, context.Company, f, context.TriState, f.Warehouses ?? [], f.Categories ?? [], f.CostMethod, f.MaterialStatus, null, null, ct);
            ct.ThrowIfCancellationRequested();
            if (f.Mode == "official-inventory") return projection.OfficialInventory();
            if (f.Mode == "customer-control")
            {
                var table = projection.CustomerControl();
                // A row is marked unmatched when its accounting code is blank or whitespace.
                table.Columns.Add("Eşleştirme Durumu");
                foreach (DataRow row in table.Rows) row["Eşleştirme Durumu"] = string.IsNullOrWhiteSpace(Convert.ToString(row["Muhasebe Kodu"])) ? "Muhasebe hesabı bulunamadı" : "Eşleşti";
                return table;
            }
            if (f.Mode == "period-trial") return projection.PeriodTrial();
            // The target currency must exist among the loaded currency types.
            if (!snapshot.Dovizturleri.Any(c => c.DovizTuru == f.Currency)) throw new ArgumentException("Hedef döviz türü bulunamadı.");
            var accounts = snapshot.MuhasebeHesapPlani.ToDictionary(a => a.Id);
            var details = new DataTable();
            foreach (var (name, type) in new (string, Type)[] { ("KoduDet", typeof(string)), ("Tarih", typeof(DateTime)), ("BorcHam", typeof(decimal)), ("AlacakHam", typeof(decimal)), ("DovizTutariHam", typeof(decimal)) }) details.Columns.Add(name, type);
            // ExcludeClosing drops lines whose Turu is 1, 2, 3 or 90, since the pattern groups as
            // below 1, or above 3 and not 90. A line of type 5 stays. Lines whose account is not
            // in the chart are skipped by the lookup.
            foreach (var d in snapshot.MuhasebeFisDetaylari.Where(d => d.Durumu == 0 && (!f.ExcludeClosing || d.Turu is < 1 or > 3 and not 90) && (f.ProjectId == 0 || d.ProjeKoduId == f.ProjectId) && Hidden(d.GizliBelge, f.Hidden)))
                if (accounts.TryGetValue(d.HesapId ?? 0, out var account)) details.Rows.Add(account.Kod, d.Tarih, d.Borc ?? 0m, d.Alacak ?? 0m, Math.Round(d.DovizTutari ?? 0m, 6, MidpointRounding.AwayFromZero));
            // Level is shifted by three before it is passed on: level 5 becomes 2, and level 3 or
            // lower becomes 0. Excluded codes are split one per line, and empty lines are dropped.
            return AccountingTransferTotals.Append(projection.CurrencyTrial(details, f.Currency, f.Level > 3 ? f.Level - 3 : 0, f.HideInactive, f.CodeFrom, f.CodeTo, f.Excluded.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)), f.Mode);
        }
        var query = new AccountingTransferQuery(connection, transaction, context, timeout, ct);
        // Passes Fill as the data source, so the projection's SQL also gets the filtered CTEs.
        var table2 = await new AccountingTransferProjection(f, context.Company, context.TriState, query.Fill).Run(f.Mode);
        return AccountingTransferTotals.Append(table2, f.Mode);

        // Checks that every distinct ID belongs to the company, and does nothing for an empty
        // list. For example, ids 4, 4 and 9 pass only if both 4 and 9 are found.
        async Task Selected(string tableName, IEnumerable<int> ids)
        {
            var selectedIds = ids.Distinct().ToArray();
            if (selectedIds.Length == 0) return;
            var found = await SqlRowReader.Read(connection, transaction, "SELECT Id FROM dbo.[" + tableName + "] WHERE SirketKodu=@company AND Id IN(SELECT CONVERT(int,value) FROM OPENJSON(@ids))", timeout, ct, ("@company", context.Company), ("@ids", JsonSerializer.Serialize(selectedIds)));
            if (found.Count != selectedIds.Length) throw new ErpAccessDeniedException();
        }
    }
    /// <summary>
    /// Mode 0 keeps every line and mode 1 keeps non-hidden ones (null counts as not hidden). Any
    /// other mode keeps hidden lines, plus null ones when TriState is on.
    /// </summary>
    private bool Hidden(bool? value, int kind) => kind switch { 0 => true, 1 => !(value ?? false), _ => (value ?? false) || (context.TriState && value is null) };

    /// <summary>
    /// Each column gets a numeric flag for decimal or double and a formatter type. Decimals become
    /// invariant-culture strings, dates become second-precision ISO text, and nulls become null. A
    /// one-based rowId is appended to each row.
    /// </summary>
    internal static object Wire(DataTable table) => new
    {
        columns = table.Columns.Cast<DataColumn>().Select(c => new { name = c.ColumnName, numeric = c.DataType == typeof(decimal) || c.DataType == typeof(double), formatterType = c.DataType == typeof(DateTime) ? "date" : c.DataType == typeof(bool) ? "boolean" : "text" }),
        rows = table.Rows.Cast<DataRow>().Select((r, i) => table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] is DBNull ? null : r[c] is decimal v ? v.ToString(CultureInfo.InvariantCulture) : r[c] is DateTime d ? d.ToString("yyyy-MM-ddTHH:mm:ss") : r[c]).Append(new KeyValuePair<string, object?>("rowId", i + 1)).ToDictionary(p => p.Key, p => p.Value))
    };
}
