using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Balances of the accounting accounts that a voucher's lines use, up to and including the accounting date. Each line
/// gets its account's balance under HesapBakiyesi; relatedData holds one entry per account id (code, name, debit,
/// credit, balance). Reads run in the caller's transaction and stay within the source's company.
/// </summary>
internal sealed class AccountingAccountInsightService(SqlConnection connection, SqlTransaction? transaction)
{
    internal Dictionary<string, object?> AddBalances(Dictionary<string, object?> source, List<Dictionary<string, object?>> lines, string accountKey, DateTime date)
    {
        var related = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var line in lines)
        {
            var id = Convert.ToInt32(line.GetValueOrDefault(accountKey) ?? 0);
            if (id <= 0) continue;
            if (!related.TryGetValue(id.ToString(), out var account))
            {
                using var command = new SqlCommand("SELECT p.Kodu,p.Adi,SUM(COALESCE(d.Borc,0)) Borc,SUM(COALESCE(d.Alacak,0)) Alacak FROM dbo.MuhasebeHesapPlani p LEFT JOIN dbo.MuhasebeFisDetaylari d ON d.HesapId=p.Id AND d.SirketKodu=p.SirketKodu AND d.Tarih<@end WHERE p.Id=@id AND p.SirketKodu=@company GROUP BY p.Kodu,p.Adi", connection, transaction);
                command.Parameters.AddWithValue("@id", id);
                command.Parameters.AddWithValue("@company", Convert.ToString(source.GetValueOrDefault("SirketKodu")) ?? "");
                command.Parameters.AddWithValue("@end", date.Date.AddDays(1));
                using var reader = command.ExecuteReader();
                if (!reader.Read()) continue;
                decimal debit = Convert.ToDecimal(reader["Borc"]), credit = Convert.ToDecimal(reader["Alacak"]);
                related[id.ToString()] = account = new Dictionary<string, object?> { ["Kodu"] = reader["Kodu"], ["Adi"] = reader["Adi"], ["Borc"] = debit, ["Alacak"] = credit, ["Bakiye"] = debit - credit };
            }
            line["HesapBakiyesi"] = ((Dictionary<string, object?>)account!)["Bakiye"];
        }
        return new Dictionary<string, object?> { ["balanceDate"] = date.Date, ["relatedData"] = related };
    }
}
