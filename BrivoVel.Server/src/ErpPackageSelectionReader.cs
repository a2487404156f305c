/*
 * Lists up to 101 packaging detail rows for one company, each joined to its material and,
 * optionally, its package header. The query runs inside a RepeatableRead transaction that is
 * shared with the scope lookup that builds the material-visibility predicate.
 */
using System.Text.Json;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class ErpPackageSelectionReader
{
    internal static async Task<List<Dictionary<string, object?>>> Read(
        SqlConnection c,
        string company,
        CustomerAccess access,
        string search,
        int timeout,
        CancellationToken ct
    )
    {
        // The transaction is opened here and passed to both the scope builder and the row read.
        // Disposing it in finally without a commit rolls back, for example when either step
        // throws.
        var transaction =
            (SqlTransaction)
                await c.BeginTransactionAsync(
                    System.Data.IsolationLevel.RepeatableRead,
                    ct
                );
        try
        {
            // Returns SQL text, which is concatenated into the query below. It filters the "m"
            // alias of Malzemeler.
            var predicate = await new SqlFinancialReportScope(
                c,
                transaction,
                access,
                timeout
            ).Where("Malzemeler", "m", ct);
            // An empty @search matches every row; otherwise a row matches when the text occurs in
            // material code or name, package code or package description. For rows with no
            // package, the p columns are null, so only the material columns can match. Rows are
            // ordered newest detail Id first.
            var rows = await SqlRowReader.Read(
                c,
                transaction,
                "SELECT TOP(101) d.*,m.Kodu code,m.Adi name,p.PaketKodu packageCode,p.Tarih packageDate,p.Aciklama packageDescription FROM dbo.PaketlemeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu LEFT JOIN dbo.PaketlemeListesi p ON p.Id=d.PaketId AND p.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND ("
                    + predicate
                    + ") AND (@search=N'' OR CHARINDEX(@search,m.Kodu)>0 OR CHARINDEX(@search,m.Adi)>0 OR CHARINDEX(@search,p.PaketKodu)>0 OR CHARINDEX(@search,p.Aciklama)>0) ORDER BY d.Id DESC",
                timeout,
                ct,
                ("@company", company),
                ("@search", search),
                ("@codes", JsonSerializer.Serialize(access.Codes)),
                ("@departments", JsonSerializer.Serialize(access.Departments)),
                ("@types", JsonSerializer.Serialize(access.HiddenTypes))
            );
            await transaction.CommitAsync(ct);
            return rows;
        }
        finally
        {
            await transaction.DisposeAsync();
        }
    }
}
