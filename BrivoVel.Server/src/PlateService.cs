/*
 * Serves the licence-plate recognition screens: it checks permissions and session scope, reads and
 * writes plate, camera, vehicle and settings records through PlateStore, and talks to cameras
 * through PlateCameraClient. Every entry point first calls Demand for the mode and then
 * CheckScope, and most refuse demo mode before opening a system connection. Write paths re-check
 * program rights inside their SQL transaction through Authorize. After a reading is saved, Capture
 * and Write call AfterSave, which can open the barrier, send e-mail and build WhatsApp links,
 * logging each outcome as a passage and audit row. Image files live in a configured folder outside
 * the web root and are reached only through ReadImage.
 */
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Holds no mutable state of its own. Every value comes from the injected menu, settings and
/// environment, so its results follow the active user and company that menu reports at call time.
/// </summary>
internal sealed class PlateService
{
    /// <summary>
    /// Supplies the system and company connections, the active user and the company number used in
    /// scope strings, audits and stored rows.
    /// </summary>
    private readonly FormMenu menu;
    private readonly ErpIdentityService identities;
    private readonly ErpDatabaseSettings databaseSettings;
    private readonly IConfiguration configuration;
    private readonly IWebHostEnvironment environment;
    /// <summary>
    /// May be null. It is used only through a null-conditional call when a preview reconnects.
    /// </summary>
    private readonly ILogger<PlateService>? logger;
    /// <summary>
    /// Returns only camera rows flagged Aktif. CameraTest, CameraSnapshot and CameraPreview find
    /// their camera through this method, so they inherit its live/Oku permission check, the scope
    /// check and the demo refusal.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Cameras(string scope, CancellationToken ct)
    {
        await Demand("live", "Oku", ct);
        CheckScope(scope);
        if (Demo) throw new ErpAccessDeniedException();
        await using var c = menu.SistemBaglantisiOlustur();
        await c.OpenAsync(ct);
        var rows = await Store(c).Read("cameras", null, ct);
        return rows.Where(r => PlateRules.Flag(r, "Aktif")).ToList();
    }
    internal async Task<object> CameraTest(int id, string scope, CancellationToken ct)
    {
        // Throws 404 when the id is not among the active cameras. SingleOrDefault also throws if
        // two rows share that id.
        var camera = (await Cameras(scope, ct)).SingleOrDefault(r => Convert.ToInt32(r["Id"]) == id) ?? throw new CardRuleException("Aktif kamera seçin.", 404);
        using var client = new PlateCameraClient(camera);
        var device = false; var preview = false;
        // A device test that fails with an HTTP error or a timeout leaves device false. The
        // exception is rethrown only when the caller's own request was cancelled.
        try { device = await client.Test(ct); }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { if (ct.IsCancellationRequested) throw; }
        // The preview probe gets its own 10-second limit linked to the request token. A stalled
        // stream then ends the test without cancelling the request.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(10));
        try
        {
            await foreach (var frame in client.Preview(timeout.Token))
            {
                // Only the first frame is read: preview is true when that frame has at least one
                // byte, and the loop stops there.
                preview = frame.Length > 0;
                break;
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or CardRuleException)
        {
            if (ct.IsCancellationRequested) throw;
        }
        // connected is reported only when both the device call and the preview frame succeeded.
        // The two parts are also returned separately so the screen can show which one failed.
        return new { connected = device && preview, device, preview };
    }
    internal async Task<byte[]> CameraSnapshot(int id, string scope, CancellationToken ct)
    {
        var camera = (await Cameras(scope, ct)).SingleOrDefault(r => Convert.ToInt32(r["Id"]) == id) ?? throw new CardRuleException("Aktif kamera seçin.", 404);
        using var client = new PlateCameraClient(camera);
        return await client.Snapshot(ct);
    }
    /// <summary>
    /// Streams the camera as a multipart JPEG response, one part per frame. The response runs until
    /// the request is cancelled.
    /// </summary>
    internal async Task CameraPreview(int id, string scope, HttpContext context, CancellationToken ct)
    {
        var camera = (await Cameras(scope, ct)).SingleOrDefault(r => Convert.ToInt32(r["Id"]) == id) ?? throw new CardRuleException("Aktif kamera seçin.", 404);
        context.Response.ContentType = "multipart/x-mixed-replace; boundary=quantum-frame";
        context.Response.Headers.CacheControl = "no-store";
        // Asks a fronting proxy not to buffer the response, so each frame reaches the browser as
        // soon as it is flushed.
        context.Response.Headers["X-Accel-Buffering"] = "no";
        // Reconnects after a failed or finished camera stream. A new client is created on every
        // pass, and there is a 2-second pause between attempts, whether the stream threw or ended
        // normally.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var client = new PlateCameraClient(camera);
                await foreach (var bytes in client.Preview(ct))
                {
                    // Each part is written as a boundary line and headers, then the raw JPEG
                    // bytes, then CRLF, and is flushed so the browser replaces the image at once.
                    await context.Response.WriteAsync("--quantum-frame\r\nContent-Type: image/jpeg\r\nContent-Length: " + bytes.Length + "\r\n\r\n", ct);
                    await context.Response.Body.WriteAsync(bytes, ct);
                    await context.Response.WriteAsync("\r\n", ct);
                    await context.Response.Body.FlushAsync(ct);
                }
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException or CardRuleException)
            {
                // Cancellation of the request ends the stream by rethrowing. Any other listed
                // failure is logged with user, company and camera, and the loop tries again.
                if (ct.IsCancellationRequested) throw;
                logger?.LogWarning(
                    "Web App · Kamera önizleme bağlantısı yeniden deneniyor. Kullanıcı {UserId}, şirket {Company}, kamera {CameraId}",
                    menu.AktifKullanici.Id, menu.SirketNo, id);
            }
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }
    /// <summary>
    /// Stores one camera reading. It validates it, inserts it with its images, passage and audit
    /// rows in one serializable transaction, and after the commit may save it automatically and run
    /// AfterSave. It returns status ignored, pending or saved.
    /// </summary>
    internal async Task<object> Capture(int cameraId, PlateCapture capture, string scope, CancellationToken ct)
    {
        await Demand("live", "Ekle", ct); CheckScope(scope);
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c); var config = await store.Settings(ImageDirectory, ct: ct);
        // Readings below the configured confidence threshold or with an invalid plate return
        // status ignored before any transaction or file is created.
        if (!PlateRules.ValidReading(new Dictionary<string, object>() { ["Plaka"] = capture.Plate, ["GuvenOrani"] = capture.Confidence }, PlateRules.Threshold(config)))
            return new { status = "ignored", plate = capture.Plate, confidence = capture.Confidence, message = "Minimum güven eşiği / plaka geçerliliği nedeniyle kayıt yapılmadı." };
        await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // Rights are checked again inside the transaction, so a permission removed since Demand
        // ran still blocks the insert.
        await Authorize(c, tx, "live", "Ekle", ct);
        // The camera is re-read inside the transaction. A camera deleted or made passive since the
        // screen loaded gives 409 instead of a reading tied to it.
        var cameras = await store.Read("cameras", tx, ct, cameraId);
        var camera = cameras.SingleOrDefault();
        if (camera is null || !PlateRules.Flag(camera, "Aktif")) throw new CardRuleException("Kamera pasif veya silinmiş. Bağlantıyı yenileyin.", 409);
        var values = new Dictionary<string, object?>
        {
            ["Plaka"] = capture.Plate, ["GuvenOrani"] = capture.Confidence, ["AracTipi"] = capture.VehicleType,
            ["AracRengi"] = capture.Color, ["Yon"] = capture.Direction, ["Hiz"] = capture.Speed, ["Notlar"] = ""
        };
        // Only the user-facing fields are validated. The system fields below are added afterwards
        // so the validation never sees them.
        PlateRules.Validate("live", values);
        values["OkumaTarihi"] = capture.Time;
        values["KayitTarihi"] = Now; values["KameraId"] = cameraId; values["KameraIp"] = camera["KameraIp"];
        values["SirketKodu"] = menu.SirketNo; values["IslemDurumu"] = false;
        // The event XML is cut to its first 4000 characters. A 5000-character payload keeps
        // characters 0 to 3999.
        values["EventData"] = capture.Xml.Length > 4000 ? capture.Xml[..4000] : capture.Xml;
        // The main image is the first non-null of plate, vehicle and scene image. Its path goes
        // into ResimYolu and its bytes into ResimBinary.
        var mainImage = capture.PlateImage ?? capture.VehicleImage ?? capture.SceneImage;
        var files = new List<string>();
        try
        {
            if (mainImage is { Length: > 0 })
            {
                // ResimKayitKlasoru is expected to be present in the settings. The resolved folder
                // must not lie inside the web root, so saved images cannot be served as static
                // files.
                var directory = Path.GetFullPath(config["ResimKayitKlasoru"]!);
                var webRoot = Path.GetFullPath(environment.WebRootPath ?? Path.Combine(environment.ContentRootPath, "wwwroot")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // A trailing separator is added on both sides before comparing, so the web root
                // itself matches while a sibling such as wwwroot2 does not. The comparison ignores
                // case.
                if ((directory + Path.DirectorySeparatorChar).StartsWith(webRoot, StringComparison.OrdinalIgnoreCase))
                    throw new CardRuleException("Resim kayıt klasörü wwwroot dışında olmalıdır.", 400);
                Directory.CreateDirectory(directory);
                // Files share a stem of local time plus a GUID. The vehicle and scene images get
                // _arac and _tam suffixes on the same stem, which Image relies on when notes lack
                // a path.
                var stem = $"web-{Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}";
                async Task<string> Save(byte[] bytes, string suffix)
                {
                    // The bytes are opened as an image and disposed before anything is written. If
                    // opening throws, no file is created for them.
                    using (ErpRasterImage.Open(bytes)) { }
                    var file = Path.Combine(directory, stem + suffix + ".jpg");
                    await File.WriteAllBytesAsync(file, bytes, ct);
                    // Each written path is recorded so the catch block below can remove it if the
                    // transaction fails.
                    files.Add(file);
                    return file;
                }
                values["ResimYolu"] = await Save(mainImage, "");
                values["ResimBinary"] = mainImage;
                var notes = new List<string>();
                // Extra image paths are kept in Notlar as prefixed entries joined by " | ". Image
                // and Cleanup parse them back by prefix and by the first colon.
                if (capture.VehicleImage is { Length: > 0 }) notes.Add("Arac gorseli: " + await Save(capture.VehicleImage, "_arac"));
                if (capture.SceneImage is { Length: > 0 }) notes.Add("Tam gorseli: " + await Save(capture.SceneImage, "_tam"));
                values["Notlar"] = PlateRules.Ascii(string.Join(" | ", notes), 4000);
            }
            // Id 0 makes Persist insert a new row. The returned id is used for the passage and
            // audit rows in the same transaction.
            var id = await store.Persist("live", 0, values, tx, ct);
            await store.Passage(tx, id, "Ham Plaka Okumasi", capture.Plate + " ham okuma", Now, menu.AktifKullanici.Id, ct);
            await store.Audit(tx, "live", id, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, true, false, "Ham okuma · " + capture.Plate, ct);
            await tx.CommitAsync(ct);
            // The vehicle lookup runs after the commit and outside the transaction. Among active
            // vehicles whose normalised plate matches, it takes the most recently updated or
            // registered one, and on a tie the highest Id.
            var all = await store.Read("vehicles", null, ct);
            var vehicle = all.Where(r => PlateRules.Flag(r, "Aktif") && PlateRules.Normalize(PlateRules.Text(r, "Plaka")) == PlateRules.Normalize(capture.Plate)).OrderByDescending(r => PlateRules.Date(r, "GuncellemeTarihi") ?? PlateRules.Date(r, "KayitTarihi") ?? DateTime.MinValue).ThenByDescending(r => Convert.ToInt32(r["Id"])).FirstOrDefault();
            // The reading is saved automatically when the confirmation screen is off, or when
            // auto-approval for registered vehicles is on and the matched vehicle is valid now.
            // Otherwise it stays pending for a user.
            var auto = config["OnayEkraniGoster"] != "1" || (config["OtomatikOnayKayitliArac"] == "1" && PlateRules.ValidVehicle(vehicle, Now));
            object? effects = null;
            if (auto)
            {
                var row = (await store.Read("live", null, ct, id)).Single();
                var barrier = config["OtomatikBariyerAktif"] == "1" && vehicle is not null && PlateRules.Flag(vehicle, "OtomatikBariyerAc");
                // The save command carries the row version just read, so store.Write can refuse it
                // if the row changed in between.
                var command = new PlateCommand(id, store.Version("live", row), Scope, null, null, false, null, "", barrier, null, true, null, "");
                await store.Write("live", "save", command, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, Now, ImageDirectory, (t, m, f) => Authorize(c, t, m, f, ct), ct);
                // AfterSave gets an independent 100-second token, not linked to the request. A
                // client disconnect therefore does not cut off barrier or notification work.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(100));
                effects = await AfterSave("live", id, barrier, timeout.Token, vehicle is null ? null : Convert.ToInt32(vehicle["Id"]));
            }
            return new { status = auto ? "saved" : "pending", id, plate = capture.Plate, confidence = capture.Confidence, effects };
        }
        catch
        {
            // After CommitAsync the transaction's Connection is null. Files are deleted only when
            // the failure happened before the commit, so images of a committed reading stay on
            // disk.
            if (tx.Connection is not null)
                foreach (var file in files) { try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
            throw;
        }
    }
    /// <summary>
    /// Runs the side effects of a saved reading on its own connection: barrier command, e-mail and
    /// WhatsApp link building. Each barrier or e-mail outcome is committed as a passage and audit
    /// row in a short transaction of its own. It returns the messages, the links and the matched
    /// vehicle's id and version.
    /// </summary>
    private async Task<object> AfterSave(string mode, int id, bool openBarrier, CancellationToken ct, int? matchedVehicleId = null)
    {
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c); var row = (await store.Read("readings", null, ct, id)).Single();
        var config = await store.Settings(ImageDirectory, ct: ct);
        var vehicles = await store.Read("vehicles", null, ct);
        // A positive matchedVehicleId pins the vehicle chosen on screen. If that id no longer
        // exists, a placeholder with only Aktif false is used. Without an id the plate is matched
        // as in Capture.
        var vehicle = matchedVehicleId is > 0
            ? vehicles.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == matchedVehicleId)
                ?? new Dictionary<string, object?> { ["Aktif"] = false }
            : vehicles.Where(r => PlateRules.Flag(r, "Aktif") && PlateRules.Normalize(PlateRules.Text(r, "Plaka")) == PlateRules.Normalize(PlateRules.Text(row, "Plaka"))).OrderByDescending(r => PlateRules.Date(r, "GuncellemeTarihi") ?? PlateRules.Date(r, "KayitTarihi") ?? DateTime.MinValue).ThenByDescending(r => Convert.ToInt32(r["Id"])).FirstOrDefault();
        var messages = new List<string>(); var whatsapp = new List<object>();
        if (openBarrier)
        {
            // The barrier is opened only when the setting is on and no matched vehicle is outside
            // its validity dates. Each refusal adds a message and skips the camera call.
            if (config["OtomatikBariyerAktif"] != "1") messages.Add("Sistem ayarlarında otomatik bariyer kapalı.");
            else if (vehicle is not null && !PlateRules.ValidVehicle(vehicle, Now)) messages.Add("Kayıtlı araç geçerlilik tarihi dışında; bariyer açılmadı.");
            else
            {
                var cameras = await store.Read("cameras", null, ct);
                // The camera is found by the reading's KameraId and, failing that, by the stored
                // camera IP.
                var camera = cameras.FirstOrDefault(k => Convert.ToInt32(k["Id"]) == Convert.ToInt32(row.GetValueOrDefault("KameraId") ?? 0))
                    ?? cameras.FirstOrDefault(k => PlateRules.Text(k, "KameraIp") == PlateRules.Text(row, "KameraIp"));
                if (camera is null) messages.Add("Bariyer için kamera bulunamadı.");
                else
                {
                    var success = false;
                    try { using var client = new PlateCameraClient(camera); success = await client.OpenBarrier(ct); }
                    catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException) { success = false; }
                    var message = success ? "Bariyer komutu gönderildi." : "Kamera bariyer API yanıt vermedi.";
                    messages.Add(message);
                    await using var tx = c.BeginTransaction();
                    await store.Passage(tx, id, success ? "Bariyer Açıldı" : "Bariyer Hatası", message, Now, menu.AktifKullanici.Id, ct);
                    await store.Audit(tx, mode, id, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, false, false, message, ct);
                    await tx.CommitAsync(ct);
                }
            }
        }
        // registered depends on ValidVehicle for the chosen vehicle, not just on a match. It
        // selects the notification setting, the wording and whether the owner's e-mail and phone
        // are used.
        var registered = PlateRules.ValidVehicle(vehicle, Now);
        if (config[registered ? "BildirimKayitliArac" : "BildirimKayitsizArac"] == "1")
        {
            var subject = (registered ? "Kayitli arac gecisi: " : "Kayitsiz arac gecisi: ") + PlateRules.Text(row, "Plaka");
            var body = $"Plaka: {PlateRules.Text(row,"Plaka")}\nTarih: {PlateRules.Date(row,"OkumaTarihi"):dd.MM.yyyy HH:mm:ss}\nKamera: {PlateRules.Text(row,"KameraIp")}\nGuven: %{PlateRules.Number(row,"GuvenOrani"):N2}\nArac tipi: {PlateRules.Text(row,"AracTipi")}\nRenk: {PlateRules.Text(row,"AracRengi")}\nDurum: {(registered ? "Kayitli arac" : "Kayitsiz arac")}"
                + (registered ? $"\nSahip: {PlateRules.Text(vehicle,"SahipAdi")}\nKayit tipi: {PlateRules.Text(vehicle,"KayitTipi")}" : "");
            if (config["BildirimEmailAktif"] == "1")
            {
                var success = false;
                try
                {
                    // SMTP settings come from the first row of TopluMesajParametreleri by Id. With
                    // no row, nothing is sent and success stays false.
                    var mailRows = await SqlRowReader.Read(c, null,
                        "SELECT TOP(1) MailSunucu,MailPort,MailSsl,MailUseDefaultCredentials,MailKullaniciAdi,MailParola,MailAdresi,MailBccAdresi FROM dbo.TopluMesajParametreleri ORDER BY Id",
                        databaseSettings.CommandTimeoutSeconds, ct);
                    if (mailRows.SingleOrDefault() is { } mail)
                    {
                        // Recipients are the admin address plus, for registered vehicles, the
                        // vehicle's e-mail, with blanks and exact duplicates dropped. Each entry
                        // may hold several addresses split on commas or semicolons.
                        var to = new[] { config["BildirimAdminEmail"], registered ? PlateRules.Text(vehicle,"Email") : "" }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToArray();
                        using var message = new System.Net.Mail.MailMessage
                        {
                            From = new System.Net.Mail.MailAddress((mail.GetValueOrDefault("MailAdresi") as string ?? PlateRules.Text(mail,"MailKullaniciAdi")).Trim()),
                            Subject = subject, Body = body
                        };
                        foreach (var address in to)
                            foreach (var recipient in address!.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                                message.To.Add(recipient.Trim());
                        var bcc = PlateRules.Text(mail, "MailBccAdresi");
                        // An invalid BCC address is ignored, and the mail goes without it.
                        if (bcc.Length > 0)
                            try { message.Bcc.Add(bcc); } catch (FormatException) { }
                        using var smtp = new System.Net.Mail.SmtpClient(PlateRules.Text(mail,"MailSunucu").Trim(), Convert.ToInt32(mail["MailPort"]))
                        {
                            EnableSsl = PlateRules.Flag(mail,"MailSsl"),
                            UseDefaultCredentials = PlateRules.Flag(mail,"MailUseDefaultCredentials"),
                            Credentials = PlateRules.Flag(mail,"MailUseDefaultCredentials") ? System.Net.CredentialCache.DefaultNetworkCredentials : new System.Net.NetworkCredential(PlateRules.Text(mail,"MailKullaniciAdi").Trim(), PlateRules.Text(mail,"MailParola").Trim())
                        };
                        await smtp.SendMailAsync(message, ct);
                        success = true;
                    }
                }
                catch (Exception ex) when (ex is System.Net.Mail.SmtpException or FormatException or ArgumentException or SqlException or OperationCanceledException) { }
                var notice = success ? "E-posta bildirimi gönderildi." : "Okuma kaydedildi; e-posta bildirimi gönderilemedi.";
                messages.Add(notice);
                await using var log = c.BeginTransaction();
                await store.Passage(log, id, success ? "Bildirim Gonderildi" : "Bildirim Hatasi", notice, Now, menu.AktifKullanici.Id, ct);
                await store.Audit(log, mode, id, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, false, false, notice, ct);
                await log.CommitAsync(ct);
            }
            // No SMS is sent here. Each distinct non-blank phone becomes a wa.me link that the
            // caller can open.
            if (config["BildirimSmsAktif"] == "1")
                foreach (var phone in new[] { config["BildirimAdminTelefon"], registered ? PlateRules.Text(vehicle,"Telefon") : "" }.Where(s => !string.IsNullOrWhiteSpace(s)).Distinct())
                {
                    // Only ASCII digits are kept, and a 9 is put in front unless the number
                    // already starts with one. For example "(555) 123-4567" becomes "95551234567".
                    // A phone with no digits is skipped.
                    var digits = new string(phone!.Where(char.IsAsciiDigit).ToArray());
                    if (digits.Length == 0) continue;
                    if (!digits.StartsWith('9')) digits = "9" + digits;
                    whatsapp.Add(new { phone, url = "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(subject + " — " + (PlateRules.Date(row, "OkumaTarihi") ?? Now).ToString("dd.MM.yyyy HH:mm")) });
                }
        }
        // version is empty when no vehicle was found or when the placeholder without an Id was
        // used.
        return new { log = id, vehicle = vehicle?.GetValueOrDefault("Id"), version = vehicle?.ContainsKey("Id") == true ? store.Version("vehicles", vehicle) : "", messages, whatsapp };
    }
    public PlateService(FormMenu menu, ErpIdentityService identities, ErpDatabaseSettings settings, IConfiguration configuration, IWebHostEnvironment environment, ILogger<PlateService>? logger = null)
    { this.menu = menu; this.identities = identities; databaseSettings = settings; this.configuration = configuration; this.environment = environment; this.logger = logger; }
    /// <summary>
    /// Demo mode applies when database settings are missing or Platform:ForceDemo is true.
    /// </summary>
    private bool Demo => !databaseSettings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// The scope ties a screen to user id, company id and company number. CheckScope compares the
    /// value the client sends back, so switching user or company in another tab gives 409.
    /// </summary>
    private string Scope => Demo ? "demo" : $"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{menu.SirketNo}:logistics-plate";
    private string ImageDirectory => Path.Combine(environment.ContentRootPath, "App_Data", "PlakaResimleri");
    /// <summary>
    /// The local time is taken from UTC through the Turkey Standard Time zone, whatever zone the
    /// server runs in. Every stored timestamp and date window uses this value.
    /// </summary>
    internal static DateTime Now => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, TimeZoneInfo.FindSystemTimeZoneById("Turkey Standard Time"));
    /// <summary>
    /// In demo mode only Oku is allowed and no database call is made. Otherwise the user must be
    /// allowed the current company before the field permission for the mode's program is checked.
    /// </summary>
    private async Task<bool> Permission(string mode, string field, CancellationToken ct)
    {
        var definition = PlateRules.Mode(mode);
        if (Demo) return field == "Oku";
        await menu.YukleAsync(ct);
        // A null active user after loading is treated as access denied.
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) return false;
        return await identities.CustomerPermission(user, field, ct, definition.Program);
    }
    internal async Task Demand(string mode, string field, CancellationToken ct)
    { if (!await Permission(mode, field, ct)) throw new ErpAccessDeniedException(); }
    private void CheckScope(string scope) { if (scope != Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Plaka ekranını yeniden açın.", 409); }
    /// <summary>
    /// The company connection is only created so its Database name can be passed to PlateStore. It
    /// is disposed when this method returns, while the store keeps using the system connection c.
    /// </summary>
    private PlateStore Store(SqlConnection c)
    {
        using var m = menu.SirketBaglantisiOlustur();
        return new PlateStore(c, menu.SirketNo, databaseSettings.CommandTimeoutSeconds, Scope, m.Database);
    }
    /// <summary>
    /// Checks the mode's program right for the active user and company through the given connection
    /// and transaction. This check is also passed as a callback to store.Write.
    /// </summary>
    private Task Authorize(SqlConnection c, SqlTransaction tx, string mode, string field, CancellationToken ct) =>
        ErpProgramAuthorization.Demand(c, tx, c.Database, menu.AktifKullanici.Id, menu.SirketNo,
            PlateRules.Mode(mode).Program, field, databaseSettings.CommandTimeoutSeconds, ct);
    /// <summary>
    /// Builds the screen definition. It holds the mode entry from
    /// Configuration/logistics-plate.json, the fields, the camera list or settings, the permissions
    /// and a default 30-day date range.
    /// </summary>
    internal async Task<object> Options(string mode, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct);
        var definition = PlateRules.Mode(mode);
        using var catalog = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(environment.ContentRootPath, "Configuration", "logistics-plate.json"), ct));
        // Single throws when the catalog has no entry, or more than one entry, for the mode. Clone
        // keeps the element valid after the JsonDocument is disposed.
        var source = catalog.RootElement.GetProperty("modes").EnumerateArray().Single(r => r.GetProperty("mode").GetString() == mode).Clone();
        var values = PlateRules.Defaults(ImageDirectory);
        var cameras = new List<Dictionary<string, object?>>(); var version = "";
        if (!Demo)
        {
            await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
            var store = Store(c);
            if (mode == "settings")
            {
                // For settings the version covers the stored rows, and Cleanup later compares
                // against it. Settings values are then read with the extra flag true.
                var rows = await store.Read(mode, null, ct); version = store.Version(mode, rows);
                values = await store.Settings(ImageDirectory, null, ct, true);
            }
            else
            {
                var rows = await store.Read("cameras", null, ct);
                // The live screen lists active cameras, newest first. Report, statistics and
                // readings screens also list inactive cameras so older readings can be filtered.
                // All non-live lists are sorted by name, then by IP.
                cameras = (mode == "live"
                    ? rows.Where(r => PlateRules.Flag(r, "Aktif")).OrderByDescending(r => PlateRules.Date(r, "GuncellemeTarihi") ?? PlateRules.Date(r, "KayitTarihi") ?? DateTime.MinValue).ThenByDescending(r => Convert.ToInt32(r["Id"]))
                    : rows.Where(r => mode is "reports" or "statistics" or "readings" || PlateRules.Flag(r, "Aktif")).OrderBy(r => PlateRules.Text(r, "KameraAdi")).ThenBy(r => PlateRules.Text(r, "KameraIp")))
                    .Select(r => new Dictionary<string, object?> { ["id"] = r["Id"], ["name"] = r["KameraAdi"], ["ip"] = r["KameraIp"], ["port"] = r["KameraPort"], ["location"] = r["Konum"], ["active"] = r["Aktif"] }).ToList();
            }
        }
        return new { mode = definition, source, fields = mode == "settings" ? PlateRules.SettingFields : PlateRules.Fields(mode), vehicleFields = PlateRules.Fields("vehicles"), settings = mode == "settings" ? values : null, version, cameras, scope = Scope, demo = Demo, mutable = true,
            start = Now.Date.AddDays(-30).ToString("yyyy-MM-dd"), end = Now.ToString("yyyy-MM-dd"), now = Now.ToString("yyyy-MM-ddTHH:mm:ss"), year = Now.Year,
            permissions = new { add = await Permission(mode, "Ekle", ct), edit = await Permission(mode, "Duzenle", ct), delete = await Permission(mode, "Cikar", ct), vehicleRead = await Permission("vehicles", "Oku", ct), vehicleAdd = await Permission("vehicles", "Ekle", ct), vehicleEdit = await Permission("vehicles", "Duzenle", ct) },
            note = "Plaka kayıtları şirketler arasında ortaktır. İşlemler etkin kullanıcı ve şirket adına kaydedilir." };
    }
    internal async Task<object> List(string mode, PlateQuery input, CancellationToken ct)
    {
        // Only these modes support paged lists. Demo mode gets an empty list with zero statistics.
        if (mode is not ("vehicles" or "cameras" or "readings" or "live" or "reports" or "statistics")) throw new ArgumentException("Bu form liste sorgusu desteklemiyor.");
        await Demand(mode, "Oku", ct); CheckScope(input.Scope);
        if (Demo) return new { rows = Array.Empty<object>(), summary = PlateRules.Statistics([], 0) };
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        return await Store(c).List(mode, input, Now, ct);
    }
    internal async Task<object> Detail(string mode, int id, string scope, CancellationToken ct)
    {
        if (mode is not ("vehicles" or "cameras" or "manual" or "readings" or "live")) throw new ArgumentException("Bu form kayıt detayı desteklemiyor.");
        await Demand(mode, "Oku", ct); CheckScope(scope);
        if (Demo) throw new ErpAccessDeniedException();
        // Id 0 means a new record: no row is read, but the barrier setting is still returned.
        // Negative ids are rejected.
        if (id < 0) throw new ArgumentException("Geçersiz kayıt.");
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        var row = id > 0 ? (await store.Read(mode, null, ct, id)).SingleOrDefault() : null;
        if (id > 0 && row is null) throw new CardRuleException("Kayıt bulunamadı.", 404);
        var config = await store.Settings(ImageDirectory, ct: ct);
        return new { row = row is null ? null : store.Public(mode, row), barrierEnabled = config["OtomatikBariyerAktif"] == "1" };
    }
    internal async Task<object> Match(string mode, string plate, string scope, CancellationToken ct)
    {
        await Demand(mode, "Oku", ct); CheckScope(scope);
        // Without read access to vehicles, or in demo mode, the caller gets no vehicle rather than
        // an error.
        if (Demo || !await Permission("vehicles", "Oku", ct)) return new { vehicle = (object?)null };
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        var all = await store.Read("vehicles", null, ct);
        var rows = all.Where(r => PlateRules.Normalize(PlateRules.Text(r, "Plaka")) == PlateRules.Normalize(plate)).ToList();
        var vehicle = rows.Where(r => PlateRules.Flag(r, "Aktif")).OrderByDescending(r => PlateRules.Date(r, "GuncellemeTarihi") ?? PlateRules.Date(r, "KayitTarihi") ?? DateTime.MinValue).ThenByDescending(r => Convert.ToInt32(r["Id"])).FirstOrDefault();
        // registered is true when any row, active or not, has the plate. version comes from the
        // first such row in read order, which may differ from the active vehicle returned.
        return new { vehicle = vehicle is null ? null : store.Public("vehicles", vehicle), valid = PlateRules.ValidVehicle(vehicle, Now), registered = rows.Count > 0, version = rows.Count > 0 ? store.Version("vehicles", rows[0]) : "" };
    }
    internal async Task<object> Write(string mode, string action, PlateCommand input, CancellationToken ct)
    {
        // Settings accept only save. Every mode accepts only save, delete and deactivate.
        if (action is not ("save" or "delete" or "deactivate") || (mode == "settings" && action != "save")) throw new ArgumentException("Geçersiz plaka işlemi.");
        // Only Oku is demanded here. The rights for the actual action are checked by store.Write
        // through the Authorize callback inside its transaction.
        await Demand(mode, "Oku", ct); CheckScope(input.Scope);
        if (Demo) throw new ErpAccessDeniedException();
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var id = await Store(c).Write(mode, action, input, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, Now, ImageDirectory, (t, m, f) => Authorize(c, t, m, f, ct), ct, PrepareImageDirectory);
        object? effects = null;
        // Side effects run only after saving a manual, readings or live record.
        if (action == "save" && mode is "manual" or "readings" or "live")
        {
            using var effectsTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(100));
            try
            {
                effects = await AfterSave(mode, id, input.OpenBarrier, effectsTimeout.Token,
                    input.MatchedVehicleId);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                effects = new { message = "Okuma kaydedildi; kayıt sonrası bağlantı işlemi tamamlanamadı. Geçiş logunu kontrol edin." };
            }
        }
        return new { ok = true, id, effects };
    }
    /// <summary>
    /// Called by store.Write with a chosen image folder. It rejects folders under the web root with
    /// the same separator-suffixed check as Capture, then creates the folder.
    /// </summary>
    private void PrepareImageDirectory(string directory)
    {
        var full = Path.GetFullPath(directory);
        var webRoot = Path.GetFullPath(environment.WebRootPath ?? Path.Combine(environment.ContentRootPath, "wwwroot")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if ((full + Path.DirectorySeparatorChar).StartsWith(webRoot, StringComparison.OrdinalIgnoreCase))
            throw new CardRuleException("Resim kayıt klasörünü webden doğrudan erişilmeyen bir konumda seçin.", 400);
        Directory.CreateDirectory(full);
    }
    internal async Task<byte[]> Image(string mode, int id, string kind, string scope, CancellationToken ct)
    {
        if (mode is not ("manual" or "readings" or "live")) throw new ArgumentException("Bu form okuma görseli desteklemiyor.");
        await Demand(mode, "Oku", ct); CheckScope(scope);
        if (Demo) throw new ErpAccessDeniedException();
        if (kind is not ("plate" or "vehicle" or "scene")) throw new ArgumentException("Geçersiz görsel.");
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        var row = (await store.Read("readings", null, ct, id)).SingleOrDefault() ?? throw new CardRuleException("Okuma bulunamadı.", 404);
                // The plate image uses ResimYolu directly. Vehicle and scene images are first
                // looked up in Notlar, with or without Turkish letters in the prefix.
                var file = PlateRules.Text(row, "ResimYolu");
                if (kind != "plate")
        {
            string[] prefixes = kind == "vehicle" ? ["Arac gorseli:", "Araç görseli:"] : ["Tam gorseli:", "Tam görseli:"];
            if (PlateRules.Text(row, "Notlar").Split('|').Select(x => x.Trim()).FirstOrDefault(x => prefixes.Any(p => x.StartsWith(p, StringComparison.OrdinalIgnoreCase))) is { } note)
                file = note[(note.IndexOf(':') + 1)..].Trim();
            else if (!string.IsNullOrWhiteSpace(file))
                file = Path.Combine(Path.GetDirectoryName(file) ?? "",
                    Path.GetFileNameWithoutExtension(file) + (kind == "vehicle" ? "_arac.jpg" : "_tam.jpg"));
        }
        var config = await store.Settings(ImageDirectory, ct: ct);
        var bytes = await ReadImage(file, config["ResimKayitKlasoru"]!, ct);
        // Only the plate image can fall back to the bytes stored in ResimBinary when the file
        // cannot be read.
        if (bytes is null && kind == "plate") bytes = row.GetValueOrDefault("ResimBinary") as byte[];
        if (bytes is not { Length: > 0 }) throw new CardRuleException("Görsel bulunamadı. Eski ERP dosyası sunucudaki kayıt klasöründe erişilebilir olmalıdır.", 404);
        return ErpRasterImage.Jpeg(bytes);
    }
    /// <summary>
    /// Returns the file bytes only when the path resolves inside the configured folder, has an
    /// image extension, exists, is at most 20 MB (20,971,520 bytes) and neither it nor any folder
    /// between it and the root is a link. In every other case, including I/O and access errors, it
    /// returns null.
    /// </summary>
    internal static async Task<byte[]?> ReadImage(string? file, string directory, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(directory)) return null;
        try
        {
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var full = Path.GetFullPath(file);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || !new[] { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" }.Contains(Path.GetExtension(full).ToLowerInvariant())
                || !File.Exists(full))
                return null;
            var info = new FileInfo(full);
            if (info.Length > 20 * 1024 * 1024 || info.LinkTarget is not null) return null;
            // The walk stops once a parent's path is shorter than the root. Only folders from the
            // file's own directory up to the root are checked for links.
            for (var parent = info.Directory; parent is not null && parent.FullName.Length >= root.TrimEnd(Path.DirectorySeparatorChar).Length; parent = parent.Parent)
                if (parent.LinkTarget is not null) return null;
            return await File.ReadAllBytesAsync(full, ct);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
    /// <summary>
    /// Deletes readings and passage logs older than the configured retention, audits each removed
    /// reading and then removes their image files. The settings version sent by the client must
    /// still match.
    /// </summary>
    internal async Task<object> Cleanup(PlateCommand input, CancellationToken ct)
    {
        await Demand("settings", "Cikar", ct); CheckScope(input.Scope);
        if (Demo) throw new ErpAccessDeniedException();
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // Both the settings and the readings delete rights are needed, and both are checked inside
        // the serializable transaction.
        await Authorize(c, tx, "settings", "Cikar", ct);
        await Authorize(c, tx, "readings", "Cikar", ct);
        var settings = await store.Read("settings", tx, ct);
        if (store.Version("settings", settings) != input.Version) throw new CardRuleException("Ayarlar değişti. Ekranı yeniden açın.", 409);
        var values = await store.Settings(ImageDirectory, tx, ct);
        // LogSuresi must parse to at least 1 and is capped at 3650. Otherwise 90 is used. For
        // example "30" gives 30, "0" or "abc" gives 90 and "5000" gives 3650.
        var days = int.TryParse(values["LogSuresi"], out var parsed) && parsed >= 1 ? Math.Min(parsed, 3650) : 90;
        var cutoff = Now.Date.AddDays(-days);
        // UPDLOCK and HOLDLOCK keep the selected readings and logs locked until commit, so the
        // rows audited and counted are the rows deleted.
        var readings = await SqlRowReader.Read(c, tx, "SELECT Id,Plaka,OkumaTarihi,KayitTarihi,Notlar,ResimYolu FROM dbo.PlakaOkumalar WITH(UPDLOCK,HOLDLOCK) WHERE COALESCE(OkumaTarihi,KayitTarihi)<@cutoff", databaseSettings.CommandTimeoutSeconds, ct, ("@cutoff", cutoff));
        var logs = await SqlRowReader.Read(c, tx, "SELECT COUNT(*) Adet FROM dbo.PlakaGecisLog l WITH(UPDLOCK,HOLDLOCK) WHERE l.IslemTarihi<@cutoff OR EXISTS(SELECT 1 FROM dbo.PlakaOkumalar o WHERE o.Id=l.PlakaOkumaId AND COALESCE(o.OkumaTarihi,o.KayitTarihi)<@cutoff)", databaseSettings.CommandTimeoutSeconds, ct, ("@cutoff", cutoff));
        foreach (var r in readings)
            await store.Audit(tx, "readings", Convert.ToInt32(r["Id"]), menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, false, true, ErpBusinessLog.Fields(
                ("Plaka", r["Plaka"]), ("Tarih", r["OkumaTarihi"] ?? r["KayitTarihi"]), ("Açıklama", PlateRules.UserNotes(PlateRules.Text(r, "Notlar")))), ct);
        // Logs are deleted first because their condition looks up the readings being removed in
        // the same statement batch.
        await store.Execute(tx, "DELETE l FROM dbo.PlakaGecisLog l WHERE l.IslemTarihi<@cutoff OR EXISTS(SELECT 1 FROM dbo.PlakaOkumalar o WHERE o.Id=l.PlakaOkumaId AND COALESCE(o.OkumaTarihi,o.KayitTarihi)<@cutoff); DELETE dbo.PlakaOkumalar WHERE COALESCE(OkumaTarihi,KayitTarihi)<@cutoff", ct, ("@cutoff", cutoff));
        await store.Audit(tx, "settings", 0, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, false, true, $"Log temizleme · {cutoff:dd.MM.yyyy} öncesi · Okuma: {readings.Count} · Log: {logs[0]["Adet"]}", ct);
        await tx.CommitAsync(ct);
        var images = 0;
        // Files are removed only after the commit. Each candidate path is accepted only if
        // ReadImage can read it, which also enforces the folder, extension, size and link rules.
        // images counts the files actually deleted.
        foreach (var row in readings)
        foreach (var file in new[] { PlateRules.Text(row, "ResimYolu") }.Concat(PlateRules.Text(row, "Notlar").Split('|').Select(x => x.Trim())
            .Where(x => new[] { "Arac gorseli:", "Araç görseli:", "Tam gorseli:", "Tam görseli:" }.Any(p => x.StartsWith(p, StringComparison.OrdinalIgnoreCase)))
            .Select(x => x[(x.IndexOf(':') + 1)..].Trim())).Distinct())
        {
            if (await ReadImage(file, values["ResimKayitKlasoru"]!, ct) is not null)
            {
                try { File.Delete(Path.GetFullPath(file)); images++; } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
        }
        return new { ok = true, readings = readings.Count, passages = Convert.ToInt32(logs[0]["Adet"]), images };
    }
    /// <summary>
    /// Records that a WhatsApp link was opened for a reading and returns that link. The phone must
    /// still be one of the current targets and notifications must still be enabled, or the call
    /// fails with 409.
    /// </summary>
    internal async Task<object> OpenWhatsApp(string mode, PlateWhatsAppCommand input, CancellationToken ct)
    {
        if (mode is not ("manual" or "readings" or "live")) throw new ArgumentException("Geçersiz bildirim kaynağı.");
        await Demand(mode, "Oku", ct); CheckScope(input.Scope);
        if (Demo) throw new ErpAccessDeniedException();
        // Duzenle is used when the user holds it, otherwise Ekle. Demand then fails if neither is
        // held, and the chosen right is checked again inside the transaction.
        var permission = await Permission(mode, "Duzenle", ct) ? "Duzenle" : "Ekle";
        await Demand(mode, permission, ct);
        await using var c = menu.SistemBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = Store(c);
        await using var tx = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        await Authorize(c, tx, mode, permission, ct);
        var row = (await store.Read("readings", tx, ct, input.Id)).SingleOrDefault() ?? throw new CardRuleException("Okuma bulunamadı.", 404);
        var config = await store.Settings(ImageDirectory, tx, ct);
        var vehicles = await store.Read("vehicles", tx, ct);
        var vehicle = input.MatchedVehicleId is > 0
            ? vehicles.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == input.MatchedVehicleId)
                ?? throw new CardRuleException("Eşleşen araç değişti. Bildirim bağlantısını yeniden oluşturun.", 409)
            : vehicles.Where(r => PlateRules.Flag(r, "Aktif") && PlateRules.Normalize(PlateRules.Text(r, "Plaka")) == PlateRules.Normalize(PlateRules.Text(row, "Plaka"))).OrderByDescending(r => PlateRules.Date(r, "GuncellemeTarihi") ?? PlateRules.Date(r, "KayitTarihi") ?? DateTime.MinValue).ThenByDescending(r => Convert.ToInt32(r["Id"])).FirstOrDefault();
        // When the screen pinned a vehicle, its version must still match the one sent by the
        // client.
        if (input.MatchedVehicleId is > 0) store.CheckVersion("vehicles", vehicle, input.MatchedVehicleVersion);
        var registered = PlateRules.ValidVehicle(vehicle, Now);
        var targets = new[] { config["BildirimAdminTelefon"], registered ? PlateRules.Text(vehicle, "Telefon") : "" };
        // The phone must equal the admin or owner phone exactly, by ordinal comparison. The same
        // text built in AfterSave with different spacing does not match.
        if (config["BildirimSmsAktif"] != "1" || config[registered ? "BildirimKayitliArac" : "BildirimKayitsizArac"] != "1"
            || !targets.Contains(input.Phone, StringComparer.Ordinal))
            throw new CardRuleException("Bildirim hedefi veya sistem ayarları değişti. Okumayı yeniden açın.", 409);
        var text = (registered ? "Kayitli arac gecisi: " : "Kayitsiz arac gecisi: ") + PlateRules.Text(row, "Plaka") + " — " + (PlateRules.Date(row, "OkumaTarihi") ?? Now).ToString("dd.MM.yyyy HH:mm");
        var digits = new string(input.Phone.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length == 0) throw new ArgumentException("Telefon numarası geçersiz.");
        if (!digits.StartsWith('9')) digits = "9" + digits;
        var values = new Dictionary<string, object?> { ["Aciklama"] = text, ["EmailGonderildi"] = false, ["Konu"] = text, ["KullaniciId"] = menu.AktifKullanici.Id, ["MesajGonderildi"] = true, ["MesajGonderimZamani"] = Now, ["OlusturanKullanici"] = menu.AktifKullanici.Id, ["Tarih"] = Now, ["Turu"] = 3, ["SirketKodu"] = menu.SirketNo, ["KullaniciAdiSoyadi"] = menu.AktifKullanici.DisplayName + " · Web App" };
        // The BildirimMerkezi row is checked against the table's live schema before insertion. It
        // is written in the same transaction as the passage and audit rows.
        var schema = await SqlRecordSchema.Read(c, tx, "BildirimMerkezi", databaseSettings.CommandTimeoutSeconds, ct);
        SqlRecordSchema.Validate(schema, values, true);
        await SqlRecordWriter.Write(c, tx, "BildirimMerkezi", "Id", 0, values, databaseSettings.CommandTimeoutSeconds, ct);
        await store.Passage(tx, input.Id, "Bildirim Gonderildi", "WhatsApp gönderim bağlantısı açıldı; gönderim WhatsApp içinde kullanıcı tarafından tamamlanır.", Now, menu.AktifKullanici.Id, ct);
        await store.Audit(tx, mode, input.Id, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, false, false, "WhatsApp gönderim bağlantısı açıldı", ct);
        await tx.CommitAsync(ct);
        // The link uses the same digit rule as AfterSave: ASCII digits only, with a leading 9
        // added when missing.
        return new { url = "https://wa.me/" + digits + "?text=" + Uri.EscapeDataString(text) };
    }
}
