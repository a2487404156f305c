/*
 * Sends one outgoing e-invoice or e-archive document in stages tracked by a WebOutgoingInvoice
 * operation row. A first serializable transaction re-reads the document, checks the preview
 * version and any earlier operation, optionally consumes an ERP number, rejects duplicate numbers
 * and commits a "Pending" intent. Signing and, for the gib and postbox providers, a zipped
 * envelope are then built outside any transaction. A second transaction rechecks state and version
 * and moves the row to "Signed" or "Ready", and a third rechecks again, delivers and marks it
 * "Sent". Any failure after the intent is committed sets the row to "Cancelled", or to "Unknown"
 * once delivery may have started.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OutgoingInvoiceService
{
    /// <summary>
    /// Returns an anonymous result object; kind "archive" selects e-archive handling, and any other
    /// kind also requires a receiver label.
    /// </summary>
    public async Task<object> Send(string kind, OutgoingSendInput input, CancellationToken ct)
    {
        var access = await Authorize(kind, ct);
        await AuthorizeSend(ct);
        if (string.IsNullOrWhiteSpace(input.Version))
            throw new ArgumentException("Önce güncel belge önizlemesini açın.");
        // When the caller sends no options, a fixed default set is used, so later reads of options
        // are never null.
        var options = input.Options ?? new OutgoingOptions(false, true, false, true, false, null, 1);
        var prepared = await Prepare(kind, new OutgoingDocumentInput(input.Id, input.Asset, input.Version, options), ct, true);
        var electronicProvider = ElectronicProviderConfiguration.Resolve(prepared.Company, kind == "archive");
        // Automatic sends need a header insertion time at least one minute old; a missing or
        // non-DateTime value is also rejected. Example: inserted 10:00:30 and now 10:01:00 gives a
        // cutoff of 10:00:00, and 10:00:30 >= 10:00:00 rejects it.
        if (input.Automatic && (prepared.Header.GetValueOrDefault("EklemeZamani") is not DateTime insertedAt || insertedAt >= DateTime.Now.AddMinutes(-1)))
            throw new CardRuleException("Otomatik gönderimde belge en az bir dakika önce oluşturulmuş olmalıdır.");
        // The recipient check is skipped when the call only signs.
        if (options.TaxpayerCheck && !input.SignOnly) await CheckRecipient(prepared, electronicProvider, ct);
        if (prepared.Sender == "" || (kind != "archive" && prepared.Receiver == ""))
            throw new CardRuleException("Gönderici veya alıcı etiketi eksik.");
        if (B(prepared.Header, "GibeGonderildi") || prepared.Snapshot.GetValueOrDefault("ElectronicSent") is true)
            throw new CardRuleException("ERP'de gönderilmiş belge tekrar gönderilemez. Önce gönderim sonucunu mutabıklaştırın.");

        // This one connection carries all three transactions and the unlocked re-read after the
        // first commit.
        using var localConnection = sirket.SirketBaglantisiOlustur();
        await localConnection.OpenAsync(ct);
        await EnsureOutgoingStore(localConnection, ct);
        // The gib and postbox providers always sign, so the envelope built later wraps signed XML.
        var sign = input.Sign || input.SignOnly || electronicProvider.Provider is "gib" or "postbox";
        int incomingId;
        int operationId;
        // Serializable isolation keeps the snapshot, operation lookup, numbering and duplicate
        // check consistent until the Pending intent commits; an exception here propagates before
        // the cleanup block exists, so no operation state is touched.
        using (var localTransaction = (SqlTransaction)await localConnection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct))
        {
            var work = await Snapshot(localConnection, localTransaction, kind, input.Id, input.Asset, options, access, ct);
            if (work.Version != input.Version)
                throw new CardRuleException("Belge gönderim öncesi değişmiş. Önizlemeyi yenileyin.");
            var existingOperation = await Operation(localConnection, localTransaction, kind, input.Id, input.Asset, ct);
            // Only a missing row or a Rejected, Cancelled, Signed or Unknown state allows a new
            // attempt; Pending, Ready or Sent stops it.
            if (existingOperation is not null && S(existingOperation, "State") is not ("Rejected" or "Cancelled" or "Signed" or "Unknown"))
                throw new CardRuleException($"Bu belge için devam eden veya tamamlanmış gönderim işlemi var: {S(existingOperation, "State")}. İşlem durumunu kontrol edin.");
            if (existingOperation is not null && S(existingOperation, "State") == "Signed")
            {
                // A prior signature is reused only if its source version still matches and the
                // stored SignedXml is non-empty.
                if (!prepared.MatchesVersion(S(existingOperation, "SourceVersion")) ||
                    existingOperation.GetValueOrDefault("SignedXml") is not byte[] priorSignature || priorSignature.Length == 0)
                    throw new CardRuleException("İmzalı belgenin kaynak verisi değişmiş. Yeni taslakla imzalayın.");
                // The earlier UUID, number and unsigned XML replace the fresh ones so the reused
                // signature still matches the content it signed.
                prepared = prepared with
                {
                    Uuid = S(existingOperation, "InvoiceUuid"),
                    Number = S(existingOperation, "InvoiceNumber"),
                    Xml = (byte[])existingOperation["UnsignedXml"]
                };
                ValidateUbl(prepared, prepared.Xml);
            }
            // A number is consumed only when NumberOnSend is set and the earlier operation is not
            // Signed or Unknown, whose number is kept.
            var assignWholeDispatch = options.NumberOnSend &&
                (existingOperation is null || S(existingOperation, "State") is not ("Signed" or "Unknown"));
            if (assignWholeDispatch)
            {
                var numberScope = new ErpNumberScope(sirket.SirketNo, sirket.AktifKullanici.Id, S(prepared.Header, "BolumKodu"),
                    16, kind == "archive" ? 22 : 21);
                var options2 = await ErpNumbering.Read(localConnection, localTransaction, numberScope, ct, false);
                // Prefers a "refresh" template whose preview is exactly 16 characters, then falls
                // back to a "standard" one.
                var selected = options2.FirstOrDefault(x => x.Mode == "refresh" && x.Preview.Length == 16)
                    ?? options2.FirstOrDefault(x => x.Mode == "standard")
                    ?? throw new CardRuleException("ERP e-belge gönderim numara şablonu (21/22) bulunamadı.");
                if (selected.Preview == "") throw new CardRuleException("ERP numara şablonu geçersiz.");
                await ErpNumbering.Consume(localConnection, localTransaction, numberScope, selected.Mode, selected.Id, selected.Preview, ct, false);
                prepared.Header["No"] = selected.Preview;
                prepared.Snapshot["Number"] = selected.Preview;
                prepared = prepared with { Number = selected.Preview };
                // The XML is rebuilt after the snapshot receives the new number, because the
                // number is part of the document, and is then validated again.
                prepared = prepared with { Xml = await Builder.Build(prepared.Snapshot, ct) };
                ValidateUbl(prepared, prepared.Xml);
                // Writes the number back to the asset table or the regular document table, chosen
                // by input.Asset.
                await SqlRecordWriter.Write(localConnection, localTransaction,
                    input.Asset ? "DemirbasBelgeleri" : "Belgeler",
                    "BelgeId",
                    input.Id,
                    new() { ["No"] = prepared.Number },
                    ayarlar.CommandTimeoutSeconds,
                    ct);
            }
            // Example: "ABC0000000000123" passes with a 3-character series plus 13 digits;
            // "AB00000000000123" fails.
            if (!Regex.IsMatch(prepared.Number, "^[A-Za-z0-9]{3}\\d{13}$"))
                throw new CardRuleException("E-belge numarası 3 karakter seri ve 13 rakamdan oluşmalıdır.");
            // Searches both tables; the @asset flag excludes the document itself only from its own
            // table. UPDLOCK with HOLDLOCK keeps the matching range locked until commit, so a
            // concurrent send cannot claim the same number in between.
            var duplicate = await SqlRowReader.Read(localConnection, localTransaction,
                "SELECT BelgeId FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND (@asset=1 OR BelgeId<>@id) UNION ALL SELECT BelgeId FROM dbo.DemirbasBelgeleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number AND (@asset=0 OR BelgeId<>@id)",
                ayarlar.CommandTimeoutSeconds, ct, ("@company", sirket.SirketNo), ("@number", prepared.Number), ("@id", input.Id), ("@asset", input.Asset));
            if (duplicate.Count > 0) throw new CardRuleException("Aynı e-belge numarası başka bir ERP belgesinde kullanılıyor.");
            // Passes the prior signature only when reusing a Signed operation; otherwise the
            // electronic record is saved unsigned.
            incomingId = await SaveElectronic(localConnection, localTransaction, prepared,
                existingOperation is not null && S(existingOperation, "State") == "Signed" ? (byte[])existingOperation["SignedXml"] : null,
                false, ct);
            // Snapshot is taken again after the number write so the stored SourceVersion reflects
            // the numbered state that later checks compare against.
            var finalWork = await Snapshot(localConnection, localTransaction, kind, input.Id, input.Asset, options, access, ct);
            // ID 0 inserts a new row; otherwise the existing row is updated, keeping its CreatedAt
            // and any signed XML it already held.
            operationId = await SqlRecordWriter.Write(localConnection, localTransaction, "WebOutgoingInvoice", "ID",
                existingOperation is null ? 0 : N(existingOperation, "ID"), new()
            {
                ["SirketKodu"] = sirket.SirketNo,
                ["BelgeId"] = input.Id,
                ["Demirbas"] = input.Asset,
                ["Earsiv"] = kind == "archive",
                ["EfaturaId"] = incomingId,
                ["InvoiceUuid"] = prepared.Uuid,
                ["InvoiceNumber"] = prepared.Number,
                ["SourceVersion"] = finalWork.Version,
                ["Provider"] = electronicProvider.Provider,
                ["State"] = "Pending",
                ["UnsignedXml"] = prepared.Xml,
                ["SignedXml"] = existingOperation is not null && S(existingOperation, "State") == "Signed"
                    ? existingOperation.GetValueOrDefault("SignedXml") : null,
                ["EnvelopeUuid"] = null,
                ["EnvelopeData"] = null,
                ["DeliveryHash"] = null,
                ["UserId"] = sirket.AktifKullanici.Id,
                ["UserName"] = Actor,
                ["CreatedAt"] = existingOperation?.GetValueOrDefault("CreatedAt") ?? DateTime.Now,
                ["UpdatedAt"] = DateTime.Now
            }, ayarlar.CommandTimeoutSeconds, ct);
            await OutgoingAudit(localConnection, localTransaction, input.Id, "E-belge gönderim niyeti kaydedildi", operationId, ct);
            // After this commit a Pending intent exists, and any later failure passes through the
            // catch below.
            await localTransaction.CommitAsync(ct);
        }

        // Distinguishes a failure before anything reached the provider (Cancelled) from one after
        // delivery may have begun (Unknown).
        var dispatched = false;
        try
        {
            byte[]? signature = null;
            var currentOperation = await Operation(localConnection, null, kind, input.Id, input.Asset, ct)
                ?? throw new CardRuleException("Gönderim niyeti bulunamadı.");
            if (sign)
            {
                // A signature stored on the intent, such as one from an earlier sign-only call, is
                // reused rather than signing again.
                signature = currentOperation.GetValueOrDefault("SignedXml") as byte[];
                if (signature is null || signature.Length == 0)
                {
                    var scope = new UblSignatureScope(sirket.AktifKullanici.Id, sirket.AktifKullanici.UserName,
                        sirket.AktifKullanici.DisplayName, S(prepared.Company, "VNo"), prepared.Number);
                    signature = await (oturumImzalayici ?? new ErpUblSigner(oturum)).Sign(prepared.Xml, scope, ct);
                }
                // Both reused and new signatures are checked against the unsigned XML and the
                // company's VNo value before use.
                ErpUblSigner.Validate(signature, prepared.Xml, S(prepared.Company, "VNo"));
            }

            byte[]? envelope = null; string? envelopeUuid = null, envelopeHash = null;
            if (electronicProvider.Provider is "gib" or "postbox")
            {
                envelopeUuid = Guid.NewGuid().ToString();
                // The receiver tax ID is parsed from the unsigned XML, and the envelope body is
                // the signed XML when present.
                var envelopeXml = UblZarfOlusturucu.StandardBusinessDocumentOlustur(Encoding.UTF8.GetString(signature ?? prepared.Xml), new UblZarfParametreleri
                {
                    InstanceIdentifier = envelopeUuid, CreationDateAndTime = DateTime.Now,
                    SenderIdentifier = prepared.Sender, SenderUnvan = S(prepared.Company, "TicariUnvani"), SenderVknTckn = S(prepared.Company, "VNo"),
                    ReceiverIdentifier = prepared.Receiver, ReceiverUnvan = S(prepared.Customer, "Adi"),
                    ReceiverVknTckn = IncomingInvoiceUbl.Parse(prepared.Xml).ReceiverTaxId
                });
                using var zipStream = new MemoryStream();
                // leaveOpen keeps the memory stream usable after the archive is disposed;
                // disposing it writes the zip directory, so ToArray must come after this block.
                using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
                using (var entry = zip.CreateEntry($"{envelopeUuid}.xml", CompressionLevel.Optimal).Open())
                    await entry.WriteAsync(Encoding.UTF8.GetBytes(envelopeXml), ct);
                envelope = zipStream.ToArray();
                // Lowercase hex MD5 of the zip bytes, stored as DeliveryHash and sent as Hash for
                // gib.
                envelopeHash = Convert.ToHexString(MD5.HashData(envelope)).ToLowerInvariant();
            }
            using (var finalizationTransaction = (SqlTransaction)await localConnection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct))
            {
                var lastWork = await Snapshot(localConnection, finalizationTransaction, kind, input.Id, input.Asset, options, access, ct);
                var lastOperation = await Operation(localConnection, finalizationTransaction, kind, input.Id, input.Asset, ct)
                    ?? throw new CardRuleException("Gönderim niyeti bulunamadı.");
                // Anything that moved the row off Pending during signing stops the send here,
                // before any provider call.
                if (S(lastOperation, "State") != "Pending")
                    throw new CardRuleException($"Gönderim hazırlığı durduruldu; işlem durumu: {S(lastOperation, "State")}. Belge gönderilmedi. Gönderim durumunu yenileyin.");
                if (!lastWork.MatchesVersion(S(lastOperation, "SourceVersion")))
                    throw new CardRuleException("Gönderim hazırlığı sırasında fatura, kalemler, ilişkili kartlar veya şirket e-belge ayarları değişti. Belge gönderilmedi. Önizlemeyi yenileyip tekrar gönderin.");
                // SignOnly leaves the row Signed, which a later Send can pick up and reuse through
                // the check near the start.
                await SqlRecordWriter.Write(localConnection, finalizationTransaction, "WebOutgoingInvoice", "ID", operationId, new()
                {
                    ["SignedXml"] = signature, ["EnvelopeUuid"] = envelopeUuid, ["EnvelopeData"] = envelope,
                    ["DeliveryHash"] = envelopeHash, ["State"] = input.SignOnly ? "Signed" : "Ready", ["UpdatedAt"] = DateTime.Now
                }, ayarlar.CommandTimeoutSeconds, ct);
                await SaveElectronic(localConnection, finalizationTransaction, prepared, signature, false, ct);
                await OutgoingAudit(localConnection, finalizationTransaction, input.Id, input.SignOnly ? "E-belge imzalandı" : "E-belge gönderime hazır", operationId, ct);
                await finalizationTransaction.CommitAsync(ct);
            }
            if (input.SignOnly) return new { success = true, sent = false, operationId, number = prepared.Number };

            var delivery = DeliveryInput(prepared, electronicProvider, signature ?? prepared.Xml);
            // Other providers validate the invoice first; a failure here happens before dispatched
            // is set, so the row becomes Cancelled.
            if (electronicProvider.Provider is not ("gib" or "postbox"))
                await Transport.Execute(delivery with { Operation = "validateInvoice" }, ct);
            // This transaction stays open across the provider call, so the final state, header and
            // audit commit together only after delivery returns.
            using (var beforeSendTransaction = (SqlTransaction)await localConnection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct))
            {
                var beforeSendWork = await Snapshot(localConnection, beforeSendTransaction, kind, input.Id, input.Asset, options, access, ct);
                var beforeSendOperation = await Operation(localConnection, beforeSendTransaction, kind, input.Id, input.Asset, ct)
                    ?? throw new CardRuleException("Gönderim niyeti bulunamadı.");
                // Ready comes from this call's second stage; Signed is also accepted here.
                if (S(beforeSendOperation, "State") is not ("Ready" or "Signed"))
                    throw new CardRuleException($"Gönderim durduruldu; işlem durumu: {S(beforeSendOperation, "State")}. Belge gönderilmedi. Gönderim durumunu yenileyin.");
                if (!beforeSendWork.MatchesVersion(S(beforeSendOperation, "SourceVersion")))
                    throw new CardRuleException("Gönderim öncesinde fatura, kalemler, ilişkili kartlar veya şirket e-belge ayarları değişti. Belge gönderilmedi. Önizlemeyi yenileyip tekrar gönderin.");
                if (electronicProvider.Provider == "postbox")
                {
                    // The callback lets the postbox delivery mark the moment it actually
                    // dispatches.
                    await DeliverPostbox(envelopeUuid!, envelope!, envelopeHash!, ct, prepared.Company, () => dispatched = true);
                }
                else
                {
                    // Set before the request because once it starts, the provider may have
                    // received the document even if the call fails.
                    dispatched = true;
                    var response = await Transport.Execute(
                        electronicProvider.Provider == "gib"
                            ? electronicProvider with { Operation = "send", Number = envelopeUuid + ".zip", Content = Convert.ToBase64String(envelope!), Hash = envelopeHash! }
                            : delivery with { Operation = "sendInvoice" }, ct);
                    // A missing or false "accepted" throws with 502; since dispatched is true, the
                    // catch records the outcome as Unknown.
                    if (!response.TryGetProperty("accepted", out var accepted) || !accepted.GetBoolean()) throw new CardRuleException("Entegratör gönderimi doğrulamadı.", 502);
                }
                await SaveElectronic(localConnection, beforeSendTransaction, prepared, signature, true, ct);
                // Only envelope-based providers store an envelope UUID and hash on the electronic
                // record.
                if (envelopeUuid is not null)
                    await SqlRecordWriter.Write(localConnection, beforeSendTransaction, "Efaturalar", "Id", incomingId, new() { ["EnvelopeUUID"] = envelopeUuid, ["Hash"] = envelopeHash }, ayarlar.CommandTimeoutSeconds, ct);
                await CompleteHeader(localConnection, beforeSendTransaction, prepared, true, ct);
                await SqlRecordWriter.Write(localConnection, beforeSendTransaction, "WebOutgoingInvoice", "ID", operationId, new() { ["State"] = "Sent", ["UpdatedAt"] = DateTime.Now }, ayarlar.CommandTimeoutSeconds, ct);
                await OutgoingAudit(localConnection, beforeSendTransaction, input.Id, "E-belge gönderildi", operationId, ct);
                await beforeSendTransaction.CommitAsync(ct);
            }
            return new { success = true, signed = signature != null, operationId, number = prepared.Number };
        }
        catch (Exception)
        {
            // Cleanup uses a fresh connection and CancellationToken.None so it still runs when the
            // original token is cancelled or the first connection is unusable.
            using var cleanupConnection = sirket.SirketBaglantisiOlustur();
            await cleanupConnection.OpenAsync(CancellationToken.None);
            using var cleanupTransaction = (SqlTransaction)await cleanupConnection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, CancellationToken.None);
            var currentOperation = await Operation(cleanupConnection, cleanupTransaction, kind, input.Id, input.Asset, CancellationToken.None);
            // Sent or Rejected rows are left unchanged; the commit only ends the transaction
            // before rethrowing.
            if (currentOperation is not null && S(currentOperation, "State") is "Sent" or "Rejected")
            {
                await cleanupTransaction.CommitAsync(CancellationToken.None);
                throw;
            }
            // operationId is always assigned here, because the try begins only after the intent
            // commit.
            await SqlRecordWriter.Write(cleanupConnection, cleanupTransaction, "WebOutgoingInvoice", "ID", operationId,
                new() { ["State"] = dispatched ? "Unknown" : "Cancelled", ["UpdatedAt"] = DateTime.Now }, ayarlar.CommandTimeoutSeconds, CancellationToken.None);
            await OutgoingAudit(cleanupConnection, cleanupTransaction, input.Id,
                dispatched ? "Gönderim sonucu belirsiz" : "E-belge gönderimden önce durduruldu", operationId, CancellationToken.None);
            await cleanupTransaction.CommitAsync(CancellationToken.None);
            // The original exception is rethrown after the state change is committed.
            throw;
        }
    }
}
