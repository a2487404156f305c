/*
 * Reads, saves and deletes restaurant printer and meal-card type definitions, lists meal-card
 * movements and print jobs, gathers and completes print jobs, and plans or posts restaurant
 * production against SQL Server. Every write path opens a Serializable transaction on the shared
 * connection and re-reads the rows it touches with UPDLOCK/HOLDLOCK. It then compares the caller's
 * version string with one computed from those rows, writes, records an audit entry in the same
 * transaction, and commits. Production reads its inputs under locks and folds them into a version
 * string. A preview rolls back and returns that version, and applying requires the same version
 * before any production headers and lines are written.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// <summary>
/// Keeps no state besides the constructor values, so all methods share one SqlConnection.
/// Operations on one instance have to run one after another, because each opens its own transaction
/// on that connection.
/// </summary>
internal sealed class RestaurantStore
{
    /// <summary>
    /// Must already be open: Save, Delete, CompletePrint and Production begin their transactions
    /// directly on it.
    /// </summary>
    private readonly SqlConnection connection;
    private readonly RestaurantContext context;
    /// <summary>
    /// Command timeout in seconds, set on every command created here and handed to the helper
    /// readers and writers.
    /// </summary>
    private readonly int timeout;
    public RestaurantStore(SqlConnection connection, RestaurantContext context, int timeout)
    {
        this.connection = connection;
        this.context = context;
        this.timeout = timeout;
    }
    /// <summary>
    /// Reads a column as invariant-culture text; a missing key or null value yields an empty
    /// string, so version and code comparisons never see null.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string, object?> row, string key) =>
        Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? string.Empty;
    /// <summary>
    /// A missing key or null value becomes 0; a value that cannot be converted to an int throws
    /// instead of being skipped.
    /// </summary>
    internal static int I(IReadOnlyDictionary<string, object?> row, string key) =>
        Convert.ToInt32(row.GetValueOrDefault(key) ?? 0, CultureInfo.InvariantCulture);
    /// <summary>
    /// Same rule as I, for decimal amounts: missing or null becomes 0m.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string, object?> row, string key) =>
        Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0m, CultureInfo.InvariantCulture);
    /// <summary>
    /// Delegates to the shared version scheme so that the strings Read hands out match what Save,
    /// Delete and CompletePrint recompute.
    /// </summary>
    internal static string Version(object row) => SectoralDefinitionStore.Version(row);
    internal Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? tx, string sql, CancellationToken ct,
        params (string Name, object Value)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    internal SqlCommand Command(SqlTransaction? tx, string sql = "")
    {
        var q = new SqlCommand(sql, connection, tx) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", context.Company); return q;
    }
    /// <summary>
    /// Maps a definition mode to its table and key column; any other mode throws, which stops Save
    /// before a transaction is opened.
    /// </summary>
    internal static (string Table, string Key) Definition(string mode) => mode switch
    {
        "printers" => ("RestaurantYazicilar", "Id"),
        "types" => ("YemekCekTurleri", "YemekCekTurId"),
        _ => throw new ArgumentException("Tanım modu geçersiz.")
    };
    /// <summary>
    /// An empty department code always passes, as does unrestricted access; otherwise the code must
    /// appear in the allowed list with ordinal, case-sensitive matching, so "a1" fails when only
    /// "A1" is allowed.
    /// </summary>
    internal bool Department(string value) =>
        value.Length == 0 || context.Access.Unrestricted || context.Access.Departments.Contains(value, StringComparer.Ordinal);
    private string MovementScope(SqlCommand q)
    {
        // ToArray forces the Select to run now, so every @rstDeptN parameter exists on q before
        // the fragment text refers to it.
        var refs = context.Access.Departments.Select((v, i) =>
        { var n = "@rstDept" + i; q.Parameters.AddWithValue(n, v); return n; }).ToArray();
        var department = context.Access.Unrestricted
            ? "1=1"
            : $"(ISNULL(f.BolumKodu,N'')=N''{(refs.Length == 0 ? "" : " OR f.BolumKodu IN(" + string.Join(',', refs) + ")")})";
        var customer = SqlAccessScope.Customer(q, context.Access, "c");
        return "f.SirketKodu=@company AND " + department +
               " AND (ISNULL(f.CariId,0)=0 OR c.CariId IS NOT NULL AND c.SirketKodu=@company AND " +
               customer + ")";
    }
    /// <summary>
    /// Returns one of four lists. When tx is given, the rows are read with UPDLOCK/HOLDLOCK and
    /// stay locked until that transaction ends, which Delete, PrintData and CompletePrint rely on
    /// when they check versions against this result.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Read(string mode, SqlTransaction? tx, CancellationToken ct)
    {
        using var q = Command(tx);
        var suffix = tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        // Only the movements and jobs queries reference @company. Jobs are tied to the company
        // through their table row, because the inner join drops jobs whose table row is missing.
        q.CommandText = mode switch
        {
            "printers" or "types" => $"SELECT * FROM dbo.[{Definition(mode).Table}]{suffix} ORDER BY [{Definition(mode).Key}]",
            "movements" => $"SELECT f.*,c.Kodu CariKodu,c.Adi CariAdi,t.Adi YemekCekturu,CASE f.Turu WHEN 1 THEN N'Yemek Çeki Tahslatı' WHEN 2 THEN N'Yemek Çeki İle Ödeme' ELSE N'' END TurAdi FROM dbo.YemekCekleri f{suffix} LEFT JOIN dbo.Cariler c ON c.CariId=f.CariId LEFT JOIN dbo.YemekCekTurleri t ON t.YemekCekTurId=f.YemekCekTurId WHERE {MovementScope(q)} ORDER BY f.Id",
            "jobs" => $"SELECT f.*,CASE f.YazdirilacakBelgeTuru WHEN 1 THEN N'Adisyon' WHEN 2 THEN N'Ürün (Mutfak,Bar)' ELSE N'' END TurAdi FROM dbo.RestaurantYazdirmalari f{suffix} JOIN dbo.RestaurantMasalar m ON m.Id=f.YazdirilacakBelgeId WHERE m.SirketKodu=@company ORDER BY f.Id",
            _ => throw new ArgumentException("Restoran listesi geçersiz.")
        };
        // Version is computed before the id, code and name aliases are added; Save repeats this
        // order on its copy so the same row produces the same string.
        var rows = await MaterialService.Read(q, ct);
        foreach (var row in rows)
        {
            row["version"] = Version(row);
            if (mode is "types" or "printers")
            {
                var d = Definition(mode);
                // Adds uniform id, code and name keys: code comes from Kodu for types and from
                // YaziciAdi for printers, and name falls back to an empty string when there is no
                // Adi column.
                row["id"] = row[d.Key]; row["code"] = row[mode == "types" ? "Kodu" : "YaziciAdi"];
                row["name"] = row.GetValueOrDefault("Adi") ?? string.Empty;
            }
        }
        return rows;
    }
    /// <summary>
    /// Id 0 inserts and a positive Id updates; several inserts may share a batch, but a positive Id
    /// may appear only once. Items are written in input order, and the returned array holds the
    /// resulting keys in that same order.
    /// </summary>
    internal async Task<int[]> Save(string mode, RestaurantBatch input, CancellationToken ct)
    {
        var def = Definition(mode);
        // The scope check comes before any payload validation, so a scope mismatch is reported as
        // an access error even for a malformed batch.
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        if (input.Items is not { Length: > 0 } || input.Items.Any(i => i is null || i.Id < 0 || i.Values is null) ||
            input.Items.Where(i => i.Id > 0).GroupBy(i => i.Id).Any(g => g.Count() > 1))
            throw new ArgumentException("Tanım listesi geçersiz.");
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var tx = (SqlTransaction)transaction;
        var schema = await SqlRecordSchema.Read(connection, tx, def.Table, timeout, ct);
        var ids = new List<int>();
        foreach (var item in input.Items)
        {
            // Updates lock the existing row until commit so no other writer can change it between
            // the version check and the write.
            Dictionary<string, object?>? before = item.Id == 0 ? null : (await Rows(tx,
                $"SELECT * FROM dbo.[{def.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE [{def.Key}]=@id", ct, ("@id", item.Id))).SingleOrDefault();
            // A positive Id that matches no row is reported as access denied rather than as not
            // found.
            if (before is null && item.Id > 0) throw new ErpAccessDeniedException();
            if (before is not null)
            {
                // Works on a copy with the version added before the aliases, exactly as Read does,
                // so an unchanged row yields the caller's version string.
                before = new(before); before["version"] = Version(before); before["id"] = before[def.Key];
                before["code"] = before[mode == "types" ? "Kodu" : "YaziciAdi"]; before["name"] = before.GetValueOrDefault("Adi") ?? string.Empty;
                if (item.Version != S(before, "version")) throw new CardRuleException("Tanım değişmiş. Listeyi yenileyin.", 409);
            }
            var values = new Dictionary<string, object?>();
            // Accepted fields are Kodu, Adi and KomisyonOran for types and only YaziciAdi for
            // printers; any other key, including Adi for printers, rejects the whole batch.
            foreach (var p in item.Values)
            {
                var k = p.Key; var e = p.Value;
                // KomisyonOran accepts a JSON string, parsed by RestaurantRules.Decimal, or a JSON
                // number; any other JSON kind makes GetDecimal throw.
                if (mode == "types" && k == "KomisyonOran") values[k] = e.ValueKind == JsonValueKind.String
                    ? RestaurantRules.Decimal(e.GetString()) : e.GetDecimal();
                else if (k == (mode == "types" ? "Kodu" : "YaziciAdi") || (mode == "types" && k == "Adi"))
                    values[k] = e.GetString() ?? string.Empty;
                else throw new ArgumentException("Restoran tanım alanı geçersiz.");
            }
            // Only inserts get defaults for missing fields; updates write just the fields that
            // were supplied.
            if (before is null)
            {
                values.TryAdd(mode == "types" ? "Kodu" : "YaziciAdi", string.Empty);
                if (mode == "types") { values.TryAdd("Adi", string.Empty); values.TryAdd("KomisyonOran", 0m); }
            }
            var key = mode == "types" ? "Kodu" : "YaziciAdi";
            // An update that does not send a new code is checked with its stored code.
            var code = Convert.ToString(values.GetValueOrDefault(key) ?? before?.GetValueOrDefault(key)) ?? string.Empty;
            // Excludes the item's own key from the uniqueness check. Earlier items of the batch
            // are already written in this transaction, so a second item with a code used earlier
            // in the same batch fails here.
            var duplicate = await Rows(tx, $"SELECT TOP(1) [{def.Key}] FROM dbo.[{def.Table}] WITH(UPDLOCK,HOLDLOCK) " +
                $"WHERE [{key}]=@code AND [{def.Key}]<>@id", ct, ("@code", code), ("@id", item.Id));
            if (duplicate.Count > 0) throw new CardRuleException("Bu kod/ad zaten kayıtlı. Değerini değiştirin.", 409);
            // The last argument tells the schema check whether this is an insert.
            SqlRecordSchema.Validate(schema, values, before is null);
            var id = await SqlRecordWriter.Write(connection, tx, def.Table, def.Key, item.Id, values, timeout, ct);
            ids.Add(id);
            // The audit copy starts from the locked row and overlays the written values, so the
            // log shows the full record after the change.
            var saved = before is null ? new Dictionary<string, object?>() : new Dictionary<string, object?>(before);
            foreach (var p in values) saved[p.Key] = p.Value;
            await Audit(tx, mode, id, saved, before is null ? "Ekle" : "Düzenle", ct);
        }
        await transaction.CommitAsync(ct);
        return [.. ids];
    }
    /// <summary>
    /// Finds the row through Read inside the transaction, so a row the listing would not show to
    /// this user counts as access denied. For movements, the matching customer ledger lines are
    /// checked and deleted first, and their count is returned as LineCount.
    /// </summary>
    internal async Task<object> Delete(string mode, RestaurantDelete input, CancellationToken ct)
    {
        if (input.Scope != context.Scope || input.Id <= 0) throw new ErpAccessDeniedException();
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var tx = (SqlTransaction)transaction;
        var all = await Read(mode, tx, ct);
        // Key columns match Definition for types and printers; movements and jobs use Id.
        var row = all.SingleOrDefault(r => I(r, mode == "types" ? "YemekCekTurId" : "Id") == input.Id)
            ?? throw new ErpAccessDeniedException();
        if (S(row, "version") != input.Version) throw new CardRuleException("Kayıt değişmiş. Listeyi yenileyin.", 409);
        string table, key;
        if (mode is "printers" or "types") (table, key) = Definition(mode);
        else if (mode == "movements") (table, key) = ("YemekCekleri", "Id");
        else if (mode == "jobs") (table, key) = ("RestaurantYazdirmalari", "Id");
        else throw new ArgumentException("Silme modu geçersiz.");
        var count = 0;
        if (mode == "movements")
        {
            // Movement type 2 maps to ledger type 15 and every other type to 5, for example Turu 1
            // deletes ledger lines of type 5.
            var type = I(row, "Turu") == 2 ? 15 : 5;
            var lines = await Rows(tx, "SELECT * FROM dbo.CariHareketleri WITH(UPDLOCK,HOLDLOCK) WHERE HareketBelgeId=@id AND Turu=@type",
                ct, ("@id", input.Id), ("@type", type));
            // Every linked ledger line must belong to the company, an allowed department and the
            // same customer, and hidden lines need CanHidden. One mismatch aborts the delete
            // before anything is removed.
            foreach (var line in lines)
            {
                if (S(line, "SirketKodu") != context.Company || !Department(S(line, "BolumKodu")) ||
                    I(line, "CariId") != I(row, "CariId") || (line.GetValueOrDefault("GizliBelge") is true && !context.CanHidden))
                    throw new ErpAccessDeniedException();
            }
            using var d = Command(tx, "DELETE dbo.CariHareketleri WHERE HareketBelgeId=@id AND Turu=@type AND SirketKodu=@company");
            d.Parameters.AddWithValue("@id", input.Id); d.Parameters.AddWithValue("@type", type);
            count = await d.ExecuteNonQueryAsync(ct);
        }
        // The audit is written before the delete and uses the listed row with its joined names. It
        // shares the transaction, so it disappears if the delete fails.
        await Audit(tx, mode, input.Id, row, "Sil", ct);
        // The extra company filter is added only for movements.
        using var q = Command(tx, $"DELETE dbo.[{table}] WHERE [{key}]=@id" + (mode == "movements" ? " AND SirketKodu=@company" : ""));
        q.Parameters.AddWithValue("@id", input.Id);
        var n = await q.ExecuteNonQueryAsync(ct);
        // Any count other than one row throws. The transaction is then disposed without commit,
        // which rolls back the ledger deletes as well.
        if (n != 1) throw new CardRuleException("Kayıt silinemedi.", 409);
        await transaction.CommitAsync(ct);
        return new { Success = true, LineCount = count };
    }
    /// <summary>
    /// Picks the audit category and subtype from the mode, and sets the add and delete flags from
    /// the action text. Movements log a detail line with amounts in tr-TR format, so Tutar 1234.5
    /// is shown as "1.234,50". Jobs log their type, time and printer. Other modes log a card code
    /// (Kodu for types and production, YaziciAdi otherwise) with Adi.
    /// </summary>
    internal Task Audit(SqlTransaction tx, string mode, int id, IReadOnlyDictionary<string, object?> row, string action, CancellationToken ct) =>
        ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.Identity.UserId, context.UserName,
            mode == "production" ? 9 : mode is "types" or "movements" ? 6 : 45, mode switch
            { "types" => 1, "movements" => 2, "printers" => 5, "jobs" => 13, _ => 3 }, id,
            RestaurantRules.Title(mode) + " · " + action, action == "Ekle", ct, action == "Sil", null,
            mode == "movements" ? $"Tarih: {S(row, "Tarih")} · No: {S(row, "No")} · Tür: {S(row, "TurAdi")} · Tutar: {N(row, "Tutar").ToString("N2", CultureInfo.GetCultureInfo("tr-TR"))} TL · Cari: {S(row, "CariKodu")} {S(row, "CariAdi")} · {S(row, "Aciklama")}" :
            mode == "jobs" ? $"Görev: {id} · {S(row, "TurAdi")} · Tarih: {S(row, "YazdirmaZamani")} · Yazıcı: {S(row, "YaziciAdi")}" :
            ErpBusinessLog.Card(S(row, mode is "types" or "production" ? "Kodu" : "YaziciAdi"), S(row, "Adi")));
    /// <summary>
    /// Fixed names and types of every row PrintData returns; columns the query does not produce
    /// come back as null.
    /// </summary>
    internal static readonly ReportDataColumn[] PrintColumns =
    [
        new("MasaAdi","string"),new("MasaKodu","int"),new("MasaId","int"),new("Id","int"),
        new("Aciklama","string"),new("AcilisZaman","dateTime"),new("AdisyonAcanKullaniciAdi","string"),
        new("KisiSayisi","int"),new("Yazdiran","string"),new("Miktar","decimal"),new("Fiyat","decimal"),
        new("FiyatDahil","decimal"),new("IndirimTutar","decimal"),new("Genel","decimal"),new("KdvOran","decimal"),
        new("KdvTutar","decimal"),new("Net","decimal"),new("MalzemeKodu","string"),new("MalzemeAdi","string"),
        new("MalzemeKategori","string"),new("MalzemeAltKategori","string"),new("Birim","string"),
        new("YaziciAdi","string"),new("DetailId","int")
    ];
    /// <summary>
    /// Type 1 prints every line of the table's open bill. Type 2 prints only detail lines not yet
    /// marked as printed in the kitchen, and only those whose material has a printer. Within a
    /// transaction the bill rows stay locked so CompletePrint can compare versions.
    /// </summary>
    internal async Task<(Dictionary<string,object?> Job, List<Dictionary<string,object?>> Rows, string Version)> PrintData(int id, int type, SqlTransaction? tx, CancellationToken ct)
    {
        if (type is not 1 and not 2 || id <= 0) throw new ArgumentException("Tek bir adisyon/mutfak görevi seçin.");
        var jobs = await Read("jobs", tx, ct);
        // The job must be visible through Read and have the requested document type, otherwise
        // access is denied.
        var job = jobs.SingleOrDefault(r => I(r, "Id") == id && I(r, "YazdirilacakBelgeTuru") == type)
            ?? throw new ErpAccessDeniedException();
        using var q = Command(tx);
        // MaterialService.Scope adds its parameters to q, so it runs before the SQL text that
        // embeds the fragment is assigned.
        var access = MaterialService.Scope(q, context.Access, "m");
        q.Parameters.AddWithValue("@table", I(job, "YazdirilacakBelgeId")); q.Parameters.AddWithValue("@writer", S(job, "Yazdiran"));
        // FiyatDahil divides Genel by Miktar and guards against zero: Genel 90 and Miktar 3 give
        // 30, and Miktar 0 gives 0.
        q.CommandText = $"SELECT a.*,d.Id DetailId,d.MalzemeId,d.MutfakYazildi,d.MutfakYazdiran,d.Miktar,d.Fiyat,\r\n" +
            $"d.IndirimTutar,d.Genel,d.KdvOran,d.KdvTutar,d.Net,t.Adi MasaAdi,t.No MasaKodu,\r\n" +
            $"m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.Kategorikodu MalzemeKategori,m.AltKategorikodu MalzemeAltKategori,\r\n" +
            $"ISNULL(m.Brm1,N'') Birim,m.RestaurantYazicisi YaziciAdi,\r\n" +
            $"CASE WHEN m.SirketKodu=@company AND {access} THEN 1 ELSE 0 END AuthorizedMaterial,@writer Yazdiran,\r\n" +
            $"CASE WHEN d.Miktar=0 THEN CAST(0 AS decimal(28,10)) ELSE d.Genel/d.Miktar END FiyatDahil\r\n" +
            $"FROM dbo.RestaurantAdisyonlar a{(tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)")}\r\n" +
            "JOIN dbo.RestaurantMasalar t ON t.Id=a.MasaId AND t.SirketKodu=@company\r\nJOIN dbo.RestaurantAdisyonDetay d ON d.AdisyonId=a.Id\r\n" +
            $"LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId\r\nWHERE a.MasaId=@table AND ISNULL(a.Kapatildi,0)=0 {(type == 2 ? "AND ISNULL(d.MutfakYazildi,0)=0" : "")} ORDER BY d.Id";
        var rows = await MaterialService.Read(q, ct);
        // A line whose material is missing, belongs to another company or is outside the user's
        // scope yields AuthorizedMaterial 0, and that denies the whole print, as does a hidden
        // line without CanHidden.
        if (rows.Any(r => I(r, "AuthorizedMaterial") != 1 || (r.GetValueOrDefault("GizliBelge") is true && !context.CanHidden)))
            throw new ErpAccessDeniedException();
        // The version covers the job and all fetched lines before the type 2 printer filter is
        // applied.
        var version = Version(new { job, rows });
        // For type 2 the Id column carries the detail line id instead of the bill id, so a kitchen
        // row with DetailId 57 is returned with Id 57.
        return (job, rows.Where(r => type == 1 || r.GetValueOrDefault("YaziciAdi") is not null).Select(r =>
            PrintColumns.ToDictionary(c => c.Name, c => c.Name == "Id" && type == 2 ? r.GetValueOrDefault("DetailId") : r.GetValueOrDefault(c.Name))).ToList(), version);
    }
    /// <summary>
    /// Can be called again safely: a job already marked successful is committed unchanged.
    /// Otherwise the print data is rebuilt under locks and must match the version the agent
    /// printed. On a mismatch nothing is marked and the job is not reprinted automatically.
    /// </summary>
    internal async Task CompletePrint(RetailAgentJob job, CancellationToken ct)
    {
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var tx = (SqlTransaction)transaction;
        var rows = await Read("jobs", tx, ct);
        var current = rows.SingleOrDefault(r => I(r, "Id") == job.QueueId) ?? throw new ErpAccessDeniedException();
        if (current.GetValueOrDefault("Basarili") is true) { await transaction.CommitAsync(ct); return; }
        var data = await PrintData(job.QueueId, job.Variant, tx, ct);
        if (data.Version != job.SourceVersion) throw new CardRuleException("Baskı sırasında adisyon değişmiş. Yazıcı sonucunu kontrol edin; otomatik tekrar yapılmadı.", 409);
        // Marks only the detail lines that were sent to a printer, so lines without a printer stay
        // pending for the kitchen.
        if (job.Variant == 2) foreach (var row in data.Rows)
        {
            using var d = Command(tx, "UPDATE dbo.RestaurantAdisyonDetay SET MutfakYazildi=1,MutfakYazdiran=@writer WHERE Id=@id");
            d.Parameters.AddWithValue("@writer", S(data.Job, "Yazdiran")); d.Parameters.AddWithValue("@id", I(row, "DetailId"));
            await d.ExecuteNonQueryAsync(ct);
        }
        // Completion time is the server's local clock.
        using var q = Command(tx, "UPDATE dbo.RestaurantYazdirmalari SET Basarili=1,BasariliZamani=@now WHERE Id=@id");
        q.Parameters.AddWithValue("@now", DateTime.Now); q.Parameters.AddWithValue("@id", job.QueueId); await q.ExecuteNonQueryAsync(ct);
        await Audit(tx, "jobs", job.QueueId, data.Job, "Baskı tamamlandı", ct);
        await transaction.CommitAsync(ct);
    }
    /// <summary>
    /// With apply false, the plan is computed and the transaction rolled back, returning the plan
    /// and version. With apply true, Confirmed must be set and input.Version must equal a freshly
    /// computed version before production headers and lines are written. All of this happens in one
    /// transaction.
    /// </summary>
    internal async Task<object> Production(RestaurantProductionRequest input, bool apply, CancellationToken ct)
    {
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        var (from, to) = RestaurantRules.Dates(input.From, input.To);
        // The user's own department must itself be allowed, because every production record is
        // stamped with it.
        if (!Department(context.Department)) throw new ErpAccessDeniedException();
        if (apply && !input.Confirmed) throw new ArgumentException("Üretim için işlem onayı gerekir.");
        await using var transaction = await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var tx = (SqlTransaction)transaction;
        // Takes a per-company application lock owned by the transaction with zero wait; a negative
        // result means another run holds it, and the lock is released at commit or rollback.
        using (var gate = Command(tx, "DECLARE @result int; EXEC @result=sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=0; SELECT @result;"))
        { gate.Parameters.AddWithValue("@key", "Web App:RestaurantProduction:" + context.Company); if (Convert.ToInt32(await gate.ExecuteScalarAsync(ct)) < 0) throw new CardRuleException("Bu şirket için restoran üretimi zaten sürüyor.", 409); }
        var reads = new List<object>();
        // Shadows the member Rows so that every result read here is also added to reads and
        // therefore changes the version when its data changes.
        async Task<List<Dictionary<string, object?>>> Rows(string sql, params (string Name, object Value)[] args)
        {
            var r = await this.Rows(tx, sql, ct, args); reads.Add(r); return r;
        }
        using var mq = Command(tx); var ms = MaterialService.Scope(mq, context.Access, "m");
        mq.CommandText = "SELECT m.* FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.SirketKodu=@company AND " + ms + " ORDER BY m.MalzemeId";
        // Materials are limited to the user's scope, and M denies access for any material outside
        // that set.
        var mats = await MaterialService.Read(mq, ct); var materials = mats.ToDictionary(r => I(r, "MalzemeId")); reads.Add(materials.Values.ToArray());
        Dictionary<string, object?> M(int id) => materials.GetValueOrDefault(id) ?? throw new ErpAccessDeniedException();
        var recipes = await Rows("SELECT * FROM dbo.UretimReceteleri WITH(HOLDLOCK) WHERE SirketKodu=@company AND Aktif=1 ORDER BY ReceteId", ("@company", context.Company));
        var details = await Rows("SELECT d.* FROM dbo.UretimReceteDetaylari d WITH(HOLDLOCK) JOIN dbo.UretimReceteleri r ON r.ReceteId=d.ReceteId WHERE r.SirketKodu=@company AND r.Aktif=1 ORDER BY d.Id", ("@company", context.Company));
        var movements = await Rows("SELECT * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<=@to AND Turu IN(7,8,9,25,26) ORDER BY ID", ("@company", context.Company), ("@from", from), ("@to", to));
        var warehouses = await Rows("SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", ("@company", context.Company));
        var productions = await Rows("SELECT * FROM dbo.Uretimler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Ozelkod=N'Restaurant' AND Tarih>=@from AND Tarih<=@to ORDER BY UretimId", ("@company", context.Company), ("@from", from), ("@to", to));
        // The result is only kept for the version: a change to any incoming line of an active
        // recipe component up to the end date invalidates an earlier preview.
        await Rows("SELECT d.* FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) WHERE d.SirketKodu=@company AND d.GirisCikisKodu=1 AND d.Tarih<=@to AND EXISTS(SELECT 1 FROM dbo.UretimReceteDetaylari rd JOIN dbo.UretimReceteleri r ON r.ReceteId=rd.ReceteId WHERE r.SirketKodu=@company AND r.Aktif=1 AND rd.MalzemeId=d.MalzemeId) ORDER BY d.ID", ("@company", context.Company), ("@to", to));
        // Read only so the version also covers existing production lines that a recalculation
        // would rewrite.
        if (input.Recalculate)
            await Rows("SELECT d.* FROM dbo.BelgeDetaylari d WITH(HOLDLOCK) JOIN dbo.MalzemeFisleri h ON h.Id=d.BelgeId AND h.Turu=d.Turu JOIN dbo.Uretimler u ON u.UretimId=h.UretimId WHERE u.SirketKodu=@company AND u.Ozelkod=N'Restaurant' AND u.Tarih>=@from AND u.Tarih<=@to ORDER BY d.ID", ("@company", context.Company), ("@from", from), ("@to", to));
        var lineSchema = await SqlRecordSchema.Read(connection, tx, "BelgeDetaylari", timeout, ct);
        // Turns a quantity into the base quantity using the computed-column rule that the line
        // schema defines for AnaMiktari.
        decimal Line(decimal quantity) => SqlRecordSchema.ComputedDecimal(lineSchema, "AnaMiktari", quantity);
        IReadOnlyList<RestaurantProductionItem> plan;
        // The planner signals forbidden data with UnauthorizedAccessException, which is reported
        // like every other access failure here.
        try { plan = RestaurantProductionRules.Plan(materials, recipes, details, movements, warehouses, from, Department, Line, context.CanHidden); }
        catch (UnauthorizedAccessException) { throw new ErpAccessDeniedException(); }
        var recipeById = recipes.ToDictionary(r => I(r, "ReceteId"));
        // Scope, date range, the recalculation flag and every read feed the version, so changing
        // any of them requires a new preview.
        var version = Version(new { scope = context.Scope, range = (from, to), recalc = input.Recalculate, reads });
        // The preview reports how many existing productions a recalculation would touch, or 0 when
        // Recalculate is off.
        if (!apply) { await transaction.RollbackAsync(ct); return new RestaurantProductionPlan(context.Scope, version, plan.ToArray(), input.Recalculate ? productions.Count : 0); }
        if (version != input.Version) throw new CardRuleException("Üretim kaynakları değişmiş. Önizlemeyi yenileyin.", 409);
        var report = new List<string>(); var created = new List<int>();
        foreach (var item in plan)
        {
            // Items with zero or negative quantity only add their note to the report, which also
            // keeps the later division by item.Quantity from reaching zero.
            ct.ThrowIfCancellationRequested(); if (item.Quantity <= 0m) { report.Add(item.Code + " · " + item.Note); continue; }
            var material = M(item.MaterialId); var recipe = recipeById[item.RecipeId]; var now = DateTime.Now;
            var scope = new ErpNumberScope(context.Company, context.Identity.UserId, context.Department, 9, 3);
            // Uses the standard numbering option when there is one; otherwise it falls back to
            // manual with Id 0 and an empty number.
            var number = (await ErpNumbering.Read(connection, tx, scope, ct, true))
                .FirstOrDefault(n => n.Mode == "standard") ?? new ErpNumberOption(0, "manual", string.Empty, string.Empty, 0);
            // A previewed number is consumed; without one, a positive template id just has its
            // counter incremented; the manual fallback changes nothing and leaves No empty.
            if (number.Preview.Length > 0) await ErpNumbering.Consume(connection, tx, scope, number.Mode, number.Id, number.Preview, ct);
            else if (number.Id > 0)
            {
                using var numberQuery = Command(tx, "UPDATE dbo.NumaraSablonu SET No=No+1 WHERE ID=@id AND SirketKodu=@company");
                numberQuery.Parameters.AddWithValue("@id", number.Id); await numberQuery.ExecuteNonQueryAsync(ct);
            }
            // Header dated to the end of the range, with expiry one year from today and end time
            // thirty minutes after the range end.
            var values = new Dictionary<string, object?>
            {
                ["No"] = number.Preview, ["UrunAgaci"] = false, ["Aciklama"] = "Restaurant Üretimi " + item.Name, ["Tarih"] = to, ["Ozelkod"] = "Restaurant", ["BolumKodu"] = context.Department, ["IsEmriId"] = 0,
                ["AmbarId"] = I(recipe, "AmbarCiktiId"), ["UretimYapan1"] = context.UserName + " · Web App", ["UretimYapan2"] = context.UserName + " · Web App",
                ["KaliteKontrolSorumlusu"] = string.Empty, ["UretimMuduru"] = string.Empty, ["KKontDolumPaketNo"] = string.Empty, ["KKontTankDepoNo"] = string.Empty,
                ["SktTarihi"] = DateTime.Today.AddDays(365), ["PartiNo"] = string.Empty, ["SirketKodu"] = context.Company, ["BaslangicTarihi"] = now, ["BitisTarihi"] = to.AddMinutes(30),
                ["Durumu"] = 2, ["BrmCarpani"] = 1m, ["MalzemeId"] = item.MaterialId, ["Miktar"] = item.Quantity, ["AnaMiktari"] = item.Quantity, ["GercekMiktar"] = item.Quantity,
                ["Brm"] = InvoiceUnits.Read(material).Single(u => u.Sequence == 1).Name, ["ReceteId"] = item.RecipeId
            };
            // Cost totals on the production header start at zero.
            foreach (var key in new[] { "HammaddeTutari", "IscilikTutari", "Masraf1Tutar", "Masraf2Tutar", "KarTutar", "ToplamTutar", "BrmMaliyet", "YogunlukMaliyet" }) values[key] = 0m;
            var productionId = await WriteProduction(tx, "Uretimler", "UretimId", 0, values, ct); created.Add(productionId);
            var components = details.Where(d => I(d, "ReceteId") == item.RecipeId).ToArray();
            var hasFire = components.Any(d => N(d, "FireMiktar") > 0m);
            // Type 27 starts at zero even when no waste header is written, so the output total can
            // always add it.
            var headers = new Dictionary<int, int>(); var totals = new Dictionary<int, decimal> { [25] = 0m, [26] = 0m, [27] = 0m };
            // Types 25 and 26 always get a header, and type 27 only when some component has waste.
            // Type 26 uses the recipe's output warehouse and the others its source warehouse.
            foreach (var typ in hasFire ? new[]{25,26,27} : new[]{25,26})
            {
                var wid = typ==26 ? I(recipe,"AmbarCiktiId") : I(recipe,"AmbarId");
                var erp = typ switch{25=>"Sarf Fişi,Parti No: ",26=>"Üretimden Giriş Fişi ,Parti No: ",_=>"Fireler"};
                headers[typ] = await WriteProduction(tx, "MalzemeFisleri", "Id", 0, new Dictionary<string, object?>{
                    ["Aciklama"] = number.Preview + " Nolu Üretimden Oluşan " + erp, ["AmbarId"] = wid, ["BolumKodu"] = context.Department, ["Durumu"]=0,
                    ["No"] = "Uretim" + number.Preview + (typ==26?"":" Parti : "), ["SirketKodu"]=context.Company, ["Tarih"]=to, ["Turu"]=typ,
                    ["UretimId"]=productionId, ["EkleyenKullaniciId"]=context.Identity.UserId, ["EkleyenKullaniciAdiSoyadi"]=context.UserName + " · Web App", ["EklemeZamani"]=now}, ct);
            }
            foreach (var detail in components)
            {
                // Price is taken from the latest incoming line of types 90, 1 or 24 on or before
                // the end date, or 0 when there is none.
                var component = M(I(detail, "MalzemeId")); var price = await ProductionPrice(tx, I(detail, "MalzemeId"), to, false, ct);
                // Each component gets a type 25 line and, when its own FireMiktar is positive, a
                // type 27 line; headers[27] then exists because hasFire is true.
                foreach(var typ in N(detail,"FireMiktar")>0m?new[]{25,27}:new[]{25})
                {
                    // Quantity is scaled from the recipe's base quantity to the planned quantity,
                    // using the component's AnaMiktari for type 25 or its FireMiktar for type 27.
                    var no = RestaurantProductionRules.Scale(N(recipe,"AnaMiktari"), item.Quantity, N(detail, typ==25?"AnaMiktari":"FireMiktar"));
                    var line = no * price;
                    totals[typ] += line;
                    // The recipe's source warehouse code is set only when the component's
                    // warehouse is one of the company's warehouses; otherwise the line gets no
                    // AmbarKodu.
                    var targetWarehouse = warehouses.Any(w => I(w,"ID") == I(detail,"AmbarId"))
                        ? warehouses.SingleOrDefault(w => I(w, "ID") == I(recipe, "AmbarId")) : null;
                    await ProductionLine(tx, headers[typ], typ, productionId, component, no, price, to,
                        "Uretim" + number.Preview + " Parti : ", targetWarehouse is null ? null : S(targetWarehouse, "AmbarKodu"), ct);
                }
            }
            // Output value is consumption plus waste: 120 plus 30 gives 150, and for a quantity of
            // 10 the output unit price is 15.
            totals[26] = totals[25] + totals[27];
            // Single throws when the recipe's output warehouse is not among the company's
            // warehouses, which rolls back the whole run.
            await ProductionLine(tx, headers[26], 26, productionId, material, item.Quantity, totals[26] / item.Quantity, to,
                "Uretim" + number.Preview, S(warehouses.Single(w => I(w, "ID") == I(recipe, "AmbarCiktiId")), "AmbarKodu"), ct);
            // Each written header receives the total of its own type.
            foreach (var pair in headers) await WriteProduction(tx, "MalzemeFisleri", "Id", pair.Value, new Dictionary<string, object?>{["Tutar"] = totals[pair.Key]}, ct);
            await Audit(tx, "production", productionId, new Dictionary<string, object?> { ["Kodu"] = number.Preview, ["Adi"] = item.Name }, "Ekle", ct);
            report.Add(number.Preview + " · " + item.Name + " · Üretildi: " + item.Quantity.ToString("N2", CultureInfo.GetCultureInfo("tr-TR")));
        }
        // Both the existing productions in range and the ones just created are recalculated.
        if (input.Recalculate)
            foreach (var id in productions.Select(p => I(p, "UretimId")).Concat(created))
                if (await RecalculateProduction(tx, id, ct)) report.Add(id + " · Üretim maliyeti yeniden hesaplandı.");
        await transaction.CommitAsync(ct);
        return new { Success = true, CreatedCount = created.Count, Report = report };
    }
    /// <summary>
    /// The schema is read on each call so every table is validated before it is written; id 0
    /// inserts and returns the new key.
    /// </summary>
    private async Task<int> WriteProduction(SqlTransaction tx, string table, string key, int id, Dictionary<string,object?> values, CancellationToken ct)
    {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, table, timeout, ct), values, id == 0);
        return await SqlRecordWriter.Write(connection, tx, table, key, id, values, timeout, ct);
    }
    /// <summary>
    /// Uses the material's first-sequence unit. Type 26 lines get GirisCikisKodu 1 and all others
    /// -1, and the listed tax, discount and link fields are zeroed.
    /// </summary>
    private async Task ProductionLine(SqlTransaction tx, int header, int type, int production, Dictionary<string,object?> material, decimal quantity, decimal price, DateTime date, string no, string? warehouse, CancellationToken ct)
    {
        var unit = InvoiceUnits.Read(material).Single(u => u.Sequence == 1);
        var value = quantity * price;
        var values = new Dictionary<string, object?>
        {
            ["MalzemeId"]=I(material,"MalzemeId"), ["Tarih"]=date, ["No"]=no, ["GizliBelge"]=false,["AnaMiktari"]=quantity,["BelgeId"]=header,["IrsaliyeId"]=header,
            ["BolumKodu"]=context.Department, ["Brm"]=unit.Name, ["BrmCarpani"]=unit.Factor, ["BrmFiyati"]=price, ["Miktar"]=quantity, ["BrmSira"]=unit.Sequence,
            ["Aciklama"]=S(material,"Adi"), ["Turu"]=type, ["GirisCikisKodu"]=type==26?1:-1, ["Brut"]=value, ["Net"]=value, ["GenelTutar"]=value,["SirketKodu"]=context.Company
        };
        foreach (var key in new[] { "KdvOran", "LotId", "EkKdv", "PlasiyerId", "PersonelId", "CariHesapId", "CariHesapSubeId", "Isk1", "Isk2", "Isk3", "Isk4", "Isk5", "Isk6", "Isk1Tutar", "Isk2Tutar", "Isk3Tutar", "Isk4Tutar", "Isk5Tutar", "Isk6Tutar", "IskTutari", "Masraf", "Kdv", "BorsaTescilUcretOrani", "SgkPrimKesintisiOrani", "GvStopajOrani", "GenelIsk1", "GenelIskTutar1", "IsTanimId", "IsTanimKalemDetayId", "TevfikatPay", "TevfikatPayda", "TevfikatTutar" })
            values[key] = 0;
        if (warehouse is not null) values["AmbarKodu"] = warehouse;
        await WriteProduction(tx, "BelgeDetaylari", "ID", 0, values, ct);
    }
    /// <summary>
    /// Without recost, the latest line of types 90, 1 or 24 prices the material. With recost, types
    /// 1 and 11 are tried first and types 90, 26, 1 and 2 are used when that gives 0 or no row.
    /// </summary>
    internal async Task<decimal> ProductionPrice(SqlTransaction tx, int material, DateTime date, bool recost, CancellationToken ct)
    {
        if (!recost)
            return await Single("90,1,24");
        var value = await Single("1,11");
        return value > 0 ? value : await Single("90,26,1,2");
        async Task<decimal> Single(string types)
        {
            // The latest incoming line on or before the date wins, ordered by date and then by ID.
            var row = (await Rows(tx, "SELECT TOP(1) * FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND GirisCikisKodu=1 AND Tarih<=@date AND Turu IN(" + types + ") ORDER BY Tarih DESC,ID DESC",
                ct, ("@company", context.Company), ("@material", material), ("@date", date))).SingleOrDefault();
            return row is null ? 0m : RestaurantProductionRules.ExpensePrice(row);
        }
    }
    /// <summary>
    /// Reprices the first type 25 and type 27 headers of a production and their lines. It then
    /// spreads the sum over the type 26 output lines and updates the header totals. It returns
    /// false without touching output when the sum is not positive or no output header exists; the
    /// repriced input lines remain written in the transaction.
    /// </summary>
    private async Task<bool> RecalculateProduction(SqlTransaction tx, int id, CancellationToken ct)
    {
        var headers = await Rows(tx, "SELECT * FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE UretimId=@id AND Turu IN(25,26,27) ORDER BY Id", ct, ("@id", id));
        // Any header from another company or a forbidden department denies the whole
        // recalculation.
        if (headers.Any(h => S(h, "SirketKodu") != context.Company || !Department(S(h, "BolumKodu")))) throw new ErpAccessDeniedException();
        decimal total = 0;
        // Only the first header of each type is repriced.
        foreach (var header in headers.Where(h => I(h,"Turu") is 25 or 27).GroupBy(h => I(h,"Turu")).Select(g=>g.First()))
        {
            var rows = await Rows(tx, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu=@type ORDER BY ID", ct, ("@id",I(header,"Id")), ("@type",I(header,"Turu")));
            decimal sum=0; foreach (var row in rows)
            {
                if (S(row,"SirketKodu")!=context.Company || !Department(S(row,"BolumKodu"))) throw new ErpAccessDeniedException();
                await DemandProductionMaterial(tx,I(row,"MalzemeId"),ct);
                // The recost price is multiplied by the line's unit factor, so price 12,
                // BrmCarpani 2 and Miktar 5 give a unit price of 24 and a line value of 120.
                var price = await ProductionPrice(tx,I(row,"MalzemeId"),(DateTime)header["Tarih"]!,true,ct)*N(row,"BrmCarpani"); var line=price*N(row,"Miktar"); sum+=line;
                await WriteProduction(tx,"BelgeDetaylari","ID",I(row,"ID"),new Dictionary<string,object?>{["BrmFiyati"]=price,["Brut"]=line,["Net"]=line,["GenelTutar"]=line},ct);
            }
            await ProductionHeaderTotal(tx,header,sum,ct); total+=sum;
        }
        var output = headers.FirstOrDefault(h=>I(h,"Turu")==26);
        if (total<=0 || output is null) return false;
        foreach (var header in await Rows(tx,"SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu=26 ORDER BY ID",ct,("@id",I(output,"Id"))))
        {
            if (S(header,"SirketKodu")!=context.Company || !Department(S(header,"BolumKodu"))) throw new ErpAccessDeniedException();
            await DemandProductionMaterial(tx,I(header,"MalzemeId"),ct);
            // A zero output quantity throws, which rolls back the whole production transaction.
            if (N(header,"Miktar")==0) throw new CardRuleException("Üretimden giriş miktarı sıfır; maliyet güncellenemedi.", 409);
            // Each output line carries the full total; a total of 150 over Miktar 10 gives a
            // BrmFiyati of 15.
            await WriteProduction(tx,"BelgeDetaylari","ID",I(header,"ID"),new Dictionary<string,object?>{["BrmFiyati"]=total/N(header,"Miktar"),["Brut"]=total,["Net"]=total,["GenelTutar"]=total},ct);
        }
        await ProductionHeaderTotal(tx,output,total,ct);
        await Audit(tx,"production",id,new Dictionary<string,object?>{["Kodu"]=S(output,"No"),["Adi"]="Maliyet güncelleme"},"Düzenle",ct);
        return true;
    }
    /// <summary>
    /// Writes the same sum to all header amount fields and stamps the current user and time as the
    /// editor.
    /// </summary>
    private Task<int> ProductionHeaderTotal(SqlTransaction tx,Dictionary<string,object?> h,decimal sum,CancellationToken ct)=>WriteProduction(tx,"MalzemeFisleri","Id",I(h,"Id"),new Dictionary<string,object?>{["Brut"]=sum,["Net"]=sum,["GenelToplam"]=sum,["Tutar"]=sum,["DuzeltenKullaniciId"]=context.Identity.UserId,["DuzeltenKullaniciAdiSoyadi"]=context.UserName+" · Web App",["DuzeltmeZamani"]=DateTime.Now},ct);
    /// <summary>
    /// Exactly one matching material in the company and the user's scope must exist; anything else
    /// denies access.
    /// </summary>
    private async Task DemandProductionMaterial(SqlTransaction tx, int id, CancellationToken ct)
    {
        using var q = Command(tx); q.Parameters.AddWithValue("@id", id);
        q.CommandText = "SELECT COUNT(*) FROM dbo.Malzemeler m WITH(HOLDLOCK) WHERE m.SirketKodu=@company AND m.MalzemeId=@id AND "+MaterialService.Scope(q,context.Access,"m");
        if (Convert.ToInt32(await q.ExecuteScalarAsync(ct)) != 1) throw new ErpAccessDeniedException();
    }
}
