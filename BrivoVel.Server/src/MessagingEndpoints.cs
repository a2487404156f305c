/*
 * Exposes authenticated messaging HTTP endpoints, each of which builds a fresh MessagingService
 * per request and runs its work through the local Api wrapper. Api turns domain and SQL exceptions
 * into HTTP problem responses. Uploads arrive as a multipart form, are checked against count and
 * size limits, buffered into MessageUpload records and handed to Send. Attachment and avatar
 * downloads pick their content type by sniffing leading bytes with MessagingRules.Mime, not from
 * stored names. MessagingRules also holds the filename, text and participant checks.
 */
using System.IO.Compression;
using System.Text.Json.Serialization;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Antiforgery;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.FileProviders;
using BrivoVel.Contracts;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class MessagingEndpoints
{
    internal static void Map(WebApplication app)
    {
        app.MapGet("/api/messaging/contacts", async (FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            await Api(menu, async () => Results.Ok(await new MessagingService(menu, settings).Contacts(ct)))).RequireAuthorization();
        // When the before query value is absent, 0 is passed to Conversation.
        app.MapGet("/api/messaging/conversations/{peer:int}", async (int peer, int? before, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            await Api(menu, async () => Results.Ok(await new MessagingService(menu, settings).Conversation(peer, before ?? 0, ct)))).RequireAuthorization();
        app.MapPost("/api/messaging/seen", async (MessageSeenInput input, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            await Api(menu, async () => { await new MessagingService(menu, settings).Seen(input, ct); return Results.NoContent(); })).RequireAuthorization();
        // Heartbeat reuses the seen-input shape but reads only its Scope.
        app.MapPost("/api/messaging/heartbeat", async (MessageSeenInput input, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            await Api(menu, async () => { await new MessagingService(menu, settings).Heartbeat(input.Scope, ct); return Results.NoContent(); })).RequireAuthorization();
        app.MapPost("/api/messaging/messages", async (HttpContext context, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            await Api(menu, async () =>
            {
                // This is 6 × 12 MiB plus 1 MiB for form fields, or 76,546,048 bytes, the same
                // value MessagingRules.MaxRequestBytes computes.
                const long maxFormBytes = 76546048L;
                var service = new MessagingService(menu, settings);
                // Load runs before the body is read, so any failure it raises surfaces before
                // upload bytes are buffered.
                await service.Load(ct);
                if (!context.Request.HasFormContentType)
                    throw new CardRuleException("Dosya yükleme biçimi geçersiz.");
                // Raises the server body limit to the form limit, but only while the feature is
                // still writable, which is before reading of the body has started.
                var limitFeature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
                if (limitFeature is { IsReadOnly: false })
                    limitFeature.MaxRequestBodySize = maxFormBytes;
                // ContentLength is null for chunked bodies, and then the comparison is false, so
                // such requests are bounded only by the form and server limits.
                if (context.Request.ContentLength > maxFormBytes)
                    throw new CardRuleException("Mesaj yüklemesi toplam boyut sınırını aşıyor.", 413);
                // A multipart body over these limits throws InvalidDataException, which Api maps
                // to 400; exceeding the server body limit throws BadHttpRequestException, which
                // Api maps to 413.
                var form = await context.Request.ReadFormAsync(new Microsoft.AspNetCore.Http.Features.FormOptions
                {
                    MultipartBodyLengthLimit = maxFormBytes,
                    ValueLengthLimit = 1024 * 1024,
                    MultipartHeadersLengthLimit = 16 * 1024
                }, ct);
                service.CheckScope(form["scope"]);
                if (!int.TryParse(form["peer"], out var peer) || peer <= 0) throw new CardRuleException("Mesaj için bir kişi seçin.");
                // The attachment count is checked before any file is copied, so an oversized batch
                // is rejected without buffering it.
                if (form.Files.Count > 6) throw new CardRuleException("En fazla 6 ek ekleyebilirsiniz.");
                var files = new List<MessageUpload>();
                foreach (var file in form.Files)
                {
                    // Strips any client path and rejects bad names before the file contents are
                    // read.
                    var name = MessagingRules.FileName(file.FileName);
                    // The limit is 12,582,912 bytes per file, and empty files are rejected too.
                    if (file.Length is <= 0 or > 12L * 1024 * 1024) throw new CardRuleException("Dosya boş veya 12 MB sınırını aşıyor.");
                    // Each file is held entirely in memory, so up to six files of 12 MiB each can
                    // be buffered for one request.
                    await using var stream = new MemoryStream();
                    await file.CopyToAsync(stream, ct);
                    files.Add(new(name, stream.ToArray()));
                }
                return Results.Ok(await service.Send(form["scope"]!, peer, form["text"], files, ct));
            })).RequireAuthorization();
        app.MapGet("/api/messaging/attachments/{id:int}", async (int id, bool? legacy, bool? download, HttpContext context, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            await Api(menu, async () =>
            {
                var file = await new MessagingService(menu, settings).Attachment(id, legacy ?? false, ct);
                var mime = MessagingRules.Mime(file.Content);
                context.Response.Headers.CacheControl = "no-store";
                context.Response.Headers.XContentTypeOptions = "nosniff";
                // The sandbox policy makes inline-rendered content, such as a PDF, open without
                // scripts or any other loaded resources.
                context.Response.Headers.ContentSecurityPolicy = "sandbox; default-src 'none'; frame-ancestors 'self'";
                // An explicit download, or any type Mime does not recognise, is sent with the
                // stored name as an attachment; recognised types are served inline with range
                // support.
                return download == true || mime == "application/octet-stream"
                    ? Results.File(file.Content, mime, file.Name)
                    : Results.File(file.Content, mime, enableRangeProcessing: true);
            })).RequireAuthorization();
        app.MapGet("/api/messaging/avatars/{id:int}", async (int id, FormMenu menu, ErpDatabaseSettings settings, CancellationToken ct) =>
            await Api(menu, async () =>
            {
                var bytes = await new MessagingService(menu, settings).Avatar(id, ct);
                // Only content whose bytes sniff as an image is returned; a missing avatar and any
                // other content both yield 404.
                if (bytes is null || !MessagingRules.Mime(bytes).StartsWith("image/")) return Results.NotFound();
                return Results.File(bytes, MessagingRules.Mime(bytes));
            })).RequireAuthorization();

        // A local function, so it can use app.Logger; menu is passed in only so failures can be
        // logged with the user and company.
        async Task<IResult> Api(FormMenu menu, Func<Task<IResult>> action)
        {
            try { return await action(); }
            catch (ErpAccessDeniedException) { return Results.Forbid(); }
            catch (CompanySelectionRequiredException) { return Results.Problem(statusCode: 409, detail: "Önce şirket seçin."); }
            catch (CardRuleException ex) { return Results.Problem(statusCode: ex.Status, detail: ex.Message); }
            catch (Microsoft.AspNetCore.Http.BadHttpRequestException) { return Results.Problem(statusCode: 413, detail: "Mesaj yüklemesi izin verilen boyutu aşıyor veya geçersiz."); }
            catch (InvalidDataException) { return Results.Problem(statusCode: 400, detail: "Dosya yüklemesi geçersiz veya boyut sınırını aşıyor."); }
            catch (SqlException ex)
            {
                WebAppAudit.RecordFailure(ex);
                app.Logger.LogWarning("Web App · Messaging SQL {Number}; User {UserId}; Company {Company}", ex.Number, menu.AktifKullanici?.Id, menu.SirketNo);
                // SQL Server errors 207 (invalid column) and 208 (invalid object) mean the
                // messaging tables or columns are missing, so they get a schema message; other SQL
                // errors get a connection message.
                return Results.Problem(statusCode: 503, detail: ex.Number is 207 or 208 ? "ERP mesajlaşma şeması hazır değil. Mesajlar ve MesajEkleri tablolarını sistem yöneticiniz kontrol etmelidir." : "Mesajlaşma işlemi tamamlanamadı. Bağlantıyı kontrol edin.");
            }
        }
    }
}
internal sealed record MessageUpload(string Name, byte[] Content);
internal static class MessagingRules
{
    internal const int MaxAttachments = 6, MaxFileBytes = 12 * 1024 * 1024, PageSize = 100;
    /// <summary>
    /// Computed in long arithmetic: 6 × 12,582,912 + 1,048,576 = 76,546,048.
    /// </summary>
    internal const long MaxRequestBytes = MaxAttachments * (long)MaxFileBytes + 1024 * 1024;
    internal static string FileName(string name)
    {
        // Keeps only the last path segment after both separators are treated alike, so
        // "C:\\docs\\a.pdf" becomes "a.pdf"; a null name becomes empty and is rejected below.
        var file = (name ?? "").Replace('\\', '/').Split('/').Last().Trim();
        if (file.Length is <= 0 or > 260 || file.Any(char.IsControl)) throw new CardRuleException("Dosya adı boş, çok uzun veya geçersiz.");
        // The extension length counts its leading dot, so at most 20 characters may follow it.
        if (Path.GetExtension(file).Length > 21) throw new CardRuleException("Dosya uzantısı çok uzun.");
        return file;
    }
    /// <summary>
    /// Returns the trimmed text and requires either some text or at least one file. It repeats the
    /// count, name and size checks on files built in memory.
    /// </summary>
    internal static string Text(string text, IReadOnlyList<MessageUpload> files)
    {
        var normalized = (text ?? "").Trim();
        if (normalized.Length == 0 && files.Count == 0) throw new CardRuleException("Mesaj yazın veya bir ek seçin.");
        if (files.Count > 6) throw new CardRuleException("En fazla 6 ek ekleyebilirsiniz.");
        foreach (var file in files)
        {
            FileName(file.Name);
            if (file.Content.Length > 12 * 1024 * 1024 || file.Content.Length == 0) throw new CardRuleException("Dosya boş veya 12 MB sınırını aşıyor.");
        }
        return normalized;
    }
    /// <summary>
    /// Compares the leading bytes against fixed signatures in order and returns the first match.
    /// Data shorter than a signature simply fails that check, and the WebP test needs at least 12
    /// bytes.
    /// </summary>
    internal static string Mime(ReadOnlySpan<byte> data)
    {
        if (data.StartsWith(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A })) return "image/png";
        if (data.StartsWith(new byte[] { 0xFF, 0xD8, 0xFF })) return "image/jpeg";
        if (data.StartsWith("GIF87a"u8) || data.StartsWith("GIF89a"u8)) return "image/gif";
        if (data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data.Slice(8, 4).SequenceEqual("WEBP"u8)) return "image/webp";
        if (data.StartsWith("BM"u8)) return "image/bmp";
        if (data.StartsWith("%PDF-"u8)) return "application/pdf";
        return "application/octet-stream";
    }
    /// <summary>
    /// True when actor is either end of the message, as in actor 5 with sender 5 or recipient 5.
    /// </summary>
    internal static bool Participant(int actor, int sender, int recipient) => actor == sender || actor == recipient;
}
internal sealed record MessageSeenInput(string Scope, int Peer, int[] Ids);
