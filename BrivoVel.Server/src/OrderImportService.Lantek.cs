/*
 * Manages the Lantek link in three parts. It saves the external connection definition into the
 * shared ini settings: changed fields are encrypted, and the write runs under a gate lock with a
 * version check. It also tests that connection, and pulls jobs for a date range from the Lantek
 * source to merge into dbo.LantekIsListesi inside a serializable transaction, using a
 * preview-then-confirm hash. Smaller helpers strip price and cost columns, build voucher access
 * flags, and load a layout only after checking its materials, lot and jobs. Permission and scope
 * checks are repeated after slow awaits, just before anything is written.
 */
using ExcelDataReader;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using BrivoVel.Application;
using System.Data;

namespace BrivoVel.Server;

internal sealed partial class OrderImportService
{
    /// <summary>
    /// Has two input shapes. When ModifiedFields is null, all four fields and the password must be
    /// present, and each field is stored only if it differs from the decrypted current value.
    /// Otherwise only the listed fields are stored, with no comparison.
    /// </summary>
    internal async Task<object> LantekSaveSettings(LantekSettingsCommand input, CancellationToken ct, string mode = LantekMode)
    {
        var user = await Demand(mode, "Duzenle", ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        var incoming = new Dictionary<string, string> { ["server"] = input.Server, ["database"] = input.Database, ["user"] = input.User, ["materialCode"] = input.MaterialCode };
        // Maps request names to ini keys in the DisProgramsqlLantek section; the material code key
        // depends on whether mode is "lantek-new".
        var keys = new Dictionary<string, string> { ["server"] = "ad", ["database"] = "veritaban", ["user"] = "kulad", ["materialCode"] = mode == "lantek-new" ? "ontanimlikod" : "stokkodu" };
        // Rejects more than five names, duplicates under ordinal comparison, nulls, and any name
        // other than the four keys or "password"; for example ["server","server"] has one distinct
        // entry against a length of two and throws.
        if (input.ModifiedFields is { } fields && (fields.Length > 5 || fields.Distinct(StringComparer.Ordinal).Count() != fields.Length || fields.Any(k => k is null || (!keys.ContainsKey(k) && k != "password"))))
            throw new ArgumentException("Değiştirilen Lantek ayar alanları geçersiz.");
        // A full submit needs every value non-null, but an empty password is accepted and leaves
        // the stored one unchanged.
        if (input.ModifiedFields is null && (incoming.Values.Any(v => v is null) || input.Password is null))
            throw new ArgumentException("Lantek bağlantı tanımı alanlarını kontrol edin.");
        if (input.ClearPassword && !string.IsNullOrEmpty(input.Password))
            throw new ArgumentException("Yeni parola girişi ile parolayı temizleme birlikte seçilemez.");
        // The wait happens before the try, so a cancelled wait never reaches the finally that
        // releases the gate.
        await OrderImportIni.Gate.WaitAsync(ct);
        try
        {
            var ini = await Ini(ct);
            // Optimistic check: the version the client loaded must still be current, otherwise
            // 409.
            if (ini.Version != input.Version) throw new CardRuleException("ERP ayarları değişti. Yenileyin.", 409);
            var current = new Dictionary<string, string>();
            foreach (var value in incoming)
            {
                if (input.ModifiedFields is not null) { if (input.ModifiedFields.Contains(value.Key, StringComparer.Ordinal)) current[keys[value.Key]] = value.Value; continue; }
                // If decryption fails with a CardRuleException, the field is written only when the
                // new value is non-empty, so an empty input does not overwrite an undecryptable
                // entry.
                try { if (LantekConnection.Crypt(LantekLibrary, ini.Get("DisProgramsqlLantek", keys[value.Key]), false, "Lantek") != value.Value) current[keys[value.Key]] = value.Value; }
                catch (CardRuleException) { if (!string.IsNullOrEmpty(value.Value)) current[keys[value.Key]] = value.Value; }
            }
            // ClearPassword stores an empty password; otherwise only a non-empty new password
            // replaces the stored one.
            if (input.ClearPassword) current["sifre"] = "";
            else if (!string.IsNullOrEmpty(input.Password)) current["sifre"] = input.Password;
            // Values over 1000 characters or containing CR, LF or NUL are refused before
            // encryption.
            if (current.Values.Any(v => v is null || v.Length > 1000 || v.IndexOfAny(['\r', '\n', '\0']) >= 0))
                throw new ArgumentException("Değiştirilen Lantek bağlantı alanını kontrol edin.");
            // Each key gets the section prefix and each value is encrypted, so the ini never
            // receives plain text.
            var values = current.ToDictionary(p => $"DisProgramsqlLantek/{p.Key}", p => LantekConnection.Crypt(LantekLibrary, p.Value, true, "Lantek"));
            // Rechecks rights and scope after the earlier awaits, immediately before saving.
            await Demand(mode, "Duzenle", ct);
            if (input.Scope != Scope) throw new ErpAccessDeniedException();
            if (values.Count > 0) await ini.Save(values, ct);
            logger.LogInformation("Web App | Lantek mevcut bağlantı tanımı güncellendi | Kullanıcı {UserId} | Şirket {CompanyId}", user.Id, menu.AktifSirket.Id);
            // Re-reads the version even when nothing was saved, so the client can submit again
            // without reloading.
            return new { Version = (await Ini(ct)).Version, Message = values.Count > 0 ? "Mevcut ERP Lantek bağlantı tanımı kaydedildi." : "Lantek bağlantı tanımında değişiklik yok." };
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { throw new CardRuleException("ERP Lantek ayarı güncellenemedi. Tanımı yenileyip kontrol edin.", 409); }
        finally { OrderImportIni.Gate.Release(); }
    }

    /// <summary>
    /// Needs only read permission; a failed connection surfaces as the exception thrown by
    /// OpenAsync.
    /// </summary>
    internal async Task<object> LantekTestConnection(CancellationToken ct, string mode = LantekMode)
    {
        await Demand(mode, "Oku", ct);
        using var connection = LantekConnection.OpenDefinition(await Ini(ct), LantekLibrary);
        await connection.OpenAsync(ct);
        return new { Message = "Mevcut ERP Lantek bağlantısı sağlandı." };
    }

    private async Task<List<Dictionary<string, object?>>> LantekExternal(OrderImportIni ini, DateTime start, DateTime end, CancellationToken ct)
    {
        // Only the date parts are compared, so a start later in the day than the end on the same
        // date is accepted; years must fall within 1900 to 9998.
        if (start.Year < 1900 || end.Year >= 9999 || start.Date > end.Date) throw new ArgumentException("Lantek tarih aralığını kontrol edin.");
        using var connection = LantekConnection.OpenDefinition(ini, LantekLibrary);
        await connection.OpenAsync(ct);
        return await LantekSourceStore.Read(connection, start, end, settings.CommandTimeoutSeconds, ct);
    }

    internal async Task<object> LantekSync(LantekSyncCommand input, CancellationToken ct)
    {
        var user = await Demand(LantekMode, "Oku", ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        var ini = await Ini(ct);
        var external = await LantekExternal(ini, input.Start, input.End, ct);
        // Exactly 50,000 rows pass; 50,001 is refused.
        if (external.Count > 50000) throw new CardRuleException("Lantek aktarımını daha küçük tarih aralığında çalıştırın (en fazla 50.000 iş).", 409);
        return await LantekApplySync(input, ini, external, ct);
    }

    /// <summary>
    /// Works in two phases. Without Confirmed, it returns counts and a version hash and rolls back.
    /// With Confirmed, the hash must equal the one from the preview before rows are inserted or
    /// updated.
    /// </summary>
    internal async Task<object> LantekApplySync(LantekSyncCommand input, OrderImportIni ini, List<Dictionary<string, object?>> external, CancellationToken ct)
    {
        var user = await Demand(LantekMode, "Oku", ct);
        if (input.Scope != Scope) throw new ErpAccessDeniedException();
        var access = await identities.CustomerScopeAsync(user, menu.SirketNo, ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation plus the lock hints below keep the rows used in the hash
        // unchanged until commit.
        using var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        if (!await LantekReady(c, tx, ct)) throw new CardRuleException("Önce Lantek İş Takip Sistemi ekranında şirket atamasını tamamlayın.", 409);
        await Lock(c, tx, "LantekSync", ct);
        // Any incoming RecID that matches a row with no company code blocks the whole sync.
        var pending = await Read(c, tx, "SELECT RecID FROM dbo.LantekIsListesi WITH(HOLDLOCK) WHERE ISNULL(SirketKodu,'')=''", ct);
        if (external.Any(e => pending.Any(p => Int(p, "RecID") == Int(e, "RecID")))) throw new CardRuleException("Aktarılacak mevcut Lantek işlerinin şirket atamasını önce tamamlayın.", 409);
        var current = await Read(c, tx, "SELECT * FROM dbo.LantekIsListesi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY Id", ct, ("@company", menu.SirketNo));
        var accessible = (await LantekJobs(c, tx, null, null, null, access, ct, null)).Select(r => Int(r, "Id")).ToHashSet();
        // The hash covers scope, ini version, source rows, current rows and customer access, so a
        // change to any of them between preview and confirm makes it differ.
        var version = Hash(new { Scope, ini.Version, external, current, access });
        // A source row counts as new when no current row has its RecID; for example 10 source rows
        // with 3 matches give 7 added and 3 updated.
        var added = external.Count(e => !current.Any(r => Int(r, "RecID") == Int(e, "RecID")));
        if (!input.Confirmed) { await tx.RollbackAsync(ct); return new { Version = version, AddedCount = added, UpdatedCount = external.Count - added, Message = added + " yeni iş, " + (external.Count - added) + " mevcut iş güncellenecek." }; }
        if (version != input.Version) throw new CardRuleException("Lantek veya ERP kayıtları değişti. Önizlemeyi yenileyin.", 409);
        // Ekle is demanded only if rows are added, and Duzenle only if rows are updated.
        if (added > 0) await Demand(LantekMode, "Ekle", ct);
        if (added < external.Count) await Demand(LantekMode, "Duzenle", ct);
        foreach (var source in external)
        {
            var target = current.FirstOrDefault(r => Int(r, "RecID") == Int(source, "RecID"));
            // Updating a row outside the user's access aborts the whole batch, because the
            // transaction is never committed.
            if (target is not null && !accessible.Contains(Int(target, "Id"))) throw new ErpAccessDeniedException();
            // Null source values are dropped so they don't overwrite stored data; the listed text
            // fields are then always set through Text.
            var values = source.Where(p => p.Value is not null).ToDictionary(p => p.Key, p => p.Value!);
            foreach (var field in new[] { "CusRef", "DIS_CreationM", "DIS_MatRef", "OrdRef", "PrdRefDst", "WrkRef", "DIS_JobRef", "ImageYol", "PrdName", "PrdRef", "DIS_Nest_MnORef", "DIS_Nest_NstRef" }) values[field] = Text(source, field);
            values["DIS_Nest_RECID"] = source["RecID"]!;
            var sourceDate = source.GetValueOrDefault("CDate") as DateTime?;
            var lastDate = source.GetValueOrDefault("LastDate") as DateTime?;
            // Keeps the later of LastDate and CDate; if either is null the lifted comparison is
            // false and CDate is used.
            values["Tarih"] = lastDate > sourceDate ? lastDate! : sourceDate!;
            // New rows get the company code, zero ids and costs, false status flags, an empty
            // IptalEden, and SacMiktari 1 unless the source supplied it.
            if (target is null)
            {
                values["SirketKodu"] = menu.SirketNo;
                foreach (var field in new[] { "MaliyetSarf", "BelgeDetayId", "CariId", "FasonVerilenId", "FaturaId", "SiparisDetayId", "MaliyetMakine", "MaliyetMalzeme", "MalzemeId" }) values[field] = 0;
                foreach (var field in new[] { "Tamamlandi", "Fason", "IptalEdildi" }) values[field] = false;
                values["IptalEden"] = "";
                if (!values.ContainsKey("SacMiktari")) values["SacMiktari"] = 1m;
            }
            // Passes 0 as the id for a new row and the matched Id for an existing one.
            await Write(c, tx, "LantekIsListesi", "Id", target is null ? 0 : Int(target, "Id"), values, ct);
        }
        await ErpBusinessLog.Write(c, tx, settings.CommandTimeoutSeconds, menu.SirketNo, user.Id, user.UserName, 40, 1, 0, "Lantek dış kayıt aktarımı", true, ct, details: added + " yeni, " + (external.Count - added) + " güncelleme.");
        // Rights and the ini version are checked again before commit; a mismatch throws and the
        // transaction ends without committing.
        if (added > 0) await Demand(LantekMode, "Ekle", ct);
        if (added < external.Count) await Demand(LantekMode, "Duzenle", ct);
        if ((await Ini(ct)).Version != ini.Version) throw new CardRuleException("Lantek bağlantı ayarları işlem sırasında değişti. Yeniden önizleyin.", 409);
        await tx.CommitAsync(ct);
        return new { Message = "Lantek kayıtları aktarıldı.", AddedCount = added, UpdatedCount = external.Count - added };
    }

    /// <summary>
    /// When hide is true, drops keys containing "Fiyat" or "Maliyet" or starting with
    /// "DIS_Nest_Cost", ignoring case; when false, the row is copied whole.
    /// </summary>
    private static Dictionary<string, object?> LantekView(Dictionary<string, object?> row, bool hide) => row.Where(p => !hide || (!p.Key.Contains("Fiyat", StringComparison.OrdinalIgnoreCase) && !p.Key.Contains("Maliyet", StringComparison.OrdinalIgnoreCase) && !p.Key.StartsWith("DIS_Nest_Cost", StringComparison.OrdinalIgnoreCase))).ToDictionary(p => p.Key, p => p.Value);

    /// <summary>
    /// Returns the voucher context and the company row enriched with three user settings and
    /// HidePrices. Single throws unless exactly one user row and one company row exist.
    /// </summary>
    private async Task<(MaterialVoucherContext Demand, Dictionary<string, object?> Flags)> LantekVoucherAccess(string permission, CancellationToken ct, string mode = "lantek-depot")
    {
        var user = await Demand(mode, permission, ct);
        var access = await identities.CustomersAsync(user, menu.SirketNo, ct, OrderImportRules.Program(mode));
        using var auth = menu.SistemBaglantisiOlustur();
        await auth.OpenAsync(ct);
        var flags = (await Read(auth, null, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", user.Id))).Single();
        var company = (await Read(auth, null, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket.Id))).Single();
        company["SirketKodu"] = menu.SirketNo; foreach (var key in new[] { "GizliBelgeKullanimi", "GizliBelgeOndeger", "AktifAmbarKodu" }) company[key] = flags.GetValueOrDefault(key);
        // Prices are hidden for non-admins whose flag is true, and such users may then use only
        // the Oku permission.
        company["HidePrices"] = !user.Admin && flags.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true; if (company["HidePrices"] is true && permission != "Oku") throw new ErpAccessDeniedException();
        return (new MaterialVoucherContext(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.UserName, user.Admin, access), company);
    }

    /// <summary>
    /// Returns the layout row only if the layout, every material it references, its lot's material,
    /// and every job pointing at it are within the caller's access; otherwise it throws access
    /// denied.
    /// </summary>
    private async Task<Dictionary<string, object?>> LantekLayout(SqlConnection c, SqlTransaction? t, int id, CustomerAccess access, CancellationToken ct)
    {
        // Lock hints are added only when a transaction is supplied; a missing row is reported as
        // access denied.
        var row = (await Read(c, t, $"SELECT * FROM dbo.LantekIsYerlesim {(t is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")}WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        foreach (var field in new[] { "MalzemeId", "KesimIscilikHizmetId", "HurdaMalzemeId" })
            if (Int(row, field) > 0)
            {
                var material = (await Read(c, t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", Int(row, field)), ("@company", menu.SirketNo))).SingleOrDefault();
                if (material is null || !Allowed(material, access, false)) throw new ErpAccessDeniedException();
            }
        if (Int(row, "LotId") > 0)
        {
            var lot = await LotStore.DocumentCard(c, t, Int(row, "LotId"), menu.SirketNo, settings.CommandTimeoutSeconds, ct) ?? throw new ErpAccessDeniedException();
            var material = (await Read(c, t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", Int(lot, "MalzemeID")), ("@company", menu.SirketNo))).SingleOrDefault();
            if (material is null || !Allowed(material, access, false)) throw new ErpAccessDeniedException();
        }
        var rows = await LantekJobs(c, t, null, null, null, access, ct, id);
        var authorized = rows.Where(r => Int(r, "YerlesimId") == id).ToArray();
        var same = await Read(c, t, "SELECT Id FROM dbo.LantekIsListesi " + (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE YerlesimId=@id", ct, ("@id", id));
        // Compares all LantekIsListesi rows that point at the layout with those the user can see;
        // any hidden one denies access.
        if (same.Count != authorized.Length) throw new ErpAccessDeniedException();
        return row;
    }
}
