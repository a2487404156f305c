/*
 * Reads, opens, checks and deletes accounting vouchers and totals account balances over one shared
 * SqlConnection, scoped to the context's company and visibility rules. Open, SetChecked and Delete
 * each start a Serializable transaction and store it in the shared transaction field, so every
 * helper query joins it, and they reset the field in finally. Optimistic concurrency uses a
 * SHA-256 version string. Open hashes header and lines, and SetChecked and Delete recompute a hash
 * and reject a mismatch with 409. List and Balance run without starting a transaction.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherStore
{
    private readonly SqlConnection connection;
    private readonly AccountingVoucherContext context;
    private readonly int timeout;
    /// <summary>
    /// Delete and SetChecked call this once before their transaction begins and again just before
    /// commit.
    /// </summary>
    private readonly Action verifySource;
    /// <summary>
    /// Rows, Execute and Write pass this to every command so they enlist in the open transaction;
    /// it is null outside Open, SetChecked and Delete, so overlapping calls on one instance would
    /// share or clear it.
    /// </summary>
    internal SqlTransaction? transaction;
    public AccountingVoucherStore(SqlConnection connection, AccountingVoucherContext context, int timeout, Action verifySource)
    {
        this.connection = connection;
        this.context = context;
        this.timeout = timeout;
        this.verifySource = verifySource;
    }

    /// <summary>
    /// Steps run in a fixed order: confirmation and scope checks, locked header read, e-ledger and
    /// date-lock guard, lines and links, version comparison, then the delete guard and the delete
    /// itself, all before commit.
    /// </summary>
    internal async Task Delete(AccountingVoucherCommand input, CancellationToken ct, Func<SqlTransaction, Task>? beforeCommit = null)
    {
        if (!input.Confirmed) throw new ArgumentException("Silme onayı gereklidir.");
        if (input.Scope != context.Scope) throw new CardRuleException("Kullanıcı/şirket değişti.", 409);
        verifySource();
        // Disposing an uncommitted SqlTransaction rolls it back, so any exception before
        // CommitAsync undoes every write.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            var header = await Header(input.Id, ct);
            await GuardExisting(header, ct);
            var lines = await Details(input.Id, ct);
            var links = await Links(input.Id, ct);
            // This version also covers linked documents, so a change to a link alone is enough to
            // reject the delete.
            if (input.Version != Version(new { header, lines, links })) throw new CardRuleException("Fiş veya bağlı belgeler değişti. Silme önizlemesini yenileyin.", 409);
            await GuardDelete(input.Id, lines, ct);
            await DeleteCore(input.Id, ct);
            // The callback gets the same transaction, so its work commits or rolls back together
            // with the delete.
            if (beforeCommit != null) await beforeCommit(tx);
            verifySource();
            await tx.CommitAsync(ct);
        }
        finally { transaction = null; }
    }

    internal async Task SetChecked(AccountingVoucherCommand input, CancellationToken ct)
    {
        if (input.Scope != context.Scope || !input.Checked.HasValue) throw new ArgumentException("Fiş kapsamı veya kontrol durumu geçersiz.");
        verifySource();
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            var header = await Header(input.Id, ct);
            // The hashed object has the same property names as the one in Open, so a version
            // returned by Open matches here if nothing changed.
            if (input.Version != Version(new { header, lines = await Details(input.Id, ct) })) throw new CardRuleException("Fiş değişti. Yeniden açın.", 409);
            var values = new Dictionary<string, object?> { ["KontrolEdildi"] = input.Checked.Value, ["KontrolEden"] = context.UserName + " · Web App" };
            // The check time is added only when marking as checked; on unchecking the dictionary
            // carries no time entry.
            if (input.Checked.Value) values["KontrolZamani"] = DateTime.Now;
            await Write("MuhasebeFisleri", input.Id, values, ct);
            // The log entry is written inside the same transaction and is committed only together
            // with the update.
            await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 11, 1, input.Id, "Muhasebe fişi kontrol durumu", false, ct);
            verifySource();
            await tx.CommitAsync(ct);
        }
        finally { transaction = null; }
    }

    /// <summary>
    /// A missing key or a null value gives 0, "" or 0m respectively.
    /// </summary>
    internal static int I(Dictionary<string, object?> row, string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);
    internal static string S(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key)) ?? "";
    internal static decimal N(Dictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0m);
    /// <summary>
    /// Any change in a serialized value or property name changes the 64-character uppercase hex
    /// digest.
    /// </summary>
    internal static string Version(object value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// Decimals become invariant-culture strings that keep their scale, for example 1234.50m
    /// becomes "1234.50"; other values pass through unchanged.
    /// </summary>
    internal static Dictionary<string, object?> Exact(Dictionary<string, object?> row) => row.ToDictionary(p => p.Key, p => p.Value is decimal x ? (object?)x.ToString(CultureInfo.InvariantCulture) : p.Value);
    private Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string, object?)[] values) => SqlRowReader.Read(connection, transaction, sql, timeout, ct, values);
    private async Task Execute(string sql, CancellationToken ct, params (string, object?)[] values)
    {
        using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        // Null is sent as DBNull.Value so the parameter carries SQL NULL instead of being left
        // out.
        foreach (var (name, value) in values) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(ct);
    }
    private async Task<int> Write(string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        // The schema is read inside the current transaction and the values are validated against
        // it before any write.
        var schema = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(connection, transaction, table, "Id", id, values, timeout, ct);
    }

    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        // Per voucher it totals debit and credit, Fark as debit minus credit, and sums by
        // account-code prefix; CariHesap is the first matching line's account name by line Id.
        var rows = await Rows("""
SELECT f.*,b.Adi Bolum,CASE f.Durumu WHEN 0 THEN N'Geçerli' WHEN 1 THEN N'İptal Edildi' ELSE N'' END DurumuYazi,
  ISNULL(t.Borc,0) Borc,ISNULL(t.Alacak,0) Alacak,ISNULL(t.Borc,0)-ISNULL(t.Alacak,0) Fark,
  ISNULL(t.VergiTutari,0) VergiTutari,ISNULL(t.MalHizmetTutari,0) MalHizmetTutari,
  (SELECT TOP(1) a.Adi FROM dbo.MuhasebeFisDetaylari d JOIN dbo.MuhasebeHesapPlani a ON a.Id=d.HesapId AND a.SirketKodu=d.SirketKodu WHERE d.FisId=f.Id AND d.SirketKodu=f.SirketKodu AND LEFT(a.Kod,2) IN('12','32') ORDER BY d.Id) CariHesap
FROM dbo.MuhasebeFisleri f LEFT JOIN dbo.Bolumler b ON b.SirketKodu=f.SirketKodu AND b.BolumKodu=f.BolumKodu
OUTER APPLY(SELECT SUM(d.Borc) Borc,SUM(d.Alacak) Alacak,
  SUM(CASE WHEN LEFT(a.Kod,3) IN('191','391','392','394','192','193') THEN d.Borc+d.Alacak ELSE 0 END) VergiTutari,
  SUM(CASE WHEN LEFT(a.Kod,2)='15' OR LEFT(a.Kod,1) IN('6','7') THEN d.Borc+d.Alacak ELSE 0 END) MalHizmetTutari
  FROM dbo.MuhasebeFisDetaylari d LEFT JOIN dbo.MuhasebeHesapPlani a ON a.Id=d.HesapId AND a.SirketKodu=d.SirketKodu
  WHERE d.FisId=f.Id AND d.SirketKodu=f.SirketKodu) t
WHERE f.SirketKodu=@company AND f.Turu IN(1,2,3,4,5,90,99) ORDER BY f.Id
""", ct, ("@company", context.Company));
        var details = await Rows("SELECT d.FisId,d.SirketKodu,d.BolumKodu,d.GizliBelge FROM dbo.MuhasebeFisDetaylari d WHERE EXISTS(SELECT 1 FROM dbo.MuhasebeFisleri f WHERE f.Id=d.FisId AND f.SirketKodu=@company)", ct, ("@company", context.Company));
        // If any single line of a voucher is from another company or not visible, the FisId is
        // collected here and the whole voucher is dropped.
        var blocked = details.Where(d => S(d, "SirketKodu") != context.Company || !context.Visible(d)).Select(d => I(d, "FisId")).ToHashSet();
        // An unknown Turu gets an empty TurAdi.
        return rows.Where(r => context.Visible(r) && !blocked.Contains(I(r, "Id"))).Select(r => { r["TurAdi"] = AccountingVoucherRules.Types.GetValueOrDefault(I(r, "Turu"), ""); return Exact(r); }).ToList();
    }
    private async Task<Dictionary<string, object?>> Header(int id, CancellationToken ct)
    {
        // UPDLOCK and HOLDLOCK keep the header row locked until the transaction ends, so the
        // version cannot go stale before commit.
        var rows = await Rows("SELECT * FROM dbo.MuhasebeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", context.Company));
        var row = rows.SingleOrDefault() ?? throw new CardRuleException("Muhasebe fişi bulunamadı.", 404);
        if (!context.Visible(row)) throw new ErpAccessDeniedException();
        return row;
    }
    private async Task<List<Dictionary<string, object?>>> Details(int id, CancellationToken ct)
    {
        // Lines are selected by FisId alone; the company and visibility check happens afterwards.
        var rows = await Rows("""
SELECT d.*,a.Kod HesapKodu,a.Adi HesapAdi,k.Kod KarsiHesapKodu,k.Adi KarsiHesapAdi,c.MerkezBankasıKodu DovizTuruYazi,m.Adi MasrafMerkeziAdi
FROM dbo.MuhasebeFisDetaylari d WITH(UPDLOCK,HOLDLOCK)
LEFT JOIN dbo.MuhasebeHesapPlani a ON a.Id=d.HesapId AND a.SirketKodu=d.SirketKodu
LEFT JOIN dbo.MuhasebeHesapPlani k ON k.Id=d.KarsiHesap AND k.SirketKodu=d.SirketKodu
LEFT JOIN dbo.Dovizturleri c ON c.DovizTuru=d.DovizTuru
LEFT JOIN dbo.MasrafMerkezleri m ON m.Id=d.MasrafMerkeziId AND m.SirketKodu=d.SirketKodu
WHERE d.FisId=@id ORDER BY d.Id
""", ct, ("@id", id));
        // One foreign or invisible line makes the whole read fail instead of being filtered out.
        if (rows.Any(r => S(r, "SirketKodu") != context.Company || !context.Visible(r))) throw new ErpAccessDeniedException();
        return rows;
    }
    private async Task GuardDate(DateTime date, CancellationToken ct)
    {
        // 1753-01-01 is the lowest value SQL Server's datetime type accepts; years 9999 and above
        // are also rejected.
        if (date < new DateTime(1753, 1, 1) || date.Year >= 9999) throw new ArgumentException("Fiş tarihi geçersiz.");
        // A lock row matches when its inclusive Baslangic to Bitis range contains the date.
        var locked = await Rows("SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(11,-1) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", context.Company), ("@date", date));
        if (locked.Count > 0) throw new CardRuleException("Muhasebe modülü bu tarihte kilitli.", 409);
    }
    private async Task GuardExisting(Dictionary<string, object?> header, CancellationToken ct)
    {
        // Only a true flag blocks; null or false passes.
        if (header.GetValueOrDefault("DefterCekildi") is true) throw new CardRuleException("E-defteri çekilmiş fiş düzenlenemez veya silinemez.", 409);
        await GuardDate(Convert.ToDateTime(header["Tarih"]), ct);
    }
    internal async Task<object> Open(int id, bool inspect, bool copy, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Fiş seçin.");
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            transaction = tx;
            var header = await Header(id, ct);
            var lines = await Details(id, ct);
            // Inspect and copy skip the e-ledger and date-lock guard, so locked vouchers can still
            // be viewed or copied.
            if (!inspect && !copy) await GuardExisting(header, ct);
            var version = Version(new { header, lines });
            // Committing here only ends the read transaction and releases its locks.
            await tx.CommitAsync(ct);
            // Copy returns Id 0 so the client treats the data as a new voucher, while the version
            // is still that of the source.
            return new { Id = copy ? 0 : id, Header = Exact(header), Lines = lines.Select(Exact), Version = version, Scope = context.Scope, Inspect = inspect, Copy = copy };
        }
        finally { transaction = null; }
    }
    private async Task Reference(string table, string key, object value, CancellationToken ct, bool company = true)
    {
        // The @company parameter is always sent, even when the company filter is left out.
        var rows = await Rows($"SELECT [{key}] FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@value{(company ? " AND SirketKodu=@company" : "")}", ct, ("@value", value), ("@company", context.Company));
        // Zero matches and duplicate matches both fail.
        if (rows.Count != 1) throw new CardRuleException("Bağlı kayıt bulunamadı: " + table, 409);
    }
    private async Task<int> Account(string code, CancellationToken ct)
    {
        // The extra condition limits matches to accounts SqlCardCodeLookup.AccountingLeaf accepts;
        // exactly one match is required.
        var rows = await Rows("SELECT a.Id FROM dbo.MuhasebeHesapPlani a WITH(HOLDLOCK) WHERE a.SirketKodu=@company AND a.Kod=@code AND " + SqlCardCodeLookup.AccountingLeaf("a"), ct, ("@company", context.Company), ("@code", code));
        if (rows.Count != 1) throw new ArgumentException("Muhasebe hesabı bulunamadı veya alt hesap değil: " + code);
        return I(rows[0], "Id");
    }

    internal async Task<object> Balance(string code, bool? hidden, CancellationToken ct)
    {
        // Asking for hidden rows explicitly requires the hidden permission.
        if (hidden == true && !context.CanHidden) throw new ErpAccessDeniedException();
        var account = (await Rows("SELECT Id,Kod,Adi FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND Kod=@code", ct, ("@company", context.Company), ("@code", code))).SingleOrDefault() ?? throw new ArgumentException("Muhasebe hesabı bulunamadı.");
        // Code "120" matches "120" and "120.01" but not "1201", because the next character must be
        // one of the listed separators.
        var rows = await Rows("""
SELECT d.Borc,d.Alacak,d.BolumKodu,d.GizliBelge FROM dbo.MuhasebeFisDetaylari d
JOIN dbo.MuhasebeHesapPlani a ON a.Id=d.HesapId AND a.SirketKodu=d.SirketKodu
WHERE d.SirketKodu=@company AND (a.Kod=@code OR LEFT(a.Kod,LEN(@code))=@code AND SUBSTRING(a.Kod,LEN(@code)+1,1) IN('.',',','-',' ','(',')','*','_'))
""", ct, ("@company", context.Company), ("@code", code));
        // Without hidden permission only rows whose flag is not true count; with it, true keeps
        // true rows (and null ones when TriState is set), null keeps only null rows, and false
        // keeps non-true rows.
        rows = rows.Where(r => context.Department(r["BolumKodu"]) && (!context.CanHidden ? r["GizliBelge"] is not true : hidden == true ? r["GizliBelge"] is true || context.TriState && r["GizliBelge"] == null : hidden == null ? r["GizliBelge"] == null : r["GizliBelge"] is not true)).ToList();
        var debit = rows.Sum(r => N(r, "Borc"));
        var credit = rows.Sum(r => N(r, "Alacak"));
        // For example, debit 500.00 and credit 200.00 give balance "300.00", returned as a string
        // by Exact.
        return Exact(new Dictionary<string, object?> { ["code"] = account["Kod"], ["name"] = account["Adi"], ["debit"] = debit, ["credit"] = credit, ["balance"] = debit - credit });
    }
}
