/*
 * Reads detail rows from BelgeDetaylari joined with Belgeler, Malzemeler, Cariler and
 * MalzemeAmbarlari for one company, and drops those the current user may not see. It also
 * serialises Brasarel runs per company with a session-level SQL Server application lock and writes
 * a business-log audit entry. Every command runs on the connection given to the constructor, so
 * Lock and Unlock must share it.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed class BrasarelStore
{
    /// <summary>
    /// Owned by the caller; the store never opens or disposes it.
    /// </summary>
    private readonly SqlConnection db;
    private readonly BankContext context;
    private readonly int timeout;

    public BrasarelStore(SqlConnection db, BankContext context, int timeout)
    {
        this.db = db;
        this.context = context;
        this.timeout = timeout;
    }

    /// <summary>
    /// A row passes only if every non-empty authorization code is in access.Codes, every non-empty
    /// department code is in access.Departments, and its account type is not hidden. An empty code
    /// restricts nothing. With Codes {"A"}, a row whose BelgeYetkiKodu is "A" and whose other codes
    /// are empty is visible, but one with CariYetkiKodu "B" is not.
    /// </summary>
    internal static bool Visible(IReadOnlyDictionary<string, object?> row, CustomerAccess access)
    {
        if (access.Unrestricted) return true;
        string Value(string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
        return new[] { "BelgeYetkiKodu", "CariYetkiKodu", "MalzemeYetkiKodu" }
                .All(k => Value(k) == "" || access.Codes.Contains(Value(k))) &&
            new[] { "BelgeBolumKodu", "CariBolumKodu" }
                .All(k => Value(k) == "" || access.Departments.Contains(Value(k))) &&
            (row.GetValueOrDefault("CariTuru") == null ||
                !access.HiddenTypes.Contains(Convert.ToInt16(row["CariTuru"])));
    }

    internal async Task<List<Dictionary<string, object?>>> Rows(
        DateTime? start, DateTime? end, string? category, CancellationToken ct)
    {
        // Permission filtering happens in memory afterwards, so this query returns every matching
        // row of the company. Ordering by BelgeId then ID keeps each document's lines together in
        // detail order.
        using var query = new SqlCommand(@"SELECT d.*,b.No BelgeNo,b.Tarih BelgeTarihi,b.YetkiKodu BelgeYetkiKodu,b.BolumKodu BelgeBolumKodu,
c.Kodu CariKodu,c.Adi CariAdi,c.YetkiKodu CariYetkiKodu,c.BolumKodu CariBolumKodu,c.Turu CariTuru,
m.Kodu MalzemeKodu,m.Brm1,m.YetkiKodu MalzemeYetkiKodu,a.BozukUrunAmbari
FROM dbo.BelgeDetaylari d
JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId AND b.SirketKodu=@company
JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=@company
LEFT JOIN dbo.Cariler c ON c.CariId=b.CariId AND c.SirketKodu=@company
LEFT JOIN dbo.MalzemeAmbarlari a ON a.AmbarKodu=d.AmbarKodu AND a.SirketKodu=@company
WHERE d.SirketKodu=@company AND d.Turu IN(8,3,7,6) AND d.GirisCikisKodu<>0
AND (@start IS NULL OR d.Tarih>=@start) AND (@end IS NULL OR d.Tarih<=@end)
AND (@category IS NULL OR m.Kategorikodu=@category)
ORDER BY d.BelgeId,d.ID", db) { CommandTimeout = timeout };
        query.Parameters.Add("@company", SqlDbType.NVarChar, 100).Value = context.Company;
        query.Parameters.Add("@category", SqlDbType.NVarChar, 100).Value = (object?)category ?? DBNull.Value;
        // The start is cut to midnight, so the whole start day is included whatever time was
        // passed.
        query.Parameters.Add("@start", SqlDbType.DateTime2).Value = (object?)start?.Date ?? DBNull.Value;
        // The end moves to 23:59:59 plus 99 milliseconds of its own day. A null bound or category
        // leaves that filter off.
        query.Parameters.Add("@end", SqlDbType.DateTime2).Value =
            (object?)end?.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(99) ?? DBNull.Value;
        var rows = await SqlRowReader.Read(query, ct);
        return rows.Where(r => Visible(r, context.Access)).ToList();
    }

    internal async Task Lock(CancellationToken ct)
    {
        using var q = new SqlCommand(
            "DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@resource,@LockMode=N'Exclusive',@LockOwner=N'Session',@LockTimeout=0; SELECT @r",
            db) { CommandTimeout = timeout };
        // The resource name includes the company code, so runs for different companies do not
        // block each other.
        q.Parameters.AddWithValue("@resource", "Web App:Brasarel:" + context.Company);
        var result = await q.ExecuteScalarAsync(ct);
        // With a zero timeout sp_getapplock returns at once, and a negative result means the lock
        // was not granted, reported as a run in progress. The session owns the lock, so it stays
        // held until Unlock runs on this connection or the connection closes.
        if (Convert.ToInt32(result) < 0)
            throw new CardRuleException("Bu şirket için Brasarel işlemi sürüyor. Tamamlanmasını bekleyin.");
    }

    internal async Task Unlock()
    {
        using var q = new SqlCommand(
            "EXEC sys.sp_releaseapplock @Resource=@resource,@LockOwner=N'Session'",
            db) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@resource", "Web App:Brasarel:" + context.Company);
        // No cancellation token is passed, so the release still runs after the operation was
        // cancelled.
        await q.ExecuteNonQueryAsync(CancellationToken.None);
    }

    internal async Task Audit(string attempt, string outcome, CancellationToken ct)
    {
        // SqlConnection allows one open transaction, so this fails if the caller already holds one
        // on db.
        using var tx = db.BeginTransaction();
        await ErpBusinessLog.Write(db, tx, timeout, context.Company, context.UserId, context.UserName,
            98, 14, 0, "Brasarel " + attempt + " " + outcome, false, ct, false, null, null, null);
        await tx.CommitAsync(ct);
    }
}
