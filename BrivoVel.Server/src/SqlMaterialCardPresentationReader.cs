/*
 * Resolves display text for a material card's coded fields and relabels the card's type and
 * extra-field entries. Labels come from the company row in the system database and are written
 * back into the caller's field list in place. Each presentation reference is then looked up
 * against the ERP connection, skipping tables or columns absent from the dbo schema. The result
 * maps field keys to text. Departments are read from the system database, and the material class
 * name only within the customer's access scope.
 */
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using System.Data;
namespace BrivoVel.Server;

internal sealed class SqlMaterialCardPresentationReader(ErpDatabaseSettings settings)
{
    ErpDatabaseSettings erpSettings = settings;
    internal async Task<Dictionary<string, string?>> Read(SqlConnection c, string company, Dictionary<string, object?> row,
        List<MaterialField> fields, CustomerAccess access, CancellationToken ct)
    {
        using (var system = new SqlConnection(erpSettings.SystemConnectionString))
        {
            await system.OpenAsync(ct);
            // Ten column names, for example i=1 gives MalzemeTip1Adi and MalzemeEkAlanAdi1.
            var columns = Enumerable.Range(1, 5).SelectMany(i => new[] { $"MalzemeTip{i}Adi", $"MalzemeEkAlanAdi{i}" }).ToArray();
            var catalog = await SqlRowReader.Read(system, null, "SELECT " + string.Join(',', columns.Select(n => "[" + n + "]")) +
                " FROM dbo.Sirketler WHERE SirketKodu=@company", erpSettings.CommandTimeoutSeconds, ct, ("@company", company));
            // With no company row, every field keeps its existing label.
            if (catalog.FirstOrDefault() is { } values)
                for (var i = 1; i <= 5; i++)
                    foreach (var (key, source) in new[] { ("Tipi" + i, "MalzemeTip" + i + "Adi"), ("EkAlan" + i, "MalzemeEkAlanAdi" + i) })
                    {
                        var label = Convert.ToString(values.GetValueOrDefault(source));
                        var index = fields.FindIndex(f => f.Key == key);
                        // Replaces the element in the caller's list; blank labels leave the
                        // default label in place.
                        if (index >= 0 && !string.IsNullOrWhiteSpace(label)) fields[index] = fields[index] with { Label = label };
                    }
        }
        var result = new Dictionary<string, string?>();
        // Set of "table.column" names present in dbo, matched case-insensitively, so references to
        // absent columns are skipped rather than queried.
        var available = (await SqlRowReader.Read(c, null, "SELECT t.name AS tableName,c.name AS columnName " +
            "FROM sys.tables t JOIN sys.columns c ON c.object_id=t.object_id WHERE SCHEMA_NAME(t.schema_id)=N'dbo'",
            erpSettings.CommandTimeoutSeconds, ct)).Select(r => r["tableName"] + "." + r["columnName"]).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var item in SqlMaterialLookupReader.PresentationReferences)
        {
            var (key, table, idColumn, nameColumn, hasCompany) =
                (item.Key, item.Value.Table, item.Value.Value, item.Value.Name, item.Value.Company);
            // Departments use the system database instead of c, and the text is set only when
            // exactly one row matches; otherwise the key stays out of the result.
            if (key == "BolumKodu")
            {
                if (!string.IsNullOrEmpty(Convert.ToString(row.GetValueOrDefault(key))))
                {
                    using var systemDepartmentConnection = new SqlConnection(erpSettings.SystemConnectionString);
                    await systemDepartmentConnection.OpenAsync(ct);
                    var departments = await SqlRowReader.Read(systemDepartmentConnection, null,
                        "SELECT Adi FROM dbo.Bolumler WHERE SirketKodu=@company AND BolumKodu=@code", erpSettings.CommandTimeoutSeconds, ct,
                        ("@company", company), ("@code", row[key]));
                    if (departments.Count == 1) result[key] = Convert.ToString(departments[0]["Adi"]);
                }
                continue;
            }
            var value = row.GetValueOrDefault(key);
            // A null value or a missing column leaves the key out of the result entirely.
            if (value is null || !available.Contains(table + "." + idColumn) || !available.Contains(table + "." + nameColumn)) continue;
            // && binds tighter than ||, so an empty value, or a zero in an Id or HksId column,
            // becomes empty text without a query.
            if (string.IsNullOrEmpty(Convert.ToString(value)) || item.Value.Value is "Id" or "HksId" && Convert.ToInt32(value) == 0)
            {
                result[key] = "";
                continue;
            }
            // Table and column names are interpolated from the reference entry, while the value
            // stays a parameter. The company filter is added only for company-scoped tables.
            var sql = $"SELECT TOP(1) [{nameColumn}] AS text FROM dbo.[{table}] WHERE [{idColumn}]=@value" +
                (hasCompany ? " AND SirketKodu=@company" : "");
            var matches = await SqlRowReader.Read(c, null, sql, erpSettings.CommandTimeoutSeconds, ct, ("@value", value), ("@company", company));
            // With no match, the key is left absent rather than set to empty.
            if (matches.Count > 0) result[key] = Convert.ToString(matches[0]["text"]);
        }
        if (row.GetValueOrDefault("MalzemeSinifId") is { } classId)
        {
            using var command = new SqlCommand { Connection = c, CommandTimeout = erpSettings.CommandTimeoutSeconds };
            // Scope returns a predicate over alias m that is appended to the WHERE clause. It
            // receives the command before the text is set.
            var scope = MaterialService.Scope(command, access, "m");
            command.Parameters.AddWithValue("@id", classId);
            command.Parameters.AddWithValue("@company", company);
            command.CommandText = "SELECT m.Adi FROM dbo.Malzemeler m WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND " + scope;
            var value = await command.ExecuteScalarAsync(ct);
            // No row (null) or a NULL name both yield empty text.
            result["MalzemeSinifId"] = value is null or DBNull ? "" : Convert.ToString(value);
        }
        return result;
    }
}
