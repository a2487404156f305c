/*
 * Keeps property type cards in the company database: listing them, reading one card, saving,
 * deleting, and handling the card's photos and documents. Every change runs in its own transaction
 * and first compares the caller's version string with one rebuilt from the locked row and its file
 * metadata, so a stale client gets a 409 instead of overwriting newer data. Saves, deletions and
 * file changes are logged through Audit inside the same transaction before it commits.
 */
using System.Data;
using BrivoVel.Application;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class PropertyTypeStore(FormMenu menu, ErpDatabaseSettings settings)
{
    private Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) => SqlRowReader.Read(c, t, sql, settings.CommandTimeoutSeconds, ct, args);
    private ErpCardAttachments Files(SqlConnection c, SqlTransaction? t) => new(c, t, settings.CommandTimeoutSeconds, ErpCardAttachmentSchema.PropertyType);
    /// <summary>
    /// Returns the single row for the id, or throws ErpAccessDeniedException when none exists, so
    /// callers also use it as an existence check. Inside a transaction it adds UPDLOCK,HOLDLOCK,
    /// holding the row until commit so the version check and the later write see the same data.
    /// </summary>
    private async Task<Dictionary<string, object?>> Row(SqlConnection c, SqlTransaction? t, int id, CancellationToken ct) => (await Rows(c, t, "SELECT * FROM dbo.TasinmazTipi " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK)") + " WHERE Id=@id", ct, ("@id", id))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
    /// <summary>
    /// The version covers the row and the photo and document metadata, so adding or removing a file
    /// also makes a client's version stale.
    /// </summary>
    private async Task<string> Version(SqlConnection c, SqlTransaction? t, Dictionary<string, object?> row, int id, CancellationToken ct) { var (photos, documents) = await Files(c, t).Metadata(id, ct); return SectoralDefinitionStore.Version(new { row, photos, documents }); }

    internal async Task<object> List(CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // ToplamDaire is the number of dbo.Malzemeler rows whose TasinmazTipi points at this type;
        // a type with no such rows shows 0.
        return await Rows(c, null, "SELECT p.Id id,p.Kodu,p.Adi,p.TipiYazi,p.MeskenTipiYazi,p.OdaSayisiYazi,p.ToplamKatSayisi,p.BulunduguKat,p.BrutM2,p.NetM2,p.Ozellikleri,p.CepheGenisligi,p.BodrumVar,p.BordrumM2,p.KdvOrani,(SELECT COUNT(*) FROM dbo.Malzemeler m WHERE m.TasinmazTipi=p.Id) ToplamDaire FROM dbo.TasinmazTipi p ORDER BY p.Id", ct);
    }

    internal async Task<object> Card(int id, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Reading the row, its version and its file metadata in one RepeatableRead transaction
        // keeps the returned version consistent with the returned data.
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        var row = await Row(c, t, id, ct);
        var version = await Version(c, t, row, id, ct);
        var files = await Files(c, t).Metadata(id, ct);
        await t.CommitAsync(ct);
        // Plani is removed only after the version is computed, so the version still includes it.
        row.Remove("Plani");
        if (row["DetayliHtmlNot"] is byte[] raw) row["DetayliHtmlNot"] = ProjectCards.Html(raw);
        return new { row, version, photos=files.images, documents=files.documents };
    }

    internal async Task<(int Id, string Version)> Save(PropertyTypeWrite input, CancellationToken ct)
    {
        // Id 0 means a new card and a positive Id an existing one; a negative Id or missing Values
        // is rejected before any connection is opened.
        if (input.Id < 0 || input.Values == null) throw new CardRuleException("Taşınmaz kayıt bilgisi geçersiz.");
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var previous = input.Id > 0 ? await Row(c, t, input.Id, ct) : null;
        if (previous != null && await Version(c, t, previous, input.Id, ct) != input.Version) throw new CardRuleException("Taşınmaz veya dosyaları değişmiş. Yeniden açın.", 409);
        var values = PropertyTypeCards.Parse(input.Values, previous, input.Id > 0 || !input.ForAttachment);
        var code = values.GetValueOrDefault("Kodu") ?? previous?.GetValueOrDefault("Kodu");
        // The uniqueness query runs only for a new card or a changed code, and it excludes the
        // card's own Id.
        if (previous == null || !Equals(previous["Kodu"], code))
        {
            var codeOwner = await Rows(c, t, "SELECT TOP(1) Id FROM dbo.TasinmazTipi WITH(UPDLOCK,HOLDLOCK) WHERE Kodu=@code AND Id<>@id", ct, ("@code", code), ("@id", input.Id));
            if (codeOwner.Count > 0) throw new CardRuleException("Taşınmaz Kodu Zaten Başka Bir Kartta Kullanılmış. Kodunu değiştirin.", 409);
        }
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(c, t, "TasinmazTipi", settings.CommandTimeoutSeconds, ct), values, previous == null);
        // With nothing to write, the existing Id is kept and the row is simply re-read and logged.
        var id = values.Count == 0 ? input.Id : await SqlRecordWriter.Write(c, t, "TasinmazTipi", "Id", input.Id, values, settings.CommandTimeoutSeconds, ct);
        // Re-reading after the write gives the audit and the returned version the stored values,
        // not the submitted ones.
        var saved = await Row(c, t, id, ct);
        await Audit(c, t, id, saved, previous == null ? "Ekle" : "Düzenle", ct);
        var version = await Version(c, t, saved, id, ct);
        await t.CommitAsync(ct);
        return (id, version);
    }

    internal async Task<object> Delete(PropertyTypeCommand input, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = await Row(c, t, input.Id, ct);
        if (await Version(c, t, row, input.Id, ct) != input.Version) throw new CardRuleException("Taşınmaz değişmiş. Yeniden açın.", 409);
        // Deletion is refused while any material still references this type; the lock keeps a new
        // reference from appearing before the delete commits.
        if ((await Rows(c, t, "SELECT TOP(1) MalzemeId FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE TasinmazTipi=@id", ct, ("@id", input.Id))).Count > 0) throw new CardRuleException("Malzemede tanımlı Taşınmaz Tipi silinemez.", 409);
        // The audit is written before the DELETE so the log still has the card's code, name and
        // features.
        await Audit(c, t, input.Id, row, "Sil", ct);
        await Rows(c, t, "DELETE dbo.TasinmazTipi WHERE Id=@id", ct, ("@id", input.Id));
        await t.CommitAsync(ct);
        return new { ok = true };
    }

    internal async Task<object> FileMetadata(int id, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Row(c, null, id, ct);
        var files = await Files(c, null).Metadata(id, ct);
        // The group list is read from every row in dbo.TasinmazResimleri, not only this card's
        // photos, so a client can offer any group already in use.
        var groups = (await Rows(c, null, "SELECT DISTINCT GrupAdi FROM dbo.TasinmazResimleri ORDER BY GrupAdi", ct)).Select(r => Convert.ToString(r["GrupAdi"]) ?? string.Empty);
        return new { photos=files.images, documents=files.documents, photoGroups=groups };
    }

    internal async Task<(byte[] Bytes, string Name)> File(int id, int file, bool image, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await Row(c, null, id, ct);
        return await Files(c, null).Read(id, file, image, ct);
    }

    internal async Task<object> FileChange(int id, ProjectFileCommand input, CancellationToken ct)
    {
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var row = await Row(c, t, id, ct);
        if (await Version(c, t, row, id, ct) != input.Version) throw new CardRuleException("Taşınmaz veya dosyaları değişmiş. Yeniden açın.", 409);
        // For actions ending in -delete, the file is described before it is removed so the audit
        // can name it; an image- prefix selects photos, otherwise documents.
        var details = input.Action.EndsWith("-delete", StringComparison.Ordinal) ? await Files(c, t).Describe(id, input.FileId, input.Action.StartsWith("image-", StringComparison.Ordinal), ct) : null;
        // For document-add the MIME type is derived from the file name, and the client's Mime is
        // ignored.
        var file = await Files(c, t).Change(id, input.FileId, input.Action, input.Description, input.Group, input.Name, input.Action == "document-add" ? PropertyTypeCards.DocumentMime(input.Name) : input.Mime, input.Bytes, menu.SirketNo, menu.AktifKullanici.Id, ct);
        await Audit(c, t, id, row, input.Action, ct, details);
        // The new version combines the unchanged row with the updated file metadata, so the client
        // can continue without reopening the card.
        var version = await Version(c, t, row, id, ct);
        await t.CommitAsync(ct);
        return new { fileId = file, version };
    }
    /// <summary>
    /// Only Ekle is marked as an addition, and only Sil or actions ending in -delete are marked as
    /// deletions.
    /// </summary>
    private Task Audit(SqlConnection c, SqlTransaction t, int id, IReadOnlyDictionary<string, object?> row, string action, CancellationToken ct, string? fileDetails = null) => ErpBusinessLog.Write(c, t, settings.CommandTimeoutSeconds, menu.SirketNo, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, ErpBusinessModules.Resource, 5, id, "Taşınmaz Tipi · " + action, action == "Ekle", ct, action == "Sil" || action.EndsWith("-delete", StringComparison.Ordinal), null, ErpBusinessLog.Card(row.GetValueOrDefault("Kodu"), row.GetValueOrDefault("Adi"), row.GetValueOrDefault("Ozellikleri")) + (fileDetails == null ? "" : " · " + fileDetails));
}
