/*
 * Runs report SQL under access control by shadowing each table named after FROM or JOIN with a
 * same-named CTE that keeps only the rows allowed by the caller's CustomerAccess. Predicate builds
 * a WHERE fragment for each table from SqlFinancialReportScope, adds parent-row and card-customer
 * checks, and caches the result on this instance. Read gathers the tables, prepends the CTEs,
 * binds the shared access parameters ahead of the caller's own parameters, and caps the row count.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed class FinancialReportQuery(
    SqlConnection connection, SqlTransaction? transaction, int timeout, string company,
    CustomerAccess access, CancellationToken ct, params (string N, object? V)[] parameters)
{
    private readonly SqlFinancialReportScope scope = new(connection, transaction, access, timeout);
    /// <summary>
    /// Keys are case-insensitive, so "kredi" and "Kredi" share one cached fragment.
    /// </summary>
    private readonly Dictionary<string, string> predicates = new(StringComparer.OrdinalIgnoreCase);

    internal async Task<string> Predicate(string table)
    {
        if (predicates.TryGetValue(table, out var cached))
            return cached;
        // Each tuple holds the parent table, the child column that points to it, and the parent
        // key column. Unmapped tables get default, with a null Item1, so they get no parent check.
        var parent = table switch
        {
            "PlanliOdemeDetayi" => ("PlanliOdemeFisi", "PlanliOdemeFisId", "Id"),
            "KrediKartHarcamaDetay" => ("KrediKartlari", "KrediKartId", "Id"),
            "KrediOdemePlani" => ("Kredi", "KrediId", "Id"),
            "AkreditifOdemePlani" => ("Akreditifler", "AkreditifId", "Id"),
            "TeminatKomisyonlari" => ("Teminatlar", "TeminatId", "Id"),
            _ => default,
        };
        var predicate = await scope.Where(table, "h", ct, parentCompany: parent.Item1 is not null);
        if (parent.Item1 is not null)
        {
            var parentTable = parent.Item1;
            var parentKey = parent.Item3;
            var childKey = parent.Item2;
            // Example: for KrediOdemePlani this appends EXISTS(... dbo.[Kredi] parent WHERE
            // parent.[Id]=h.[KrediId] AND <Kredi scope>), so a plan row shows only when its parent
            // row does too.
            predicate += " AND EXISTS(SELECT 1 FROM dbo.[" + parentTable + "] parent WHERE parent.[" + parentKey + "]=h.[" + childKey + "] AND " + await scope.Where(parent.Item1, "parent", ct) + ")";
        }
        // With restricted access, cards whose CariKodu matches a company customer outside the
        // Cariler scope are dropped. Cards with no matching customer stay in the result.
        if (string.Equals(table, "KrediKartlari", StringComparison.OrdinalIgnoreCase) && !access.Unrestricted)
            predicate += " AND NOT EXISTS(SELECT 1 FROM dbo.Cariler cardCustomer WHERE cardCustomer.SirketKodu=@company AND cardCustomer.Kodu=h.CariKodu AND NOT (" + await scope.Where("Cariler", "cardCustomer", ct) + "))";
        predicates[table] = predicate;
        return predicate;
    }

    internal async Task<List<Dictionary<string, object?>>> Read(string sql)
    {
        // The lookbehind skips FROM or JOIN when it is preceded by @ or a word character. Only a
        // bare word right after the keyword is captured.
        var tables = Regex.Matches(sql, @"(?<![@\w])(?:FROM|JOIN)\s+(\w+)", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase);
        var ctes = new List<string>();
        foreach (var table in tables)
        {
            // These two currency tables are left unfiltered and get no CTE.
            if (string.Equals(table, "Dovizturleri", StringComparison.OrdinalIgnoreCase) || string.Equals(table, "DovizKurlari", StringComparison.OrdinalIgnoreCase))
                continue;
            ctes.Add($"[{table}] AS (SELECT h.* FROM dbo.[{table}] h WHERE {await Predicate(table)})");
        }
        // The access lists are sent as JSON strings so that scope fragments can read @codes,
        // @departments and @types.
        var all = new[]
        {
            ("@company", (object?)company),
            ("@codes", JsonSerializer.Serialize(access.Codes)),
            ("@departments", JsonSerializer.Serialize(access.Departments)),
            ("@types", JsonSerializer.Serialize(access.HiddenTypes)),
        }.Concat(parameters).ToArray();
        var rows = await SqlRowReader.Read(connection, transaction, (ctes.Count > 0 ? "WITH " + string.Join(",", ctes) + " " : "") + sql, timeout, ct, all);
        // Past 250000 rows the whole report fails with a 409 CardRuleException instead of
        // returning partial data.
        if (rows.Count > 250000)
            throw new CardRuleException("Nakit akış kaynak sınırı aşıldı; kısmi rapor üretilmedi.", 409);
        return rows;
    }
}
