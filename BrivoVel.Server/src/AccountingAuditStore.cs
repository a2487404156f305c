/*
 * Loads one year of accounting records for the current company into an AccountingAuditSnapshot,
 * and writes audit notes on single documents, all on a connection and transaction supplied by the
 * caller. Load walks each List property of the snapshot, using the property name as the table name
 * and the element type's property names as column names. For tables in Sources, it also records
 * which ids the caller's access rules let them see. Scope, Args and SourceScope build the WHERE
 * fragments and their parameters; the fragments refer to @company, @departments, @codes and
 * @hiddenTypes, so any query that uses them must pass Args. Note applies the same visibility
 * filter before an optimistic-concurrency update.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingAudit;
using System.Reflection;

namespace BrivoVel.Server;

internal sealed class AccountingAuditStore(SqlConnection connection, SqlTransaction transaction, BankContext context, int timeout, bool hidden)
{
    private readonly SqlConnection cn = connection;
    private readonly SqlTransaction tx = transaction;
    private readonly BankContext ctx = context;
    private readonly int timeout = timeout;
    /// <summary>
    /// When true, Scope never adds the GizliBelge filter.
    /// </summary>
    private readonly bool hidden = hidden;

    /// <summary>
    /// Maps module code to table and key column. Note looks entries up by Module and Load by Table,
    /// both with SingleOrDefault, so a duplicate module or table would throw.
    /// </summary>
    internal static readonly (string Module, string Table, string Key)[] Sources =
    [
        ("FATURA", "Belgeler", "BelgeId"),
        ("CARI", "CariHareketFisleri", "ID"),
        ("KASA", "KasaFisleri", "ID"),
        ("BANKA", "BankaFisleri", "ID"),
        ("DEKONT", "DekontFisleri", "Id"),
        ("CEKSENET", "CekSenetBordrolari", "ID")
    ];

    /// <summary>
    /// Every List&lt;&gt; property of the snapshot; Load fills them in this order, one query each.
    /// </summary>
    private static readonly PropertyInfo[] Tables = [.. typeof(AccountingAuditSnapshot).GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(List<>))];

    /// <summary>
    /// Returns a predicate that starts as "1=1", so each rule can be appended with AND. For
    /// example, with hidden false and GizliBelge present, alias h gives
    /// "COALESCE(h.GizliBelge,0)=0". A rule is only added when its column exists. Empty or NULL
    /// department and code values always pass.
    /// </summary>
    internal string Scope(string alias, ISet<string> fields, bool customer = false)
    {
        string In(string field, string arg) => $"{alias}.[{field}] IN(SELECT value FROM {SqlXmlList.Rows(arg)})";
        var sql = hidden || !fields.Contains("GizliBelge") ? "1=1" : "COALESCE(" + alias + ".GizliBelge,0)=0";
        if (!ctx.Access.Unrestricted)
        {
            if (fields.Contains("BolumKodu") && ctx.Access.Departments.Count > 0)
                sql += $" AND (NULLIF({alias}.BolumKodu,N'') IS NULL OR {In("BolumKodu", "@departments")})";
            if (fields.Contains("YetkiKodu"))
                sql += $" AND (NULLIF({alias}.YetkiKodu,N'') IS NULL OR {In("YetkiKodu", "@codes")})";
            // Customer scope only: customers whose Turu is in the hidden-type list are excluded,
            // and a NULL Turu counts as 0.
            if (customer)
                sql += $" AND COALESCE({alias}.Turu,0) NOT IN(SELECT value FROM {SqlXmlList.Rows("@hiddenTypes")})";
        }
        return sql;
    }

    /// <summary>
    /// Extra parameters come first, then all four scope parameters, so any fragment from Scope can
    /// be resolved whichever rules it contains.
    /// </summary>
    internal (string, object)[] Args(params (string, object)[] extra) =>
        [.. extra, ("@company", ctx.Company), ("@departments", SqlXmlList.Serialize(ctx.Access.Departments)),
         ("@codes", SqlXmlList.Serialize(ctx.Access.Codes)), ("@hiddenTypes", SqlXmlList.Serialize(ctx.Access.HiddenTypes))];

    /// <summary>
    /// A header row passes if it has no customer (CariId 0 or NULL) or if its customer belongs to
    /// the company and passes the customer scope.
    /// </summary>
    private string SourceScope(string table, ISet<string> fields, ISet<string> customerFields)
    {
        var sql = Scope("h", fields);
        var customer = Scope("c", customerFields, true);
        if (fields.Contains("CariId"))
            sql += " AND (COALESCE(h.CariId,0)=0 OR EXISTS(SELECT 1 FROM dbo.Cariler c WHERE c.CariId=h.CariId AND c.SirketKodu=@company AND " + customer + "))";
        // Tuple of (detail table, header foreign key, header key). An empty name means the table
        // has no line-level check.
        var detail = table switch { "BankaFisleri" => ("BankaHareketleri", "BankaFisId", "ID"), "DekontFisleri" => ("DekontHareketleri", "DekontId", "Id"), _ => ("", "", "") };
        if (detail.Item1 != "")
            sql += $" AND NOT EXISTS(SELECT 1 FROM dbo.[{detail.Item1}] x LEFT JOIN dbo.Cariler c ON c.CariId=x.CariId AND c.SirketKodu=x.SirketKodu WHERE x.[{detail.Item2}]=h.[{detail.Item3}] AND x.SirketKodu=@company AND COALESCE(x.CariId,0)>0 AND (c.CariId IS NULL OR NOT({customer})))";
        return sql;
    }

    internal async Task<AccountingAuditSnapshot> Load(int year, CancellationToken ct)
    {
        var snapshot = new AccountingAuditSnapshot();
        // Customer columns are read once and shared by every table's SourceScope.
        var schema = await SqlRecordSchema.Read(cn, tx, "Cariler", timeout, ct);
        var customerFields = schema.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var target in Tables)
        {
            var type = target.PropertyType.GetGenericArguments()[0];
            var props = type.GetProperties();
            var table = target.Name;
            var columns = await SqlRecordSchema.Read(cn, tx, table, timeout, ct);
            var fields = columns.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each property of the element type must exist as a column, or the load stops with
            // CardRuleException instead of failing in SQL.
            if (!fields.Contains("SirketKodu") || props.Any(p => !fields.Contains(p.Name)))
                throw new CardRuleException(table + " denetim şeması eksik. ERP şemasını kontrol edin.");
            // The date range only applies to tables that have a Tarih column; the bounds cover the
            // whole calendar year.
            var dates = fields.Contains("Tarih") ? " AND h.Tarih>=@start AND h.Tarih<=@end" : "";
            var parameters = Args(("@start", new DateTime(year, 1, 1)), ("@end", new DateTime(year, 12, 31, 23, 59, 59)));
            // This reads every company row without the access scope; visibility is recorded
            // separately in Allowed.
            var rows = await SqlRowReader.Read(cn, tx, $"SELECT {string.Join(',', props.Select(p => "h.[" + p.Name + "]"))} FROM dbo.[{table}] h WHERE h.SirketKodu=@company{dates}", timeout, ct, parameters);
            var list = (System.Collections.IList)Activator.CreateInstance(target.PropertyType)!;
            foreach (var row in rows)
            {
                var item = Activator.CreateInstance(type)!;
                foreach (var p in props)
                {
                    var v = row[p.Name];
                    // NULL and DBNull leave the property at its default. Values are converted to
                    // the underlying type of a nullable property, using invariant culture.
                    if (v != null && v is not DBNull) p.SetValue(item, Convert.ChangeType(v, Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType, System.Globalization.CultureInfo.InvariantCulture));
                }
                list.Add(item);
            }
            target.SetValue(snapshot, list);
            // The default tuple has a null Table, which marks a table that is not an auditable
            // source.
            var source = Sources.SingleOrDefault(s => s.Table == table);
            if (source.Table != null)
            {
                var scope = SourceScope(table, fields, customerFields);
                var ids = await SqlRowReader.Read(cn, tx, $"SELECT h.[{source.Key}] Id FROM dbo.[{table}] h WHERE h.SirketKodu=@company{dates} AND {scope}", timeout, ct, parameters);
                // Holds the ids of the rows the caller may see, taken from the same date range as
                // the loaded rows.
                snapshot.Allowed[table] = ids.Select(r => Convert.ToInt32(r["Id"])).ToHashSet();
            }
        }
        return snapshot;
    }

    /// <summary>
    /// Module must be in Sources and id must be positive, or ArgumentException is thrown.
    /// </summary>
    internal async Task Note(string module, int id, string? expected, string? note, CancellationToken ct)
    {
        var source = Sources.SingleOrDefault(s => s.Module == module);
        if (source.Table == null || id <= 0) throw new ArgumentException("Denetim belgesi geçersiz.");
        var schema = await SqlRecordSchema.Read(cn, tx, source.Table, timeout, ct);
        var fields = schema.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!fields.Contains("DenetimNotu")) throw new CardRuleException("ERP DenetimNotu alanı eksik.");
        var customer = await SqlRecordSchema.Read(cn, tx, "Cariler", timeout, ct);
        var customerFields = customer.Select(r => Convert.ToString(r["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var scope = SourceScope(source.Table, fields, customerFields);
        // UPDLOCK,HOLDLOCK keeps the row locked until the transaction ends. No row, whether
        // missing or out of scope, gives ErpAccessDeniedException.
        var rows = await SqlRowReader.Read(cn, tx, $"SELECT h.DenetimNotu FROM dbo.[{source.Table}] h WITH(UPDLOCK,HOLDLOCK) WHERE h.[{source.Key}]=@id AND h.SirketKodu=@company AND {scope}", timeout, ct, Args(("@id", id)));
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        // Optimistic check: the stored note must equal the note the client last saw, with NULL
        // treated as empty.
        if ((Convert.ToString(rows[0]["DenetimNotu"]) ?? "") != (expected ?? ""))
            throw new CardRuleException("Denetim notu başka bir kullanıcı tarafından değiştirildi. Denetimi yenileyin.");
        await using var command = new SqlCommand($"UPDATE dbo.[{source.Table}] SET DenetimNotu=@note WHERE [{source.Key}]=@id AND SirketKodu=@company", cn, tx) { CommandTimeout = timeout };
        // A null note clears the column to NULL.
        command.Parameters.Add("@note", System.Data.SqlDbType.NVarChar, 500).Value = note ?? (object)DBNull.Value;
        command.Parameters.AddWithValue("@id", id);
        command.Parameters.AddWithValue("@company", ctx.Company);
        await command.ExecuteNonQueryAsync(ct);
        // The log entry is written in the same transaction as the update.
        await ErpBusinessLog.Write(cn, tx, timeout, ctx.Company, ctx.UserId, ctx.UserName, 13, 10, id, "Muhasebe Denetim Raporu · Denetim Notu · " + module, false, ct);
    }
}
