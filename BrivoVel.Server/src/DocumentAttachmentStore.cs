/*
 * Keeps a parent record's attachment rows in one of two tables in line with the list the client
 * sends, using the caller's connection and optional transaction. Files with a positive Id must
 * match a row in previous and may only change their description. Other files are decoded and
 * inserted with fixed metadata. Previous rows missing from the list are reference-checked and then
 * deleted.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal static class DocumentAttachmentStore
{
    internal static async Task Save(SqlConnection c, SqlTransaction? t, int timeout, string table, int parent, int user, string session, DocumentAttachmentInput[]? files, IReadOnlyList<Dictionary<string, object?>> previous, CancellationToken ct)
    {
        // The table name is later spliced into the DELETE text, so only these two names are
        // accepted.
        if (table is not ("SiparisDokuman" or "TeklifDokuman"))
        {
            throw new ArgumentException("Belge/doküman tablosu geçersiz.");
        }

        // A null list means no change was requested, so nothing is updated, inserted or deleted.
        if (files is null)
        {
            return;
        }

        DocumentAttachmentRules.Validate(files);
        // One counter is passed by ref to Decode for every new file, so it keeps a running value
        // across the whole list.
        long restored = 0;

        foreach (DocumentAttachmentInput file in files)
        {
            if (file.Id > 0)
            {
                // An Id that is not among the previous rows is treated as access denied and never
                // as a new row.
                Dictionary<string, object?>? old = previous.SingleOrDefault(r => Convert.ToInt32(r["Id"]) == file.Id) ?? throw new ErpAccessDeniedException();
                if (file.Data is not null || Convert.ToString(old.GetValueOrDefault("DosyaAdi")) != file.Name)
                {
                    throw new ArgumentException("Kayıtlı dosyanın adı veya içeriği değiştirilemez; yeni dosya ekleyin.");
                }

                await SqlRecordWriter.Write(c, t, table, "Id", file.Id, new()
                {
                    ["Aciklama"] = file.Description
                }, timeout, ct);

                continue;
            }

            byte[] content = DocumentAttachmentRules.Decode(file, ref restored);
            // Id 0 is passed for a new row, and its extension is taken from the file name.
            await SqlRecordWriter.Write(c, t, table, "Id", 0, new()
            {
                ["BelgeId"] = parent,
                ["Belge"] = content,
                ["DosyaAdi"] = file.Name,
                ["Aciklama"] = file.Description,
                ["Uzanti"] = Path.GetExtension(file.Name),
                ["BelgeTuru"] = 0,
                ["BelgeTuruYazi"] = "",
                ["DosyaTuru"] = "application/octet-stream",
                ["KullaniciId"] = user,
                ["SessionCode"] = session,
                ["YuklemeKonumu"] = "Web App"
            }, timeout, ct);
        }

        // New files have no positive Id, so they never match a previous row; only rows the client
        // dropped reach this loop.
        foreach (Dictionary<string, object?> existing in previous.Where(r => !files.Any(f => Convert.ToInt32(r["Id"]) == f.Id)))
        {
            int id = Convert.ToInt32(existing["Id"]);
            // Checks the referencing column named after the table, such as SiparisDokumanId,
            // before the row is removed.
            await SqlRecordReferenceGuard.DemandNone(c, t, timeout, table, "Id", id, [table + "Id"], static (_, _, _) => false, ct);
            await using SqlCommand delete = new($"DELETE dbo.[{table}] WHERE Id=@id AND BelgeId=@parent", c, t) { CommandTimeout = timeout };
            _ = delete.Parameters.AddWithValue("@id", id);
            _ = delete.Parameters.AddWithValue("@parent", parent);
            int affected = await delete.ExecuteNonQueryAsync(ct);
            // Zero rows means the row is already gone or belongs to another parent, so the work is
            // rejected with 409.
            if (affected != 1)
            {
                throw new CardRuleException("Belge/doküman değişti. Kayıt geri alındı.", StatusCodes.Status409Conflict);
            }
        }
    }
}
