/*
 * Reads and writes HKS data for one company within a per-user access scope. List returns stored
 * notifier notifications, optionally narrowed to a material's HKS species. Notifications and
 * Catalogs prepare every remote row first, then inside one serializable transaction look each row
 * up under update and range locks, insert when no Id is found and update otherwise, write one
 * business-log entry and commit. An exception before the commit leaves the transaction
 * uncommitted, so none of that batch's writes are kept.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed class HksStore
{
    /// <summary>
    /// Every method uses this connection as given and never opens or closes it, so the caller must
    /// open it first.
    /// </summary>
    readonly SqlConnection connection;
    readonly string company;
    readonly CustomerAccess access;
    readonly int user;
    readonly string name;
    readonly int timeout;

    public HksStore(
        SqlConnection connection,
        string company,
        CustomerAccess access,
        int user,
        string name,
        int timeout)
    {
        this.connection = connection;
        this.company = company;
        this.access = access;
        this.user = user;
        this.name = name;
        this.timeout = timeout;
    }

    /// <summary>
    /// Runs a parameterised query inside the given transaction with the shared timeout and returns
    /// each row as a column-name dictionary.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(
        SqlTransaction tx,
        string sql,
        CancellationToken ct,
        params (string, object?)[] args) =>
        SqlRowReader.Read(connection, tx, sql, timeout, ct, args);

    /// <summary>
    /// A material id of zero lists every notification for the company, a positive id narrows the
    /// list to that material's species, and a negative id is rejected.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(
        int material,
        CancellationToken ct)
    {
        int? species = null;
        if (material > 0)
        {
            // Malzeme okuması HKS cins alanı dahil, izinli ve şirkete ait kayıtla sınırlandırılır.
            await using var command = new SqlCommand("", connection) { CommandTimeout = timeout };
            var materialScope = SqlAccessScope.Material(command, access, "m");
            command.CommandText = $"SELECT m.HksUrunCinsId FROM dbo.Malzemeler m WHERE m.MalzemeId=@id AND m.SirketKodu=@company AND {materialScope}";
            command.Parameters.AddWithValue("@id", material);
            command.Parameters.AddWithValue("@company", company);
            var value = await command.ExecuteScalarAsync(ct);
            // ExecuteScalar returns null only when no row matched: the material is missing,
            // belongs to another company or is outside the access scope. That case is reported as
            // access denied.
            if (value is null) throw new ErpAccessDeniedException();
            // A NULL or non-positive species leaves species unset, so a material without an HKS
            // species lists all notifications instead of none.
            var parsed = value is not DBNull ? Convert.ToInt32(value) : 0;
            if (parsed > 0) species = parsed;
        }
        else if (material < 0)
        {
            throw new ArgumentException("Malzeme kimliği geçersiz.");
        }

        await using var query = new SqlCommand("", connection) { CommandTimeout = timeout };
        var customerScope = SqlAccessScope.Customer(query, access, "c");
        // Selects the HksRules data columns plus the name of the first visible customer, by lowest
        // CariId, whose TC or tax number equals the notifier's number. Without such a customer,
        // BildirimciCariAdi is null.
        query.CommandText = "SELECT " + string.Join(',', HksRules.DataFields.Select(f => $"k.[{f}]")) +
            ",(SELECT TOP(1) c.Adi FROM dbo.Cariler c WHERE c.SirketKodu=@company AND (c.TckNo=k.BildirimciTcKimlikVergiNo OR c.VergiNo=k.BildirimciTcKimlikVergiNo) AND " + customerScope + " ORDER BY c.CariId) BildirimciCariAdi FROM dbo.HksBildirimciyeYapilanBildirimler k WHERE k.SirketKodu=@company" +
            (species is not null ? " AND k.MalinCinsId=@species" : string.Empty) +
            " ORDER BY k.Id";
        query.Parameters.AddWithValue("@company", company);
        if (species is not null) query.Parameters.AddWithValue("@species", species.Value);
        var rows = await MaterialService.Read(query, ct);
        foreach (var item in rows)
        {
            // Adds a lowercase id copy of Id, so Id must be among the columns read or the indexer
            // throws.
            item["id"] = item["Id"];
            item["MiktarBirimi"] ??= string.Empty;
        }
        return rows;
    }

    internal async Task<object> Notifications(
        IReadOnlyList<Dictionary<string, string>> remote,
        CancellationToken ct)
    {
        // Every remote row is mapped before the transaction begins, so a mapping error aborts the
        // batch before any lock is taken.
        var prepared = remote.Select(row => new
        {
            Number = HksRules.KunyeNo(row),
            Insert = HksRules.Notification(row, true),
            Update = HksRules.Notification(row, false)
        }).ToArray();

        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);
        var schema = await SqlRecordSchema.Read(
            connection,
            tx,
            "HksBildirimciyeYapilanBildirimler",
            timeout,
            ct);
        var inserted = 0;
        var updated = 0;
        foreach (var row in prepared)
        {
            // UPDLOCK with HOLDLOCK keeps the key range locked until commit, so a concurrent sync
            // cannot insert the same KunyeNo between this lookup and the write.
            var existing = await Rows(
                tx,
                "SELECT TOP(1) Id FROM dbo.HksBildirimciyeYapilanBildirimler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KunyeNo=@number ORDER BY Id",
                ct,
                ("@company", company),
                ("@number", row.Number));
            var current = existing.SingleOrDefault();
            // No match gives id 0, which selects the insert mapping and adds the company code. A
            // match selects the update mapping.
            var id = Convert.ToInt32(current?.GetValueOrDefault("Id") ?? 0);
            var values = new Dictionary<string, object?>(id == 0 ? row.Insert : row.Update);
            if (id == 0) values["SirketKodu"] = company;
            // Only an update map can be empty here, because an insert always has SirketKodu. An
            // empty update is skipped and not counted.
            if (values.Count == 0) continue;
            SqlRecordSchema.Validate(schema, values, id == 0);
            await SqlRecordWriter.Write(
                connection,
                tx,
                "HksBildirimciyeYapilanBildirimler",
                "Id",
                id,
                values,
                timeout,
                ct);
            if (id == 0) inserted++;
            else updated++;
        }
        await Audit(tx, "Gelen künyeler güncellendi", inserted, updated, ct);
        await tx.CommitAsync(ct);
        return new { inserted, updated };
    }

    internal async Task<object> Catalogs(
        IReadOnlyDictionary<HksCatalog, List<Dictionary<string, string>>> remote,
        CancellationToken ct)
    {
        // Every catalog must be present and there must be no extra keys. A partial response throws
        // with status 502 before any transaction starts.
        if (remote.Count != HksRules.Catalogs.Length ||
            HksRules.Catalogs.Any(c => !remote.ContainsKey(c)))
        {
            throw new CardRuleException(
                "HKS sabit yanıtları tamamlanmadı. Hiçbir değişiklik kaydedilmedi.",
                502);
        }
        var prepared = HksRules.Catalogs.ToDictionary(
            c => c,
            c => remote[c].Select(row => HksRules.CatalogValues(c, row)).ToArray());

        await using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,
            ct);
        var inserted = 0;
        var updated = 0;
        foreach (var catalog in HksRules.Catalogs)
        {
            var schema = await SqlRecordSchema.Read(
                connection,
                tx,
                catalog.Table,
                timeout,
                ct);
            foreach (var row in prepared[catalog])
            {
                // Catalog rows are matched by HksId alone, without a company filter.
                var existing = await Rows(
                    tx,
                    $"SELECT TOP(1) Id FROM dbo.[{catalog.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE HksId=@key ORDER BY Id",
                    ct,
                    ("@key", row["HksId"]));
                var current = existing.SingleOrDefault();
                var id = Convert.ToInt32(current?.GetValueOrDefault("Id") ?? 0);
                var values = new Dictionary<string, object?>(row);
                // On update, HksId is dropped from the values, so the matching key itself is never
                // rewritten.
                if (id > 0) values.Remove("HksId");
                SqlRecordSchema.Validate(schema, values, id == 0);
                await SqlRecordWriter.Write(
                    connection,
                    tx,
                    catalog.Table,
                    "Id",
                    id,
                    values,
                    timeout,
                    ct);
                if (id == 0) inserted++;
                else updated++;
            }
        }
        await Audit(tx, "Genel parametreler senkronize edildi", inserted, updated, ct);
        await tx.CommitAsync(ct);
        return new { inserted, updated };
    }

    /// <summary>
    /// Writes one business-log entry inside the caller's transaction, so it is committed or
    /// discarded together with the data changes. The details carry the inserted and updated counts.
    /// </summary>
    Task Audit(SqlTransaction tx, string operation, int inserted, int updated, CancellationToken ct) =>
        ErpBusinessLog.Write(
            connection,
            tx,
            timeout,
            company,
            user,
            name,
            17,
            6,
            0,
            "HKS · " + operation,
            false,
            ct,
            details: ErpBusinessLog.Fields(
                ("Eklenen", inserted),
                ("Güncellenen", updated)));
}
