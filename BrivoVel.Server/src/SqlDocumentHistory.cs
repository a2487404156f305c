/*
 * Reads the change log in dbo.Log for one record, matched on company, module, program and record
 * id, and optionally only entries whose Header starts with a given prefix. Read returns one page
 * of up to 50 entries with a total count, plus the created and modified fields taken from the
 * caller's header dictionary. Detail returns a single entry and, on request, its archived HTML
 * snapshot.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

static class SqlDocumentHistory
{
    internal static async Task<object> Read(SqlConnection c, string company, int module, int program, int id, int page, string? search, Dictionary<string, object?> header, int timeout, CancellationToken ct, SqlTransaction? transaction = null, string? descriptionPrefix = null)
    {
        // Page must lie in 1..100000 and search must be at most 100 characters, otherwise
        // ArgumentException.
        if (page is < 1 or > 100000 || search?.Length > 100) throw new ArgumentException("Kayıt bilgisi sorgusu geçersiz.");
        using var q = new SqlCommand { Connection = c, Transaction = transaction, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company); q.Parameters.AddWithValue("@module", module); q.Parameters.AddWithValue("@program", program);
        // The offset skips 50 rows per page to match the fixed FETCH NEXT 50; e.g. page 3 gives
        // offset 100.
        q.Parameters.AddWithValue("@id", id); q.Parameters.AddWithValue("@search", search ?? ""); q.Parameters.AddWithValue("@offset", (page - 1) * 50);
        // An empty search keeps every row; otherwise the term must occur in Header, Details and
        // user name joined with spaces, with NULLs read as empty.
        var where = " FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=@module AND ProgramNo=@program AND KayitId=@id "
            + "AND (@search=N'' OR CHARINDEX(@search,COALESCE(CONVERT(nvarchar(max),Header),N'')+N' '+COALESCE(CONVERT(nvarchar(max),Details),N'')+N' '+COALESCE(CONVERT(nvarchar(max),KullaniciAdiSoyadi),N''))>0)";
        if (descriptionPrefix is not null) { q.Parameters.AddWithValue("@descriptionPrefix", descriptionPrefix); where += " AND LEFT(CONVERT(nvarchar(max),Header),LEN(@descriptionPrefix))=@descriptionPrefix"; }
        // The same command and parameters run twice, so the count and the page share one filter;
        // the count ignores paging.
        q.CommandText = "SELECT COUNT(*)" + where; var total = Convert.ToInt32(await q.ExecuteScalarAsync(ct));
        q.CommandText = "SELECT Id id,Tarih date,Header description,Details details,KullaniciAdiSoyadi [user]" + where + " ORDER BY Tarih DESC,Id DESC OFFSET @offset ROWS FETCH NEXT 50 ROWS ONLY";
        // The header fields are null when their keys are absent, and archiveAccess is always false
        // here.
        using var r = await q.ExecuteReaderAsync(ct); return new { created = header.GetValueOrDefault("EkleyenKullaniciAdiSoyadi"), createdAt = header.GetValueOrDefault("EklemeZamani"), modified = header.GetValueOrDefault("DuzeltenKullaniciAdiSoyadi"), modifiedAt = header.GetValueOrDefault("DuzeltmeZamani"), records = await SqlInvoiceReader.Rows(r, ct), total, archiveAccess = false };
    }

    internal static async Task<InvoiceRecordDetail> Detail(SqlConnection c, string company, int module, int program, int id, int logId, bool archive, string htmlUrl, int timeout, CancellationToken ct, SqlTransaction? transaction = null, string? descriptionPrefix = null)
    {
        if (logId <= 0) throw new ArgumentException("İşlem kaydı geçersiz.");
        var schema = await SqlRecordSchema.Read(c, transaction, "Log", timeout, ct);
        // When the Log schema has no OncekiHaliHtml column, a NULL varbinary under that name is
        // selected instead, so the row lookup below works either way.
        var columns = schema.Any(s => Convert.ToString(s["name"]) == "OncekiHaliHtml") ? "OncekiHaliHtml" : "CAST(NULL AS varbinary(max)) OncekiHaliHtml";
        var rows = await SqlRowReader.Read(c, transaction, "SELECT Header,Details," + columns + " FROM dbo.Log WHERE SirketKodu=@company AND ModuleNo=@module AND ProgramNo=@program AND KayitId=@id AND Id=@log AND (@descriptionPrefix IS NULL OR LEFT(CONVERT(nvarchar(max),Header),LEN(@descriptionPrefix))=@descriptionPrefix)", timeout, ct, ("@company", company), ("@module", module), ("@program", program), ("@id", id), ("@log", logId), ("@descriptionPrefix", descriptionPrefix));
        // No matching row is reported as access denied, not as not found. This includes a log id
        // that belongs to another record or fails the prefix.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        byte[]? archiveBytes = row.GetValueOrDefault("OncekiHaliHtml") as byte[];
        // The archive may come as bytes or as text. Bytes are capped at 16777216; text is capped
        // at 8388608 characters, which is 16 MB at two bytes per character.
        if (archiveBytes is { Length: > 16777216 }) throw new ArgumentException("Arşiv 16 MB sınırını aşıyor.");
        string? archiveText = row.GetValueOrDefault("OncekiHaliHtml") as string;
        if (archiveText?.Length > 8388608) throw new ArgumentException("Arşiv 16 MB sınırını aşıyor.");
        // HTML is built only when archive is requested. Non-empty bytes are decoded, otherwise the
        // text value (possibly null) is used. The URL is returned only when there is HTML.
        var html = archive ? archiveBytes is { Length: > 0 } ? RecordAuditHtml.Decode(archiveBytes) : archiveText : null;
        return new InvoiceRecordDetail(Convert.ToString(row.GetValueOrDefault("Header")) ?? "", Convert.ToString(row.GetValueOrDefault("Details")) ?? "", html, html is null ? null : htmlUrl);
    }
}
