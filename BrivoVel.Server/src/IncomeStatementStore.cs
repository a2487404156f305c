/*
 * Loads income statement data for the current company. Options returns the warehouses, the
 * material category codes visible to the caller and the current year, for filling filter choices.
 * Read opens a connection and a serializable transaction, calls ReadSnapshot and commits, so every
 * table is read from one consistent state. ReadSnapshot fills an IncomeSnapshot table by table
 * through a local helper. The helper maps columns onto row-type properties by name and applies
 * company and access limits.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.IncomeStatement;
using System.Reflection;

namespace BrivoVel.Server;

sealed class IncomeStatementStore(FormMenu menu, ErpDatabaseSettings settings)
{
    FormMenu formMenu = menu;
    ErpDatabaseSettings databaseSettings = settings;

    internal async Task<object> Options(CustomerAccess access, CancellationToken ct)
    {
        await using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var warehouses = await SqlRowReader.Read(c, null, "SELECT AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", databaseSettings.CommandTimeoutSeconds, ct, ("@company", formMenu.SirketNo));
        await using var q = new SqlCommand { Connection = c, CommandTimeout = databaseSettings.CommandTimeoutSeconds };
        q.Parameters.AddWithValue("@company", formMenu.SirketNo);
        // MaterialService.Scope receives q and the alias "m", and its returned condition is
        // appended to the WHERE clause. A null category code is returned as an empty string.
        q.CommandText = "SELECT DISTINCT COALESCE(m.Kategorikodu,N'') code,(SELECT TOP(1) k.Adi FROM dbo.MalzemeKategorileri k WHERE k.SirketKodu=@company AND k.Kategorikodu=m.Kategorikodu) name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " + MaterialService.Scope(q, access, "m") + " ORDER BY code";
        var categories = new List<object>();
        await using var reader = await q.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct)) categories.Add(new { code = reader.GetString(0), name = reader.IsDBNull(1) ? "" : reader.GetString(1) });
        return new { warehouses, categories, years = DateTime.Today.Year };
    }

    internal async Task<IncomeSnapshot> Read(IncomeStatementFilter filter, CustomerAccess access, CancellationToken ct)
    {
        await using var c = formMenu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps rows from changing between the several table reads in
        // ReadSnapshot.
        await using var tx = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var snapshot = await ReadSnapshot(filter, access, c, tx, ct);
        await tx.CommitAsync(ct);
        return snapshot;
    }

    internal async Task<IncomeSnapshot> ReadSnapshot(IncomeStatementFilter filter, CustomerAccess access, SqlConnection c, SqlTransaction? tx, CancellationToken ct)
    {
        // Selects exactly the public properties of T as columns, so each property name must match
        // a column in the table.
        async Task<IQueryable<T>> Query<T>(string table, bool movements = false) where T : new()
        {
            var props = typeof(T).GetProperties();
            var schema = (await SqlRowReader.Read(c, tx, "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(@table)", databaseSettings.CommandTimeoutSeconds, ct, ("@table", "dbo." + table))).Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // A missing SirketKodu column or a missing property column fails the whole request
            // with status 409 instead of returning a partial report.
            if (!schema.Contains("SirketKodu") || props.Any(p => !schema.Contains(p.Name))) throw new CardRuleException($"Gelir tablosu için {table} şeması eksik. Kısmi rapor oluşturulmadı.", 409, null);
            await using var q = new SqlCommand { Connection = c, Transaction = tx, CommandTimeout = databaseSettings.CommandTimeoutSeconds };
            // For Year 2024, @end is 2 January 2025, so movement rows dated before that are read,
            // with no lower date bound.
            q.Parameters.AddWithValue("@company", formMenu.SirketNo); q.Parameters.AddWithValue("@end", new DateTime(filter.Year + 1, 1, 2));
            var conditions = new List<string> { "s.SirketKodu=@company" };
            if (!access.Unrestricted)
                foreach (var (column, values, prefix) in new[] { ("YetkiKodu", access.Codes, "code"), ("BolumKodu", access.Departments, "dept") })
                {
                    // Tables without the restricting column are not limited by it.
                    if (!schema.Contains(column)) continue;
                    var names = values.Select((v, i) => { var p = "@" + prefix + i; q.Parameters.AddWithValue(p, v); return p; }).ToArray();
                    // A row passes when the column is null, empty or one of the caller's values.
                    // With Codes ["A","B"] this adds @code0 and @code1. With no values, only null
                    // or empty rows pass.
                    conditions.Add($"(s.[{column}] IS NULL OR s.[{column}]=N''" + (names.Length == 0 ? "" : $" OR s.[{column}] IN({string.Join(',', names)})") + ")");
                }
            if (movements) conditions.Add("s.Tarih<@end");
            q.CommandText = $"SELECT {string.Join(',', props.Select(p => $"s.[{p.Name}]"))} FROM dbo.[{table}] s WHERE {string.Join(" AND ", conditions)}";
            var rows = new List<T>();
            await using var reader = await q.ExecuteReaderAsync(ct);
            // Null columns leave the property at its default. Other values are converted to the
            // property type, or to its underlying type when the property is nullable.
            while (await reader.ReadAsync(ct)) { ct.ThrowIfCancellationRequested(); var item = new T(); for (var i = 0; i < props.Length; i++) if (!reader.IsDBNull(i)) props[i].SetValue(item, Convert.ChangeType(reader.GetValue(i), Nullable.GetUnderlyingType(props[i].PropertyType) ?? props[i].PropertyType)); rows.Add(item); }
            return rows.AsQueryable();
        }
        var snapshot = new IncomeSnapshot
        { Company = formMenu.SirketNo, Malzemeler = await Query<Malzemeler>("Malzemeler"), BelgeDetaylari = await Query<BelgeDetaylari>("BelgeDetaylari", true) };
        var materialIds = snapshot.Malzemeler.Select(m => m.MalzemeId).ToHashSet();
        // Document lines without a material, or whose material was excluded by scope, are dropped.
        snapshot.BelgeDetaylari = snapshot.BelgeDetaylari.Where(r => r.MalzemeId.HasValue && materialIds.Contains(r.MalzemeId.Value));

        snapshot.MasrafMerkezleri = await Query<MasrafMerkezleri>("MasrafMerkezleri"); snapshot.ProjeKodlari = await Query<ProjeKodlari>("ProjeKodlari");
        // Receipt movements are read only when the source is Receipt and receipts are included.
        // Otherwise the set is empty.
        snapshot.DekontHareketleri = filter.Connection == FinancialBillSource.Receipt && filter.IncludeReceipts ? await Query<DekontHareketleri>("DekontHareketleri", true) : Array.Empty<DekontHareketleri>().AsQueryable();
        // Ledger voucher lines are read only when the source is Transfer.
        snapshot.MuhasebeHesapPlani = await Query<MuhasebeHesapPlani>("MuhasebeHesapPlani"); snapshot.MuhasebeFisDetaylari = filter.Connection == FinancialBillSource.Transfer ? await Query<MuhasebeFisDetaylari>("MuhasebeFisDetaylari", true) : Array.Empty<MuhasebeFisDetaylari>().AsQueryable();
        return snapshot;
    }
}
