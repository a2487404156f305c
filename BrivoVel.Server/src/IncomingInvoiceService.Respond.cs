/*
 * Records and sends a KABUL or RED application response for an incoming commercial invoice, and
 * reports on or recovers that response later. Respond checks the invoice inside a serializable
 * transaction and commits a Pending queue row before any outside call. It then either signs and
 * delivers a prepared direct response or calls the transport, and a second transaction marks the
 * invoice answered and the row Sent. On any failure, a fresh connection marks the row Cancelled or
 * Unknown. RestoreDirectResponse rebuilds direct-response work from the stored signed XML and
 * zipped envelope, and EnsureResponseStore installs the queue schema under an application lock.
 */
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography.Xml;
using System.Xml.Linq;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
namespace BrivoVel.Server;
internal sealed partial class IncomingInvoiceService {
    /// <summary>
    /// Rebuilds direct-response work from a queued response row and the incoming invoice row
    /// (source). Both the signed XML and the envelope bytes must be present and non-empty, or it
    /// throws with 409. The result is flagged Recovered and Dispatched.
    /// </summary>
    private static DirectResponseWork RestoreDirectResponse(Dictionary<string, object?> queued, Dictionary<string, object?> source) {
        if (queued.GetValueOrDefault("SignedXml") is not byte[] signed || signed.Length is 0 || queued.GetValueOrDefault("EnvelopeData") is not byte[] envelope || envelope.Length is 0)
            throw new CardRuleException("İmzalı yanıt ve zarf kaydı olmadan doğrudan GİB mutabakatı yapılamaz.", 409);
        // The envelope's MD5 hex digest must equal DeliveryHash, compared ignoring case, so an
        // envelope altered after queueing is rejected.
        if (!string.Equals(Convert.ToHexString(System.Security.Cryptography.MD5.HashData(envelope)), Text(queued, "DeliveryHash"), StringComparison.OrdinalIgnoreCase)) throw new CardRuleException("Kaydedilmiş yanıt zarfının özeti değişmiş.", 409);
        var document = IncomingInvoiceUbl.Load(signed).Root!;
        var cbc = IncomingInvoiceUbl.Cbc;
        var cac = IncomingInvoiceUbl.Cac;
        // The signed document must be an ApplicationResponse whose ID and UUID equal the queued
        // number and UUID. At least one DocumentReference must carry the queued invoice UUID, and
        // at least one Response must carry the queued response code.
        if (document.Name.LocalName != "ApplicationResponse" || Field(document, "ID") != Text(queued, "ResponseNumber")
            || Field(document, "UUID") != Text(queued, "ResponseUuid") || !document.Descendants(cac + "DocumentReference").Any(e => Field(e, "UUID") == Text(queued, "InvoiceUuid"))
            || !document.Descendants(cac + "Response").Any(e => Field(e, "ResponseCode") == Text(queued, "ResponseCode")))
            throw new CardRuleException("İmzalı uygulama yanıtının kimliği kayıt niyetiyle uyuşmuyor.", 409);
        using var zipStream = new MemoryStream(envelope);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Read);
        // The envelope must be a zip with exactly one entry whose uncompressed length is at most
        // 20,000,000 bytes.
        if (archive.Entries.Count != 1 || archive.Entries[0].Length > 20_000_000) throw new CardRuleException("Yanıt zarfı kaydı geçersiz.", 409);
        using Stream inner = archive.Entries[0].Open();
        using var inputXml = IncomingInvoiceUbl.Reader(inner);
        // Single throws unless exactly one StandardBusinessDocumentHeader exists at any depth; it
        // is matched by local name, so any namespace is accepted.
        var header = XDocument.Load(inputXml).Descendants().Single(e => e.Name.LocalName == "StandardBusinessDocumentHeader");
        // Reads a party from the signed document's direct cac child of that name; missing elements
        // give empty strings because Field accepts null.
        IncomingApplicationResponseUbl.UblPartiBilgisi Party(string name) { var p = document.Element(cac + name); var a = p?.Element(cac + "PostalAddress"); var country = a?.Element(cac + "Country"); var person = p?.Element(cac + "Person"); return new() { VknoTckn = Field(p?.Element(cac + "PartyIdentification"), "ID"), Unvan = Field(p?.Element(cac + "PartyName"), "Name"), Website = Field(p, "WebsiteURI"), Sokak = Field(a, "StreetName"), BinaNo = Field(a, "BuildingNumber"), Ilce = Field(a, "CitySubdivisionName"), Il = Field(a, "CityName"), PostaKodu = Field(a, "PostalZone"), UlkeKodu = Field(country, "IdentificationCode"), UlkeAdi = Field(country, "Name"), VergiDairesi = Field(p?.Element(cac + "PartyTaxScheme")?.Element(cac + "TaxScheme"), "Name"), Ad = Field(person, "FirstName"), Soyad = Field(person, "FamilyName") }; }
        // Returns the trimmed Identifier under the header's direct Sender or Receiver child, or an
        // empty string if either element is missing.
        string Label(string name) => header.Elements().FirstOrDefault(e => e.Name.LocalName == name)?.Elements().FirstOrDefault(e => e.Name.LocalName == "Identifier")?.Value.Trim() ?? "";
        return new DirectResponseWork {
            Number = Text(queued, "ResponseNumber"), Uuid = Text(queued, "ResponseUuid"), EnvelopeUuid = Text(queued, "EnvelopeUuid"), InvoiceUuid = Text(queued, "InvoiceUuid"),
            InvoiceNumber = Text(source, "FaturaNo"), SourceEnvelope = Text(source, "EnvelopeUUID"), Response = Text(queued, "ResponseCode"), Explanation = Text(queued, "Explanation"),
            Sender = Party("SenderParty"), Receiver = Party("ReceiverParty"), SenderLabel = Label("Sender"), ReceiverLabel = Label("Receiver"),
            Created = DateTime.ParseExact(Field(document, "IssueDate") + "T" + Field(document, "IssueTime"), "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture),
            Recovered = true, OriginalUser = Text(queued, "UserName"), OriginalSignedAt = DateTimeOffset.TryParse(document.Descendants().FirstOrDefault(e => e.Name.LocalName == "SigningTime")?.Value, out var signedAt) ? signedAt.LocalDateTime : null,
            Signed = signed, Envelope = envelope, Hash = Text(queued, "DeliveryHash"), Dispatched = true
        };
    }
    /// <summary>
    /// Reports the queue row for one invoice after both authorization checks. It throws 404 when
    /// the table or the row is absent, and SingleOrDefault throws if more than one row matches.
    /// </summary>
    internal async Task<object> ResponseOperation(int id, CancellationToken ct) {
        await Authorize(ct);
        await AuthorizeArchive(ct);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var source = await Row(c, null, id, ct);
        // OBJECT_ID yields NULL for a missing table, so existence is checked before the table is
        // queried.
        await using var exists = new SqlCommand("SELECT OBJECT_ID('dbo.WebIncomingInvoiceResponse','U')", c);
        if (await exists.ExecuteScalarAsync(ct) is null or DBNull) throw new CardRuleException("Bu faturanın yanıt işlem kaydı yok.", 404);
        var rows = await SqlRowReader.Read(c, null, "SELECT ID,State,ResponseCode,UpdatedAt FROM dbo.WebIncomingInvoiceResponse WHERE SirketKodu=@company AND GelenFaturaId=@id", _settings.CommandTimeoutSeconds, ct, ("@company", _menu.SirketNo), ("@id", id));
        var last = rows.SingleOrDefault() ?? throw new CardRuleException("Bu faturanın yanıt işlem kaydı yok.", 404);
        // responded is true only when the invoice's YanitTuru equals the queued ResponseCode and
        // TicariFaturaYanitVerildi is a boxed true; DBNull or any other value counts as false.
        return new { id, version = Version(source), recordId = last["ID"], state = last["State"], response = last["ResponseCode"], responded = Text(source, "YanitTuru") == Text(last, "ResponseCode") && source.GetValueOrDefault("TicariFaturaYanitVerildi") is true };
    }
    internal async Task<object> Respond(IncomingResponseInput input, CancellationToken ct) {
        await Authorize(ct);
        await AuthorizeArchive(ct);
        // Demo mode is refused. The response must be exactly KABUL or RED, and the explanation
        // must be non-null and at most 4000 characters. Only RED requires a non-blank explanation,
        // so KABUL may send an empty one.
        if (Demo || input.Response is not ("KABUL" or "RED") || input.Explanation is null || input.Explanation.Length > 4000 || input.Response == "RED" && string.IsNullOrWhiteSpace(input.Explanation)) throw new ArgumentException("Kabul/ret yanıtı ve açıklamasını kontrol edin.");
        var provider = await Provider(ct);
        DirectResponseWork? direct = null;
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // EnsureResponseStore uses and commits its own transaction, so it must finish before the
        // serializable transaction below starts on the same connection.
        await EnsureResponseStore(c, ct);
        // Serializable isolation keeps what is read here locked until commit, so the version,
        // profile and already-answered checks still hold when the Pending row is written.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = await Row(c, t, input.Id, ct);
        // The caller's version must match the current row, so a response based on a stale view is
        // refused with 409.
        if (Version(row) != input.Version) throw new CardRuleException("Fatura değişti; yenileyip tekrar deneyin.", 409);
        if (Convert.ToString(row["ProfileID"]) != "TICARIFATURA") throw new CardRuleException("Yalnız ticari faturalara uygulama yanıtı verilebilir.", 409);
        // Either the answered flag or a non-blank YanitTuru counts as already answered.
        if (row.GetValueOrDefault("TicariFaturaYanitVerildi") is true || !string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("YanitTuru")))) throw new CardRuleException("Bu faturaya daha önce yanıt verilmiş.", 409);
        await using (var exists = new SqlCommand("SELECT OBJECT_ID('dbo.WebIncomingInvoiceResponse','U')", c, t)) if (await exists.ExecuteScalarAsync(ct) is null or DBNull) throw new CardRuleException("Güvenli yanıt kuyruğu için 004-WebIncomingInvoiceResponse.sql şirket veritabanına uygulanmalıdır.", 409);
        // Aynı fatura için eşzamanlı ikinci isteği seri mutlak bekletilebilir kilitle dıştalayarak ortak geçmişi görmesini sağla.
        var previous = await SqlRowReader.Read(c, t, "SELECT ID,State FROM dbo.WebIncomingInvoiceResponse WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND GelenFaturaId=@id", _settings.CommandTimeoutSeconds, ct, ("@company", _menu.SirketNo), ("@id", input.Id));
        // Only a Cancelled earlier row may be reused; Pending, Sent or Unknown blocks a resend
        // until the outcome is verified.
        if (previous.Count > 0 && Convert.ToString(previous[0]["State"]) != "Cancelled") throw new CardRuleException("Bu fatura için yanıt işlemi mevcut: " + previous[0]["State"] + ". Sonucu entegratörden doğrulamadan tekrar gönderilemez.", 409);
        // UUID, number and issue date are captured under the lock; the UUID is compared again
        // after sending to detect a changed invoice.
        var uuid = Convert.ToString(row["UUID"])!; var number = Convert.ToString(row["FaturaNo"])!; var date = (DateTime)row["IssueDate"];
        // Only the postbox and gib providers prepare a direct response inside this transaction;
        // any other provider leaves direct null and uses the transport path.
        if (provider.Provider is "postbox" or "gib") direct = await PrepareDirectResponse(c, t, row, input, ct);
        // Passes 0 when no earlier row exists, otherwise the Cancelled row's ID, so that row is
        // overwritten as Pending with the new user. The response number, UUID and envelope UUID
        // stay null on the transport path.
        var operationId = await SqlRecordWriter.Write(c, t, "WebIncomingInvoiceResponse", "ID", previous.Count == 0 ? 0 : Convert.ToInt32(previous[0]["ID"]), new Dictionary<string, object?> { ["SirketKodu"] = _menu.SirketNo, ["GelenFaturaId"] = input.Id, ["InvoiceUuid"] = uuid, ["ResponseCode"] = input.Response, ["Explanation"] = input.Explanation, ["Provider"] = provider.Provider, ["State"] = "Pending", ["UserId"] = _menu.AktifKullanici.Id, ["UserName"] = _menu.AktifKullanici.DisplayName + " · Web App", ["CreatedAt"] = DateTime.Now, ["UpdatedAt"] = DateTime.Now, ["ResponseNumber"] = direct?.Number, ["ResponseUuid"] = direct?.Uuid, ["EnvelopeUuid"] = direct?.EnvelopeUuid }, _settings.CommandTimeoutSeconds, ct);
        await ResponseLog(c, t, input.Id, "Yanıt gönderimi başlatıldı", operationId, ct);
        // Committing before any outside call makes the Pending row durable and releases the locks,
        // so a crash during sending still leaves a visible trace.
        await t.CommitAsync(ct);
        try {
            if (direct is not null) {
                // Signing must precede delivery because delivery sends the signed work.
                await SignDirectResponse(c, direct, operationId, ct);
                await DeliverDirectResponse(direct, provider, ct);
            } else {
                // A blank explanation is replaced with the fixed acceptance text, and the date is
                // sent as yyyy-MM-dd.
                await Transport.Execute(provider with { Operation = "respond", Uuid = uuid, Number = number, Date = date.ToString("yyyy-MM-dd"), Response = input.Response, Explanation = string.IsNullOrWhiteSpace(input.Explanation) ? "Kabul Edildi." : input.Explanation }, ct);
            }
            await using var t2 = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            row = await Row(c, t2, input.Id, ct);
            // After sending, the invoice must keep the same UUID and must not be externally
            // cancelled. Its YanitTuru must be blank or equal to the sent response; otherwise this
            // throws and the catch marks the row.
            if (Convert.ToString(row["UUID"]) != uuid || row.GetValueOrDefault("HariciYollaIptalEdildi") is true || (!string.IsNullOrWhiteSpace(Convert.ToString(row.GetValueOrDefault("YanitTuru"))) && Convert.ToString(row.GetValueOrDefault("YanitTuru")) != input.Response)) throw new CardRuleException("Yanıt gönderildi fakat yerel fatura kimliği değişmiş. Gönderilen yanıt ile yerel kayıt arasında mutabakat gerekiyor.", 409);
            var current = await SqlRowReader.Read(c, t2, "SELECT State FROM dbo.WebIncomingInvoiceResponse WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", _settings.CommandTimeoutSeconds, ct, ("@id", operationId), ("@company", _menu.SirketNo));
            // If the row is already Sent, success is returned only when the invoice already
            // records the same response and flag; otherwise this throws.
            if (current.Count == 1 && Convert.ToString(current[0]["State"]) == "Sent") {
                if (string.Equals(Convert.ToString(row.GetValueOrDefault("YanitTuru")), input.Response, StringComparison.Ordinal) && row.GetValueOrDefault("TicariFaturaYanitVerildi") is true) { await t2.CommitAsync(ct); return new { ok = true, id = operationId }; }
                throw new CardRuleException("Mutabakat durumu yerel fatura ile uyuşmuyor.", 409);
            }
            await SqlRecordWriter.Write(c, t2, "EfaturalarGelen", "Id", input.Id, new Dictionary<string, object?> { ["YanitTuru"] = input.Response, ["YanitAciklamasi"] = string.IsNullOrWhiteSpace(input.Explanation) ? "Kabul Edildi." : input.Explanation, ["TicariFaturaYanitVerildi"] = true }, _settings.CommandTimeoutSeconds, ct);
            // The direct-response record is saved in the same transaction that marks the invoice
            // answered and the row Sent.
            if (direct is not null) await SaveDirectResponse(c, t2, direct, input.Id, ct);
            await ResponseState(c, t2, operationId, "Sent", ct);
            await ResponseLog(c, t2, input.Id, "Yanıt gönderildi", operationId, ct);
            await t2.CommitAsync(ct);
            return new { ok = true, id = operationId };
        } catch {
            // Uses a new connection and CancellationToken.None so the state is still recorded when
            // the request was cancelled or the first connection failed; the uncommitted t2 has
            // already been disposed.
            await using var recovery = _menu.SirketBaglantisiOlustur();
            await recovery.OpenAsync(CancellationToken.None);
            await using var t3 = (SqlTransaction)await recovery.BeginTransactionAsync(IsolationLevel.Serializable, CancellationToken.None);
            // Cancelled applies only when a direct response was prepared but never dispatched,
            // which lets a later Respond reuse the row. Transport sends and dispatched direct
            // sends become Unknown, which blocks retries.
            await ResponseState(recovery, t3, operationId, direct is not null && !direct.Dispatched ? "Cancelled" : "Unknown", CancellationToken.None);
            await ResponseLog(recovery, t3, input.Id, "Yanıt sonucu doğrulanmalı", operationId, CancellationToken.None);
            await t3.CommitAsync(CancellationToken.None);
            throw;
        }
    }
    /// <summary>
    /// Updates only State and UpdatedAt on the queue row.
    /// </summary>
    private Task<int> ResponseState(SqlConnection c, SqlTransaction t, int id, string state, CancellationToken ct) => SqlRecordWriter.Write(c, t, "WebIncomingInvoiceResponse", "ID", id, new Dictionary<string, object?> { ["State"] = state, ["UpdatedAt"] = DateTime.Now }, _settings.CommandTimeoutSeconds, ct);
    /// <summary>
    /// The presence of the VerificationNote column is taken to mean the schema is installed;
    /// otherwise the script shipped under Configuration is run.
    /// </summary>
    private async Task EnsureResponseStore(SqlConnection c, CancellationToken ct) {
        await using (var check = new SqlCommand("SELECT COL_LENGTH('dbo.WebIncomingInvoiceResponse','VerificationNote')", c)) if (await check.ExecuteScalarAsync(ct) is not null and not DBNull) return;
        var script = Path.Combine(AppContext.BaseDirectory, "Configuration", "004-WebIncomingInvoiceResponse.sql");
        if (!File.Exists(script)) throw new CardRuleException("E-dönüşüm işlem kuyruğu kurulum betiği bulunamadı.", 503);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(ct);
        // An exclusive, transaction-owned application lock waits up to 15000 ms; a negative result
        // throws error 51020, so concurrent installers run one at a time, and the lock is released
        // at commit.
        await using (var command = new SqlCommand("DECLARE @result int; EXEC @result=sys.sp_getapplock @Resource=N'Web App Incoming Response Schema',@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000;IF @result<0 THROW 51020,'Response schema lock unavailable',1;", c, t) { CommandTimeout = _settings.CommandTimeoutSeconds }) await command.ExecuteNonQueryAsync(ct);
        // The whole script text runs as one command in the locked transaction, so a failure rolls
        // the script back together with the lock.
        await using (var command = new SqlCommand(await File.ReadAllTextAsync(script, ct), c, t) { CommandTimeout = _settings.CommandTimeoutSeconds }) await command.ExecuteNonQueryAsync(ct);
        await t.CommitAsync(ct);
    }
    private Task<int> ResponseLog(SqlConnection c, SqlTransaction t, int id, string action, int operation, CancellationToken ct) => Audit(c, t, id, action, "Yanıt işlem ID: " + operation, ct);
    /// <summary>
    /// Writes a Log row with 0 as the ID; Ekleme mirrors added, Degistirme is its opposite, and the
    /// header and details get a "Web App · " prefix.
    /// </summary>
    internal Task<int> Audit(SqlConnection c, SqlTransaction t, int id, string action, string detail, CancellationToken ct, bool added = false) => SqlRecordWriter.Write(c, t, "Log", "ID", 0, new Dictionary<string, object?> { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · " + action, ["Details"] = "Web App · " + detail, ["KullaniciId"] = _menu.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = _menu.AktifKullanici.DisplayName + " · Web App", ["ModuleNo"] = 16, ["ProgramNo"] = 1, ["KayitId"] = id, ["SirketKodu"] = _menu.SirketNo, ["Ekleme"] = added, ["Degistirme"] = !added, ["Silme"] = false }, _settings.CommandTimeoutSeconds, ct);

    /// <summary>
    /// A missing, null or DBNull field gives 0; any other value goes through Convert.ToDecimal.
    /// </summary>
    private static decimal Amount(Dictionary<string, object?> row, string field) => row.GetValueOrDefault(field) is null or DBNull ? 0 : Convert.ToDecimal(row[field]);
    /// <summary>
    /// A missing key, null or DBNull gives an empty string.
    /// </summary>
    private static string Text(Dictionary<string, object?> row, string field) => Convert.ToString(row.GetValueOrDefault(field)) ?? "";
    /// <summary>
    /// Reads only a direct cbc child, trimmed; a missing node or child gives an empty string.
    /// </summary>
    private static string Field(XElement? node, string name) => node?.Element(IncomingInvoiceUbl.Cbc + name)?.Value.Trim() ?? "";
    private static string Text(XElement? node, string name) => Field(node, name);
    private static string V(XElement? node, string name) => Field(node, name);
    /// <summary>
    /// Unrestricted access always passes. Otherwise a blank BolumKodu or YetkiKodu is open, and a
    /// non-blank one must be in Departments or Codes: BolumKodu "" with YetkiKodu "X" passes only
    /// if Codes holds "X". With customer set, a Turu listed in HiddenTypes is refused.
    /// </summary>
    private static bool Allowed(CustomerAccess access, Dictionary<string, object?> row, bool customer = false) => access.Unrestricted || ((Text(row, "BolumKodu") == "" || access.Departments.Contains(Text(row, "BolumKodu"))) && (Text(row, "YetkiKodu") == "" || access.Codes.Contains(Text(row, "YetkiKodu"))) && !(customer && access.HiddenTypes.Contains((short)Amount(row, "Turu"))));
    /// <summary>
    /// Checks only Authorize, then runs the overload on a fresh connection with no transaction.
    /// </summary>
    internal async Task<IncomingReturnResult> ReturnAnalysis(IncomingReturnInput input, CancellationToken ct) { await Authorize(ct); await using var c = _menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct); return await ReturnAnalysis(c, null, input, ct); }
}
