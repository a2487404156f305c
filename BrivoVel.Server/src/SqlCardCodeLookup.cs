/*
 * Looks up code and name pairs for the caller, either from the company's chart of accounts,
 * limited to leaf accounts, or from authority codes limited by the caller's access. An empty
 * search matches every row, while any other search is a substring match on code or name. At most
 * 101 rows come back, each as a dictionary with "code" and "name" keys and nulls turned into empty
 * strings.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal static class SqlCardCodeLookup
{
    /// <summary>
    /// An account is a leaf when no longer account of the same company starts with its code
    /// followed by one of the listed separators. For example, 100.01 makes 100 a non-leaf, but 1001
    /// does not, because its next character is a digit.
    /// </summary>
    internal static string AccountingLeaf(string alias) =>
        $"NOT EXISTS(SELECT 1 FROM dbo.MuhasebeHesapPlani child WHERE child.SirketKodu={alias}.SirketKodu " +
        $"AND LEFT(child.Kod,LEN({alias}.Kod))={alias}.Kod AND LEN(child.Kod)>LEN({alias}.Kod) " +
        $"AND SUBSTRING(child.Kod,LEN({alias}.Kod)+1,1) IN ('.',',','-',' ','(',')','*','_'))";

    internal static async Task<List<Dictionary<string, object?>>> Read(
        SqlConnection connection, string company, CustomerAccess access, bool accounting,
        string search, int timeout, CancellationToken ct)
    {
        // The search length is checked before any command is built or run.
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        using var q = new SqlCommand { Connection = connection, CommandTimeout = timeout };
        q.Parameters.AddWithValue("@search", search);
        if (accounting)
        {
            q.Parameters.AddWithValue("@company", company);
            q.CommandText =
                "SELECT TOP(101) Kod code,Adi name FROM dbo.MuhasebeHesapPlani r WHERE SirketKodu=@company AND " +
                AccountingLeaf("r") +
                " AND (@search=N'' OR CHARINDEX(@search,Kod)>0 OR CHARINDEX(@search,Adi)>0) ORDER BY Kod,Id";
        }
        else
        {
            var cardScope = "";
            if (!access.Unrestricted)
            {
                // Codes are deduplicated so that each value gets a single @codeN parameter.
                var names = access.Codes.Distinct().Select((code, i) =>
                {
                    var name = "@code" + i; q.Parameters.AddWithValue(name, code); return name;
                }).ToArray();
                // Restricted access with no codes returns nothing here, unlike SqlAccessScope,
                // where an empty list still admits rows with null or empty codes.
                cardScope = names.Length == 0
                    ? " AND 1=0"
                    : " AND Kodu IN (" + string.Join(',', names) + ")";
            }
            // DISTINCT collapses rows that repeat the same code and description pair.
            q.CommandText = "SELECT DISTINCT TOP(101) Kodu code,Aciklama name FROM dbo.YetkiKodlari " +
                "WHERE (@search=N'' OR CHARINDEX(@search,Kodu)>0 OR CHARINDEX(@search,Aciklama)>0)" +
                cardScope + " ORDER BY code,name";
        }
        var rows = new List<Dictionary<string, object?>>();
        await using var reader = await q.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            rows.Add(new Dictionary<string, object?>
                { ["code"] = reader.IsDBNull(0) ? "" : reader.GetString(0),
                  ["name"] = reader.IsDBNull(1) ? "" : reader.GetString(1) });
        return rows;
    }
}
