/*
 * Runs one file command for a material card. It first checks the request's shape and which actions
 * each kind allows, decodes any content, and checks demo mode, edit rights and the scope token.
 * Then, in one serializable transaction, it compares the card fingerprint and file-list version
 * with the client's values. It applies delete, set-main or save, writes an audit Log row, and
 * commits. It returns the file id and the new card fingerprint. Variant only forwards to
 * MaterialVariantSave.
 */
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class MaterialService
{
    public async Task<object> File(MaterialFileSave input, string kind, int id, Func<SqlConnection, SqlTransaction, Task>? validate, CancellationToken ct)
    {
        FileKind(kind);
        // Null tokens fail here too, since a null Length compares unequal to 64. Slot 2 is
        // accepted only for the main kind.
        if (id <= 0 || input.Id < 0 || input.Version?.Length != 64 || input.Scope?.Length != 64 || input.RelatedVersion?.Length != 64 || input.Slot is < 1 or > 2 || (kind != "main" && input.Slot != 1) || input.Action is not ("upload" or "update" or "delete" or "clear" or "set-main"))
            throw new CardRuleException("Dosya kayıt isteği geçersiz.");
        if (input.Description?.Length > 4000 || input.Group?.Length > 4000)
            throw new CardRuleException("Dosya açıklaması çok uzun.");
        // && binds tighter than ||, so content is allowed only with upload or update, and update
        // is refused for main, property-image and catalog.
        if (input.Base64 != null && input.Action is not ("upload" or "update") || input.Action == "update" && kind is "main" or "property-image" or "catalog")
            throw new CardRuleException("Dosya içeriği bu komutla değiştirilemez.");
        if (input.Action == "set-main" && kind != "gallery" || input.Action == "clear" && kind is not ("main" or "property-image" or "catalog") || input.Action == "delete" && kind is not ("documents" or "gallery"))
            throw new CardRuleException("Dosya komutu bu bölüm için desteklenmiyor.");
        // Property images always need an existing record, and every action except upload needs one
        // for every kind.
        if (kind == "property-image" && input.Id == 0 || input.Action is "update" or "delete" or "clear" or "set-main" && input.Id == 0)
            throw new CardRuleException("İşlem yapılacak kayıt seçin.");
        byte[]? content = null;
        // Upload always passes through Decode, even without Base64; update decodes only when new
        // content was sent.
        if (input.Action == "upload" || input.Base64 != null) content = MaterialFileRules.Decode(kind, input.Base64, input.Name);
        if (Demo) throw new CardRuleException("Örnek ortamda dosya yazımı kapalıdır.", 409);
        var access = await Access(ct);
        if (!await CanEdit(ct)) throw new ErpAccessDeniedException();
        if (input.Scope != ScopeToken()) throw new CardRuleException("Şirket veya kullanıcı değişti. Dosya listesini yeniden açın.", 409);
        catalog.RelatedSourceRules.Verify();
        using var connection = erp.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // Serializable isolation holds what the version checks read until commit, so another
        // writer cannot slip in between the check and the write.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var before = await Row(connection, tx, id, access, true, ct);
        var stores = new SqlMaterialFileStore(settings, erp.SirketNo);
        var rows = await stores.Read(connection, tx, id, kind, ct);
        // Optimistic concurrency: the card fingerprint and the file-list version must match what
        // the client last loaded, or the call fails with 409.
        if (input.Version != MaterialCardRules.Fingerprint(Strings(before)) || input.RelatedVersion != await FileVersion(stores, connection, tx, id, kind, rows, ct)) throw new CardRuleException("Kart veya dosyalar değişti. Listeyi yeniden açın.", 409);
        if (validate != null) await validate.Invoke(connection, tx);
        // A nonzero Id must be one of this card's rows of this kind, so a command cannot touch
        // another card's file.
        if (input.Id > 0 && !rows.Any(r => Convert.ToInt32(r["Id"]) == input.Id)) throw new ErpAccessDeniedException();
        // Delete and set-main report the incoming Id, while Save replaces it with the id it
        // returns.
        var fileId = input.Id;
        if (input.Action == "delete") await stores.Delete(connection, tx, id, kind, input.Id, ct);
        else if (input.Action == "set-main") await stores.SetMain(connection, tx, id, input.Id, erp.AktifKullanici.Id, ct);
        else fileId = await stores.Save(connection, tx, id, kind, input, content, erp.AktifKullanici.Id, ct);
        var user = erp.AktifKullanici;
        if (kind == "catalog") await SqlRecordWriter.Write(connection, tx, "Malzemeler", "MalzemeId", id, new Dictionary<string, object?> { ["DuzeltenKullaniciId"] = user.Id, ["DuzeltenKullaniciAdiSoyadi"] = user.DisplayName + " · Web App", ["DuzeltmeZamani"] = DateTime.Now }, settings.CommandTimeoutSeconds, ct);
        // For example, an upload with Id 5 logs Degistirme rather than Ekleme. Catalog actions
        // always log as a change.
        await SqlRecordWriter.Write(connection, tx, "Log", "ID", 0, new Dictionary<string, object?> { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · Malzeme dosya işlemi", ["Details"] = "Web App · Malzeme kimliği: " + id + " · Tür: " + kind + " · İşlem: " + input.Action + " · Kayıt: " + fileId, ["KullaniciId"] = user.Id, ["KullaniciAdiSoyadi"] = user.DisplayName + " · Web App", ["SirketKodu"] = erp.SirketNo, ["KayitId"] = id, ["ModuleNo"] = 1, ["ProgramNo"] = 0, ["Ekleme"] = kind != "catalog" && input.Action == "upload" && input.Id == 0, ["Degistirme"] = kind == "catalog" || input.Action is "update" or "set-main" or "clear" || input.Action == "upload" && input.Id > 0, ["Silme"] = input.Action == "delete" }, settings.CommandTimeoutSeconds, ct);
        var after = await Row(connection, tx, id, access, true, ct);
        // The fingerprint is recomputed inside the transaction, so the client can send it as
        // Version on its next call.
        var version = MaterialCardRules.Fingerprint(Strings(after));
        catalog.RelatedSourceRules.Verify();
        await tx.CommitAsync(ct);
        return new { saved = true, fileId, version };
    }

    public Task<object> Variant(MaterialVariantSave input, int id, CancellationToken ct) => MaterialVariantSave(id, input, ct);
}
