/*
 * Reads one page of the material selection grid with server-side search, column filters, sorting
 * and an exact match count. The mode, access scope and grid filters narrow an inner query, and the
 * outer query searches, sorts and pages it with OFFSET/FETCH.
 */
namespace BrivoVel.Server;

using Microsoft.Data.SqlClient;

/// <summary>Tam malzeme seçim penceresi için sunucu taraflı, filtreli ve kesin sayaçlı okuma.</summary>
internal static class MaterialSelectionReader
{
    internal static async Task<object> Read(SqlConnection connection, string company, CustomerAccess access, int timeout, MaterialSelectionMode mode,
        string search, int skip, CancellationToken ct, string? sort = null, bool descending = false, string? filters = null, int pageSize = 100)
    {
        if (skip < 0) throw new ArgumentException("Geçersiz sayfa.");
        var columns = new Dictionary<string, string> { ["code"] = "text", ["name"] = "text", ["unit"] = "text", ["category"] = "text", ["subcategory"] = "text", ["brand"] = "text" };
        // Only keys of columns are accepted as sort, and the same map is passed to
        // GridSqlFilters.Build.
        if (sort is not null && !columns.ContainsKey(sort)) throw new ArgumentException("Geçersiz seçim sıralaması.");
        // Active stock means Turu below 4, and active service means Turu 4.
        string? kindScope = mode switch
        {
            MaterialSelectionMode.All => "",
            MaterialSelectionMode.ActiveStock => " AND m.Aktif=1 AND m.Turu<4",
            MaterialSelectionMode.ActiveService => " AND m.Aktif=1 AND m.Turu=4",
            _ => throw new ArgumentException("Malzeme seçim türü geçersiz.")
        };
        // For example, a pageSize of 500 becomes 100 and 0 becomes 1.
        pageSize = Math.Clamp(pageSize, 1, 100);
        search ??= string.Empty;
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var q = new SqlCommand("", connection) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@company", company);
        var filterSql = GridSqlFilters.Build(filters, q, columns);
        // COUNT(*) OVER() is evaluated after search and filters but before paging, so total counts
        // every match. Ties in the sort column are broken by id, which keeps page boundaries
        // stable.
        q.CommandText = "SELECT *,COUNT(*) OVER() total FROM (SELECT m.MalzemeId id,m.Kodu code,m.Adi name," + MaterialLookupPresentation.Columns("m") +
            " FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND " + SqlAccessScope.Material(q, access, "m") + kindScope +
            ") lookup WHERE (@search=N'' OR CHARINDEX(@search,code)>0 OR CHARINDEX(@search,name)>0) AND " + filterSql + " ORDER BY [" + (sort ?? "code") + "] " + (descending ? "DESC" : "ASC") + ",id OFFSET @skip ROWS FETCH NEXT @take ROWS ONLY";
        q.Parameters.AddWithValue("@search", search);
        q.Parameters.AddWithValue("@skip", skip);
        q.Parameters.AddWithValue("@take", pageSize);
        var rows = await SqlRowReader.Read(q, ct);
        // A null unit is returned as an empty string.
        foreach (var row in rows) row["unit"] ??= string.Empty;
        // A page with no rows reports a count of 0, even when skip is past the last match.
        return new { items = rows, count = rows.Count == 0 ? 0 : Convert.ToInt32(rows[0]["total"]), pageSize, skip };
    }
}
