/*
 * Builds SQL WHERE fragments that limit financial report tables to the company and to the caller's
 * access rights. Where reads table columns through Columns, which caches them per instance. It
 * adds company, authorization-code and department filters. For child tables it also calls itself
 * to require that the referenced Cariler, cash or bank-account row passes the same scope. The
 * fragments use @company, @codes, @departments and @types, which the caller must bind.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed class SqlFinancialReportScope(SqlConnection connection, SqlTransaction? transaction, CustomerAccess access, int timeout, Func<string, string>? listRows = null)
{
    /// <summary>
    /// Caches columns per table name, ignoring case, so repeated and nested Where calls read each
    /// schema only once.
    /// </summary>
    readonly Dictionary<string, HashSet<string>> schemas = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counter that gives each nested parent alias a unique suffix within one instance, e.g.
    /// scopeCustomer1, then scopeAccount2.
    /// </summary>
    int index;

    internal async Task<HashSet<string>> Columns(string table, CancellationToken ct)
    {
        if (schemas.TryGetValue(table, out var found)) return found;
        var rows = await SqlRecordSchema.Read(connection, transaction, table, timeout, ct);
        // A table that returns no columns is treated as missing, and the whole report fails with
        // 409.
        if (rows.Count == 0) throw new CardRuleException("ERP finans tablosu bulunamadı: " + table + ". Kısmi rapor üretilmedi.", 409);
        return schemas[table] = rows.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    internal async Task<string> Where(string table, string alias, CancellationToken ct, bool parentCompany = false)
    {
        var columns = await Columns(table, ct); var clauses = new List<string>();
        // Eski header'larda şirket sütunu olmayabilir. Ama rapor parçası id'siz gelebilirse tüm veritabanı sızıntısı yerine bağlı finans satırları üzerinden kapsam uygulanır.
        if (columns.Contains("SirketKodu")) clauses.Add(alias + ".SirketKodu=@company");
        else if (!parentCompany) throw new CardRuleException("Finans tablosunun şirket kapsamı doğrulanamıyor: " + table, 409);
        // Unrestricted access keeps only the company clause, or 1=1 when there is none, and skips
        // the parent checks.
        if (access.Unrestricted) return clauses.Count > 0 ? string.Join(" AND ", clauses) : "1=1";
        // listRows can supply another row source; by default each list parameter is read as a JSON
        // array through OPENJSON.
        string Text(string parameter) => listRows?.Invoke(parameter) ?? "OPENJSON(" + parameter + ")";
        // Rows with a NULL or empty code or department stay visible to everyone.
        foreach (var (field, parameter) in new[] { ("YetkiKodu", "@codes"), ("BolumKodu", "@departments") })
            if (columns.Contains(field)) clauses.Add($"({alias}.[{field}] IS NULL OR {alias}.[{field}]=N'' OR {alias}.[{field}] IN(SELECT value FROM {Text(parameter)}))");
        // Hidden customer types are filtered directly only on Cariler; child tables inherit the
        // filter through the parent EXISTS below.
        if (table == "Cariler" && access.HiddenTypes.Count > 0) clauses.Add(alias + ".Turu NOT IN(SELECT value FROM " + Text("@types") + ")");
        // Child satırı parent kaydın kapsamından geçmezse görünür kimlik dışarı sızar.
        if (table != "Cariler") foreach (var field in new[] { "CariId", "VerenCariId", "VerilenCariId" }.Where(columns.Contains))
        {
            var parent = "scopeCustomer" + (++index);
            // The nested call has parentCompany false, so Cariler must have SirketKodu or this
            // throws.
            var parentFilter = await Where("Cariler", parent, ct);
            clauses.Add($"({alias}.[{field}] IS NULL OR {alias}.[{field}]=0 OR EXISTS(SELECT 1 FROM dbo.Cariler {parent} WHERE {parent}.CariId={alias}.[{field}] AND {parentFilter}))");
        }
        // Cash slips, bank movements and credit cards must also pass the scope of their owning
        // cash or bank account, matched on the owner's ID.
        foreach (var (table_, id, owner) in new[] { ("KasaFisleri", "KasaId", "KasaKartlari"), ("BankaHareketleri", "BankaId", "BankaHesaplari"), ("KrediKartlari", "BankaHesapId", "BankaHesaplari") }.Where(l => string.Equals(l.Item1, table, StringComparison.OrdinalIgnoreCase) && columns.Contains(l.Item2)))
        {
            var parent = "scopeAccount" + (++index);
            var parentFilter = await Where(owner, parent, ct);
            // A NULL or zero reference passes without a parent check.
            clauses.Add($"({alias}.[{id}] IS NULL OR {alias}.[{id}]=0 OR EXISTS(SELECT 1 FROM dbo.{owner} {parent} WHERE {parent}.ID={alias}.[{id}] AND {parentFilter}))");
        }
        return clauses.Count > 0 ? string.Join(" AND ", clauses) : "1=1";
    }
}
