/*
 * Fetches incoming e-invoice UBL packages and settles invoice response state. Packages come either
 * from a Postbox archive database or, for other providers, from the electronic transport.
 * Synchronize and PostboxSynchronize import new packages over a date range. Download and Bundle
 * attach or export the XML of one invoice or of several invoices. ReconcileResponse records a
 * response outcome that has been checked outside the system. Writes to the company database run
 * inside serializable transactions and re-read the invoice row first, so that a version read
 * earlier can be compared against the current one.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class IncomingInvoiceService
{
    /// <summary>
    /// When _transport is null, a new bridge is created on every access.
    /// </summary>
    private IErpElectronicTransport Transport =>
        _transport ?? new ErpElectronicBridge(_configuration);

    /// <summary>
    /// Returns the active company's tax number and T.C. identity number, trimmed and with blanks
    /// dropped, so the result holds one or two values. Single throws if the company row is missing,
    /// and a 409 CardRuleException is raised when both numbers are empty.
    /// </summary>
    private async Task<string[]> CompanyIdentifiers(CancellationToken ct)
    {
        await using var connection = _menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var rows = await SqlRowReader.Read(connection, null,
            "SELECT VNo,TckNo FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct,
            ("@id", _menu.AktifSirket.Id));
        var row = rows.Single();
        var identifiers = new[] { Convert.ToString(row["VNo"])?.Trim(), Convert.ToString(row["TckNo"])?.Trim() }
            .Where(x => !string.IsNullOrEmpty(x)).Cast<string>().ToArray();
        if (identifiers.Length == 0)
            throw new CardRuleException(
                "Şirket Tanımları ekranında şirketin vergi veya T.C. kimlik numarasını tamamlayın.", 409);
        return identifiers;
    }

    /// <summary>Yalnız bu şirkete verilmiş, e-Fatura/XML, inbound paketleri; sahte/kullanıcı kontrollü sender-receiver yok.</summary>
    private async Task<List<byte[]>> PostboxFiles(DateTime from, DateTime until,
        CancellationToken ct, string? envelope = null)
    {
        // The identifiers become the allowed receiver list, so only packages addressed to this
        // company's own numbers are returned.
        var identifiers = await CompanyIdentifiers(ct);
        var provider = await PostboxConnection(ct);
        using var archive = new SqlConnection(provider);
        await archive.OpenAsync(ct);
        using var select = new SqlCommand("", archive) { CommandTimeout = _settings.CommandTimeoutSeconds };
        // One parameter is added per identifier (@receiver0, @receiver1), and the IN list is built
        // from the same indexes, so the two always line up.
        for (var i = 0; i < identifiers.Length; i++)
            select.Parameters.AddWithValue("@receiver" + i, identifiers[i]);
        select.Parameters.AddWithValue("@from", from);
        select.Parameters.AddWithValue("@until", until);
        // An envelope name is normalised to end in .zip, so "ABC" is matched as "ABC.zip". An
        // empty @file switches the query to the date-range branch.
        select.Parameters.AddWithValue("@file",
            string.IsNullOrEmpty(envelope) ? "" :
            envelope.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? envelope : envelope + ".zip");
        // The date window is half-open (from inclusive, until exclusive). When a file name is
        // given, the dates are ignored and only FILENAME must match.
        select.CommandText = "SELECT DATA FROM dbo.POSTBOX WHERE OPTYPE=2 AND ELEMENTTYPE='INVOICE' " +
            "AND SENDER_IDENTIFIER<>'GIB' AND STATUS=1 AND RECEIVER_VKNTCKN IN(" +
            string.Join(',', identifiers.Select((_, i) => "@receiver" + i)) + ") " +
            "AND ((@file<>'' AND FILENAME=@file) OR (@file='' AND DATETIME>=@from AND DATETIME<@until)) ORDER BY ID";
        // SequentialAccess lets the reader stream the DATA blob instead of buffering the whole
        // row.
        await using var reader = await select.ExecuteReaderAsync(
            System.Data.CommandBehavior.SequentialAccess, ct);
        var files = new List<byte[]>();
        long total = 0;
        while (await reader.ReadAsync(ct))
        {
            if (reader.IsDBNull(0)) continue;
            // Calling GetBytes with a null buffer asks only for the field length, so the size can
            // be checked before any array is allocated.
            var length = reader.GetBytes(0, 0, null, 0, 0);
            // Each package is capped at 20,000,000 bytes and the running total at 100,000,000
            // bytes. For example, six packages of 18 MB each pass the per-file check, but the
            // sixth pushes the total to 108 MB and throws.
            if (length > 20_000_000 || (total += length) > 100_000_000)
                throw new CardRuleException("Postbox sorgu boyutu yüksek. Daha kısa tarih aralığı seçin.", 409);
            var value = new byte[(int)length];
            reader.GetBytes(0, 0, value, 0, value.Length);
            files.Add(value);
        }
        return files;
    }

    /// <summary>
    /// Looks up a single invoice's UBL in the Postbox archive by matching its UUID inside the
    /// unpacked packages, narrowed by envelope name when the row has one.
    /// </summary>
    private async Task<byte[]> PostboxDownload(Dictionary<string, object?> row, CancellationToken ct)
    {
        var issue = (DateTime)row["IssueDate"]!;
        var envelope = Convert.ToString(row.GetValueOrDefault("EnvelopeUUID"));
        // The search window runs from 35 days before the issue date to 36 days after it,
        // exclusive. An invoice issued on 1 June is searched from 27 April up to, but not
        // including, 7 July.
        foreach (var file in await PostboxFiles(issue.Date.AddDays(-35), issue.Date.AddDays(36), ct, envelope))
            foreach (var xml in IncomingInvoiceUbl.Unpack(file))
            {
                var document = IncomingInvoiceUbl.Parse(xml);
                if (document.Uuid == Convert.ToString(row["UUID"]))
                    return xml;
            }
        throw new CardRuleException("Faturanın UBL dosyası Postbox'ta bulunamadı.", 404);
    }

    /// <summary>
    /// Imports every Postbox package in the inclusive date range. Import exceptions are not caught,
    /// so the failures list returned here is always empty, and scanned counts packages rather than
    /// invoices.
    /// </summary>
    private async Task<object> PostboxSynchronize(IncomingSyncInput input, CancellationToken ct)
    {
        // Adding one day to To and taking midnight gives an exclusive upper bound that still
        // covers the whole last day.
        var files = await PostboxFiles(input.From.ToDateTime(new TimeOnly(0, 0)),
            input.To.AddDays(1).ToDateTime(new TimeOnly(0, 0)), ct);
        var added = 0;
        foreach (var file in files)
        {
            // Import's result is turned into JSON only so that its "added" count can be read by
            // property name.
            var result = System.Text.Json.JsonSerializer.SerializeToElement(await Import(file, ct));
            added += result.GetProperty("added").GetInt32();
        }
        return new { added, scanned = files.Count, failures = Array.Empty<object>() };
    }

    /// <summary>
    /// Builds an in-memory ZIP of up to 100 distinct invoices as XML or PDF, with entries written
    /// in the order the ids were given.
    /// </summary>
    internal async Task<byte[]> Bundle(IncomingBundleInput input, CancellationToken ct)
    {
        await Authorize(ct);
        if (input.Ids == null || input.Ids.Length is < 1 or > 100 || input.Ids.Any(id => id <= 0) ||
            input.Ids.Distinct().Count() != input.Ids.Length || input.Format is not ("xml" or "pdf"))
            throw new ArgumentException("Paket için 1–100 farklı fatura ve XML/PDF biçimi seçin.");

        await using var connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var output = new MemoryStream();
        long size = 0;
        using (var zip = new System.IO.Compression.ZipArchive(output,
            System.IO.Compression.ZipArchiveMode.Create, true))
            foreach (var id in input.Ids)
            {
                // Download with Refresh set to false fetches the UBL only when the row has none
                // cached, so Bytes(row) on the re-read row has content.
                await Download(new IncomingFileInput(id, false), ct);
                var row = await Row(connection, null, id, ct);
                var bytes = input.Format == "xml"
                    ? IncomingInvoiceUbl.Decode(Bytes(row))
                    : await Pdf(id, ct);
                // The limit applies to the uncompressed total. Crossing 100,000,000 bytes aborts
                // the whole bundle.
                if ((size += bytes.Length) > 100_000_000)
                    throw new ArgumentException("Paket 100 MB sınırını aşıyor; daha az fatura seçin.");
                var value = Convert.ToString(row["FaturaNo"]) ?? "e-fatura";
                // Only letters, digits, '-' and '_' are kept, truncated to 70 characters. A number
                // such as "ABC/2024 001" for id 42 becomes the entry "ABC2024001-42.xml". The id
                // suffix keeps entry names unique even when invoice numbers repeat.
                value = new string(value.Where(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_').Take(70).ToArray());
                using var stream = zip.CreateEntry($"{value}-{id}.{input.Format}",
                    System.IO.Compression.CompressionLevel.Optimal).Open();
                await stream.WriteAsync(bytes, ct);
            }
        // The archive was opened with leaveOpen, and closing it at the end of the using block
        // writes the ZIP directory, so the stream is read only after that.
        return output.ToArray();
    }

    /// <summary>
    /// Reads the full active-company row and resolves which electronic provider settings apply to
    /// it.
    /// </summary>
    private async Task<ElectronicBridgeInput> Provider(CancellationToken ct)
    {
        await using var connection = _menu.SistemBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var company = (await SqlRowReader.Read(connection, null,
            "SELECT * FROM dbo.Sirketler WHERE ID=@id", _settings.CommandTimeoutSeconds, ct,
            ("@id", _menu.AktifSirket.Id))).Single();
        return ElectronicProviderConfiguration.Resolve(company, false);
    }

    /// <summary>
    /// Stores the UBL XML of one incoming invoice on its row, reusing an existing copy unless
    /// Refresh is set.
    /// </summary>
    internal async Task<object> Download(IncomingFileInput input, CancellationToken ct)
    {
        await Authorize(ct);
        if (Demo) throw new ArgumentException("Örnek ortamda dosya indirilmez.");
        await using var connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var row = await Row(connection, null, input.Id, ct);
        if (!input.Refresh && row.GetValueOrDefault("XmlUbl") is byte[] cachedXml && cachedXml.Length > 0)
            return new { succeeded = true, reused = true };
        // The version is captured before the slow remote fetch and compared again inside the
        // transaction. This detects edits made to the row while the download was running.
        var version = Version(row);
        var provider = await Provider(ct);
        byte[] downloaded;
        // Postbox and GIB providers are served from the local archive database. Other providers go
        // through the transport, which returns base64 content.
        if (provider.Provider is "postbox" or "gib")
            downloaded = await PostboxDownload(row, ct);
        else
        {
            var json = await Transport.Execute(provider with
            {
                Operation = "download",
                Uuid = Convert.ToString(row["UUID"]),
                Number = Convert.ToString(row["FaturaNo"]),
                Date = ((DateTime)row["IssueDate"]!).ToString("yyyy-MM-dd")
            }, ct);
            downloaded = Convert.FromBase64String(json.GetProperty("content").GetString()!);
        }
        // A package can hold several invoices, and exactly one of them must carry the row's UUID.
        // Zero matches or duplicate matches are rejected.
        var documents = IncomingInvoiceUbl.Unpack(downloaded)
            .Select(value => (Bytes: value, Document: IncomingInvoiceUbl.Parse(value)))
            .Where(item => item.Document.Uuid == Convert.ToString(row["UUID"])).ToArray();
        if (documents.Length != 1) throw new CardRuleException("İndirilen pakette ERP ETTN bilgisine uyan tek fatura bulunmalıdır.", 409);
        downloaded = documents[0].Bytes;
        var document = documents[0].Document;
        // The invoice number and supplier tax id must also match the ERP row before anything is
        // written.
        if (document.Uuid != Convert.ToString(row["UUID"]) || document.Number != Convert.ToString(row["FaturaNo"]) ||
            document.SupplierTaxId != Convert.ToString(row["GonderenVkno"]))
            throw new CardRuleException("İndirilen UBL kimliği ERP gelen faturasıyla uyuşmuyor.", 409);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // The row is re-read under the serializable transaction so the version check and the
            // write see the same data.
            row = await Row(connection, transaction, input.Id, ct);
            if (Version(row) != version) throw new CardRuleException("Dosya indirilirken gelen fatura değişti. Yenileyin.", 409);
            // The XML is stored decoded and marked as uncompressed, and the row is flagged as
            // having files.
            await SqlRecordWriter.Write(connection, transaction, "EfaturalarGelen", "Id", input.Id,
                new Dictionary<string, object?> { ["XmlUbl"] = IncomingInvoiceUbl.Decode(downloaded), ["XmlSikistirilmis"] = false, ["DosylarVar"] = true },
                _settings.CommandTimeoutSeconds, ct);
            await ImportLog(connection, transaction, input.Id, document.Number, ct);
            await transaction.CommitAsync(ct);
            return new { succeeded = true, reused = false };
        }
        finally { await transaction.DisposeAsync(); }
    }

    /// <summary>
    /// Imports incoming invoices for an inclusive day range by listing each day from the provider
    /// and downloading only the UUIDs not already stored.
    /// </summary>
    internal async Task<object> Synchronize(IncomingSyncInput input, CancellationToken ct)
    {
        await Authorize(ct);
        await AuthorizeArchive(ct);
        // The difference may be at most 370 days, which allows up to 371 calendar days once both
        // ends are counted.
        if (Demo || input.From > input.To || input.To.DayNumber - input.From.DayNumber > 370)
            throw new ArgumentException("En fazla 371 günlük geçerli sorgu aralığı seçin.");
        var provider = await Provider(ct);
        if (provider.Provider is "postbox" or "gib")
            return await PostboxSynchronize(input, ct);
        var added = 0;
        var failures = new List<object>();
        var seen = new HashSet<string>();
        for (var date = input.From; date <= input.To; date = date.AddDays(1))
        {
            var listing = await Transport.Execute(provider with
            {
                Operation = "list",
                Date = date.ToString("yyyy-MM-dd")
            }, ct);
            foreach (var header in listing.GetProperty("items").EnumerateArray())
            {
                // Each provider names its header fields differently: "smart" uses document_uuid,
                // "edm" uses uuid, and every other provider uses DocumentId.
                var uuid = provider.Provider == "smart" ? header.GetProperty("document_uuid").GetString()
                    : provider.Provider == "edm" ? header.GetProperty("uuid").GetString() : header.GetProperty("DocumentId").GetString();
                // Blank UUIDs are skipped, and the seen set drops a UUID listed on more than one
                // day. Scanned therefore counts distinct UUIDs, including those already stored.
                if (string.IsNullOrWhiteSpace(uuid) || !seen.Add(uuid)) continue;
                await using (var existingConnection = _menu.SirketBaglantisiOlustur())
                {
                    await existingConnection.OpenAsync(ct);
                    // Rows with no company code also count as existing, so invoices stored without
                    // a company are not imported a second time.
                    var existing = await SqlRowReader.Read(existingConnection, null,
                        "SELECT Id FROM dbo.EfaturalarGelen WHERE (SirketKodu=@company OR SirketKodu IS NULL) AND UUID=@uuid",
                        _settings.CommandTimeoutSeconds, ct, ("@company", _menu.SirketNo), ("@uuid", uuid));
                    if (existing.Count > 0) continue;
                }
                try
                {
                    var number = provider.Provider == "smart" ? header.GetProperty("document_id").GetString()
                        : provider.Provider == "edm" ? header.GetProperty("id").GetString() : header.GetProperty("InvoiceId").GetString();
                    var packet = await Transport.Execute(provider with
                    {
                        Operation = "download", Uuid = uuid, Number = number ?? "", Date = date.ToString("yyyy-MM-dd")
                    }, ct);
                    var imported = await Import(Convert.FromBase64String(packet.GetProperty("content").GetString()!), ct);
                    added += System.Text.Json.JsonSerializer.SerializeToElement(imported).GetProperty("added").GetInt32();
                }
                catch (CardRuleException exception) { failures.Add(new { uuid, error = exception.Message }); }
            }
        }
        return new { added, scanned = seen.Count, failures };
    }

    /// <summary>
    /// Marks an invoice's response operation as sent after confirmed external verification. It
    /// returns reused when the invoice already shows the same sent response.
    /// </summary>
    internal async Task<object> ReconcileResponse(IncomingReconcileInput input, CancellationToken ct)
    {
        await Authorize(ct);
        await AuthorizeArchive(ct);
        if (!input.Confirmed || input.OperationId <= 0 || input.Response is not ("KABUL" or "RED") ||
            string.IsNullOrWhiteSpace(input.VerificationNote) || input.VerificationNote.Length is < 5 or > 4000)
            throw new ArgumentException("Doğrulanmış yanıt türünü, entegratör/GİB mutabakat referansını ve onayını girin.");
        await using var connection = _menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        await EnsureResponseStore(connection, ct);
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var source = await Row(connection, transaction, input.Id, ct);
            // The client's version must equal the current one, so a response confirmed against
            // stale data is refused.
            if (Version(source) != input.Version)
                throw new CardRuleException("Fatura mutabakat öncesinde değişmiş.", 409);
            // UPDLOCK and HOLDLOCK keep the operation row locked until commit. The filter also
            // ties the operation to this company and to this invoice.
            var operation = (await SqlRowReader.Read(connection, transaction,
                "SELECT * FROM dbo.WebIncomingInvoiceResponse WITH(UPDLOCK,HOLDLOCK) WHERE ID=@operation AND SirketKodu=@company AND GelenFaturaId=@id",
                _settings.CommandTimeoutSeconds, ct, ("@operation", input.OperationId), ("@company", _menu.SirketNo),
                ("@id", input.Id))).SingleOrDefault() ??
                throw new CardRuleException("Bu faturanın yanıt işlemi bulunamadı.", 404);
            var state = Text(operation, "State");
            // This is the idempotent path. An operation already Sent, with the invoice carrying
            // the same response, only has its identities rechecked.
            if (state == "Sent" && Text(source, "YanitTuru") == input.Response &&
                source.GetValueOrDefault("TicariFaturaYanitVerildi") is true)
            {
                if (Text(operation, "InvoiceUuid") != Text(source, "UUID") ||
                    Text(operation, "ResponseCode") != input.Response)
                    throw new CardRuleException("Fatura ve yanıt kimliği uyuşmuyor.", 409);
                return new { succeeded = true, reused = true };
            }
            // Pending or Signed operations can be reconciled only after 20 minutes without an
            // update. One updated at 10:00 is refused at 10:15 and accepted at 10:21. A null
            // UpdatedAt makes the comparison false, so the operation is accepted.
            if (state is not ("Unknown" or "Pending" or "Signed" or "Sent") ||
                ((state is "Pending" or "Signed") &&
                (operation["UpdatedAt"] as DateTime?) > DateTime.Now.AddMinutes(-20)))
                throw new CardRuleException("Yanıt işlemi sürüyor veya mutabakata uygun değil. " +
                    "Aktif gönderim tamamlanmalıdır.", 409);
            // The operation must target this invoice's UUID with the same response code. The
            // invoice must not be cancelled externally, and it must have no different response
            // recorded.
            if (Text(operation, "InvoiceUuid") != Text(source, "UUID") ||
                Text(operation, "ResponseCode") != input.Response ||
                source.GetValueOrDefault("HariciYollaIptalEdildi") is true ||
                (Text(source, "YanitTuru") != "" && Text(source, "YanitTuru") != input.Response))
                throw new CardRuleException("Doğrulanan yanıt, işlem niyeti veya fatura durumu uyuşmuyor.", 409);
            var provider = Text(operation, "Provider");
            if (provider is "gib" or "postbox")
            {
                // For direct GIB or Postbox responses, at most one application-response row may
                // exist, and its UUID must equal the restored one. A row is inserted only when
                // none exists.
                var work = RestoreDirectResponse(operation, source);
                var existing = await SqlRowReader.Read(connection, transaction,
                    "SELECT Id,UUID FROM dbo.EfaturaUygulamaYaniti WITH(UPDLOCK,HOLDLOCK) " +
                    "WHERE SirketKodu=@company AND GelenEfaturaId=@id", _settings.CommandTimeoutSeconds,
                    ct, ("@company", _menu.SirketNo), ("@id", input.Id));
                if (existing.Count > 1 || existing.Any(row => Text(row, "UUID") != work.Uuid))
                    throw new CardRuleException("ERP uygulama yanıtı ilişkisinde çelişki var.", 409);
                if (existing.Count == 0)
                    await SaveDirectResponse(connection, transaction, work, input.Id, ct);
            }
            // The invoice takes its response explanation from the operation, not from the caller.
            await SqlRecordWriter.Write(connection, transaction, "EfaturalarGelen", "Id", input.Id,
                new Dictionary<string, object?>
                {
                    ["YanitTuru"] = input.Response, ["YanitAciklamasi"] = Text(operation, "Explanation"),
                    ["TicariFaturaYanitVerildi"] = true
                }, _settings.CommandTimeoutSeconds, ct);
            // Setting the operation to Sent together with the invoice flag is what lets a repeated
            // call take the reused path.
            await SqlRecordWriter.Write(connection, transaction, "WebIncomingInvoiceResponse", "ID",
                input.OperationId, new Dictionary<string, object?>
                {
                    ["State"] = "Sent", ["VerificationNote"] = input.VerificationNote,
                    ["VerifiedBy"] = _menu.AktifKullanici.DisplayName + " · Web App",
                    ["VerificationUserId"] = _menu.AktifKullanici.Id, ["VerifiedAt"] = DateTime.Now,
                    ["UpdatedAt"] = DateTime.Now
                }, _settings.CommandTimeoutSeconds, ct);
            // The audit entry is written inside the same transaction, so it commits or rolls back
            // together with the state change.
            await Audit(connection, transaction, input.Id, "Yanıt sonucu mutabıklaştırıldı",
                "İşlem: " + input.OperationId + " · Yanıt: " + input.Response, ct);
            await transaction.CommitAsync(ct);
            return new { succeeded = true, reused = false };
        }
        finally { await transaction.DisposeAsync(); }
    }
}
