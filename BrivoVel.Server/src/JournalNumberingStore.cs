/*
 * Assigns consecutive journal numbers (`YevmiyeNo`) to a company's non-hidden vouchers in a date
 * range, in two steps. `Preview` reads the highest number before the start plus the rows in range,
 * then hashes everything into a version. `Save` must run in a serializable transaction; it
 * re-reads under update/hold locks, rejects the request if the scope or version changed, then
 * updates each row and writes a business log entry for it.
 */
using System.Data;
using System.Data.Common;
using System.Security.Cryptography;
using System.Text.Json;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class JournalNumberingStore
{
    private readonly SqlConnection db;
    private readonly SqlTransaction? tx;
    private readonly string company;
    private readonly int companyId;
    private readonly int userId;
    private readonly string userName;
    private readonly int timeout;
    public JournalNumberingStore(SqlConnection connection, SqlTransaction? transaction, string company, int companyId, int userId, string userName, int timeout)
    { db = connection; tx = transaction; this.company = company; this.companyId = companyId; this.userId = userId; this.userName = userName; this.timeout = timeout; }
    /// <summary>
    /// The scope ties a preview to the company, company id and user, and `Save` throws access
    /// denied for any other scope.
    /// </summary>
    private string Scope => $"{company}:{companyId}:{userId}:13-2-3";
    /// <summary>
    /// This gives the last millisecond of the end day. It is sent as text and converted to
    /// `datetime2`, so the milliseconds reach the comparison intact.
    /// </summary>
    internal static DateTime EndOfRange(DateTime end) => end.Date.AddHours(23).AddMinutes(59).AddSeconds(59).AddMilliseconds(999);
    /// <summary>
    /// The sum is computed in long so the check cannot overflow. For example, LastNumber
    /// int.MaxValue−1 with 2 rows is rejected. 1753 is the lower bound of SQL `datetime`.
    /// </summary>
    internal static void Validate(JournalNumberingRequest input, int count = 0)
    { if (input.Start.Date < new DateTime(1753, 1, 1) || input.End.Date < input.Start.Date) throw new ArgumentException("Başlangıç ve bitiş tarihlerini kontrol edin."); if ((long)input.LastNumber + count > int.MaxValue) throw new ArgumentException("Atanacak yevmiye numarası tamsayı sınırını aşıyor."); }
    private async Task<(List<Dictionary<string, object?>> rows,int previous)> Read(JournalNumberingRequest input, CancellationToken ct)
    {
        Validate(input);
        // The locks are used only inside a transaction; they hold the read range until commit, so
        // rows can't change between this read and the updates.
        var hint = tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        var t = await SqlRowReader.Read(db, tx, "SELECT MAX(YevmiyeNo) AS LastNumber FROM dbo.MuhasebeFisleri "+hint+" WHERE SirketKodu=@company AND (GizliBelge=0 OR GizliBelge IS NULL) AND Tarih<@start", timeout, ct, ("@company", company), ("@start", input.Start.Date));
        // The previous number is the highest one dated before the start; with no such voucher MAX
        // is NULL, giving 0.
        var previous = t[0]["LastNumber"] == null ? 0 : Convert.ToInt32(t[0]["LastNumber"]);
        // Ordering by `Tarih`, then `Id`, fixes which voucher gets which number.
        var rows = await SqlRowReader.Read(db, tx, "SELECT * FROM dbo.MuhasebeFisleri "+hint+" WHERE SirketKodu=@company AND (GizliBelge=0 OR GizliBelge IS NULL) AND Tarih>=@start AND Tarih<=CONVERT(datetime2,@end,126) ORDER BY Tarih,Id", timeout, ct, ("@company", company), ("@start", input.Start.Date), ("@end", EndOfRange(input.End).ToString("yyyy-MM-ddTHH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture)));
        return (rows, previous == -1 ? 0 : previous);
    }
    private JournalNumberingPreview Preview(JournalNumberingRequest input, List<Dictionary<string, object?>> rows, int previous)
    {
        Validate(input, rows.Count);
        // The version covers every column of every row plus the previous maximum, so any edit
        // between preview and save changes the hash.
        var payload = new { Scope, Start = input.Start.Date, End = input.End.Date, input.LastNumber, previous, rows };
        var version = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(payload)));
        // With LastNumber 100 and 3 rows, the preview shows 101 to 103; with no rows, both bounds
        // are null.
        return new(Scope, version, previous, rows.Count, rows.Count == 0 ? null : input.LastNumber + 1, rows.Count == 0 ? null : input.LastNumber + rows.Count);
    }
    internal async Task<JournalNumberingPreview> Preview(JournalNumberingRequest input, CancellationToken ct)
    { var (rows, previous) = await Read(input, ct); return Preview(input, rows, previous); }
    internal async Task<JournalNumberingPreview> Save(JournalNumberingSave input, CancellationToken ct)
    {
        if (tx == null || tx.IsolationLevel != IsolationLevel.Serializable) throw new InvalidOperationException("Yevmiye numaralandırma serializable transaction gerektirir.");
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        var request = new JournalNumberingRequest(input.Start, input.End, input.LastNumber);
        var (rows, previous) = await Read(request, ct); var preview = Preview(request, rows, previous);
        // A mismatch means the data or the request changed since the preview, reported as a 409.
        if (preview.Version != input.Version) throw new CardRuleException("Fişler veya numaralandırma bilgileri değişti. Yeniden önizleme yapın.", 409);
        var number = input.LastNumber;
        foreach (var row in rows)
        {
            var id = Convert.ToInt32(row["Id"]); number++;
            await using var command = new SqlCommand("UPDATE dbo.MuhasebeFisleri SET YevmiyeNo=@number WHERE Id=@id AND SirketKodu=@company AND (GizliBelge=0 OR GizliBelge IS NULL)", db, tx); command.CommandTimeout = timeout; command.Parameters.AddWithValue("@number", number); command.Parameters.AddWithValue("@id", id); command.Parameters.AddWithValue("@company", company);
            // Anything but exactly one updated row means the voucher vanished, moved company or
            // became hidden, so the transaction is abandoned.
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Fiş değişti. Yeniden önizleme yapın.", 409);
            await ErpBusinessLog.Write(db, tx, timeout, company, userId, userName, 11, 3, id, $"Yevmiye numaralandırma · {number}", false, ct);
        }
        return preview;
    }
}
