/*
 * Implements bulk saving of material cards and the central-image workflow for a card's main image
 * and barcodes. SaveBulk checks the request, then passes a callback to SqlMaterialBulkStore.Apply
 * that turns each submitted item into a column-change dictionary. The central-image methods read a
 * CentralSnapshot inside a transaction and compare its version, scope, fingerprint and barcode
 * tokens with those the client echoes back, so a stale window is refused with 409. Download and
 * apply re-read the snapshot inside SaveFile's transaction before writing. Upload commits a log
 * entry first, then calls the service, then records the outcome in that entry.
 */
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Security.Cryptography;

namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    /// <summary>
    /// Checks run in this order: input validation, demo mode, BulkAccess, the "Ekle" permission for
    /// "1-2-9", then the scope token. Only then is a connection opened. The result is an anonymous
    /// object carrying the count returned by Apply.
    /// </summary>
    internal async Task<object> SaveBulk(MaterialBulkSave input, CancellationToken ct)
    {
        MaterialBulkUpdate.Validate(input);
        if (Demo)
        {
            throw new CardRuleException("Örnek ortamda toplu kayıt kapalıdır.", 409); 
        }
        var access = await BulkAccess(ct);
        if (!await identities.CustomerPermission(menu.AktifKullanici, "Ekle", ct, "1-2-9"))
        {
            throw new ErpAccessDeniedException();
        }
        // A scope token captured when the form was opened no longer matches after a change of
        // company or user, so the whole batch is rejected before any row is touched.
        if (input.Scope != ScopeToken())
        { 
            throw new CardRuleException("Şirket veya kullanıcı değişti. Formu yeniden açın.", 409); 
        } 
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var user = menu.AktifKullanici;
        var affected = await new SqlMaterialBulkStore(settings, menu.SirketNo).Apply(
            connection, access, input, user.Id, user.DisplayName,
        async (connection, transaction, row, item, ct) =>
            {   
                // Keys marked Special are dropped and the rest are renamed through Target.
                // ToDictionary throws if two submitted keys map to the same target.
                var values = item.Values
                    .Where(p => !MaterialBulkUpdate.Special(p.Key))
                    .ToDictionary(p => MaterialBulkUpdate.Target(p.Key), p => p.Value);
                // A number column submitted as null or "" is stored as "0". A column that was not
                // submitted stays absent and is left unchanged. For example, {price: ""} becomes
                // {price: "0"}, while omitting price changes nothing.
                foreach (var c in MaterialBulkUpdate.Columns.Where(f =>
                    f.Kind == "number" && !MaterialBulkUpdate.Special(f.Field)))
                {
                    if (values.TryGetValue(MaterialBulkUpdate.Target(c.Field), out var raw) &&
                        string.IsNullOrEmpty(raw))
                    {
                        values[MaterialBulkUpdate.Target(c.Field)] = "0";
                    }
                }
                // PrepareChanges receives the row supplied by Apply and the item's Version, and
                // returns the changes dictionary that the cost fields are added to below.
                var changes = await PrepareChanges(connection, transaction, row,
                    access, new MaterialUpdate(item.Id, item.Version, values), ct);
                // Cost is read from the unfiltered item.Values, because its source keys may be
                // among the Special keys removed above. Item1 goes to the DovizTuru column and
                // Item2 to FiyatDovizliMaliyet1.
                var cost = MaterialBulkUpdate.Cost(item.Values);
                if (cost is not null)
                {
                    var schema = await Schema(connection, transaction, "Malzemeler", ct);
                    // Only FiyatDovizliMaliyet1 is looked up in the schema; the companion
                    // DovizTuru column is not checked separately.
                    if (!schema.ContainsKey("FiyatDovizliMaliyet1"))
                    {
                        throw new CardRuleException("Dövizli maliyet ERP alanı bulunamadı.", 409); 
                    }
                    changes["FiyatDovizliMaliyet1DovizTuru"] = cost.Value.Item1;
                    changes["FiyatDovizliMaliyet1"] = cost.Value.Item2;
                }
                return changes;
            }, ct);          
        return new { Affected = affected };
    }

    /// <summary>
    /// Lists candidate materials for a bulk upload or download in a RepeatableRead transaction. The
    /// current scope token is returned so that the later per-item calls can send it back to
    /// CheckCentral.
    /// </summary>
    internal async Task<object> BulkCentralImages(
        string mode, IMaterialCentralImageClient client, CancellationToken ct)
    {
        if (mode is not ("upload" or "download")) throw new CardRuleException("Merkez resim işlemi geçersiz.", 400);
        if (Demo) throw new CardRuleException("Örnek ortamda merkez resim işlemi kapalıdır.", 409);
        var access = await Access(ct);
        if (!await CanEdit(ct)) throw new ErpAccessDeniedException();
        await client.Prepare(ct);
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var items = await new SqlMaterialCentralImageStore(settings, menu.SirketNo)
            .Candidates(connection, transaction, access, mode, ct);
        await transaction.CommitAsync(ct);
        return new { Scope = ScopeToken(), Items = items, client.UploadAvailable, client.InsecureUpload };
    }

    /// <summary>
    /// Bulk download is idempotent per card. If the snapshot already has a main image it returns
    /// Saved without downloading, so a rerun of the batch skips cards that are already filled.
    /// </summary>
    internal async Task<object> BulkCentralImageDownload(
        int id, MaterialCentralImageInput input, IMaterialCentralImageClient client, CancellationToken ct)
    {
        var snapshot = await CentralRead(id, true, ct); CheckCentral(snapshot, input);
        if (snapshot.HasMain) return new { Saved = true };
        CentralSources();
        var barcode = CentralBarcode(snapshot, input.BarcodeId);
        var bytes = await client.Download(barcode, ct);
        var access = await Access(ct);
        return await SaveFile(id, "main", new MaterialFileSave(
                "upload", snapshot.MainId, input.Version, input.Scope, input.MainVersion,
                null, null, null, Convert.ToBase64String(bytes), 1), ct,
            async (c, t) =>
            {
                // The snapshot is re-read on SaveFile's own connection and transaction. This
                // catches changes, including a main image filled by another operation, made
                // between CentralRead and the write.
                var current = await CentralSnapshotRead(c, t, id, access, ct);
                CheckCentral(current, input);
                if (current.HasMain)
                    throw new CardRuleException("Ana görsel başka bir işlemde dolduruldu; mevcut resim korunuyor.", 409);
                CentralSources();
            });
    }

    /// <summary>
    /// Called before downloads and again inside the write transactions, so the source rules are
    /// checked close to each write.
    /// </summary>
    private void CentralSources() => catalog.RelatedSourceRules.Verify(
        "material-central-images.json", 5,
        "Merkez resim ERP kaynağı değişti veya doğrulanamıyor. Aktarım kurallarını ve testlerini güncelleyin.", false);

    /// <summary>
    /// Builds one consistent snapshot on the caller's transaction. Row applies the customer access
    /// check. The file row for the current company is preferred, falling back to the first file
    /// row. MainId is 0 when there is no file row, and HasMain needs a Size above 0, so a zero-size
    /// file counts as no image.
    /// </summary>
    private async Task<CentralSnapshot> CentralSnapshotRead(SqlConnection c, SqlTransaction t, int id, CustomerAccess access, CancellationToken ct)
    {
        var row = await Row(c, t, id, access, true, ct);
        var store = new SqlMaterialFileStore(settings, menu.SirketNo);
        var main = await store.Read(c, t, id, "main", ct);
        var images = main.FirstOrDefault(r => Equals(r.GetValueOrDefault("SirketKodu"), menu.SirketNo)) ?? main.FirstOrDefault();
        // Barcodes are sorted by BirimSira, then Oncelik, then ID. Null sort keys come first, so
        // (BirimSira null, ID 7) sorts before (BirimSira 1, ID 3). This order decides which
        // barcode the upload treats as the first row.
        var barcodes = (await new SqlMaterialBarcodeStore(settings, menu.SirketNo).Read(c, t, id, ct)).OrderBy(r => r.GetValueOrDefault("BirimSira") is null ? (int?)null : Convert.ToInt32(r.GetValueOrDefault("BirimSira"))).ThenBy(r => r.GetValueOrDefault("Oncelik") is null ? (int?)null : Convert.ToInt32(r.GetValueOrDefault("Oncelik"))).ThenBy(r => Convert.ToInt32(r["ID"])).ToList();
        var mainVersion = MaterialCardRules.Fingerprint(Strings(row));
        var scope = ScopeToken();
        var fileVersion = await FileVersion(store, c, t, id, "main", main, ct);
        return new CentralSnapshot(mainVersion, scope, fileVersion,
            BarcodeVersion(barcodes), barcodes, images is null ? 0 : Convert.ToInt32(images.GetValueOrDefault("Id") ?? 0),
            images is not null && Convert.ToInt64(images.GetValueOrDefault("Size") ?? 0) > 0);
    }
    /// <summary>
    /// SingleOrDefault throws on duplicate IDs. An unknown id gives a null item, and its handling
    /// is left to MaterialCentralImageRules.Barcode.
    /// </summary>
    private static string CentralBarcode(CentralSnapshot snapshot, int barcodeId)
    {
        var item = snapshot.Barcodes.SingleOrDefault(r => Convert.ToInt32(r["ID"]) == barcodeId);
        return MaterialCentralImageRules.Barcode(Convert.ToString(item?.GetValueOrDefault("Barkod")));
    }
    /// <summary>
    /// All four tokens must match the snapshot; any single difference refuses the action with 409.
    /// </summary>
    private static void CheckCentral(CentralSnapshot snapshot, MaterialCentralImageInput input)
    {
        if (input.Version != snapshot.Version || input.Scope != snapshot.Scope ||
            input.MainVersion != snapshot.MainVersion || input.BarcodeVersion != snapshot.BarcodeVersion)
            throw new CardRuleException("Kart, barkod veya ana görsel değişti. Merkez resim penceresini yeniden açın.", 409);
    }

    /// <summary>
    /// An id of 0 or less means the card has not been saved yet (400). Serializable isolation keeps
    /// the card row, file and barcode reads consistent with one another. The edit flag adds the
    /// CanEdit requirement.
    /// </summary>
    private async Task<CentralSnapshot> CentralRead(int id, bool edit, CancellationToken ct)
    {
        if (id <= 0) throw new CardRuleException("Önce kartı ve barkodlarını kaydedin.", 400);
        if (Demo) throw new CardRuleException("Örnek ortamda merkez resim servisi kapalıdır.", 409);
        var access = await Access(ct); if (edit && !await CanEdit(ct)) throw new ErpAccessDeniedException();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var snapshot = await CentralSnapshotRead(c, t, id, access, ct);
        await t.CommitAsync(ct);
        return snapshot;
    }

    /// <summary>
    /// Returns the tokens the client must echo in later calls. CanUpload reports CanEdit as a flag
    /// instead of rejecting read-only users.
    /// </summary>
    internal async Task<object> CentralImageContext(int id, IMaterialCentralImageClient client, CancellationToken ct)
    {
        var snapshot = await CentralRead(id, false, ct); await client.Prepare(ct);
        return new { Version = snapshot.Version, Scope = snapshot.Scope, MainVersion = snapshot.MainVersion, BarcodeVersion = snapshot.BarcodeVersion, CanUpload = await CanEdit(ct), snapshot.HasMain, snapshot.MainId, client.UploadAvailable, client.InsecureUpload, Barcodes = snapshot.Barcodes.Select(r => new { Id = Convert.ToInt32(r["ID"]), Value = Convert.ToString(r["Barkod"]) }).ToArray() };
    }

    /// <summary>
    /// ImageVersion is the uppercase hex SHA-256 of the downloaded bytes. Apply compares it against
    /// a fresh download, so the image applied is the one that was previewed.
    /// </summary>
    internal async Task<object> CentralImagePreview(int id, int barcodeId, IMaterialCentralImageClient client, CancellationToken ct)
    {
        var snapshot = await CentralRead(id, false, ct);
        var barcode = CentralBarcode(snapshot, barcodeId); var bytes = await client.Download(barcode, ct);
        return new { BarcodeId = barcodeId, Barcode = barcode, Version = snapshot.Version, Scope = snapshot.Scope, MainVersion = snapshot.MainVersion, BarcodeVersion = snapshot.BarcodeVersion, ImageVersion = Convert.ToHexString(SHA256.HashData(bytes)), Mime = MaterialFileRules.ImageMime(bytes), Base64 = Convert.ToBase64String(bytes) };
    }

    internal async Task<object> CentralImageApply(int id, MaterialCentralImageInput input, IMaterialCentralImageClient client, CancellationToken ct)
    {
        var snapshot = await CentralRead(id, true, ct);
        // Applying an image copies external data into the card, so it must not
        // run when the configured sources changed or can no longer be verified.
        CentralSources();
        CheckCentral(snapshot, input);
        var barcode = CentralBarcode(snapshot, input.BarcodeId); var bytes = await client.Download(barcode, ct);
        // SHA-256 gives 32 bytes, which is 64 hex characters. The comparison is ordinal, so a
        // lowercase hash from the client does not match.
        if (input.ImageVersion?.Length != 64 || input.ImageVersion != Convert.ToHexString(SHA256.HashData(bytes)))
            throw new CardRuleException("Merkez resmi değişti. Önizlemeyi yeniden yükleyin.", 409);
        var access = await Access(ct);
        // Unlike the bulk download, neither this method nor its callback checks HasMain before
        // saving.
        return await SaveFile(id, "main", new MaterialFileSave("upload", snapshot.MainId,
            input.Version, input.Scope, input.MainVersion, null, null, null,
            Convert.ToBase64String(bytes), 1), ct,
            async (c, t) =>
            {
                var current = await CentralSnapshotRead(c, t, id, access, ct);
                CheckCentral(current, input);
                CentralSources();
            });
    }

    /// <summary>
    /// The cheap local checks come first: confirmation, a configured password (503), the HTTP
    /// opt-in, payload decoding through MaterialCentralImageRules.Upload, and demo mode. All of
    /// them run before any database work.
    /// </summary>
    internal async Task<object> CentralImageUpload(int id, MaterialCentralImageInput input, IMaterialCentralImageClient client, CancellationToken ct, bool baseUnit = false)
    {
        // Every failure before the admitted transaction makes no network call
        // and records nothing.
        await client.Prepare(ct);
        if (!input.Confirmed) throw new CardRuleException("Merkezdeki aynı barkod resminin değiştirilebileceğini onaylayın.", 400);
        if (!client.UploadAvailable) throw new CardRuleException("Merkez resim gönderim parolası sunucuda yapılandırılmamış.", 503);
        if (client.InsecureUpload && !input.AllowLegacyHttp) throw new CardRuleException("HTTP servis bağlantısı için açık onay gerekiyor.", 400);
        var bytes = MaterialCentralImageRules.Upload(input.Base64);
        if (Demo) throw new CardRuleException("Örnek ortamda merkez resim servisi kapalıdır.", 409);
        var access = await Access(ct); if (!await CanEdit(ct)) throw new ErpAccessDeniedException();
        CentralSources();
        // The 32-digit GUID without hyphens ties the "started" log entry to its result entry and
        // is returned to the caller.
        var operation = Guid.NewGuid().ToString("N");
        var user = menu.AktifKullanici;
        int logId; string barcode;
        // One snapshot decides every condition the customer will be asked to
        // confirm and the exact barcode to upload.
        using (var c = menu.SirketBaglantisiOlustur())
        {
            await c.OpenAsync(ct);
            using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var snapshot = await CentralSnapshotRead(c, t, id, access, ct);
            CheckCentral(snapshot, input);
            if (!snapshot.HasMain) throw new CardRuleException("Önce ana görsel yükleyin.", 400);
            // With baseUnit, the required barcode is the lowest-ID row whose BirimSira is 1, where
            // a missing BirimSira counts as 0. Otherwise it is the first row in snapshot order.
            // The input's BarcodeId must name exactly that row.
            var main = baseUnit
                ? snapshot.Barcodes.Where(r => Convert.ToInt32(r.GetValueOrDefault("BirimSira") ?? 0) == 1).OrderBy(r => Convert.ToInt32(r["ID"])).FirstOrDefault()
                : snapshot.Barcodes.FirstOrDefault();
            if (main is null || Convert.ToInt32(main["ID"]) != input.BarcodeId)
                throw new CardRuleException("Merkeze gönderimde ERP barkod listesinin ilk satırı kullanılmalıdır.", 400);
            barcode = CentralBarcode(snapshot, input.BarcodeId);
            // Writing with ID 0 creates a new log row, and its id is kept so the result can later
            // be written into the same row.
            logId = await SqlRecordWriter.Write(c, t, "Log", "ID", 0, new Dictionary<string, object?>
            {
                ["Tarih"] = DateTime.Now,
                ["Header"] = "Web App · Merkez resim gönderimi",
                ["Details"] = "Web App · İşlem: " + operation + " · Malzeme: " + id + " · Gönderim başlatıldı; sonuç henüz doğrulanmadı.",
                ["KullaniciId"] = user.Id, ["KullaniciAdiSoyadi"] = user.DisplayName + " · Web App",
                ["SirketKodu"] = menu.SirketNo, ["KayitId"] = id, ["ModuleNo"] = 1,
                ["ProgramNo"] = 0, ["Degistirme"] = true
            }, settings.CommandTimeoutSeconds, ct);
            CentralSources();
            // Commit so the admitted attempt survives a process crash. Everything
            // after this point is uncertain: the network call may have succeeded
            // even though it throws (connection reset after the server applied
            // it), so its refusal is reported as "unconfirmed", not "not sent".
            await t.CommitAsync(ct);
        }
        // Only a CardRuleException is captured as a refusal. Other exception types propagate
        // without the second log write, leaving the "started" entry unchanged.
        CardRuleException? failure = null;
        try { await client.Upload(barcode, bytes, input.AllowLegacyHttp, ct); }
        catch (CardRuleException refused) { failure = refused; }
        // A separate 15-second token is used instead of the request token, so the outcome can
        // still be recorded after the request is cancelled once the upload call has returned.
        using var finish = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try
        {
            using var c = menu.SirketBaglantisiOlustur();
            await c.OpenAsync(finish.Token);
            using var t = (SqlTransaction)await c.BeginTransactionAsync(finish.Token);
            // Only the Details column of the earlier log row is overwritten with the outcome.
            await SqlRecordWriter.Write(c, t, "Log", "ID", logId, new Dictionary<string, object?>
            {
                ["Details"] = "Web App · İşlem: " + operation + " · Malzeme: " + id + " · " + (failure is null ? "Merkez servis gönderimi onayladı." : "Gönderim onaylanamadı; tekrar göndermeden önce merkez resmini kontrol edin.")
            }, settings.CommandTimeoutSeconds, finish.Token);
            await t.CommitAsync(finish.Token);
        }
        catch (Exception ex) when (ex is SqlException or OperationCanceledException)
        { throw new CardRuleException("Merkez gönderimi denendi; sonuç kaydı tamamlanamadı. Tekrar göndermeden önce merkez resmini ve işlem kaydını kontrol edin.", 503); }
        // The refusal is rethrown only after its outcome has been logged, so the caller still
        // receives the service's error.
        if (failure is not null) throw failure;
        return new { Saved = true, Operation = operation };
    }
}
