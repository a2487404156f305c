/*
 * Keeps per-company report state in SQL Server. It lists print layouts from the ERP layout table
 * and, when they exist, the web layout tables; it stores each user's default print layout, writes
 * audit rows and tracks mail sends by request id. Each internal method opens its own connection
 * from the menu object. The private Command helper binds the company, user, module, type and
 * layout parameters to each statement it builds, and Read turns result rows into dictionaries
 * keyed by column name. Mail is two-phase: ReserveMail inserts a 'Sending' row, and FinishMail
 * moves it to 'Sent' or 'Uncertain'.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Design is true only when all three layout tables exist. Output, Preference and Mail each reflect
/// a single table, as probed in Availability.
/// </summary>
internal sealed record ReportOutputAvailability(
    bool Design,
    bool Output,
    bool Preference,
    bool Mail);

internal sealed class ReportOutputStore(FormMenu menu, ErpDatabaseSettings settings)
{
    /// <summary>
    /// Reports which optional web tables exist in the company database at call time, not whether
    /// they hold any rows.
    /// </summary>
    internal async Task<ReportOutputAvailability> Availability(
        CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        const string sql = """
SELECT CAST(CASE WHEN OBJECT_ID(N'dbo.WebReportLayout',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.WebReportLayoutDefault',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.WebReportLayoutAudit',N'U') IS NOT NULL THEN 1 ELSE 0 END AS bit),
 CAST(CASE WHEN OBJECT_ID(N'dbo.WebReportOutputAudit',N'U') IS NOT NULL THEN 1 ELSE 0 END AS bit),
 CAST(CASE WHEN OBJECT_ID(N'dbo.WebReportPrintPreference',N'U') IS NOT NULL THEN 1 ELSE 0 END AS bit),
 CAST(CASE WHEN OBJECT_ID(N'dbo.WebReportMailRequest',N'U') IS NOT NULL THEN 1 ELSE 0 END AS bit)
""";
        await using var q = new SqlCommand(sql, c) { CommandTimeout = settings.CommandTimeoutSeconds };
        // A SELECT with no FROM clause returns exactly one row, so this first read always lands on
        // the four bits.
        await using var reader = await q.ExecuteReaderAsync(ct); await reader.ReadAsync(ct);
        return new(reader.GetBoolean(0), reader.GetBoolean(1), reader.GetBoolean(2), reader.GetBoolean(3));
    }

    private SqlCommand Command(
        SqlConnection c, SqlTransaction? t, string text,
        ReportPrintFilter input, params (string, object?)[] values)
    {
        var q = new SqlCommand(text, c, t) { CommandTimeout = settings.CommandTimeoutSeconds };
        foreach (var (name, value) in new[] {
            ("@company", (object?)menu.SirketNo), ("@user", menu.AktifKullanici.Id),
            ("@module", input.Module), ("@type", input.Type), ("@layout", input.LayoutId)
        }.Concat(values)) q.Parameters.AddWithValue(name, value ?? DBNull.Value);
        return q;
    }

    /// <summary>
    /// Returns ERP layouts for this company or shared ones (null company). When the web tables
    /// exist, web layouts are placed in front of them. Every row is tagged with an erp flag and a
    /// prefixed key, so equal ids from the two sources stay distinct.
    /// </summary>
    internal async Task<object> Layouts(ReportPrintFilter filter, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The ERP version is the uppercase hex SHA-256 of the stored layout, the same text
        // SetDefault recomputes. isDefault compares against the user's lowest-ID default row for
        // this module and type.
        await using var q = Command(c, null,
            """
SELECT r.ID id,r.Adi name,ISNULL(r.KopyaSayisi,1) copies,r.KayitTarihi createdAt,r.DuzenlemeTarihi updatedAt,
 CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),r.Report)),2) version,
 CAST(CASE WHEN r.ID=(SELECT TOP(1) d.DizaynId FROM dbo.KullaniciDizaynOndegerleri d WHERE d.KullId=@user AND d.Modul=@module AND d.Tur=@type ORDER BY d.ID) THEN 1 ELSE 0 END AS bit) isDefault
FROM dbo.ReportsLayout r WHERE r.Modul=@module AND r.Tur=@type AND (r.SirketNo=@company OR r.SirketNo IS NULL) ORDER BY r.Adi,r.ID
""",
            filter);
        var erp = await Read(q, ct);
        // For example, ERP row id 12 gets the key 'erp:12'.
        foreach (var row in erp) { row["erp"] = true; row["key"] = "erp:" + row["id"]; }
        await using var available = new SqlCommand(
            """
SELECT CASE WHEN OBJECT_ID(N'dbo.WebReportLayout',N'U') IS NOT NULL AND OBJECT_ID(N'dbo.WebReportLayoutDefault',N'U') IS NOT NULL THEN 1 ELSE 0 END
""", c);
        // Only the layout and default tables are required here. The audit table that Availability
        // also checks is not needed for listing.
        if (Convert.ToInt32(await available.ExecuteScalarAsync(ct)) == 1)
        {
            await using var web = Command(c, null,
                """
SELECT r.Id id,r.Adi name,r.KopyaSayisi copies,r.CreatedAt createdAt,r.UpdatedAt updatedAt,r.Revision revision,
 CAST(CASE WHEN d.LayoutId=r.Id THEN 1 ELSE 0 END AS bit) isDefault FROM dbo.WebReportLayout r
LEFT JOIN dbo.WebReportLayoutDefault d ON d.SirketKodu=r.SirketKodu AND d.Modul=r.Modul AND d.Tur=r.Tur AND d.UserId=@user
WHERE r.SirketKodu=@company AND r.Modul=@module AND r.Tur=@type ORDER BY r.Adi,r.Id
""",
                filter);
            var rows = await Read(web, ct);
            foreach (var row in rows) { row["erp"] = false; row["key"] = "web:" + row["id"];
                // The binary Revision is hex-encoded into version, matching the hex text
                // SetDefault builds from Revision. The raw column is then removed so both sources
                // expose the same fields.
                row["version"] = Convert.ToHexString((byte[])row["revision"]!); row.Remove("revision"); }
            erp.InsertRange(0, rows);
        }
        return erp;
    }

    /// <summary>
    /// Overrides the isDefault flags of a Layouts result with the user's stored print preference.
    /// Nothing changes if the preference table is missing, if no preference row exists, or if the
    /// preferred key is not in the list. Otherwise, rows with that key are flagged and all others
    /// are cleared.
    /// </summary>
    internal async Task ApplyDefault(
        List<Dictionary<string, object?>> items,
        ReportPrintFilter filter, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var exists = new SqlCommand(
            """
SELECT CASE WHEN OBJECT_ID(N'dbo.WebReportPrintPreference',N'U') IS NULL THEN 0 ELSE 1 END
""", c);
        if (Convert.ToInt32(await exists.ExecuteScalarAsync(ct)) == 0) return;
        await using var q = Command(c, null,
            "SELECT LayoutId,ErpSource FROM dbo.WebReportPrintPreference WHERE SirketKodu=@company AND UserId=@user AND Module=@module AND ReportType=@type",
            filter);
        // SingleOrDefault throws if more than one preference row matches this company, user,
        // module and type.
        var row = (await Read(q, ct)).SingleOrDefault();
        if (row is null) return;
        // ErpSource true with LayoutId 7 gives 'erp:7'. ErpSource false or null gives 'web:7'.
        var key = (row["ErpSource"]?.Equals(true) == true ? "erp:" : "web:") + row["LayoutId"];
        if (!items.Any(r => r["key"]?.Equals(key) == true)) return;
        foreach (var r in items)
            r["isDefault"] = r["key"]?.Equals(key) == true;
    }

    /// <summary>
    /// Buffers the whole result set. Each row becomes a dictionary keyed by the column aliases in
    /// the SQL, with DBNull mapped to null.
    /// </summary>
    private static async Task<List<Dictionary<string, object?>>> Read(SqlCommand q, CancellationToken ct)
    {
        await using var r = await q.ExecuteReaderAsync(ct); var rows = new List<Dictionary<string, object?>>();
        while (await r.ReadAsync(ct))
        {
            var row = new Dictionary<string, object?>();
            for (var i = 0; i < r.FieldCount; i++) row[r.GetName(i)] = r.IsDBNull(i) ? null : r.GetValue(i);
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>
    /// Writes a single audit row in its own transaction, so it commits independently of any other
    /// work.
    /// </summary>
    internal async Task Audit(
        ReportPrintFilter input, string operation,
        Guid? request, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = await c.BeginTransactionAsync(ct) as SqlTransaction;
        await Audit(c, t!, input, operation, request, ct); await t!.CommitAsync(ct);
    }

    /// <summary>
    /// Stores the user's default layout for a module and type. When LayoutId is positive, the
    /// layout row is locked and its current version compared with the version the client saw. A
    /// deleted or edited layout therefore yields a 409 instead of a stale preference. LayoutId 0 or
    /// below skips the check and is stored as is.
    /// </summary>
    internal async Task SetDefault(
        ReportPrintFilter input, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct) as SqlTransaction;
        if (input.LayoutId > 0)
        {
            await using var check = Command(c, t!,
                input.Erp
                    ? "SELECT CONVERT(varchar(64),HASHBYTES('SHA2_256',CONVERT(varbinary(max),Report)),2) FROM dbo.ReportsLayout WITH(UPDLOCK,HOLDLOCK) WHERE ID=@layout AND Modul=@module AND Tur=@type AND (SirketNo=@company OR SirketNo IS NULL)"
                    : "SELECT CONVERT(varchar(64),CONVERT(varbinary(8),Revision),2) FROM dbo.WebReportLayout WITH(UPDLOCK,HOLDLOCK) WHERE Id=@layout AND Modul=@module AND Tur=@type AND SirketKodu=@company",
                input);
            var version = Convert.ToString(await check.ExecuteScalarAsync(ct));
            // A missing row gives an empty version. The comparison ignores case because both sides
            // are hex text.
            if (string.IsNullOrEmpty(version) || !string.Equals(version, input.Version, StringComparison.OrdinalIgnoreCase))
                throw new CardRuleException("Dizayn değişti veya silindi. Listeyi yenileyin.", 409, null);
        }
        // Update-then-insert under UPDLOCK, HOLDLOCK and serializable isolation keeps two
        // concurrent calls from both finding no row and both inserting.
        await using var q = Command(c, t!,
            """
UPDATE dbo.WebReportPrintPreference WITH(UPDLOCK,HOLDLOCK) SET LayoutId=@layout,ErpSource=@erp WHERE SirketKodu=@company AND UserId=@user AND Module=@module AND ReportType=@type; IF @@ROWCOUNT=0 INSERT dbo.WebReportPrintPreference(SirketKodu,UserId,Module,ReportType,LayoutId,ErpSource) VALUES(@company,@user,@module,@type,@layout,@erp)
""",
            input, ("@erp", input.Erp));
        await q.ExecuteNonQueryAsync(ct);
        // The audit row shares the transaction, so the preference change and its audit commit or
        // roll back together.
        await Audit(c, t!, input, "PrintDefault", null, ct); await t!.CommitAsync(ct);
    }

    private async Task Audit(
        SqlConnection c, SqlTransaction t, ReportPrintFilter input,
        string operation, Guid? request, CancellationToken ct)
    {
        var actor = menu.AktifKullanici.DisplayName;
        // The display name is cut to 235 characters and the 10-character suffix is appended. A
        // 300-character name therefore becomes 245 characters.
        actor = (actor.Length > 235 ? actor[..235] : actor) + " · Web App";
        await using var q = Command(c, t, """
INSERT dbo.WebReportOutputAudit(RequestId,SirketKodu,UserId,Actor,Source,Module,ReportType,LayoutId,Operation,CreatedAt) VALUES(@request,@company,@user,@actor,N'Web App',@module,@type,@layout,@operation,SYSUTCDATETIME())
""",
            input, ("@request", request), ("@actor", actor), ("@operation", operation));
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Claims a mail request id before sending. A new id inserts a 'Sending' row plus an audit row
    /// and returns true. A known id owned by another company or user, or with a different recipient
    /// hash, throws access denied. One already 'Sent' returns false so the caller can skip
    /// resending. Any other state throws 409 rather than risk a second send.
    /// </summary>
    internal async Task<bool> ReserveMail(
        ReportPrintFilter input, Guid request, string recipientHash, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = await c.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct) as SqlTransaction;
        // Under serializable isolation these locks cover the id even when no row exists yet, so
        // two concurrent reservations of the same id cannot both insert.
        await using var existing = Command(c, t!,
            "SELECT State,SirketKodu,UserId,RecipientHash FROM dbo.WebReportMailRequest WITH(UPDLOCK,HOLDLOCK) WHERE RequestId=@request",
            input, ("@request", request));
        var row = (await Read(existing, ct)).FirstOrDefault();
        if (row is not null)
        {
            if (Convert.ToString(row["SirketKodu"]) != menu.SirketNo
                || Convert.ToInt32(row["UserId"]) != menu.AktifKullanici.Id
                || Convert.ToString(row["RecipientHash"]) != recipientHash)
                throw new ErpAccessDeniedException();
            if (Convert.ToString(row["State"]) == "Sent") return false;
            throw new CardRuleException("Bu e-posta isteği işleniyor veya sonucu belirsiz. Otomatik tekrar gönderilmedi.", 409, null);
        }
        await using var q = Command(c, t!,
            "INSERT dbo.WebReportMailRequest(RequestId,SirketKodu,UserId,Module,ReportType,LayoutId,RecipientHash,State,CreatedAt,UpdatedAt) VALUES(@request,@company,@user,@module,@type,@layout,@hash,'Sending',SYSUTCDATETIME(),SYSUTCDATETIME())",
            input, ("@request", request), ("@hash", recipientHash));
        await q.ExecuteNonQueryAsync(ct);
        await Audit(c, t!, input, "MailSending", request, ct);
        await t!.CommitAsync(ct);
        return true;
    }

    /// <summary>
    /// Moves this user's 'Sending' row to 'Sent' or 'Uncertain'. If the row is already finished,
    /// belongs to someone else or was never reserved, no row is updated and a 409 is thrown. The
    /// commit is then not reached, and the uncommitted transaction is rolled back when disposed.
    /// </summary>
    internal async Task FinishMail(
        ReportPrintFilter input, Guid request, bool sent, CancellationToken ct)
    {
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        await using var t = await c.BeginTransactionAsync(ct) as SqlTransaction;
        await using var q = Command(c, t!,
            "UPDATE dbo.WebReportMailRequest SET State=@state,UpdatedAt=SYSUTCDATETIME() WHERE RequestId=@request AND SirketKodu=@company AND UserId=@user AND State='Sending'",
            input, ("@request", request), ("@state", sent ? "Sent" : "Uncertain"));
        var count = await q.ExecuteNonQueryAsync(ct);
        if (count != 1) throw new CardRuleException("E-posta sonuç kaydı değişti.", 409, null);
        await Audit(c, t!, input, sent ? "MailSent" : "MailUncertain", request, ct);
        await t!.CommitAsync(ct);
    }
}
