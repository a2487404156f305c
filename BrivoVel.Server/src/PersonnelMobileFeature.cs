/*
 * Stores personnel document attachments in SQL tables and calls a remote personnel mobile HTTP
 * service. PersonnelAttachmentStore lists, reads, saves and deletes rows for one owner, running
 * the injected owner check before each access and picking the table, key column and type filter
 * from its workplace and voucher flags. A save runs in a serializable transaction, compares the
 * client's version with one recomputed from the current row, validates against the table schema,
 * writes the row and then a business log entry in the same transaction. PersonnelMobileClient logs
 * in for a token, which PersonnelMobileConnection sends on later GET or POST requests, turning
 * failed replies into PersonnelMobileRejected.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.PersonnelMobile;
using System.Data;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BrivoVel.Server;
internal sealed class PersonnelAttachmentStore(SqlConnection connection, string company, int timeout, Func<int, SqlTransaction?, CancellationToken, Task> demandOwner, string label, bool workplace = false, bool voucher = false)
{
    SqlConnection connection = connection; string company = company; int timeout = timeout; Func<int, SqlTransaction?, CancellationToken, Task> demandOwner = demandOwner; string label = label; bool workplace = workplace; bool voucher = voucher;
    /// <summary>
    /// Voucher mode uses a separate table keyed by BelgeId; other modes share one table keyed by
    /// PersonelId.
    /// </summary>
    string Table => voucher ? "PersonelHareketFisDokuman" : "PersonelDokumanBelge"; string OwnerKey => voucher ? "BelgeId" : "PersonelId";
    /// <summary>
    /// Voucher mode matches every row, workplace mode only rows typed İş Yeri, and the default mode
    /// all others, with a null type counted as not İş Yeri.
    /// </summary>
    string OwnerKind => voucher ? "1=1" : (workplace ? "BelgeTuruYazi=N'İş Yeri'" : "ISNULL(BelgeTuruYazi,N'')<>N'İş Yeri'");
    /// <summary>
    /// Workplace owners are stored shifted by 1000, so owner 5 is looked up as 1005; checked makes
    /// an id near int.MaxValue throw instead of wrapping.
    /// </summary>
    int OwnerId(int id) => workplace ? checked(id + 1000) : id;
    Task<List<Dictionary<string, object?>>> Read(string sql, SqlTransaction? tx, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(connection, tx, sql, timeout, ct, args);
    internal async Task<List<Dictionary<string, object?>>> List(int owner, SqlTransaction? tx, CancellationToken ct)
    {
        await demandOwner(owner, tx, ct);
        // The key column is aliased PersonelId so callers see one column name in both modes, and
        // only a SQL-side hash of the content is returned, not the content itself.
        var rows = await Read($"SELECT Id,[{OwnerKey}] PersonelId,DosyaAdi,Aciklama,BelgeTuru,BelgeTuruYazi,DosyaTuru,Uzanti,YuklemeKonumu,EskiVersiYonId,KullaniciId,HASHBYTES('SHA2_256',CONVERT(varbinary(max),Belge)) ContentHash FROM dbo.{Table} WHERE [{OwnerKey}]=@owner AND {OwnerKind} ORDER BY Id", tx, ct, ("@owner", OwnerId(owner)));
        // The version is derived while ContentHash is still in the row, then the hash is dropped
        // from the result.
        foreach (var row in rows) {row["version"] = CardRecordValues.Version(row);row.Remove("ContentHash");}
        return rows;
    }
    internal async Task<Dictionary<string, object?>> Document(int owner, int id, SqlTransaction? tx, CancellationToken ct)
    {
        await demandOwner(owner, tx, ct);
        // Inside a transaction the lock hints keep the row locked until commit. A missing row and
        // a row of another owner both raise the same access-denied error.
        return (await Read($"SELECT * FROM dbo.{Table} {(tx is null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE [{OwnerKey}]=@owner AND Id=@id AND {OwnerKind}", tx, ct, ("@owner", OwnerId(owner)), ("@id", id))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
    }
    internal async Task Save(PersonnelDocumentSave input, bool delete, int user, string name, CancellationToken ct)
    {
        // If the inner save throws, the transaction is disposed without commit and its changes are
        // rolled back.
        using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        await Save(input, delete, user, name, tx, ct);
        await tx.CommitAsync(ct);
    }
    internal async Task Save(PersonnelDocumentSave input, bool delete, int user, string name, SqlTransaction tx, CancellationToken ct)
    {
        await demandOwner(input.PersonnelId, tx, ct);
        Dictionary<string, object?>? old = null;
        // For an existing row, Document locks it and confirms ownership, then the listed version
        // is compared so a change since the client's read is rejected.
        if (input.Id > 0) {
            old = await Document(input.PersonnelId, input.Id, tx, ct);
            var row = (await List(input.PersonnelId, tx, ct)).Single(r => Convert.ToInt32(r["Id"]) == input.Id);
            if (Convert.ToString(row["version"])!=input.Version)throw new CardRuleException("Belge değişti. Listeyi yenileyin.");
        }
        var id = input.Id;
        if (delete) {
            // Deleting needs a positive id; a negative id skips the version check above and is
            // refused here.
            if (id <= 0) throw new ArgumentException("Silinecek belge seçin.");
            await Read($"DELETE dbo.{Table} WHERE [{OwnerKey}]=@owner AND Id=@id AND {OwnerKind}", tx, ct, ("@owner", OwnerId(input.PersonnelId)), ("@id", id));
        } else {
            // Null content becomes an empty string, which decodes to zero bytes and fails the size
            // check below.
            byte[] content; try { content = Convert.FromBase64String(input.Content ?? ""); } catch (FormatException) { throw new ArgumentException("Belge içeriği geçersiz."); }
            // 8_388_608 is 8 × 1024 × 1024 bytes.
            if (content.Length == 0 || content.Length > 8_388_608) throw new ArgumentException("Belge boyutu 1 bayt ile 8 MB arasında olmalıdır.");
            // The name must be a bare file name, with no directory part or slash of either kind.
            if (string.IsNullOrWhiteSpace(input.Name) || input.Name != Path.GetFileName(input.Name) || input.Name.IndexOfAny(['/', '\\']) >= 0) throw new ArgumentException("Belge adı geçersiz.");
            // The extension is matched case-insensitively, so "a.PDF" gives "pdf", while the
            // stored extension keeps its case; unknown extensions give "application/diger".
            var ext = Path.GetExtension(input.Name); var kind = ext.ToLowerInvariant() switch { ".pdf" => "pdf", ".xls" => "xls", ".xlsx" => "xlsx", ".jpg" => "jpg", ".png" => "png", ".doc" => "doc", ".docx" => "docx", ".zip" => "zip", ".rar" => "rar", _ => "diger" };
            var values = new Dictionary<string, object?> { [OwnerKey] = OwnerId(input.PersonnelId), ["KullaniciId"] = user, ["DosyaAdi"] = input.Name, ["Aciklama"] = input.Description, ["Belge"] = content, ["Uzanti"] = ext, ["DosyaTuru"] = "application/" + kind };
            // Type and upload location are set only on insert, so an update keeps the existing
            // ones.
            if (id == 0) { values["BelgeTuru"] = 0; values["BelgeTuruYazi"] = workplace ? "İş Yeri" : ""; values["YuklemeKonumu"] = ""; }
            var schema = await SqlRecordSchema.Read(connection, tx, Table, timeout, ct);
            // The last argument tells the validator whether the row is new.
            SqlRecordSchema.Validate(schema, values, id == 0);
            // The returned id is the new key after an insert, or the same id after an update.
            id = await SqlRecordWriter.Write(connection, tx, Table, "Id", id, values, timeout, ct);
        }
        // For a delete the log carries the file name and description captured before the row was
        // removed; input.Id == 0 marks a creation.
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, id, label + (delete ? " sil" : " kaydet"), input.Id == 0, ct, delete, null, delete ? ErpBusinessLog.Card(old?.GetValueOrDefault("DosyaAdi"), label, old?.GetValueOrDefault("Aciklama")) : null);
    }
}
internal sealed class PersonnelMobileClient(HttpClient http)
{
    internal static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    internal static readonly Uri Address = new("https://personnel-api.example/");
    internal async Task<PersonnelMobileConnection> Connect(string user, string password, string tenant, CancellationToken ct)
    {
        // Blank credentials are rejected before any request is sent.
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(password)) throw new CardRuleException("Lütfen şirketin Personel Merkez API bilgisini tanımlayın.");
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(Address, "Auth/PostLogin")) { Content = JsonContent.Create(new LoginRequest { TcvkNo = user.Trim(), SmsKodu = password.Trim() }, options: Json) };
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) throw new CardRuleException($"Web App · Personel mobil bağlantısı kurulamadı (HTTP {(int)response.StatusCode}).");
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(Json, ct);
        if (string.IsNullOrWhiteSpace(login?.Token)) throw new CardRuleException("Web App · Personel mobil oturumu alınamadı.");
        // The connection reuses the same HttpClient and carries the tenant and token for later
        // calls.
        return new(http, tenant, login.Token);
    }
}
internal sealed class PersonnelMobileConnection(HttpClient http, string tenant, string token)
{
    /// <summary>
    /// A null body sends GET, otherwise POST. The tenant is always added as the tcvkno query value,
    /// so any extra query must begin with "&amp;".
    /// </summary>
    internal async Task<string> Send(string path, object? body, CancellationToken ct, string query = "")
    {
        using var request = new HttpRequestMessage(body is null ? HttpMethod.Get : HttpMethod.Post,
            new Uri(PersonnelMobileClient.Address, path + "?tcvkno=" + Uri.EscapeDataString(tenant) + query));
        request.Headers.Add("Auth", token);
        if (body is not null) request.Content = JsonContent.Create(body, options: PersonnelMobileClient.Json);
        using var response = await http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode) {
            var text = await response.Content.ReadAsStringAsync(ct);
            // Two known server messages are mapped to local texts; any other failure leaves the
            // rule null.
            var closed = text.Contains("cevaplanmış izin talebi düzenlenemez", StringComparison.OrdinalIgnoreCase);
            var wrongOwner = text.Contains("bu talep, sizin kullanımınıza ait değildir", StringComparison.OrdinalIgnoreCase);
            throw new PersonnelMobileRejected((int)response.StatusCode,
                closed ? "Cevaplanmış izin talebi merkezde düzenlenemez." : wrongOwner ? "Talep merkezde bu kullanıcıya ait değil." : null);
        }
        return await response.Content.ReadAsStringAsync(ct);
    }
    internal async Task<T[]> Get<T>(int mode, CancellationToken ct, DateOnly? from = null, DateOnly? to = null)
    {
        // A date range is added only for mode 4 with both dates given, formatted as yyyy-MM-dd.
        var text = await Send(PersonnelMobileRules.GetPath(mode), null, ct,
            mode == 4 && from is not null && to is not null ? $"&baslangic={from:yyyy-MM-dd}&bitis={to:yyyy-MM-dd}" : "");
        // A JSON null reply yields an empty array.
        try { return JsonSerializer.Deserialize<T[]>(text, PersonnelMobileClient.Json) ?? []; }
        catch (JsonException) { throw new CardRuleException("Web App · Mobil servis yanıt biçimi geçersiz."); }
    }
    /// <summary>
    /// Accepts a bare or quoted number, so "\"42\"" gives 42 and zero or less gives null; otherwise
    /// it searches a JSON object for id or merkezid, descending into data, so
    /// {"data":{"MerkezId":7}} gives 7.
    /// </summary>
    internal static int? Id(string text)
    {
        static int? Find(JsonElement value) {
            if (value.ValueKind != JsonValueKind.Object) return null;
            foreach (var property in value.EnumerateObject()) {
                // Names are lowercased before matching, and the value's text must parse to a
                // positive int.
                if (new[] { "id", "merkezid" }.Contains(property.Name.ToLowerInvariant()) && int.TryParse(property.Value.ToString(), out var id) && id > 0) return id;
                if (property.Name.Equals("data", StringComparison.OrdinalIgnoreCase) && Find(property.Value) is int nested) return nested;
            }
            return null;
        }
        if (int.TryParse(text.Trim().Trim('"'), out var plain)) return plain <= 0 ? null : plain;
        try { using var document = JsonDocument.Parse(text); return Find(document.RootElement); } catch (JsonException) { return null; }
    }
}
/// <summary>
/// Holds the HTTP status and, when one of the known server messages matched, a local rule text.
/// </summary>
internal sealed class PersonnelMobileRejected(int status, string? rule) : Exception
{
    internal int Status => status; internal string? Rule => rule;
}
internal sealed record PersonnelMobileStep(string Session, string Scope, int Index);
internal sealed record PersonnelMobileDate(string Session, string Scope, int Index, DateTime Date);
