/*
 * Serves the MRP screens for requests, plans and periodic needs: listing, lookups, saving, state
 * commands and turning plans into work orders. Most reads are filtered by company, and materials
 * and customers also by the caller's access scope; Ref and Raw reject rows outside that scope.
 * Writes run in serializable transactions that lock the touched rows and compare a SHA-256 row
 * hash (Version), handed out when listing, with the current row. Saves go through the
 * schema-checked Write, and each change is logged through Audit before commit. Work orders take
 * two steps: a preview returns product-tree rows with a dependency hash, and the create call must
 * send that hash back.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
namespace BrivoVel.Server;
internal sealed partial class MrpStore
{
    internal bool CanPrices => context.CanPrices;
    internal bool ColorRows => context.ColorRows;
    /// <summary>
    /// Reads a column as a decimal with invariant culture; a missing key or a null value becomes 0.
    /// </summary>
    private static decimal N(IReadOnlyDictionary<string, object> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// Integer counterpart of N, with the same fallback to 0 for a missing key or null.
    /// </summary>
    private static int I(IReadOnlyDictionary<string, object> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// String counterpart of N; a missing key or null gives an empty string, so comparisons never
    /// meet null.
    /// </summary>
    private static string S(IReadOnlyDictionary<string, object> r, string key) => Convert.ToString(r.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";
    /// <summary>
    /// Concurrency token: the row is serialized with ErpDecimalJson.Report and hashed with SHA-256
    /// into uppercase hex. Any change in a column value changes it. Listing returns it, and Save,
    /// Command, SavePeriodic and Work compare it with the current row to catch edits made in
    /// between.
    /// </summary>
    internal static string Version(object row) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(row, ErpDecimalJson.Report)));
    /// <summary>
    /// Maps a mode to its table; any other mode throws, so a caller-supplied mode never reaches SQL
    /// text unchecked.
    /// </summary>
    private static string Table(string mode) => mode switch { "requests" => "UretimPlanlamaTalepleri", "plans" => "UretimPlanlama", "periodic" => "MalzemeMrpDonemselPlanlama", _ => throw new ArgumentException("MRP kayıt modu geçersiz.") };
    /// <summary>
    /// Runs a parameterized query through SqlRowReader on the shared connection and optional
    /// transaction, using the store's timeout.
    /// </summary>
    private Task<List<Dictionary<string, object>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(connection, t, sql, timeout, ct, args);
    /// <summary>
    /// Reads every row of a table for the current company that also passes the caller's access
    /// scope, plus an optional extra condition with its parameters.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> Scoped(string table, string alias, string condition, CancellationToken ct, SqlTransaction? t = null, params (string, object?)[] args)
    {
        await using var command = new SqlCommand("", connection, t) { CommandTimeout = timeout };
        // MaterialService.Scope is given the command before its text is set, and the condition it
        // returns is joined with AND; the extra condition is appended only when it is non-empty.
        command.CommandText = $"SELECT {alias}.* FROM dbo.[{table}] {alias} WHERE {alias}.SirketKodu=@company AND {MaterialService.Scope(command, context.Access, alias)}{(condition.Length > 0 ? " AND " + condition : "")}";
        command.Parameters.AddWithValue("@company", context.Company);
        foreach (var (k, v) in args) command.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return await MaterialService.Read(command, ct);
    }
    /// <summary>
    /// Loads one row by key for the current company and enforces access. A missing row, or a
    /// material or customer outside the caller's authority codes and departments, raises
    /// ErpAccessDeniedException.
    /// </summary>
    private async Task<Dictionary<string, object>> Ref(string table, string key, int id, SqlTransaction? t, CancellationToken ct)
    {
        // Inside a transaction the row is read WITH(UPDLOCK,HOLDLOCK), so it stays locked until
        // commit and concurrent writers wait; outside one it is a plain read. SingleOrDefault
        // throws if the key matches more than one row.
        var row = (await Rows(t, $"SELECT * FROM dbo.[{table}] {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE [{key}]=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // Only material and customer cards get the YetkiKodu and BolumKodu check; other tables
        // pass on existence alone.
        if (table is "Malzemeler" or "Cariler" && !MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes, context.Access.Departments, S(row, "YetkiKodu"), S(row, "BolumKodu"))) throw new ErpAccessDeniedException();
        return row;
    }
    internal Task<List<Dictionary<string, object>>> Warehouses(CancellationToken ct) => Rows(null, "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@company ORDER BY AmbarKodu", ct, ("@company", context.Company));
    internal Task<List<Dictionary<string, object>>> Categories(CancellationToken ct) => Rows(null, "SELECT Kategorikodu code,Adi name FROM dbo.MalzemeKategorileri WHERE SirketKodu=@company ORDER BY Adi", ct, ("@company", context.Company));
    /// <summary>
    /// Picker search over materials or customers in scope, matching the text anywhere in code
    /// followed by name.
    /// </summary>
    internal async Task<object> Lookup(string kind, string search, CancellationToken ct)
    {
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        var table = kind switch { "materials" => "Malzemeler", "customers" => "Cariler", _ => throw new ArgumentException("MRP seçim türü geçersiz.") };
        await using var command = new SqlCommand("", connection) { CommandTimeout = timeout };
        var scope = MaterialService.Scope(command, context.Access, "m");
        // TOP(101) fetches one row past the page, so hasMore can be set without a count query. An
        // empty search matches every row in scope. Materials also return their unit columns.
        command.CommandText = $"SELECT TOP(101) m.[{(kind == "materials" ? "MalzemeId" : "CariId")}] id,m.Kodu code,m.Adi name{(kind == "materials" ? ",m.Brm1 Brm,m.Kategorikodu Kategori,m.AltKategorikodu AltKategori,m.Marka,m.Brm1,m.Brm2,m.Brm3,m.Brm4,m.Brm2Carpan,m.Brm3Carpan,m.Brm4Carpan" : "")} FROM dbo.[{table}] m WHERE m.SirketKodu=@company AND {scope} AND (@search='' OR CHARINDEX(@search,CONCAT(m.Kodu,' ',m.Adi))>0) ORDER BY m.Kodu";
        command.Parameters.AddWithValue("@company", context.Company); command.Parameters.AddWithValue("@search", search);
        var rows = await MaterialService.Read(command, ct);
        // InvoiceUnits.Read builds each material's selectable units from the Brm columns selected
        // above.
        if (kind == "materials") foreach (var row in rows) row["units"] = InvoiceUnits.Read(row);
        // Example: 101 rows read gives 100 returned with hasMore true; 100 or fewer gives hasMore
        // false.
        return new { rows = rows.Take(100), hasMore = rows.Count > 100 };
    }
    /// <summary>
    /// Reads a record of the mode's table, then re-checks its material and requesting customer
    /// through Ref. A record pointing to an out-of-scope card is therefore denied, and inside the
    /// transaction all three rows are locked.
    /// </summary>
    private async Task<Dictionary<string, object>> Raw(string mode, int id, SqlTransaction t, CancellationToken ct)
    {
        var row = await Ref(Table(mode), "Id", id, t, ct);
        if (I(row, "MalzemeId") > 0) await Ref("Malzemeler", "MalzemeId", I(row, "MalzemeId"), t, ct);
        if (I(row, "IsteyenCariId") > 0) await Ref("Cariler", "CariId", I(row, "IsteyenCariId"), t, ct);
        return row;
    }
    /// <summary>
    /// Listing entry point: requests and plans go to List, periodic goes to Periodic, and any other
    /// mode goes to Console.
    /// </summary>
    internal async Task<object> Read(string mode, MrpQuery query, CancellationToken ct)
    {
        MrpRules.Validate(query);
        // Each mode accepts its own status values plus an empty one; periodic has no status check
        // here.
        var invalid = mode is "requests" && query.Status is not ("" or "open" or "closed") || mode is "plans" && query.Status is not ("" or "0" or "1" or "2") || mode is "v1" && query.Status is not ("" or "stock" or "sales" or "critical15" or "critical30" or "zero-sales");
        if (invalid) throw new ArgumentException("MRP listeleme durumu geçersiz.");
        return mode is "requests" or "plans" ? await List(mode, query, ct) : mode is "periodic" ? await Periodic(query, ct) : await Console(mode, query, ct);
    }
    /// <summary>
    /// Builds the request or plan list by joining in memory. Materials, customers, warehouses,
    /// salespeople, projects and orders are loaded into dictionaries keyed by id, then each record
    /// gets display fields. ToDictionary throws if any of these sources repeats an id.
    /// </summary>
    private async Task<object> List(string mode, MrpQuery query, CancellationToken ct)
    {
        var materials = await Scoped("Malzemeler", "m", "", ct);
        var mids = materials.ToDictionary(r => I(r, "MalzemeId"));
        var customers = await Scoped("Cariler", "c", "", ct);
        var cids = customers.ToDictionary(r => I(r, "CariId"));
        var rows = await Rows(null, "SELECT * FROM dbo.[" + Table(mode) + "] WHERE SirketKodu=@company ORDER BY Id DESC", ct, ("@company", context.Company));
        var warehouses = (await Warehouses(ct)).ToDictionary(r => I(r, "id"));
        var salespeople = (await Rows(null, "SELECT PlasiyerId,Adi FROM dbo.Plasiyer WHERE SirketKodu=@company", ct, ("@company", context.Company))).ToDictionary(r => I(r, "PlasiyerId"));
        // Projects in a department the caller cannot see are dropped, so their names show as null;
        // projects without BolumKodu stay visible.
        var projects = (await Rows(null, "SELECT Id,Adi,BolumKodu FROM dbo.ProjeKodlari WHERE SirketKodu=@company", ct, ("@company", context.Company)))
            .Where(r => context.Access.Unrestricted || S(r, "BolumKodu") == "" || context.Access.Departments.Contains(S(r, "BolumKodu"))).ToDictionary(r => I(r, "Id"));
        var orders = (await Scoped("Siparisler", "s", "", ct)).ToDictionary(r => I(r, "SiparisId"));
        // Work orders are needed only for plans, to derive production state; requests use an empty
        // list.
        var works = mode == "plans" ? await Rows(null, "SELECT PlanlamaId,Durumu FROM dbo.UrunAgacIsemirleri WHERE SirketKodu=@company AND PlanlamaId IS NOT NULL", ct, ("@company", context.Company)) : [];
        var output = new List<Dictionary<string, object>>();
        foreach (var x in rows)
        {
            // Records whose material is out of scope, or whose requesting customer is set but out
            // of scope, are left out entirely rather than shown with blanks.
            if (!mids.TryGetValue(I(x, "MalzemeId"), out var m) || I(x, "IsteyenCariId") > 0 && !cids.ContainsKey(I(x, "IsteyenCariId"))) continue;
            // The copy keeps every raw column. The version is hashed from the untouched database
            // row x, so it equals what Raw later reads for the same unchanged row.
            var r = new Dictionary<string, object>(x) { ["id"] = I(x, "Id"), ["version"] = Version(x), ["MalzemeKodu"] = S(m, "Kodu"), ["MalzemeAdi"] = S(m, "Adi"), ["units"] = InvoiceUnits.Read(m) };
            var cari = cids.GetValueOrDefault(I(r, "IsteyenCariId"));
            r["IsteyenCariKodu"] = cari is null ? "" : S(cari, "Kodu");
            r["IsteyenCariAdi"] = cari is null ? "" : S(cari, "Adi");
            r["AmbarAdi"] = warehouses.GetValueOrDefault(I(r, "AmbarId"))?.GetValueOrDefault("name");
            r["TuruYazi"] = I(r, "Turu") switch { 1 => "Üretim", 2 => "Satın Alma", _ => "Diğer" };
            r["PlasiyerAdi"] = salespeople.GetValueOrDefault(I(r, "PlasiyerId"))?.GetValueOrDefault("Adi");
            r["ProjeAdi"] = projects.GetValueOrDefault(I(r, "ProjeId"))?.GetValueOrDefault("Adi");
            r["SiparisNo"] = orders.GetValueOrDefault(I(r, "SiparisId"))?.GetValueOrDefault("No");
            // Only a stored true counts as approved or closed; null or false show as pending or
            // open.
            r["OnayDurumu"] = x.GetValueOrDefault("Onaylandi") is true ? "Onaylı" : "Onay Bekliyor";
            r["KapanmaDurumu"] = x.GetValueOrDefault("Kapandi") is true ? "Kapalı" : "Açık";
            if (mode == "plans")
            {
                // MrpRules.ProductionState reduces the Durumu values of the plan's work orders to
                // one index, which selects from the three-entry label array below.
                var state = MrpRules.ProductionState(works.Where(s => I(s, "PlanlamaId") == I(r, "Id")).Select(s => s.GetValueOrDefault("Durumu") as int?));
                r["UretimDurumu"] = state;
                r["UretimDurumuYazi"] = new[] { "Açık (Bekliyor)", "Devam Ediyor", "Tamamlandı" }[state];
                // Plan status filtering happens after the state is computed, by comparing the
                // query text with the state index: Status "2" keeps only plans whose state is 2.
                if (query.Status != "" && query.Status != state.ToString(CultureInfo.InvariantCulture)) continue;
            }
            else if (query.Status == "open" && x.GetValueOrDefault("Kapandi") is true || query.Status == "closed" && x.GetValueOrDefault("Kapandi") is not true) continue;
            // Without price permission the approved price column is removed from each output row.
            if (!context.CanPrices) r.Remove("OnayliFiyat");
            output.Add(r);
        }
        return new { rows = output, scope = context.Scope };
    }
    /// <summary>
    /// Validates the values against the live table schema, treating id 0 as an insert, before
    /// SqlRecordWriter saves them; returns the written row's Id.
    /// </summary>
    private async Task<int> Write(SqlTransaction t, string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(connection, t, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, t, table, "Id", id, values, timeout, ct);
    }
    /// <summary>
    /// Writes a business-log entry in the same transaction with date, number, kind by mode,
    /// material, quantity with unit in tr-TR format and description, plus the requesting customer
    /// when one is set.
    /// </summary>
    private async Task Audit(SqlTransaction t, string mode, int id, Dictionary<string, object> row, string action, CancellationToken ct)
    {
        // Material and customer are read through Ref, so auditing a record whose cards fell out of
        // scope throws and rolls back the whole operation.
        var material = I(row, "MalzemeId") > 0 ? await Ref("Malzemeler", "MalzemeId", I(row, "MalzemeId"), t, ct) : null;
        var customer = I(row, "IsteyenCariId") > 0 ? await Ref("Cariler", "CariId", I(row, "IsteyenCariId"), t, ct) : null;
        var det = ErpBusinessLog.Fields(("Tarih", row.GetValueOrDefault("Tarih") is DateTime d ? d.ToString("dd.MM.yyyy") : ""), ("No", S(row, "No")), ("Tür", mode == "requests" ? "Üretim Planlama Talebi" : mode == "plans" ? "Üretim Planlama" : "Dönemsel İhtiyaç"), ("Malzeme", material is null ? "" : ErpBusinessLog.RecordName(S(material, "Kodu"), S(material, "Adi"))), ("Miktar", N(row, "Miktar").ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + S(row, "Birim")), ("Açıklama", S(row, "Aciklama")));
        if (customer is not null) det += " · " + ErpBusinessLog.Fields(("İsteyen Cari", ErpBusinessLog.RecordName(S(customer, "Kodu"), S(customer, "Adi"))));
        // The action text forms the title. Ekle and Sil each set one of the two boolean arguments,
        // and the mode picks the numeric code passed after 49.
        await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 49, mode == "requests" ? 2 : mode == "plans" ? 3 : 1, id, "MRP · " + action, action == "Ekle", ct, action == "Sil", null, det);
    }
    /// <summary>
    /// Shared checks for the periodic grid: a year from 1753 to 9998, so both the year start and
    /// the next year start fit SQL datetime; a concrete category rather than ##ALL##; and exactly
    /// one warehouse.
    /// </summary>
    private async Task ValidatePeriodic(MrpQuery q, CancellationToken ct)
    {
        MrpRules.Validate(q);
        // A null warehouse array also fails, since null?.Length != 1 is true.
        if (q.Year is < 1753 or > 9998 || q.Category == "##ALL##" || q.Warehouses?.Length != 1) throw new ArgumentException("Yıl, ambar ve kategori seçin.");
        // Warehouse -1 skips the existence check; any other id must exist for the company.
        if (q.Warehouses[0] != -1) await Ref("MalzemeAmbarlari", "ID", q.Warehouses[0], null, ct);
    }
    /// <summary>
    /// Builds the 12-month grid for one warehouse and year. There is one row per active material of
    /// the category, excluding Turu 4 to 6, with the saved quantity for each month.
    /// </summary>
    private async Task<object> Periodic(MrpQuery q, CancellationToken ct)
    {
        await ValidatePeriodic(q, ct);
        var materials = await Scoped("Malzemeler", "m", "m.Aktif=1 AND m.Turu NOT IN(4,5,6) AND ISNULL(m.Kategorikodu,'')=@category", ct, null, ("@category", q.Category));
        // The half-open range from January 1 of Year to January 1 of Year+1 catches every
        // timestamp in the year.
        var existing = await Rows(null, "SELECT * FROM dbo.MalzemeMrpDonemselPlanlama WHERE SirketKodu=@company AND AmbarId=@warehouse AND Tarih>=@from AND Tarih<@to ORDER BY Id", ct, ("@company", context.Company), ("@warehouse", q.Warehouses[0]), ("@from", new DateTime(q.Year, 1, 1)), ("@to", new DateTime(q.Year + 1, 1, 1)));
        var items = new List<Dictionary<string, object?>>();
        // With Suggest, one full snapshot is loaded once and reused for every material and month.
        var snap = q.Suggest ? await Snapshot(ct) : null;
        foreach (var m in materials)
        {
            var values = new Dictionary<string, object?> { ["id"] = I(m, "MalzemeId"), ["MalzemeId"] = I(m, "MalzemeId"), ["MalzemeKodu"] = S(m, "Kodu"), ["MalzemeAdi"] = S(m, "Adi"), ["Brm1"] = S(m, "Brm1"), ["TedarikTuruAdi"] = I(m, "TedarikTuru") switch { 0 => "Satın Alma", 1 => "Üretim", _ => "Diğer" }, ["MalzemeTuruAdi"] = I(m, "Turu") switch { 0 => "Ticari Malzeme", 1 => "Hammadde", 2 => "Yarı Mamül", 3 => "Mamül", _ => "Diğer" } };
            for (var month = 1; month <= 12; month++)
            {
                // Columns are named Ay01 to Ay12, each with _Id, _Version and _Unit companions
                // that the client sends back when saving.
                var key = "Ay" + month.ToString("00");
                // If several rows exist for one month, the lowest Id wins, because existing is
                // ordered by Id.
                var row = existing.FirstOrDefault(r => I(r, "MalzemeId") == I(m, "MalzemeId") && r.GetValueOrDefault("Tarih") is DateTime d && d.Month == month);
                values[key] = row is null ? null : N(row, "Miktar");
                // _Id is 0 when no row exists, which SavePeriodic reads as "expect no row yet".
                values[key + "_Id"] = row is null ? 0 : I(row, "Id");
                values[key + "_Version"] = row is null ? null : Version(row);
                values[key + "_Unit"] = row is null ? S(m, "Brm1") : S(row, "Birim");
                // A suggestion replaces only the quantity; the existing row's Id and version stay,
                // so a later save still updates that row.
                if (snap is not null) values[key] = PeriodicSuggestion(snap, I(m, "MalzemeId"), q.Year, month, DateTime.Today);
            }
            items.Add(values);
        }
        return new { rows = items, scope = context.Scope };
    }
    /// <summary>
    /// Estimates a month's need from outgoing shipments in the snapshot. The current month is
    /// extrapolated and past months use their actual total. Future months use the same month last
    /// year or, if that is zero, the average of the non-zero months among the six before.
    /// </summary>
    internal static decimal PeriodicSuggestion(MrpSnapshot s, int material, int year, int month, DateTime today)
    {
        // Ship sums the base quantities of outgoing lines (GirisCikisKodu -1) for the material
        // whose header has one of the listed Turu values and a date from begin to end, both
        // inclusive.
        decimal Ship(DateTime begin, DateTime end) => s.BelgeDetaylari.Join(s.Belgeler, d => d.BelgeId, h => (int?)h.BelgeId, (d, h) => new { d, h }).Where(a => a.d.MalzemeId == material && a.d.GirisCikisKodu == -1 && a.h.Turu is 8 or 7 or 25 or 27 or 20 or 19 or 10 && a.h.Tarih >= begin && a.h.Tarih <= end).Sum(a => a.d.AnaMiktari ?? 0);
        var date = new DateTime(year, month, 1);
        // Example: on day 10 of a 30-day month with 50 shipped so far, the estimate is 50 / 10 *
        // 30 = 150.
        if (year == today.Year && month == today.Month) return Ship(date, today) / today.Day * DateTime.DaysInMonth(year, month);
        // Months before the current one return their shipped total from the 1st through the last
        // day.
        if (date < new DateTime(today.Year, today.Month, 1)) return Ship(date, date.AddMonths(1).AddDays(-1));
        // For a later month, the same month one year earlier is used when it has any shipments.
        var lastYear = date.AddYears(-1); var lastValue = Ship(lastYear, lastYear.AddMonths(1).AddDays(-1));
        if (lastValue > 0) return lastValue;
        // Example: of the six previous months only two shipped, 40 and 60, so the result is 50; if
        // none shipped the result is 0.
        var averages = Enumerable.Range(1, 6).Select(n => date.AddMonths(-n)).Select(d => Ship(d, d.AddMonths(1).AddDays(-1))).Where(n => n > 0).ToArray();
        return averages.Length == 0 ? 0 : averages.Average();
    }
    /// <summary>
    /// Saves edited periodic cells in one serializable transaction. Each cell is checked against
    /// the row it was loaded from, and the returned count leaves out skipped empty cells.
    /// </summary>
    private async Task<object> SavePeriodic(MrpSave input, CancellationToken ct)
    {
        var q = input.Query ?? throw new ArgumentException("Dönemsel filtre bulunamadı.");
        await ValidatePeriodic(q, ct);
        if (input.Months is null || input.Months.Length == 0) throw new ArgumentException("Kaydedilecek değişiklik bulunamadı.");
        // Two cells for the same material and month would write the same row twice, so any repeat
        // rejects the whole request.
        if (input.Months.Select(m => (m.MaterialId, m.Month)).Distinct().Count() != input.Months.Length) throw new ArgumentException("Tekrarlanan dönemsel hücre.");
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var count = 0;
        foreach (var cell in input.Months)
        {
            if (cell is null) throw new ArgumentException("Dönemsel hücre geçersiz.");
            if (cell.Month is < 1 or > 12) throw new ArgumentException("Ay geçersiz.");
            var material = await Ref("Malzemeler", "MalzemeId", cell.MaterialId, t, ct);
            // A cell must belong to an active material of the filtered category outside Turu 4 to
            // 6, matching what Periodic listed; anything else is treated as access denied.
            if (S(material, "Kategorikodu") != q.Category || material.GetValueOrDefault("Aktif") is not true || I(material, "Turu") is >= 4 and <= 6) throw new ErpAccessDeniedException();
            var date = new DateTime(q.Year, cell.Month, 1);
            // The month's row is read with update locks over the half-open month range, so no
            // concurrent save can insert or change it before commit.
            var found = await Rows(t, "SELECT * FROM dbo.MalzemeMrpDonemselPlanlama WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND AmbarId=@warehouse AND Tarih>=@date AND Tarih<@next ORDER BY Id", ct, ("@company", context.Company), ("@material", cell.MaterialId), ("@warehouse", q.Warehouses![0]), ("@date", date), ("@next", date.AddMonths(1)));
            var current = found.FirstOrDefault();
            // The Id and version the client saw must match the current row, with Id 0 meaning no
            // row; a mismatch raises 409 and rolls back every cell.
            if ((current is null ? 0 : I(current, "Id")) != cell.Id || current is not null && Version(current) != cell.Version) throw new CardRuleException("Dönemsel plan başka bir işlemde değişti. Yeniden listeleyin.", 409);
            // A new cell with zero or negative quantity creates nothing and is not counted; an
            // existing row is still updated, even to 0.
            if (current is null && cell.Quantity <= 0) continue;
            var values = new Dictionary<string, object?> { ["Miktar"] = cell.Quantity, ["Birim"] = current is null ? S(material, "Brm1") : S(current, "Birim") };
            // New rows take fixed defaults: base unit Brm1 with sequence 1 and factor 1, source
            // type 1, and not applied.
            if (current is null) { values["SirketKodu"] = context.Company; values["MalzemeId"] = cell.MaterialId; values["Tarih"] = date; values["AmbarId"] = q.Warehouses[0]; values["BrmSira"] = 1; values["BrmCarpan"] = 1m; values["PlanlamaKaynakTipi"] = 1; values["Uygulandi"] = false; }
            var id = await Write(t, Table("periodic"), cell.Id, values, ct);
            // The saved row is read back through Raw so the audit logs the stored values.
            var row = await Raw("periodic", id, t, ct);
            await Audit(t, "periodic", id, row, cell.Id == 0 ? "Ekle" : "Düzenle", ct);
            count++;
        }
        // Nothing is committed until every cell passes; after an exception the transaction is
        // disposed uncommitted, which rolls it back.
        await t.CommitAsync(ct);
        return new { count };
    }
    /// <summary>
    /// Creates or edits requests and creates plans; periodic saves are forwarded to SavePeriodic
    /// once number and description are normalized.
    /// </summary>
    internal async Task<object> Save(string mode, MrpSave input, CancellationToken ct)
    {
        if (input.Id < 0) throw new ArgumentException("Planlama kimliği geçersiz.");
        // A null number or description becomes an empty string, so the length checks and writes
        // below never receive null.
        input = input with { Number = input.Number ?? string.Empty, Description = input.Description ?? string.Empty };
        if (mode == "periodic") return await SavePeriodic(input, ct);
        if (mode is not ("requests" or "plans")) throw new ArgumentException("MRP kayıt modu geçersiz.");
        // Plans can only be created here; a plan save with a non-zero Id is rejected.
        if (mode == "plans" && input.Id != 0) throw new ArgumentException("ERP planlama rehberinde düzenleme komutu bulunmuyor.");
        // Requires a date from year 1753, a number of at most 16 characters and at least one line;
        // requests take exactly one line, since each request record holds one material.
        if (input.Date is null || input.Date.Value.Year < 1753 || input.Number.Length > 16 || input.Lines is null || input.Lines.Length == 0 || mode == "requests" && input.Lines.Length != 1) throw new ArgumentException("Tarih, belge numarası ve malzeme kalemlerini kontrol edin.");
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        Dictionary<string, object>? old = null;
        // For an edit, the current row is locked through Raw and its hash must equal the client's
        // version, otherwise 409.
        if (input.Id > 0) { old = await Raw(mode, input.Id, t, ct); if (Version(old) != input.Version) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden listeleyin.", 409); }
        // A set customer is checked and locked once for all lines.
        if (input.CustomerId is > 0) await Ref("Cariler", "CariId", input.CustomerId.Value, t, ct);
        var ids = new List<int>();
        foreach (var line in input.Lines)
        {
            if (line is null) throw new ArgumentException("Planlama kalemi geçersiz.");
            if (mode == "plans" && line.Quantity <= 0) throw new ArgumentException("Miktar sıfırdan büyük olmalıdır.");
            var material = await Ref("Malzemeler", "MalzemeId", line.MaterialId, t, ct);
            // InvoiceUnits.Resolve turns the line's unit, sequence and factor into a unit valid
            // for the material; the resolved name, sequence and factor are what get stored.
            var unit = InvoiceUnits.Resolve(material, new(0, line.MaterialId, line.Unit, line.Quantity, 0, 0, [], "", line.Sequence, line.Factor, null));
            var values = new Dictionary<string, object?> { ["Tarih"] = input.Date, ["No"] = input.Number, ["MalzemeId"] = line.MaterialId, ["Miktar"] = line.Quantity, ["Birim"] = unit.Name, ["BrmSira"] = unit.Sequence, ["BrmCarpan"] = unit.Factor, ["IsteyenCariId"] = input.CustomerId, ["KalemAciklama"] = line.Description };
            if (mode == "plans") values["Aciklama"] = input.Description;
            // Insert-only columns: company, requester as user name plus " · Web App", not
            // approved, not closed, and Turu 1 for plans.
            if (input.Id == 0) { values["SirketKodu"] = context.Company; values["TalepEden"] = context.UserName + " · Web App"; values["TalepEdenKullaniciId"] = context.UserId; values["Onaylandi"] = false; values["Kapandi"] = false; if (mode == "plans") values["Turu"] = 1; }
            // Every line is written with input.Id: on create each line becomes its own row, and on
            // a request edit the single line updates the existing row.
            var id = await Write(t, Table(mode), input.Id, values, ct);
            ids.Add(id);
        }
        // Plans saved without a number get the smallest new Id as their shared number: ids 41, 42
        // and 43 all receive No "41".
        if (mode == "plans" && string.IsNullOrWhiteSpace(input.Number)) foreach (var id in ids) await Write(t, Table(mode), id, new() { ["No"] = ids.Min().ToString(CultureInfo.InvariantCulture) }, ct);
        // Rows are read back and audited only after all writes, so the log includes the
        // renumbering.
        foreach (var id in ids) { var row = await Raw(mode, id, t, ct); await Audit(t, mode, id, row, input.Id == 0 ? "Ekle" : "Düzenle", ct); }
        await t.CommitAsync(ct);
        return new { ids };
    }
    /// <summary>
    /// Runs a state command. Approve, unapprove, close, reopen and delete act on one record;
    /// convert turns one request into a plan; bulk-convert merges all approved open requests into
    /// plans.
    /// </summary>
    internal async Task<object> Command(string mode, MrpCommand input, CancellationToken ct)
    {
        if (mode is not ("requests" or "plans")) throw new ArgumentException("MRP komut modu geçersiz.");
        if (input.Action is not ("approve" or "convert" or "unapprove" or "close" or "reopen" or "delete" or "bulk-convert")) throw new ArgumentException("MRP komutu geçersiz.");
        if (input.Action is "convert" or "bulk-convert" && mode != "requests") throw new ArgumentException("Yalnız talepler planlamaya çevrilir.");
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // bulk-convert locks every approved, open request of the company; the other actions load
        // the single record through Raw, which checks access and locks it.
        var rows = input.Action == "bulk-convert" ? await Rows(t, "SELECT * FROM dbo.UretimPlanlamaTalepleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Onaylandi=1 AND ISNULL(Kapandi,0)=0 ORDER BY Id", ct, ("@company", context.Company)) : [await Raw(mode, input.Id, t, ct)];
        if (input.Action == "bulk-convert")
        {
            // In bulk conversion, requests whose material or set customer is out of scope are
            // dropped silently rather than failing the command.
            var materials = (await Scoped("Malzemeler", "m", "", ct, t)).Select(r => I(r, "MalzemeId")).ToHashSet();
            var customers = (await Scoped("Cariler", "c", "", ct, t)).Select(r => I(r, "CariId")).ToHashSet();
            rows = rows.Where(r => materials.Contains(I(r, "MalzemeId")) && (I(r, "IsteyenCariId") == 0 || customers.Contains(I(r, "IsteyenCariId")))).ToList();
        }
        // Only single-record actions carry a client version to compare; bulk conversion relies on
        // the locks taken above.
        if (input.Action != "bulk-convert" && Version(rows[0]) != input.Version) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden listeleyin.", 409);
        // Each row passes through Raw again, so its material and customer are checked and locked
        // in this transaction.
        foreach (var row in rows) await Raw(mode, I(row, "Id"), t, ct);
        if (input.Action is "convert" or "bulk-convert")
        {
            // Converting an unapproved request needs Confirm; bulk-convert selects only approved
            // rows, so this applies to single convert.
            if (rows.Any(r => r.GetValueOrDefault("Onaylandi") is not true) && !input.Confirm) throw new CardRuleException("Talep onaylı değil. Önce onaylayın veya onaylayarak dönüştürmeyi seçin.", 409);
            // Single convert makes one group per row. Bulk rows are grouped by the JSON of
            // material, customer, order, warehouse, unit, unit sequence, type, salesperson and
            // project, so only requests equal in all of these merge.
            var groups = input.Action == "convert" ? rows.Select(r => (IEnumerable<Dictionary<string, object>>)new[] { r }) : rows.GroupBy(r => string.Join("|", new[] { "MalzemeId", "IsteyenCariId", "SiparisId", "AmbarId", "Birim", "BrmSira", "Turu", "PlasiyerId", "ProjeId" }.Select(k => JsonSerializer.Serialize(r.GetValueOrDefault(k))))).Select(g => (IEnumerable<Dictionary<string, object>>)g);
            foreach (var group in groups)
            {
                var list = group.ToArray();
                // The new plan copies the listed columns from the group's first row, and the lines
                // below then override approval and closing.
                var first = list[0]; var values = "SirketKodu Tarih Turu No MalzemeId Miktar Birim BrmSira BrmCarpan AmbarId Aciklama TalepEden TalepEdenKullaniciId SiparisId IsteyenCariId FaturaId PlasiyerId TalepKanali TalepTipi KalemAciklama ProjeId".Split(' ').ToDictionary(k => k, k => first.GetValueOrDefault(k));
                values["Onaylandi"] = true; values["Onaylayan"] = context.UserName + " · Web App"; values["OnayZamani"] = DateTime.Now; values["Kapandi"] = false;
                // Single convert links the plan to its request. A merged plan gets the current
                // time as date, the summed quantity and a description listing the source numbers:
                // requests 17 with 5 and 18 with 3 become one plan of 8 that names both.
                if (input.Action == "convert") values["PlanlamaTalepId"] = I(first, "Id"); else { values["Tarih"] = DateTime.Now; values["Miktar"] = list.Sum(r => N(r, "Miktar")); values["TalepEden"] = context.UserName + " · Web App"; values["TalepEdenKullaniciId"] = context.UserId; values["No"] = null; values["KalemAciklama"] = null; values["Aciklama"] = $"{list.Length} adet talep birleştirilerek oluşturuldu. Talep No'ları: " + string.Join(", ", list.Select(r => S(r, "No"))); }
                var id = await Write(t, Table("plans"), 0, values, ct);
                var after = await Raw("plans", id, t, ct); await Audit(t, "plans", id, after, "Ekle", ct);
                // Each source request is closed and, if not yet approved, approved by the current
                // user; the audit uses the row as it was read before the change.
                foreach (var row in list)
                {
                    var before = row;
                    var update = new Dictionary<string, object?> { ["Kapandi"] = true };
                    if (row.GetValueOrDefault("Onaylandi") is not true) { update["Onaylandi"] = true; update["Onaylayan"] = context.UserName + " · Web App"; update["OnayZamani"] = DateTime.Now; }
                    await Write(t, Table(mode), I(row, "Id"), update, ct);
                    await Audit(t, mode, I(row, "Id"), before, "Planlamaya Çevir", ct);
                }
            }
            await t.CommitAsync(ct);
            // count is the number of source requests, not the number of plans created.
            return new { count = rows.Count };
        }
        foreach (var row in rows)
        {
            var before = row; var id = I(row, "Id");
            // Delete logs first, while the record still exists in the transaction, and requires
            // exactly one row to be deleted, else 409.
            if (input.Action == "delete")
            {
                await Audit(t, mode, id, before, "Sil", ct);
                await using var delete = new SqlCommand("DELETE FROM dbo.[" + Table(mode) + "] WHERE Id=@id AND SirketKodu=@company", connection, t) { CommandTimeout = timeout };
                delete.Parameters.AddWithValue("@id", id); delete.Parameters.AddWithValue("@company", context.Company);
                if (await delete.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Kayıt silinemedi.", 409);
                continue;
            }
            var updates = new Dictionary<string, object?>();
            // Approve stamps approver and time, and unapprove clears both; close and reopen only
            // set Kapandi.
            if (input.Action is "approve" or "unapprove") { var approve = input.Action == "approve"; updates["Onaylandi"] = approve; updates["Onaylayan"] = approve ? context.UserName + " · Web App" : null; updates["OnayZamani"] = approve ? DateTime.Now : null; }
            else updates["Kapandi"] = input.Action == "close";
            await Write(t, Table(mode), id, updates, ct);
            // The audit action is the raw command text.
            await Audit(t, mode, id, before, input.Action, ct);
        }
        await t.CommitAsync(ct);
        return new { count = rows.Count };
    }
    /// <summary>
    /// Lists the product-tree rows for a plan's work orders, starting from the plan's material and
    /// quantity. Without exploded only the root row is produced; with it, the tree is walked
    /// depth-first through component materials.
    /// </summary>
    private async Task<List<Dictionary<string, object>>> WorkRows(Dictionary<string, object> plan, bool exploded, SqlTransaction t, CancellationToken ct)
    {
        var output = new List<Dictionary<string, object>>();
        // The approved quantity is used when positive, otherwise Miktar; zero or less yields no
        // rows.
        var quantity = N(plan, "OnaylananMiktar") > 0 ? N(plan, "OnaylananMiktar") : N(plan, "Miktar");
        if (quantity <= 0) return output;
        // A zero unit sequence and a null factor default to 1; the root row's path is "root".
        await Explode(I(plan, "MalzemeId"), quantity, S(plan, "Birim"), I(plan, "BrmSira") == 0 ? 1 : I(plan, "BrmSira"), plan.GetValueOrDefault("BrmCarpan") is null ? 1 : N(plan, "BrmCarpan"), 0, "root", []);
        // Every row records the root row's tree id, which CreateWork stores on each order.
        foreach (var item in output) item["rootTreeId"] = I(output[0], "treeId");
        return output;
        async Task Explode(int materialId, decimal quantity, string unit, int sequence, decimal factor, int level, string path, HashSet<int> visited)
        {
            var material = await Ref("Malzemeler", "MalzemeId", materialId, t, ct);
            // When a material has several active trees, the one with the lowest Oncelik, then the
            // lowest Id, is used.
            var tree = (await Rows(t, "SELECT TOP(1) * FROM dbo.UrunAgaclari WITH(HOLDLOCK) WHERE SirketKodu=@company AND AnaMalzemeId=@material AND Aktif=1 ORDER BY ISNULL(Oncelik,0),Id", ct, ("@company", context.Company), ("@material", materialId))).SingleOrDefault();
            var treeId = tree is null ? 0 : I(tree, "Id");
            // A tree already on the path from the root marks a cycle; that row is listed but
            // neither selected nor expanded.
            var loop = treeId > 0 && visited.Contains(treeId);
            // Only the root requires a tree; components without one are listed with a status text
            // instead.
            if (level == 0 && tree is null) throw new CardRuleException("Aktif ürün ağacı bulunamadı.", 409);
            var operations = treeId == 0 ? [] : await Rows(t, "SELECT TOP(1) op.Adi OperasyonAdi,ist.Adi IstasyonAdi FROM dbo.UrunAgacOperasyonlari o LEFT JOIN dbo.UretimOperasyonlari op ON op.Id=o.OperasyonId AND op.SirketKodu=@company LEFT JOIN dbo.IsIstasyonlari ist ON ist.Id=o.IsIstasyonId AND ist.SirketKodu=@company WHERE o.[Agacıd]=@tree AND o.OperasyonId>0 ORDER BY ISNULL(o.SiraNo,2147483647),o.Id", ct, ("@tree", treeId), ("@company", context.Company));
            // In exploded mode, existing work orders for this plan and tree mark the row as done
            // and unselected.
            var works = treeId == 0 ? [] : await Rows(t, "SELECT Id FROM dbo.UrunAgacIsemirleri WITH(UPDLOCK,HOLDLOCK) WHERE PlanlamaId=@plan AND UrunAgaciId=@tree AND SirketKodu=@company", ct, ("@plan", I(plan, "Id")), ("@tree", treeId), ("@company", context.Company));
            // The path joins detail Ids, for example root/12/40, and identifies the row when Work
            // matches posted lines.
            output.Add(new Dictionary<string, object> { ["id"] = path, ["path"] = path, ["level"] = level, ["materialId"] = materialId, ["code"] = S(material, "Kodu"), ["name"] = S(material, "Adi"), ["quantity"] = quantity, ["unit"] = unit, ["sequence"] = sequence, ["factor"] = factor, ["treeId"] = treeId, ["treeName"] = tree is null ? "" : S(tree, "Adi"), ["type"] = I(material, "Turu"), ["operation"] = operations.FirstOrDefault()?.GetValueOrDefault("OperasyonAdi"), ["station"] = operations.FirstOrDefault()?.GetValueOrDefault("IstasyonAdi"), ["selected"] = treeId > 0 && !loop && (!exploded || works.Count == 0), ["status"] = loop ? "Döngü" : treeId == 0 ? "Ürün ağacı yok" : exploded && works.Count > 0 ? "İş emri verildi" : "" });
            if (!exploded || tree is null || loop) return;
            var details = await Rows(t, "SELECT * FROM dbo.UrunAgaciDetaylari WITH(HOLDLOCK) WHERE AgacId=@tree ORDER BY Id", ct, ("@tree", treeId));
            // visited is copied for each branch, so the same tree may appear in sibling branches
            // without counting as a cycle.
            var next = new HashSet<int>(visited) { treeId };
            // A child's quantity is the parent quantity times BrutMiktar, or NetMiktar when
            // BrutMiktar is null: 10 with BrutMiktar 2.5 gives 25.
            foreach (var row in details.Where(r => I(r, "MalzemeId") > 0)) await Explode(I(row, "MalzemeId"), quantity * (row.GetValueOrDefault("BrutMiktar") is null ? N(row, "NetMiktar") : N(row, "BrutMiktar")), S(row, "Brm"), I(row, "BrmSira") == 0 ? 1 : I(row, "BrmSira"), row.GetValueOrDefault("BrmCarpan") is null ? 1 : N(row, "BrmCarpan"), level + 1, path + "/" + I(row, "Id"), next);
        }
    }
    /// <summary>
    /// Previews or creates work orders for a plan, or undoes them, in one serializable transaction.
    /// </summary>
    internal async Task<object> Work(MrpWork input, bool preview, CancellationToken ct)
    {
        await using var t = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var plan = await Raw("plans", input.Id, t, ct);
        if (Version(plan) != input.Version) throw new CardRuleException("Planlama başka bir işlemde değişti. Yeniden listeleyin.", 409);
        // Undo has no preview; it removes orders through UndoWork and returns how many were
        // removed.
        if (input.Undo) { if (preview) throw new ArgumentException("Geri alma önizlemesi geçersiz."); var removedOnly = await UndoWork(plan, t, ct); await t.CommitAsync(ct); return new { count = removedOnly }; }
        if (plan.GetValueOrDefault("Kapandi") is true) throw new CardRuleException("Kapalı planlamalara iş emri verilemez.", 409);
        var rows = await WorkRows(plan, input.Exploded, t, ct);
        // The dependency hash covers the tree rows, the tree, detail and operation rows of every
        // involved tree, and the company's quality, operation, machine and station tables, all
        // held with HOLDLOCK.
        var dependencies = new List<object> { rows };
        var ids = rows.Select(r => I(r, "treeId")).Where(id => id > 0).Distinct().ToArray();
        if (ids.Length > 0)
        {
            foreach (var (table, key) in new[] { ("UrunAgaclari", "Id"), ("UrunAgaciDetaylari", "AgacId"), ("UrunAgacOperasyonlari", "Agacıd") }) dependencies.Add(await Rows(t, $"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}] IN (SELECT CONVERT(int,value) FROM {SqlXmlList.Rows("@trees")}) ORDER BY Id", ct, ("@trees", SqlXmlList.Serialize(ids))));
        }
        foreach (var table in new[] { "UretimKaliteKontrolKriterleri", "UretimOperasyonlari", "Makineler", "IsIstasyonlari" }) dependencies.Add(await Rows(t, $"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id", ct, ("@company", context.Company)));
        dependencies.Add(await Rows(t, "SELECT b.* FROM dbo.UretimOperasyonMakineTezgahBaglanti b WITH(HOLDLOCK) JOIN dbo.UretimOperasyonlari o WITH(HOLDLOCK) ON o.Id=b.OperasyonId WHERE o.SirketKodu=@company ORDER BY b.Id", ct, ("@company", context.Company)));
        // Hashed before FillWorkStocks adds stock keys to rows, so the create call, which never
        // fills stocks, computes the same value when nothing has changed.
        var dependencyVersion = Version(dependencies);
        if (preview)
        {
            var quality = await Rows(t, "SELECT Id id,No code,Aciklama name FROM dbo.UretimKaliteKontrolKriterleri WHERE SirketKodu=@company ORDER BY No", ct, ("@company", context.Company));
            var stockColumns = await FillWorkStocks(plan, rows, t, ct);
            // Preview writes nothing; the commit only ends the transaction and releases its locks.
            await t.CommitAsync(ct);
            return new { rows, qualityControls = quality, stockColumns, masterVersion = Version(plan), dependencyVersion };
        }
        // The create call must send back the preview's dependencyVersion; any change to trees,
        // operations or the related tables since then returns 409.
        if (input.DependencyVersion != dependencyVersion) throw new CardRuleException("Ürün ağacı veya iş emri bağlantıları değişti. Önizlemeyi yeniden hazırlayın.", 409);
        // TimeKind indexes a three-entry array in CreateWork, so only 0 to 2 are accepted.
        if (input.TimeKind is < 0 or > 2 || input.Lines is null || input.Lines.Length == 0) throw new ArgumentException("İş emri verilecek satırları seçin.");
        if (input.Quality && input.QualityId > 0) await Ref("UretimKaliteKontrolKriterleri", "Id", input.QualityId, t, ct);
        var created = new HashSet<int>();
        foreach (var line in input.Lines)
        {
            // Posted lines are matched to freshly computed rows by path and tree id; an unknown
            // pair means the tree has changed.
            var row = rows.SingleOrDefault(r => S(r, "path") == line.Path && I(r, "treeId") == line.TreeId) ?? throw new ArgumentException("İş emri satırı değişti. Yeniden hazırlayın.");
            // Unselected rows are skipped, and in exploded mode a tree gets at most one order even
            // if it appears on several paths.
            if (row["selected"] is not true || input.Exploded && created.Contains(line.TreeId)) continue;
            // With ControlQuantity, the posted quantity must lie between 0 and the planned row
            // quantity.
            if (input.ControlQuantity && (line.Quantity < 0 || line.Quantity > N(row, "quantity"))) throw new ArgumentException("Miktar, planlanan satır miktarını aşamaz. Miktar Kontrolü seçimini kontrol edin.");
            var id = await CreateWork(plan, row, line.Quantity, input, t, ct);
            created.Add(line.TreeId);
            await ErpBusinessLog.Write(connection, t, timeout, context.Company, context.UserId, context.UserName, 49, 3, id, "MRP · İş Emri Oluştur", true, ct, false, null, ErpBusinessLog.Fields(("Planlama No", S(plan, "No")), ("Malzeme", S(row, "code") + " " + S(row, "name")), ("Miktar", line.Quantity.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")) + " " + S(row, "unit"))));
        }
        if (created.Count > 0)
        {
            // A non-exploded run completes the plan once anything is created; an exploded run
            // completes it only when every row with a tree now has an order or already had one.
            var complete = !input.Exploded || rows.Where(r => I(r, "treeId") > 0).All(r => created.Contains(I(r, "treeId")) || S(r, "status") == "İş emri verildi");
            // A marker with the time and the order count is appended to the description; Kapandi
            // becomes true when complete and otherwise keeps its value.
            await Write(t, "UretimPlanlama", input.Id, new() { ["Aciklama"] = (S(plan, "Aciklama").Length > 0 ? S(plan, "Aciklama").Trim() + " | " : "") + $"[IsEmriVerildi:{DateTime.Now:yyyy-MM-dd HH:mm} Adet:{created.Count}]", ["Kapandi"] = complete ? true : plan.GetValueOrDefault("Kapandi") }, ct);
            await Audit(t, "plans", input.Id, plan, "İş Emri Ver", ct);
        }
        await t.CommitAsync(ct);
        return new { count = created.Count };
    }
}
