/*
 * Stores report layouts in two SQL Server tables: read-mostly ERP designs in dbo.ReportsLayout and
 * web designs in dbo.WebReportLayout, scoped to menu.SirketNo and the active user. Each public
 * method opens its own connection from menu, and every write runs in a Serializable transaction
 * that re-reads the target row under UPDLOCK,HOLDLOCK, checks an optimistic version token, changes
 * the data, writes an audit row and then commits. Web rows use the hex of their Revision bytes as
 * the token, while ERP rows use the hex SHA-256 of their layout bytes. ImportMissing and
 * DocumentLayout serialize concurrent creators with sp_getapplock before inserting.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Dependencies: menu supplies connections, SirketNo and AktifKullanici, settings supplies the
/// command timeout, and renderer is passed only to ReportLayoutService.NormalizeErpLayout.
/// </summary>
internal sealed class ReportLayoutStore(
    FormMenu menu,
    ErpDatabaseSettings settings,
    IReportRenderer renderer)
{
    /// <summary>
    /// The column aliases used by Row; revision comes back as byte[] and is turned into the hex
    /// version string by callers.
    /// </summary>
    private const string Projection = "Id id,Modul module,Tur type,Adi name,KopyaSayisi copies,LayoutXml layout,Revision revision";

    /// <summary>
    /// Copies this company's ERP designs for one module/type that have no web copy yet, linked
    /// through SourceErpId. It returns "" when nothing was skipped, a setup notice when the web
    /// tables are missing, or a summary of the skipped designs.
    /// </summary>
    internal async Task<string> ImportMissing(int module, int type,
        CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Checks that the tables exist before opening the transaction, so a database without the
        // web schema gets a message instead of a SQL error.
        using (var check = Command(c, null, "SELECT CASE WHEN OBJECT_ID('dbo.WebReportLayout','U') IS NOT NULL AND OBJECT_ID('dbo.WebReportLayoutAudit','U') IS NOT NULL THEN 1 ELSE 0 END"))
            if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) != 1)
                return "Otomatik aktarım için 006-WebReportLayout.sql kurulmalıdır.";
        // Any exception after this point leaves the transaction uncommitted, and disposal rolls
        // back every insert made so far.
        using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The app lock is owned by the transaction, so it is released at commit or rollback. Two
        // imports for the same company, module and type run one after another, and a wait of more
        // than 15000 ms raises error 51020 and aborts the import.
        using (var check = Command(c, t, "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; IF @r<0 THROW 51020,'Report import lock unavailable',1;", ("@resource", $"Web App Report Import:{menu.SirketNo}:{module}:{type}")))
            await check.ExecuteNonQueryAsync(ct);
        // Candidates are the company's own rows plus shared rows whose SirketNo is NULL.
        // UPDLOCK,HOLDLOCK on the NOT EXISTS range makes a concurrent insert of the same
        // SourceErpId wait until this transaction commits.
        var candidates =await Rows(c, t, """
            SELECT r.ID id,r.Adi name,ISNULL(r.KopyaSayisi,1) copies,r.Report layout
            FROM dbo.ReportsLayout r
            WHERE r.Modul=@module AND r.Tur=@type AND (r.SirketNo=@company OR r.SirketNo IS NULL)
            AND NOT EXISTS(SELECT 1 FROM dbo.WebReportLayout w WITH(UPDLOCK,HOLDLOCK)
                WHERE w.SirketKodu=@company AND w.Modul=@module AND w.Tur=@type AND w.SourceErpId=r.ID)
            ORDER BY r.ID
            """, ct, ("@module", module), ("@type", type));
        // Collects one "name: reason" line for each design, whether it came from the ERP table or
        // a lot file, that failed validation or normalization.
        var skipped = new List<string>();
        // The lot .repx files are imported after the candidate query, inside the same transaction
        // and lock. `type is 1 or 2` is a pattern, so it means type 1 or type 2.
        if (module == 19 && type is 1 or 2)
            await ImportLotFiles(c, t, type, skipped, ct);
        foreach (var row in candidates) {
            var name = Convert.ToString(row["name"])!;
            var copies = Convert.ToInt32(row["copies"]);
            byte[] bytes;
            // Only ArgumentException, and CardRuleException with status 409, turn into skip
            // entries. Any other failure propagates and cancels the whole import.
            try {
                ReportLayoutService.ValidateMetadata(name, copies);
                bytes = await ReportLayoutService.NormalizeErpLayout(
                    row["layout"] as byte[] ?? [], renderer, ct);
            }
            catch (ArgumentException ex) { skipped.Add(name + ": " + ex.Message); continue; }
            catch (CardRuleException ex) when (ex.Status == 409) {
                skipped.Add(name + ": " + ex.Message);
                continue;
            }
            using var insert = Command(c, t, """
                INSERT dbo.WebReportLayout(SirketKodu,Modul,Tur,Adi,KopyaSayisi,LayoutXml,SourceErpId,CreatedAt,UpdatedAt,Actor,UserId)
                OUTPUT INSERTED.Id VALUES(@company,@module,@type,@name,@copies,@xml,@source,SYSUTCDATETIME(),SYSUTCDATETIME(),@actor,@user)
                """, ("@module", module), ("@type", type), ("@name", name), ("@copies", copies),
                ("@xml", bytes), ("@source", row["id"]), ("@actor", Actor));
            // OUTPUT INSERTED.Id returns the new key, and the audit row records it.
            var id = Convert.ToInt32(await insert.ExecuteScalarAsync(ct));
            await Audit(c, t, id, "AutoImport", ct);
        }
        await t.CommitAsync(ct);
        // For example, two skipped designs give "2 …" followed by the two reasons, one per line.
        return skipped.Count == 0 ? "" :
            $"{skipped.Count} ERP tasarımı web doğrulamasını geçemediği için otomatik aktarılmadı; ERP kaynak listesinde korunuyor.\n"
            + string.Join("\n", skipped);
    }

    private SqlCommand Command(SqlConnection connection, SqlTransaction? transaction,
        string sql, params (string Name, object? Value)[] values)
    {
        var command = new SqlCommand(sql, connection, transaction)
        {
            CommandTimeout = settings.CommandTimeoutSeconds
        };
        command.Parameters.AddWithValue("@company", menu.SirketNo);
        command.Parameters.AddWithValue("@user", menu.AktifKullanici.Id);
        // A null value becomes DBNull.Value, so an absent SourceErpId or name reaches SQL as NULL.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return command;
    }

    private Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction? t, string sql,
        CancellationToken ct, params (string Name, object? Value)[] values)
        => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct,
            [.. values, ("@company", menu.SirketNo), ("@user", menu.AktifKullanici.Id)]);

    /// <summary>
    /// Returns the ERP list and the web list side by side for one module/type. The ERP list is
    /// always read, and the web list stays empty unless all three web tables exist.
    /// </summary>
    internal async Task<object> List(int module, int type, object permissions, CancellationToken ct, string importNotice = "")
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var erp = await Rows(c, null,
            """
            SELECT ID id,Adi name,Modul module,Tur type,ISNULL(KopyaSayisi,1) copies,KayitTarihi createdAt,DuzenlemeTarihi updatedAt
            FROM dbo.ReportsLayout WHERE Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL) ORDER BY Adi,ID
            """, ct, ("@module", module), ("@type", type));
        // Unlike ImportMissing, this check also needs WebReportLayoutDefault, because the web
        // query joins it.
        using var check = Command(c, null,
            "SELECT CASE WHEN OBJECT_ID(N'dbo.WebReportLayout',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.WebReportLayoutDefault',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.WebReportLayoutAudit',N'U') IS NOT NULL THEN 1 ELSE 0 END");
        var available = Convert.ToInt32(await check.ExecuteScalarAsync(ct)) == 1;
        // The LEFT JOIN looks only at the current user's default for the same module/type, so
        // isDefault is 1 on at most the one layout that default points to.
        var rows = available ? await Rows(c, null, """
            SELECT r.Id id,r.Adi name,r.Modul module,r.Tur type,r.KopyaSayisi copies,r.CreatedAt createdAt,r.UpdatedAt updatedAt,
            r.Actor actor,r.Revision revision,CAST(CASE WHEN d.LayoutId=r.Id THEN 1 ELSE 0 END AS bit) isDefault
            FROM dbo.WebReportLayout r LEFT JOIN dbo.WebReportLayoutDefault d ON d.SirketKodu=r.SirketKodu AND d.UserId=@user AND d.Modul=r.Modul AND d.Tur=r.Tur
            WHERE r.SirketKodu=@company AND r.Modul=@module AND r.Tur=@type ORDER BY r.Adi,r.Id
            """, ct, ("@module", module), ("@type", type)) : [];
        // The raw revision bytes become a hex "version" key, which the caller sends back to Change
        // or SaveLayout for the check in Check.
        foreach (var row in rows) {
            row["version"] = Convert.ToHexString((byte[])row["revision"]!);
            row.Remove("revision");
        }
        // importNotice, the result of ImportMissing, is shown only when the web tables are
        // available.
        return new { reports = rows, erp, available, preview = false, permissions,
            note = available
                ? "Web tasarımları şirkete ortaktır; öndeğer kullanıcıya özeldir. Tasarım önizlemesi yalnız yerleşimi gösterir; rapor verisi bağlanmamıştır. " + importNotice
                : "Web tasarım kaydı için şirket veritabanında 006-WebReportLayout.sql kurulmalıdır. ERP tasarımları okunabilir ve dışa aktarılabilir."
        };
    }

    /// <summary>
    /// Returns the raw ERP layout bytes. Rows of another company, empty rows and rows larger than
    /// 5,000,000 bytes are filtered out in SQL, and each of these cases gives the same 409.
    /// </summary>
    internal async Task<byte[]> ErpLayout(int module, int type, int id, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Rows(c, null, """
            SELECT Report layout FROM dbo.ReportsLayout WHERE ID=@id AND Modul=@module AND Tur=@type
            AND (SirketNo=@company OR SirketNo IS NULL) AND DATALENGTH(Report) BETWEEN 1 AND 5000000
            """, ct, ("@id", id), ("@module", module), ("@type", type));
        return rows.SingleOrDefault()?["layout"] as byte[]
            ?? throw new CardRuleException("ERP tasarımı bulunamadı, boş veya boyut sınırını aşıyor.", 409);
    }

    /// <summary>
    /// Reads one web layout by Id, limited to the current company, so an Id from another company
    /// gives 404. Inside a transaction it also takes UPDLOCK,HOLDLOCK, so the row stays locked
    /// until commit.
    /// </summary>
    private async Task<Dictionary<string, object?>> Row(SqlConnection c, SqlTransaction? t, int id,
        CancellationToken ct)
        => (await Rows(c, t, $"SELECT {Projection} FROM dbo.WebReportLayout {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id))).SingleOrDefault()
            ?? throw new CardRuleException("Tasarım bu şirkette bulunamadı. Listeyi yenileyin.", 404);

    /// <summary>
    /// Reads without a transaction, so no lock is held after the call returns.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Read(int id, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        return await Row(c, null, id, ct);
    }

    /// <summary>
    /// Adds one audit row in the caller's transaction, so the audit entry is committed or rolled
    /// back together with the change it records.
    /// </summary>
    private async Task Audit(SqlConnection c, SqlTransaction t, int id, string operation, CancellationToken ct)
    {
        using var q = Command(c, t, """
            INSERT dbo.WebReportLayoutAudit(SirketKodu,UserId,Actor,Source,LayoutId,Operation,CreatedAt)
            VALUES(@company,@user,@actor,N'Web App',@id,@operation,SYSUTCDATETIME())
            """, ("@actor", Actor), ("@id", id), ("@operation", operation));
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Limits the display name to 235 characters before adding " · Web App" (10 characters). A
    /// 300-character name becomes 235 + 10 = 245 characters, and a null name becomes just " · Web
    /// App".
    /// </summary>
    private string Actor => menu.AktifKullanici.DisplayName is { Length: > 235 } actor
        ? actor[..235] + " · Web App" : menu.AktifKullanici.DisplayName + " · Web App";

    internal async Task<int> Create(ReportLayoutCreate input, byte[] bytes, CancellationToken ct)
        => (await CreateSaved(input, bytes, ct)).Id;

    /// <summary>
    /// Inserts a layout and re-reads it in the same transaction, so the returned version is the
    /// Revision the database assigned and the client can use it for the first save.
    /// </summary>
    internal async Task<(int Id, string Revision)> CreateSaved(ReportLayoutCreate input, byte[] bytes, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var id = await Create(c, t, input, bytes, ct);
        var row = await Row(c, t, id, ct);
        var version = Convert.ToHexString((byte[])row["revision"]!);
        await t.CommitAsync(ct);
        return (id, version);
    }

    /// <summary>
    /// Shared insert used by CreateSaved and DocumentLayout. The name is trimmed, and an ErpId of 0
    /// or less is stored as a NULL SourceErpId.
    /// </summary>
    private async Task<int> Create(SqlConnection c, SqlTransaction t, ReportLayoutCreate input,
        byte[] bytes, CancellationToken ct)
    {
        using var q = Command(c, t, """
            INSERT dbo.WebReportLayout(SirketKodu,Modul,Tur,Adi,KopyaSayisi,LayoutXml,SourceErpId,CreatedAt,UpdatedAt,Actor,UserId)
            OUTPUT INSERTED.Id VALUES(@company,@module,@type,@name,@copies,@xml,@source,SYSUTCDATETIME(),SYSUTCDATETIME(),@actor,@user)
            """, ("@module", input.Module), ("@type", input.Type), ("@name", input.Name.Trim()),
            ("@copies", input.Copies), ("@xml", bytes), ("@source", input.ErpId > 0 ? input.ErpId : null),
            ("@actor", Actor));
        var id = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
        await Audit(c, t, id, "Create", ct);
        return id;
    }

    /// <summary>
    /// Optimistic concurrency check: the stored Revision, as uppercase hex, must equal the client's
    /// version exactly. The comparison is ordinal, so a lowercase token fails with 409.
    /// </summary>
    private static void Check(Dictionary<string, object?> row, string version)
    {
        if (Convert.ToHexString((byte[])row["revision"]!) != version)
            throw new CardRuleException("Tasarım başka bir oturumda değişti. Listeyi yenileyip yeniden açın.", 409);
    }

    /// <summary>
    /// Applies the "metadata", "delete" or "default" operation after locking the row and checking
    /// its version. The operation string is also the audit Operation.
    /// </summary>
    internal async Task Change(int id, string operation, ReportLayoutChange input, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var row = await Row(c, t, id, ct);
        Check(row, input.Version);
        // An unknown operation throws after the row is locked but before any write, and the
        // uncommitted transaction rolls back.
        var sql = operation switch {
            "metadata" => "UPDATE dbo.WebReportLayout SET Adi=@name,KopyaSayisi=@copies,UpdatedAt=SYSUTCDATETIME(),Actor=@actor,UserId=@user WHERE Id=@id AND SirketKodu=@company",
            "delete" => "DELETE dbo.WebReportLayoutDefault WHERE LayoutId=@id AND SirketKodu=@company; DELETE dbo.WebReportLayout WHERE Id=@id AND SirketKodu=@company",
            "default" => "UPDATE dbo.WebReportLayoutDefault WITH(UPDLOCK,HOLDLOCK) SET LayoutId=@id WHERE SirketKodu=@company AND UserId=@user AND Modul=@module AND Tur=@type; IF @@ROWCOUNT=0 INSERT dbo.WebReportLayoutDefault(SirketKodu,UserId,Modul,Tur,LayoutId) VALUES(@company,@user,@module,@type,@id)",
            _ => throw new ArgumentException("Tasarım işlemi geçersiz.")
        };
        // Every parameter is bound whatever the operation. @module and @type come from the stored
        // row, not from the input, and a null Name becomes "".
        using var q = Command(c, t, sql, ("@id", id), ("@name", input.Name ?? ""), ("@copies", input.Copies),
            ("@actor", Actor), ("@module", row["module"]), ("@type", row["type"]));
        await q.ExecuteNonQueryAsync(ct);
        await Audit(c, t, id, operation, ct);
        await t.CommitAsync(ct);
    }

    /// <summary>
    /// Replaces the layout XML after the version check and returns the new Revision from OUTPUT
    /// INSERTED.Revision as hex, which becomes the client's next version.
    /// </summary>
    internal async Task<string> SaveLayout(int id, string version, byte[] bytes, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var row = await Row(c, t, id, ct);
        Check(row, version);
        using var q = Command(c, t,
            "UPDATE dbo.WebReportLayout SET LayoutXml=@xml,UpdatedAt=SYSUTCDATETIME(),Actor=@actor,UserId=@user OUTPUT INSERTED.Revision WHERE Id=@id AND SirketKodu=@company",
            ("@xml", bytes), ("@actor", Actor), ("@id", id));
        var revision = (byte[])(await q.ExecuteScalarAsync(ct))!;
        await Audit(c, t, id, "SaveLayout", ct);
        await t.CommitAsync(ct);
        return Convert.ToHexString(revision);
    }

    /// <summary>
    /// Deletes an ERP design and the rows that refer to it, once the SHA-256 of the locked current
    /// bytes matches the client's version.
    /// </summary>
    internal async Task DeleteErpLayout(int module, int type, int id, string version, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var rows = await Rows(c, t, """
            SELECT Report layout FROM dbo.ReportsLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)
            """, ct, ("@id", id), ("@module", module), ("@type", type));
        var row = rows.SingleOrDefault() ?? throw new CardRuleException("ERP tasarımı bu şirkette bulunamadı. Listeyi yenileyin.", 404);
        var current = row["layout"] as byte[];
        // A NULL layout gives a null version, which string.Equals matches only when the client's
        // version is also null.
        var currentVersion = current is null ? null : Convert.ToHexString(SHA256.HashData(current));
        if (!string.Equals(currentVersion, version, StringComparison.OrdinalIgnoreCase))
            throw new CardRuleException("Tasarım başka bir oturumda değişti. Listeyi yenileyin.", 409);
        // Rows that refer to the design are deleted before the design itself, and the
        // print-preference delete runs only when that optional table exists.
        using var q = Command(c, t, """
            DELETE dbo.KullaniciDizaynOndegerleri WHERE DizaynId=@id AND Modul=@module AND Tur=@type;
            IF OBJECT_ID(N'dbo.WebReportPrintPreference',N'U') IS NOT NULL
                DELETE dbo.WebReportPrintPreference WHERE LayoutId=@id AND ErpSource=1 AND Module=@module AND ReportType=@type;
            DELETE dbo.ReportsLayout WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL);
            """, ("@id", id), ("@module", module), ("@type", type));
        await q.ExecuteNonQueryAsync(ct);
        // The ERP ID is recorded in the audit table's LayoutId column.
        await Audit(c, t, id, "DeleteErpLayout", ct);
        await t.CommitAsync(ct);
    }

    /// <summary>
    /// Renames an ERP design under two checks: the stored name must equal currentName exactly, and
    /// the hash of the layout bytes must match input.Version.
    /// </summary>
    internal async Task RenameErpLayout(int module, int type, int id, ReportLayoutChange input,
        string currentName, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var rows = await Rows(c, t, """
            SELECT Report layout,Adi name FROM dbo.ReportsLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Modul=@module AND Tur=@type
            AND (SirketNo=@company OR SirketNo IS NULL)
            """, ct, ("@id", id), ("@module", module), ("@type", type));
        var row = rows.SingleOrDefault() ?? throw new CardRuleException("ERP tasarımı bu şirkette bulunamadı. Listeyi yenileyin.", 404);
        // A NULL layout cannot be hashed, so it is rejected as 409 before any comparison.
        var current = row["layout"] as byte[] ?? throw new CardRuleException("ERP tasarımı boş.", 409);
        if (!string.Equals(Convert.ToString(row["name"]), currentName, StringComparison.Ordinal))
            throw new CardRuleException("Dizayn adı başka bir oturumda değişti. Listeyi yenileyin.", 409);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(current)), input.Version,
            StringComparison.OrdinalIgnoreCase))
            throw new CardRuleException("Tasarım başka bir oturumda değişti. Listeyi yenileyin.", 409);
        // DuzenlemeTarihi takes DateTime.Now, the application server's local clock, unlike the
        // SYSUTCDATETIME() used for web rows.
        using var q = Command(c, t, """
            UPDATE dbo.ReportsLayout SET Adi=@name,DuzenlemeTarihi=@now WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)
            """, ("@name", input.Name.Trim()), ("@now", DateTime.Now),
            ("@id", id), ("@module", module), ("@type", type));
        // Exactly one affected row is required, so a scope that matched nothing or matched more
        // than one row throws and rolls back.
        if (await q.ExecuteNonQueryAsync(ct) != 1)
            throw new CardRuleException("ERP tasarımı güncellenemedi. Listeyi yenileyin.", 409);
        await Audit(c, t, id, "RenameErpLayout", ct);
        await t.CommitAsync(ct);
    }

    /// <summary>
    /// Overwrites an ERP design's bytes after the hash check and returns the SHA-256 hex of the new
    /// bytes, the version the next ERP read will produce.
    /// </summary>
    internal async Task<string> SaveErpLayout(int module, int type, int id, string version, byte[] bytes,
        CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var rows = await Rows(c, t, """
            SELECT Report layout FROM dbo.ReportsLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND Modul=@module AND Tur=@type
            AND (SirketNo=@company OR SirketNo IS NULL)
            """, ct, ("@id", id), ("@module", module), ("@type", type));
        var current = rows.SingleOrDefault()?["layout"] as byte[] ?? throw new CardRuleException("ERP tasarımı bu şirkette bulunamadı. Listeyi yenileyin.", 404);
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(current)), version, StringComparison.OrdinalIgnoreCase))
            throw new CardRuleException("Tasarım başka bir oturumda değişti. Listeyi yenileyip yeniden açın.", 409);
        using var q = Command(c, t, """
            UPDATE dbo.ReportsLayout SET Report=@xml,DuzenlemeTarihi=@now WHERE ID=@id AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)
            """, ("@xml", bytes), ("@now", DateTime.Now), ("@id", id), ("@module", module), ("@type", type));
        if (await q.ExecuteNonQueryAsync(ct) != 1)
            throw new CardRuleException("ERP tasarımı güncellenemedi. Listeyi yenileyin.", 409);
        await Audit(c, t, id, "SaveErpLayout", ct);
        await t.CommitAsync(ct);
        return Convert.ToHexString(SHA256.HashData(bytes));
    }

    /// <summary>
    /// Returns the first web layout (lowest Id) for a module/type, creating it from initial when
    /// none exists. Without initial, no row is created and null may be returned.
    /// </summary>
    internal async Task<Dictionary<string, object?>?> DocumentLayout(int module, int type, string name,
        byte[]? initial, CancellationToken ct)
    {
        // Validation runs before a connection is opened, so bad input fails without touching the
        // database.
        ReportLayoutService.ValidateMode(module, type);
        ReportLayoutService.ValidateMetadata(name, 1);
        if (initial is not null) initial = ReportLayoutService.ValidateLayout(initial);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using (var check = Command(c, null, "SELECT CASE WHEN OBJECT_ID('dbo.WebReportLayout','U') IS NOT NULL AND OBJECT_ID('dbo.WebReportLayoutAudit','U') IS NOT NULL THEN 1 ELSE 0 END"))
            if (Convert.ToInt32(await check.ExecuteScalarAsync(ct)) != 1)
                return initial is null ? null : throw new CardRuleException("Tasarım kaydı için şirket veritabanına 006-WebReportLayout.sql kurulmalıdır.", 503);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        // Only callers that may create a row take the app lock, so two first-time callers for the
        // same company, module and type cannot both insert.
        if (initial is not null) {
            using var q = Command(c, t, "DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=@resource,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; IF @result<0 THROW 51020,'Document report lock unavailable',1;", ("@resource", $"Web App Document Report:{menu.SirketNo}:{module}:{type}"));
            await q.ExecuteNonQueryAsync(ct);
        }
        // TOP(1) with ORDER BY Id means SingleOrDefault never sees two rows, and the range lock
        // keeps the row set stable until commit.
        var rows = await Rows(c, t, "SELECT TOP(1) Id id,Modul module,Tur type,Adi name,KopyaSayisi copies,LayoutXml layout,Revision revision FROM dbo.WebReportLayout WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Modul=@module AND Tur=@type ORDER BY Id", ct, ("@module", module), ("@type", type));
        var row = rows.SingleOrDefault();
        if (row is null && initial is not null) {
            // The new record uses the given name, 1 copy and ErpId 0, so SourceErpId is NULL. It
            // is re-read to get the same shape as the select above.
            var id = await Create(c, t, new(module, type, name, 1, 0, null), initial, ct);
            row = await Row(c, t, id, ct);
        }
        await t.CommitAsync(ct);
        return row;
    }

    /// <summary>
    /// Lists lot designs (module 19) whose fields have no matching column in
    /// dbo.TBL_DEPO_LOTURUNYERI. It returns "" when there are none.
    /// </summary>
    internal async Task<string> LotFieldWarnings(int type, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var fields = await Rows(c, null, "SELECT name FROM sys.columns WHERE object_id=OBJECT_ID(N'dbo.TBL_DEPO_LOTURUNYERI') AND system_type_id NOT IN(34,165,173)", ct);
        // The allowed field names are the table's column names, minus the excluded system_type_id
        // values, plus "Bakiye" and "TurAdi".
        var names = fields.Select(r => Convert.ToString(r["name"])!).Concat(["Bakiye", "TurAdi"]).ToArray();
        var source = await Rows(c, null, "SELECT Adi name,Report layout FROM dbo.ReportsLayout WHERE Modul=19 AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)", ct, ("@type", type));
        // Web lot designs are checked too, but only when the web table exists. ERP designs are
        // always checked.
        using (var exists = Command(c, null, "SELECT CASE WHEN OBJECT_ID(N'dbo.WebReportLayout',N'U') IS NULL THEN 0 ELSE 1 END"))
        if (Convert.ToInt32(await exists.ExecuteScalarAsync(ct)) == 1)
            source.AddRange(await Rows(c, null, "SELECT Adi name,LayoutXml layout FROM dbo.WebReportLayout WHERE SirketKodu=@company AND Modul=19 AND Tur=@type", ct, ("@type", type)));
        var warnings = new List<string>();
        foreach (var row in source) {
            try {
                // A NULL layout is checked as an empty array. An ArgumentException from the check
                // becomes a generic warning instead of aborting the list.
                var missing = LotLabelFields.Missing(
                    row["layout"] as byte[] ?? [],
                    names);
                if (missing.Length > 0)
                    warnings.Add(Convert.ToString(row["name"]) + ": " + string.Join(", ", missing));
            }
            catch (ArgumentException) {
                warnings.Add(Convert.ToString(row["name"]) + ": alan tanımı doğrulanamadı.");
            }
        }
        // Distinct removes identical lines, such as an ERP design and its web copy with the same
        // name and the same missing fields.
        return warnings.Count == 0 ? ""
            : "Mevcut lot dizaynları korunuyor. Kaynak kart verisinde karşılığı olmayan alanlara tahmini değer atanmadı:\n"
                + string.Join("\n", warnings.Distinct());
    }

    /// <summary>
    /// Imports .repx files from disk as web lot designs inside ImportMissing's transaction, adding
    /// failures to the shared skipped list.
    /// </summary>
    private async Task ImportLotFiles(SqlConnection c, SqlTransaction t, int type,
        List<string> skipped, CancellationToken ct)
    {
        LotSourceRules.Verify();
        // The root is two directory levels above the first source path. For example, "X/Y/Z.cs"
        // gives "X/Y" and then "X".
        var root = Path.GetDirectoryName(Path.GetDirectoryName(LotSourceRules.Sources[0].Item1))!;
        var folder = Path.Combine(root, "bin", "Debug", "Dizayn",
            type == 1 ? "Lot" : "LotHammadde");
        if (!Directory.Exists(folder)) {
            skipped.Add("ERP lot dizayn klasörü bulunamadı: " + (type == 1 ? "Lot" : "LotHammadde"));
            return;
        }
        // Only top-level .repx files are read, sorted with the default string comparer, so they
        // are inserted in a repeatable order.
        foreach (var file in Directory.EnumerateFiles(folder, "*.repx",
            SearchOption.TopDirectoryOnly).Order()) {
            // Imported files are identified by this generated name, not by SourceErpId, so a web
            // layout with the same name makes the file be skipped.
            var name = "ERP Lot · " + Path.GetFileNameWithoutExtension(file);
            var exists = await Rows(c, t, "SELECT Id FROM dbo.WebReportLayout WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Modul=19 AND Tur=@type AND Adi=@name", ct, ("@type", type), ("@name", name));
            if (exists.Count > 0) continue;
            byte[] bytes;
            try {
                ReportLayoutService.ValidateMetadata(name, 1);
                bytes = await ReportLayoutService.NormalizeErpLayout(
                    await File.ReadAllBytesAsync(file, ct), renderer, ct);
            }
            catch (Exception ex) when (ex is ArgumentException or CardRuleException) {
                skipped.Add(Path.GetFileName(file) + ": " + ex.Message);
                continue;
            }
            // The insert omits SourceErpId, and copies is fixed at 1.
            using var insert = Command(c, t, """
                INSERT dbo.WebReportLayout(SirketKodu,Modul,Tur,Adi,KopyaSayisi,LayoutXml,CreatedAt,UpdatedAt,Actor,UserId)
                OUTPUT INSERTED.Id VALUES(@company,19,@type,@name,1,@xml,SYSUTCDATETIME(),SYSUTCDATETIME(),@actor,@user)
                """, ("@type", type), ("@name", name), ("@xml", bytes), ("@actor", Actor));
            var id = Convert.ToInt32(await insert.ExecuteScalarAsync(ct));
            await Audit(c, t, id, "AutoImportLotFile", ct);
        }
    }
}
