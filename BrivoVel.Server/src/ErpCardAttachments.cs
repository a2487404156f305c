/*
 * Reads and changes the image and document attachments of one owner row, using table and column
 * names taken from a schema record so that several card kinds share the same code. Every query
 * filters by the owner column, and an id belonging to another owner is reported as access denied.
 * Reads work with or without a transaction, but Change refuses to run without one. The helpers
 * clean uploaded file names and guess an image MIME type from its leading bytes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// These names are placed into SQL text inside brackets rather than passed as parameters.
/// NewMainValue is written to AnaResim when an image is added, and ImageName is the download name
/// given to every image.
/// </summary>
internal sealed record ErpCardAttachmentSchema(
    string Images, string Documents, string Owner,
    bool ClearFirstMainOnly = false, bool? NewMainValue = false, string ImageName = "resim")
{
    internal static readonly ErpCardAttachmentSchema Project = new(
        "ProjeResimleri", "ProjeDokuman", "ProjeId", false, false, "proje-resim");
    /// <summary>
    /// Property types clear only the lowest-id main image when a new main is chosen, and they store
    /// null in AnaResim for newly added images.
    /// </summary>
    internal static readonly ErpCardAttachmentSchema PropertyType = new(
        "TasinmazResimleri", "TasinmazDokuman", "TasinmazId", true, null);
}

internal sealed class ErpCardAttachments(
    SqlConnection connection, SqlTransaction? transaction, int timeout, ErpCardAttachmentSchema schema)
{
    private Task<List<Dictionary<string, object?>>> Rows(
        string sql, CancellationToken ct, params (string, object?)[] args)
        => SqlRowReader.Read(connection, transaction, sql, timeout, ct, args);
    /// <summary>
    /// Inside a transaction, reads hold update and range locks until commit, so checked rows cannot
    /// change before Change writes. Without a transaction, no hint is added.
    /// </summary>
    private string Lock => transaction is null ? "" : "WITH(UPDLOCK,HOLDLOCK)";

    /// <summary>
    /// The first await finishes before the second query starts, so the two reads run one after
    /// another. Images are ordered by group and then by id.
    /// </summary>
    internal async Task<(List<Dictionary<string, object?>> images, List<Dictionary<string, object?>> documents)>
        Metadata(int owner, CancellationToken ct) => (
        await Rows($"SELECT ID id,GrupAdi,AnaResim FROM dbo.[{schema.Images}] {Lock} WHERE [{schema.Owner}]=@id ORDER BY GrupAdi,ID", ct, ("@id", owner)),
        await Rows($"SELECT Id id,Aciklama,DosyaAdi,DosyaTuru FROM dbo.[{schema.Documents}] {Lock} WHERE [{schema.Owner}]=@id ORDER BY Id", ct, ("@id", owner)));

    internal async Task<(byte[] bytes, string name)> Read(int owner, int id, bool image, CancellationToken ct)
    {
        List<Dictionary<string, object?>> rows = await Rows(image
            ? $"SELECT img1 bytes FROM dbo.[{schema.Images}] WHERE [{schema.Owner}]=@id AND ID=@file"
            : $"SELECT Belge bytes,DosyaAdi name FROM dbo.[{schema.Documents}] WHERE [{schema.Owner}]=@id AND Id=@file",
            ct, ("@id", owner), ("@file", id));
        // Filtering by owner as well as by id means a file of another owner yields no row, which
        // is treated as access denied.
        Dictionary<string, object?> row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        // A null blob becomes an empty array. Images get the fixed name from the schema, and
        // documents get their stored name with any path removed.
        return ((byte[])(row["bytes"] ?? Array.Empty<byte>()), image ? schema.ImageName : SafeName(Convert.ToString(row["name"])!));
    }
    internal async Task<string> Describe(int owner, int id, bool image, CancellationToken ct)
    {
        var metadata = await Metadata(owner, ct);
        Dictionary<string, object?> row = (image ? metadata.images : metadata.documents).SingleOrDefault(r => Convert.ToInt32(r["id"]) == id) ?? throw new ErpAccessDeniedException();
        return ErpBusinessLog.Fields(
            ("Dosya ID", id), (image ? "Grup" : "Dosya", row.GetValueOrDefault(image ? "GrupAdi" : "DosyaAdi")),
            ("Açıklama", image ? null : row.GetValueOrDefault("Aciklama")));
    }

    internal async Task<int> Change(int owner, int fileId, string action, string? description, string? group, string name, string? mime, byte[]? bytes, string company, int user, CancellationToken ct)
    {
        if (transaction is null)
            throw new InvalidOperationException("Attachment changes require the owner's transaction.");
        // Any other action, including one with different casing, is rejected with status 400
        // before the database is touched.
        if (action is not("image-add" or "image-delete" or "image-main" or "document-add" or "document-delete"))
            throw new CardRuleException("Dosya komutu geçersiz.", 400);
        bool image = action.StartsWith("image-", StringComparison.Ordinal);
        string table = image ? schema.Images : schema.Documents, key = image ? "ID" : "Id";
        // A positive fileId must name exactly one row of this owner. Because a transaction is
        // guaranteed here, the locked read keeps that row in place for the rest of the
        // transaction.
        if (fileId > 0 && (await Rows($"SELECT [{key}] FROM dbo.[{table}] {Lock} WHERE [{schema.Owner}]=@id AND [{key}]=@file", ct, ("@id", owner), ("@file", fileId))).Count != 1)
            throw new ErpAccessDeniedException();
        if (action.EndsWith("-add", StringComparison.Ordinal))
        {
            if (bytes is null || bytes.Length == 0) throw new CardRuleException("Dosya seçin.", 400);
            Dictionary<string, object?> values = image
                ? new() { [schema.Owner]=owner, ["SirketKodu"]=company, ["img1"]=bytes,["GrupAdi"]=group??"", ["AnaResim"]=schema.NewMainValue }
                : new() { [schema.Owner]=owner, ["Belge"]=bytes, ["DosyaAdi"]=SafeName(name), ["DosyaTuru"]=mime, ["Uzanti"]=Path.GetExtension(SafeName(name)), ["Aciklama"]=description??"", ["KullaniciId"]=user, ["BelgeTuru"]=0, ["BelgeTuruYazi"]="" };
            // Column values are checked against the table's schema before the write, and the key
            // the write returns becomes the result. An add uses fileId only in the check above.
            SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, transaction, table, timeout, ct), values, true);
            return await SqlRecordWriter.Write(connection, transaction, table, key, 0, values, timeout, ct);
        }
        if (fileId <= 0) throw new CardRuleException((image?"Resim":"Dosya")+" seçin.", 400);
        // With ClearFirstMainOnly, only the lowest-id main image is cleared. For example, with
        // mains 4 and 7 and chosen image 9, image 7 stays main alongside 9. Otherwise every image
        // of the owner is set to 0 except the chosen one.
        string sql = action =="image-main"
            ? (schema.ClearFirstMainOnly ? $"UPDATE dbo.[{schema.Images}] SET AnaResim=0 WHERE ID=(SELECT TOP(1) ID FROM dbo.[{schema.Images}] {Lock} WHERE [{schema.Owner}]=@id AND AnaResim=1 ORDER BY ID); UPDATE dbo.[{schema.Images}] SET AnaResim=1 WHERE [{schema.Owner}]=@id AND ID=@file" : $"UPDATE dbo.[{schema.Images}] SET AnaResim=CASE WHEN ID=@file THEN 1 ELSE 0 END WHERE [{schema.Owner}]=@id")
            : $"DELETE dbo.[{table}] WHERE [{key}]=@file AND [{schema.Owner}]=@id";
        await using var command = new SqlCommand(sql, connection, transaction) { CommandTimeout = timeout };
        command.Parameters.AddWithValue("@id", owner);
        command.Parameters.AddWithValue("@file", fileId);
        await command.ExecuteNonQueryAsync(ct);
        return fileId;
    }
    /// <summary>
    /// Backslashes become slashes so that Path.GetFileName drops Windows directories on any OS. For
    /// example, "C:\docs\a.pdf" gives "a.pdf", and null gives an empty name.
    /// </summary>
    internal static string SafeName(string? name) => Path.GetFileName((name??"").Replace('\\', '/'));
    /// <summary>
    /// Checks known leading signature bytes in order. Each check is guarded by a length test, so
    /// short input never indexes past the end, and anything unmatched is application/octet-stream.
    /// </summary>
    internal static string ImageMime(byte[] bytes)
        => bytes.Length>=8 && bytes[0]==0x89&&bytes[1]==0x50&&bytes[2]==0x4e&&bytes[3]==0x47?"image/png":
        bytes.Length>=3&&bytes[0]==0xff&&bytes[1]==0xd8&&bytes[2]==0xff?"image/jpeg":
        bytes.Length>=6&&Encoding.ASCII.GetString(bytes,0,3)=="GIF"?"image/gif":
        bytes.Length>=2&&bytes[0]==0x42&&bytes[1]==0x4d?"image/bmp":
        bytes.Length>=12&&Encoding.ASCII.GetString(bytes,0,4)=="RIFF"&&Encoding.ASCII.GetString(bytes,8,4)=="WEBP"?"image/webp":"application/octet-stream";
}
