/*
 * Returns candidate rows for a material's relationship columns from a closed set of reference
 * names. Each name maps to a table, key column, label column, extra predicate and whether customer
 * scope applies. Any other name is rejected.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>Closed reference sources for material relationship columns.</summary>
internal sealed class SqlMaterialRelatedReferences(ErpDatabaseSettings settings, string company, CustomerAccess access)
{
    internal async Task<List<Dictionary<string, object?>>> Read(SqlConnection c, SqlTransaction? t, string reference, int material, string search, int? id, CancellationToken ct)
    {
        // The operations source is a derived table that adds a NULL YetkiKodu column to every row.
        // The recipe and accessory sources exclude the material itself through @material.
        var (table, key, label, extra, scoped) = reference switch
        {
            "customers" => ("dbo.Cariler", "CariId", "Kodu", "1=1", true),
            "components" => ("dbo.MalzemeBilesenleri", "Id", "Kodu", "1=1", false),
            "warehouses" => ("dbo.MalzemeAmbarlari", "ID", "AmbarKodu", "1=1", false),
            "operations" => ("(SELECT *,CAST(NULL AS nvarchar(100)) AS YetkiKodu FROM dbo.UretimOperasyonlari)", "Id", "No", "m.Aktif=1", true),
            "recipe-materials" => ("dbo.Malzemeler", "MalzemeId", "Kodu", "m.Aktif=1 AND m.MalzemeId<>@material AND m.Turu IN(1,2,3,9)", true),
            "accessory-materials" => ("dbo.Malzemeler", "MalzemeId", "Kodu", "m.Aktif=1 AND m.MalzemeId<>@material AND m.Turu IN(0,1,2,3,4,7,8,9)", true),
            "package-materials" => ("dbo.Malzemeler", "MalzemeId", "Kodu", "m.Aktif=1 AND m.Turu NOT IN(5,6,11)", true),
            _ => throw new CardRuleException("Bağlı kayıt seçim kaynağı desteklenmiyor."),
        };
        await using var x = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = settings.CommandTimeoutSeconds };
        var scope = scoped ? MaterialService.Scope(x, access) : "1=1";
        x.Parameters.AddWithValue("@company", company); x.Parameters.AddWithValue("@search", search);
        // An id of null becomes 0, which the query treats as no id filter.
        x.Parameters.AddWithValue("@id", id ?? 0); x.Parameters.AddWithValue("@material", material);
        // CHARINDEX matches the search as a literal substring of the label or Adi, so characters
        // such as % or _ need no escaping. An empty search matches every row. Only operations
        // reads without HOLDLOCK. Rows are ordered by label and then key, and at most 101 are
        // returned.
        x.CommandText = $"SELECT TOP(101) m.[{key}] AS value,m.[{label}] AS code,m.Adi AS name FROM {table} m {(reference == "operations" ? "" : "WITH(HOLDLOCK)")} WHERE m.SirketKodu=@company AND {scope} AND {extra} AND (@id=0 OR m.[{key}]=@id) AND (@search=N'' OR CHARINDEX(@search,m.[{label}])>0 OR CHARINDEX(@search,m.Adi)>0) ORDER BY m.[{label}],m.[{key}]";
        return await MaterialService.Read(x, ct);
    }
}
