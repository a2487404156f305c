/*
 * Builds an editable per-warehouse stock parameter list for one material, or for every material
 * whose Turu is not 5, within the caller's access scope, and writes submitted changes back.
 * Snapshot reads the target materials, the company's warehouses and the matching parameter rows
 * under locks, then hashes them into a version string. Apply runs Snapshot again in the same
 * transaction and compares versions as an optimistic concurrency check. It then validates the
 * input and, for each submitted warehouse, updates existing parameter rows and inserts missing
 * ones. Both methods share the company and a command timeout of at least 180 seconds.
 */
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

/// <summary>
/// Items holds one row per company warehouse and Version is the SHA-256 hex of the rows read. Count
/// is the number of target materials. Name is "Adi (Kodu)" only when a single material is targeted.
/// </summary>
internal sealed record MaterialWarehouseParameterSnapshot(BrivoVel.Application.MaterialWarehouseParameterRow[] Items, string Version, int Count, string? Name);

internal sealed class SqlMaterialWarehouseParameterStore(ErpDatabaseSettings settings, string company)
{
    /// <summary>
    /// The timeout is never below 180 seconds: a setting of 30 gives 180, and 600 stays 600.
    /// </summary>
    private Task<List<Dictionary<string, object>>> Read(SqlConnection c, SqlTransaction t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(c, t, sql, Math.Max(180, settings.CommandTimeoutSeconds), ct, args);

    internal async Task<MaterialWarehouseParameterSnapshot> Snapshot(SqlConnection c, SqlTransaction t, CustomerAccess access, int material, CancellationToken ct)
    {
        using var target = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = Math.Max(180, settings.CommandTimeoutSeconds) };
        // Scope is called with the command and returns a predicate on alias m, which is spliced
        // into the WHERE clause.
        var scope = MaterialService.Scope(target, access, "m");
        target.CommandText = "SELECT m.MalzemeId,m.Turu,m.YetkiKodu,m.BolumKodu,m.Adi,m.Kodu FROM dbo.Malzemeler m WITH(UPDLOCK,HOLDLOCK) WHERE m.SirketKodu=@company AND " + (material > 0 ? "m.MalzemeId=@material" : "m.Turu<>5") + " AND " + scope + " ORDER BY m.MalzemeId";
        target.Parameters.AddWithValue("@company", company);
        target.Parameters.AddWithValue("@material", material);
        var targets = new List<Dictionary<string, object>>();
        using (var reader = await target.ExecuteReaderAsync(ct)) while (await reader.ReadAsync(ct))
        {
            var row = new Dictionary<string, object>();
            // DBNull values become null in the row dictionary.
            for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = await reader.IsDBNullAsync(i, ct) ? null! : reader.GetValue(i);
            targets.Add(row);
        }
        // A single material that is missing, belongs to another company, or lies outside the scope
        // surfaces as access denied.
        if (material > 0 && targets.Count != 1) throw new ErpAccessDeniedException();
        var warehouses = await Read(c, t, "SELECT ID,AmbarKodu,Adi FROM dbo.MalzemeAmbarlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company ORDER BY ID", ct, ("@company", company));
        var ids = targets.Select(r => Convert.ToInt32(r["MalzemeId"])).ToHashSet();
        var parameters = await Read(c, t, @"SELECT p.Id,p.MalzemeId,p.AmbarId,p.NegatifSeviyeDurumu,p.GuvenliStokDurum,p.GuvenliStok,p.MaxStok
FROM dbo.MalzemeAmbarParametreleri p WITH(UPDLOCK,HOLDLOCK)
JOIN dbo.MalzemeAmbarlari a WITH(UPDLOCK,HOLDLOCK) ON a.ID=p.AmbarId AND a.SirketKodu=@company
WHERE p.MalzemeId=@material OR EXISTS(SELECT 1 FROM dbo.Malzemeler m WITH(UPDLOCK,HOLDLOCK) WHERE m.MalzemeId=p.MalzemeId AND m.SirketKodu=@company)
ORDER BY p.Id", ct, ("@company", company), ("@material", material));
        // Narrows the company-wide rows to the requested material and the in-scope targets, so the
        // hash covers only relevant rows.
        parameters = parameters.Where(r => Convert.ToInt32(r["MalzemeId"]) == material || ids.Contains(Convert.ToInt32(r["MalzemeId"]))).ToList();
        var items = warehouses.Select(a =>
        {
            var id = Convert.ToInt32(a["ID"]);
            // Only rows whose MalzemeId equals material are shown. Because rows are ordered by Id,
            // the lowest Id wins for a warehouse, which matches the row that Apply updates for a
            // single material.
            var p = parameters.FirstOrDefault(p => Convert.ToInt32(p["AmbarId"]) == id && Convert.ToInt32(p["MalzemeId"]) == material);
            // A missing value becomes "0". The invariant culture keeps the decimal point, so 12.5
            // is never written as "12,5".
            string Decimal(string key) => Convert.ToString((p?.GetValueOrDefault(key)) ?? 0m, System.Globalization.CultureInfo.InvariantCulture)!;
            return new BrivoVel.Application.MaterialWarehouseParameterRow(id, Convert.ToString(a["AmbarKodu"]) ?? "", Convert.ToString(a["Adi"]) ?? "", Convert.ToInt32(p?.GetValueOrDefault("NegatifSeviyeDurumu") ?? 0), Convert.ToInt32(p?.GetValueOrDefault("GuvenliStokDurum") ?? 0), Decimal("GuvenliStok"), Decimal("MaxStok"));
        }).ToArray();
        // Any change to the warehouses, target materials or parameter rows read above changes this
        // hash, and Apply compares the hash to detect concurrent edits.
        var hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(new { company, material, warehouses, targets, parameters }))));
        return new(items, hash, targets.Count, material > 0 ? Convert.ToString(targets[0]["Adi"]) + " (" + Convert.ToString(targets[0]["Kodu"]) + ")" : null);
    }

    internal async Task Apply(SqlConnection c, SqlTransaction t, CustomerAccess access, int material, BrivoVel.Application.MaterialWarehouseParameterSave input, CancellationToken ct)
    {
        // Re-reads under the same locks, so the compared rows cannot change before commit.
        var current = await Snapshot(c, t, access, material, ct);
        if (input.Version != current.Version) throw new BrivoVel.Application.CardRuleException("Ambarlar, malzemeler veya parametreler değişti. Formu yeniden açın.", 409);
        BrivoVel.Application.MaterialWarehouseParameters.Validate(input, current.Items);
        foreach (var item in input.Items)
        {
            using var command = new SqlCommand { Connection = c, Transaction = t, CommandTimeout = Math.Max(180, settings.CommandTimeoutSeconds) };
            var scope = MaterialService.Scope(command, access, "m");
            var predicate = material > 0 ? "m.MalzemeId=@material" : "m.Turu<>5";
            // For a single material, only the lowest-Id parameter row per warehouse is updated.
            // The insert adds rows only where none exist for that warehouse, and only when at
            // least one value is nonzero, so all-zero input creates no rows. For a negative
            // material, the amounts are first copied into decimal(28,8) variables.
            command.CommandText = $@"{(material < 0 ? "DECLARE @minimum decimal(28,8)=@minimumInput; DECLARE @maximum decimal(28,8)=@maximumInput;" : "")}
UPDATE p SET NegatifSeviyeDurumu=@negative,GuvenliStokDurum=@safe,GuvenliStok=@minimum,MaxStok=@maximum
FROM dbo.MalzemeAmbarParametreleri p JOIN dbo.Malzemeler m ON m.MalzemeId=p.MalzemeId
WHERE p.AmbarId=@warehouse AND m.SirketKodu=@company AND {predicate} AND {scope}
{(material > 0 ? "AND p.Id=(SELECT MIN(p2.Id) FROM dbo.MalzemeAmbarParametreleri p2 WHERE p2.MalzemeId=m.MalzemeId AND p2.AmbarId=@warehouse)" : "")};
IF NOT (@negative=0 AND @safe=0 AND @minimum=0 AND @maximum=0)
    INSERT dbo.MalzemeAmbarParametreleri(MalzemeId,AmbarId,NegatifSeviyeDurumu,GuvenliStokDurum,GuvenliStok,MaxStok)
    SELECT m.MalzemeId,@warehouse,@negative,@safe,@minimum,@maximum FROM dbo.Malzemeler m
    WHERE m.SirketKodu=@company AND {predicate} AND {scope}
    AND NOT EXISTS(SELECT 1 FROM dbo.MalzemeAmbarParametreleri p WHERE p.MalzemeId=m.MalzemeId AND p.AmbarId=@warehouse);";
            // For a negative material, the amounts are bound to the input names that feed the
            // declared variables.
            command.Parameters.AddWithValue("@warehouse", item.Id); command.Parameters.AddWithValue("@company", company); command.Parameters.AddWithValue("@material", material); command.Parameters.AddWithValue("@negative", item.Negative); command.Parameters.AddWithValue("@safe", item.Safe); command.Parameters.AddWithValue(material < 0 ? "@minimumInput" : "@minimum", BrivoVel.Application.MaterialWarehouseParameters.Amount(item.Minimum)!); command.Parameters.AddWithValue(material < 0 ? "@maximumInput" : "@maximum", BrivoVel.Application.MaterialWarehouseParameters.Amount(item.Maximum)!);
            // SQL Server error 8115 is an arithmetic overflow during conversion. It is reported as
            // a 400 rule error.
            try { await command.ExecuteNonQueryAsync(ct); } catch (SqlException e) when (e.Number is 8115) { throw new BrivoVel.Application.CardRuleException("Stok miktarı ERP alanının sayısal sınırını aşıyor.", 400); }
        }
    }
}
