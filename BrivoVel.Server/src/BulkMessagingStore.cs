/*
 * Reads bulk-messaging recipients from one of several company-scoped tables, narrows them by the
 * caller's customer and department access, attaches an outstanding balance for the two registry
 * sources, and keeps an SmsLogs row for each send attempt. Queries go through Rows, which always
 * binds @company first. Start, Finish and Existing share one ResponseContent format,
 * "marker|status|detail". Start writes it with status "unknown", Finish overwrites it with the
 * outcome, and Existing finds the newest entry by its marker prefix.
 */
using System.Data;
using System.Data.Common;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed class BulkMessagingStore
{
    /// <summary>
    /// Connection supplied by the caller. Start and Finish open transactions on it, and the reads
    /// here run without one.
    /// </summary>
    private readonly SqlConnection connection;
    private readonly string company;
    private readonly int timeout;
    public BulkMessagingStore(SqlConnection connection, string company, int timeout) { this.connection = connection; this.company = company; this.timeout = timeout; }
    internal Task<List<Dictionary<string, object?>>> Rows(string sql, CancellationToken ct, params (string Name, object Value)[] args) => SqlRowReader.Read(connection, null, sql, timeout, ct, args.Prepend(("@company", company)).ToArray());
    /// <summary>
    /// A missing key or a null value gives an empty string, never null.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
    internal async Task<List<BulkMessageContact>> Contacts(string source, CustomerAccess access, bool hidden, string search, int id, CancellationToken ct)
    {
        // Any source other than the four named ones, "registry" included, falls to the last arm,
        // which reads ZiraatSiciller.
        BulkMessagingRules.Source(source);
        // Each tuple holds column names or SQL expressions for one table. N'' stands in where the
        // table has no such column, so every query returns the same nine aliases.
        var (table, key, code, name, phone, phone2, tel1, (tel2, tel3, email)) = source switch
        {
            "contacts" => ("Rehber", "RehberId", "Kodu", "Adi", "CepTel", "N''", "Tel1", ("Tel2", "Tel3", "Email")),
            "customers" => ("Cariler", "CariId", "Kodu", "Adi", "CepTel", "N''", "Tel1", ("Tel2", "Tel3", "Email")),
            "personnel" => ("Personel", "PersonelId", "Kodu", "LTRIM(RTRIM(ISNULL(Adi,N'')+N' '+ISNULL(Soyad,N'')))", "CepTelNo", "N''", "N''", ("N''", "N''", "EmailAdres")),
            "cooperative" => ("SicilKartlari", "Id", "Kodu", "LTRIM(RTRIM(ISNULL(Adi,N'')+N' '+ISNULL(Soyadi,N'')))", "CepTel1", "CepTel2", "Tel1", ("N''", "N''", "N''")),
            _ => ("ZiraatSiciller", "Id", "Kodu", "LTRIM(RTRIM(ISNULL(Adi,N'')+N' '+ISNULL(Soyadi,N'')))", "CepTel1", "CepTel2", "Tel1", ("N''", "N''", "N''"))
        };
        // Only fixed text from the switch is spliced in; id and search go in as parameters. An id
        // of 0 returns every active row. An empty search skips the CHARINDEX match over code,
        // name, phone and email. Customers also return their scope columns, and contacts return
        // their linked CariId, because the filters below need them.
        var rows = await Rows($"SELECT [{key}] id,{code} code,{name} name,{phone} phone,{phone2} phone2,{tel1} tel1,{tel2} tel2,{tel3} tel3,{email} email" +
            (source == "customers" ? ",YetkiKodu,BolumKodu,Turu" : source == "contacts" ? ",CariId" : "") +
            $" FROM dbo.[{table}] WHERE SirketKodu=@company AND Aktif=1 AND (@id=0 OR [{key}]=@id) AND (@search=N'' OR CHARINDEX(@search,ISNULL({code},N'')+N' '+{name}+N' '+ISNULL({phone},N'')+N' '+ISNULL({email},N''))>0) ORDER BY {code},[{key}]",
            ct, new("@id", id), new("@search", search));
        // Customer visibility is decided in memory, row by row, from the YetkiKodu, BolumKodu and
        // Turu columns selected above.
        if (source == "customers") rows = rows.Where(r => CrmCustomerScope.Allows(r, access)).ToList();
        if (source == "contacts")
        {
            var customers = await Rows("SELECT CariId,YetkiKodu,BolumKodu,Turu FROM dbo.Cariler WHERE SirketKodu=@company", ct);
            var allowed = customers.Where(r => CrmCustomerScope.Allows(r, access)).Select(r => Convert.ToInt32(r["CariId"])).ToHashSet();
            // A contact whose CariId is null or not positive is always kept. A linked contact is
            // kept only if its customer passed the scope check, so a link to CariId 12 survives
            // only when 12 is in the allowed set.
            rows = rows.Where(r => Convert.ToInt32(r.GetValueOrDefault("CariId") ?? 0) <= 0 || allowed.Contains(Convert.ToInt32(r["CariId"]))).ToList();
        }
        Dictionary<int, decimal> balances = [];
        if (source == "cooperative")
        {
            var moves = await Rows("SELECT SicilId,Borc,Alacak,FaizTutari,BolumKodu,GizliBelge FROM dbo.SicilKartHareketleri WHERE SirketKodu=@company AND (@id=0 OR SicilId=@id)", ct, ("@id", id));
            // A movement counts only if its department is allowed. A hidden one (GizliBelge true)
            // is skipped unless hidden is set, and a null or non-bool flag is treated as visible.
            foreach (var mv in moves.Where(r => (access.Unrestricted || access.Departments.Contains(S(r, "BolumKodu"))) && (hidden || r.GetValueOrDefault("GizliBelge") is not bool b || !b)))
            {
                // Balance is debit minus credit plus interest per owner. For example, Borc 100,
                // Alacak 30 and FaizTutari 5 add 75.
                var owner = Convert.ToInt32(mv["SicilId"]); balances[owner] = balances.GetValueOrDefault(owner) + Convert.ToDecimal(mv["Borc"] ?? 0m) - Convert.ToDecimal(mv["Alacak"] ?? 0m) + Convert.ToDecimal(mv["FaizTutari"] ?? 0m);
            }
        }
        else if (source == "registry")
        {
            // The registry total is computed in SQL, leaving out rows with IcrayaVerildi set. The
            // department and hidden filters do not apply here.
            var sums = await Rows("SELECT SicilId,SUM(ISNULL(ToplamOdenecek,0)-ISNULL(TahsilatTutar,0)) balance FROM dbo.ZiraatIslemler WHERE SirketKodu=@company AND ISNULL(IcrayaVerildi,0)=0 AND (@id=0 OR SicilId=@id) GROUP BY SicilId", ct, ("@id", id));
            foreach (var row in sums) balances[Convert.ToInt32(row["SicilId"])] = Convert.ToDecimal(row["balance"] ?? 0m);
        }
        // A contact with no balance entry gets 0.
        return rows.Select(r => new BulkMessageContact(Convert.ToInt32(r["id"]), S(r, "code"), S(r, "name"), S(r, "phone"), S(r, "phone2"), S(r, "tel1"), S(r, "tel2"), S(r, "tel3"), S(r, "email"), balances.GetValueOrDefault(Convert.ToInt32(r["id"])))).ToList();
    }
    internal async Task<int> Start(string marker, string channel, string address, int userId, string userName, CancellationToken ct)
    {
        // The log row and the business-log entry commit together or not at all.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        // Success starts as NULL and the status part of the text is "unknown", so an interrupted
        // send still leaves a findable, undecided record.
        var rows = await SqlRowReader.Read(connection, tx,
            "INSERT dbo.SmsLogs(SirketKodu,Message,Success,ResponseContent,CreatedAt,RecipientNumbers,GonderenKullanici) OUTPUT INSERTED.Id id VALUES(@company,N'',NULL,@marker,GETDATE(),@address,@name)", timeout, ct,
            new("@company", company), new("@marker", marker + "|unknown|Sonuç bekleniyor / belirsiz"), new("@address", address), new("@name", $"{userName} · Web App"));
        int id = Convert.ToInt32(rows.Single()["id"]);
        await ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 98, 8, id, "Toplu mesaj gönderim denemesi", true, ct, false, null, "Kanal: " + channel + " · Web App");
        await tx.CommitAsync(ct);
        return id;
    }
    internal async Task Finish(int id, string marker, string status, string detail, int userId, string userName, CancellationToken ct)
    {
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(ct);
        // The company condition means an id from another company updates nothing.
        using var q = new SqlCommand("UPDATE dbo.SmsLogs SET Success=@success,ResponseContent=@result WHERE Id=@id AND SirketKodu=@company", connection, tx) { CommandTimeout = timeout };
        // Only "accepted" and "failed" set Success. Any other status stores NULL.
        q.Parameters.AddWithValue("@success", status == "accepted" ? true : status == "failed" ? false : DBNull.Value);
        q.Parameters.AddWithValue("@result", marker + "|" + status + "|" + detail);
        q.Parameters.AddWithValue("@id", id);
        q.Parameters.AddWithValue("@company", company);
        await q.ExecuteNonQueryAsync(ct);
        await ErpBusinessLog.Write(connection, tx, timeout, company, userId, userName, 98, 8, id, "Toplu mesaj gönderim sonucu", false, ct, false, null, status + " · Web App");
        await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Returns at most the newest 1000 log rows for the company.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> History(CancellationToken ct) => Rows("SELECT TOP(1000) Id id,CreatedAt date,Success success,ResponseContent result,RecipientNumbers address,GonderenKullanici sender FROM dbo.SmsLogs WHERE SirketKodu=@company ORDER BY Id DESC", ct);
    internal async Task<string?> Existing(string marker, CancellationToken ct)
    {
        // The marker is matched as the prefix before the first '|' written by Start and Finish.
        // The method returns null when no row matches.
        var rows = await Rows("SELECT TOP(1) ResponseContent result FROM dbo.SmsLogs WHERE SirketKodu=@company AND ResponseContent LIKE @marker ORDER BY Id DESC", ct, ("@marker", marker + "|%"));
        return rows.Select(r => S(r, "result")).FirstOrDefault();
    }
}
