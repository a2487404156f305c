/*
 * Serves the budget screens over SQL Server: lists and cards for the keys "targets", "groups",
 * "services" and "forecasts", the movement ledger of one service budget, bulk monthly service
 * budgets, a paged group lookup and the sales-target report. Queries run through Read, which adds
 * the actor's company as @company, so the SQL texts can filter by company without passing it
 * themselves. Each workflow method opens a Serializable transaction on the one shared connection.
 * Reads made inside a transaction add UPDLOCK/HOLDLOCK. Writers first compare a client-supplied
 * Version with one rebuilt from the same data shape as the matching read, and throw a 409
 * CardRuleException when they differ. They then write, log through Log inside the same
 * transaction, and commit, or roll back and rethrow.
 */
using Microsoft.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Data;
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The connection is shared by every method and each workflow begins its own transaction on it; the
/// context supplies company, scope, user and access data, and timeout becomes CommandTimeout on
/// every command built here.
/// </summary>
internal sealed class BudgetStore(SqlConnection connection, BudgetContext context, int timeout)
{
    private readonly SqlConnection _connection = connection;
    private readonly BudgetContext _actor = context;
    private readonly int _timeout = timeout;

    #region Rows and versions
    internal Task<List<Dictionary<string, object?>>> Read(SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
        => SqlRowReader.Read(_connection, tx, sql, _timeout, ct, [("@company", _actor.Company), .. args]);
    internal static string Version(object? value) => AccountingVoucherStore.Version(value);
    /// <summary>
    /// The value must be a sequence of row dictionaries, or the cast throws; each row is mapped
    /// through AccountingVoucherStore.Exact lazily.
    /// </summary>
    internal static object? Exact(object? value) => ((IEnumerable<Dictionary<string, object?>>)value!).Select(AccountingVoucherStore.Exact);
    private string Scope(BudgetMode mode) => mode.Key == "groups" ? "(SirketKodu=@company OR SirketKodu IS NULL OR SirketKodu=N'')" : $"[{mode.Company}]=@company";

    /// <summary>
    /// Lists every in-scope row of the mode's table, ordered by group name then Id for groups and
    /// by the id column otherwise; service rows also get totals and balances added as extra
    /// columns.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Rows(string key, SqlTransaction? tx, CancellationToken ct)
    {
        var mode = BudgetRules.Mode(key);
        // The lock hint is added only when a transaction is passed, so rows read for a later write
        // stay locked until commit and the version checked against them cannot change underneath.
        var rows = await Read(tx, $"SELECT * FROM dbo.[{mode.Table}] {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE {Scope(mode)} ORDER BY {(key == "groups" ? "grupadi,Id" : $"[{mode.Id}]")}", ct);
        if (key == "services")
            foreach (var row in rows)
            {
                // One query per service row returns four subtotals: document lines of types 4,3,1
                // and of 8,9,7,6 with a non-zero direction, and free movements of Turu 0 and Turu
                // 1; SUM over no rows gives NULL, which is stored as 0m.
                foreach (var total in (await Read(tx, @"SELECT (SELECT SUM(Net) FROM dbo.BelgeDetaylari WHERE ButceId=@id AND GirisCikisKodu<>0 AND Turu IN(4,3,1)) AlinanHizmetTutari,(SELECT SUM(Net) FROM dbo.BelgeDetaylari WHERE ButceId=@id AND GirisCikisKodu<>0 AND Turu IN(8,9,7,6)) VerilenHizmetTutari,(SELECT SUM(Tutar) FROM dbo.ButceSerbestHareket WHERE ButceId=@id AND Turu=0) SerbestBorc,(SELECT SUM(Tutar) FROM dbo.ButceSerbestHareket WHERE ButceId=@id AND Turu=1) SerbestAlacak",
                    ct, ("@id", row[mode.Id]))).Single())
                    row[total.Key] = total.Value ?? 0m;
                // The three balances come from BudgetRules.Balances and are stored on the row, so
                // they also enter any Version built from these rows.
                var (hizmetBakiye, serbestBakiye, toplamBakiye) = BudgetRules.Balances(N(row, "AlinanHizmetTutari"), N(row, "VerilenHizmetTutari"), N(row, "SerbestBorc"), N(row, "SerbestAlacak"));
                row["HizmetBakiye"] = hizmetBakiye;
                row["SerbestBakiye"] = serbestBakiye;
                row["ToplamBakiye"] = toplamBakiye;
            }
        return rows;
    }
    /// <summary>
    /// Works as both an existence and an ownership check: an id that is missing or outside the
    /// actor's company scope gives a 404 CardRuleException.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Row(string key, int id, SqlTransaction? tx, CancellationToken ct)
    {
        var mode = BudgetRules.Mode(key);
        return (await Read(tx, $"SELECT * FROM dbo.[{mode.Table}] {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE [{mode.Id}]=@id AND {Scope(mode)}",
            ct, ("@id", id))).SingleOrDefault() ?? throw new CardRuleException("Bütçe kaydı bulunamadı veya başka şirkete ait.", 404);
    }
    /// <summary>
    /// Filters only by HEDEF_REF; the callers here reach it after Row has checked the header's
    /// company, or with headers already read under a company filter.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Lines(int id, SqlTransaction? tx, CancellationToken ct)
        => Read(tx, $"SELECT * FROM dbo.REPORT_TBL_RAPORHEDEFDETAY {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE HEDEF_REF=@id ORDER BY ID", ct, ("@id", id));
    /// <summary>
    /// Combines the header with its children into one version string: target detail lines for
    /// targets, every in-scope row sharing the same grupadi for groups, and null for services and
    /// forecasts.
    /// </summary>
    internal async Task<string> RecordVersion(string key, int id, SqlTransaction? tx, CancellationToken ct)
    {
        var header = await Row(key, id, tx, ct);
        object? children = key == "targets" ? await Lines(id, tx, ct) : null;
        if (key == "groups")
            children = await Read(tx, $"SELECT * FROM dbo.ST_TABLO_RAPOR_URUNGRUP {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE grupadi=@name AND {Scope(BudgetRules.Mode(key))} ORDER BY Id", ct, ("@name", header["grupadi"]));
        return Version(new { header, children });
    }
    /// <summary>
    /// The table's schema is read and the values checked against it before writing; callers treat
    /// the result as the written row's id, so inserting with id 0 yields the new id.
    /// </summary>
    internal async Task<int> Write(SqlTransaction tx, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(_connection, tx, table, _timeout, ct), values, false);
        return await SqlRecordWriter.Write(_connection, tx, table, key, id, values, _timeout, ct);
    }
    internal async Task Exec(SqlTransaction? tx, string sql, CancellationToken ct, params (string Name, object? Value)[] args)
    {
        using var command = new SqlCommand(sql, _connection, tx) { CommandTimeout = _timeout };
        foreach (var (k, v) in args) command.Parameters.AddWithValue(k, v ?? DBNull.Value);
        await command.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// Unknown keys pass through unchanged, which is how free-text actions such as "Serbest hareket
    /// ekle" keep their own text in the log.
    /// </summary>
    internal static string AuditName(string key) => key switch { "targets" => "Satış Hedefi", "groups" => "Dinamik Grup", "services" => "Hizmet Bütçesi", "forecasts" => "Finansal Tahmin", _ => key };
    /// <summary>
    /// For example "targets" gives "Web App · Bütçe · Satış Hedefi · ".
    /// </summary>
    internal static string AuditPrefix(string key) => $"Web App · Bütçe · {AuditName(key)} · ";
    /// <summary>
    /// The action is either "key · verb" or free text; added, deleted and details are forwarded to
    /// ErpBusinessLog.Write with the actor's company and user.
    /// </summary>
    internal Task Log(SqlTransaction? tx, int id, string action, CancellationToken ct, bool added = false, bool deleted = false, string? details = null)
    {
        // Splits only at the first separator; "forecasts · approve" becomes "Finansal Tahmin ·
        // Onaylandı Yap", "Bütçe hareketi · seen" becomes "Bütçe hareketi · Hesap Görüldü", and
        // "Toplu tanım" has no verb part.
        var parts = action.Split(" · ", 2);
        var op = parts.Length < 2 ? "" : parts[1] switch { "save" => "Kaydet", "delete" => "Sil", "approve" => "Onaylandı Yap", "unapprove" => "Onaylanmadı Yap", "seen" => "Hesap Görüldü", "unseen" => "Hesap Görülmedi", var raw => raw };
        var visibleAction = $"{AuditName(parts[0])}{(parts.Length == 2 ? $" · {op}" : "")}";
        // Forecast actions are written with 1 in that argument and every other action with 34; the
        // record id is the one given by the caller.
        return ErpBusinessLog.Write(_connection, tx, _timeout, _actor.Company, _actor.UserId, _actor.UserName, action.StartsWith("forecasts ·", StringComparison.Ordinal) ? 1 : 34, 1, id, "Bütçe · " + visibleAction, added, ct, deleted, details: details);
    }

    /// <summary>
    /// Runs save, delete, approve or unapprove for one budget record in a single Serializable
    /// transaction, with one log entry at the end except when an approval state is already as
    /// requested.
    /// </summary>
    internal async Task<object> Command(string key, string action, BudgetCommand input, CancellationToken ct)
    {
        // A stale screen from another user or company session fails with 409 before any
        // transaction is opened.
        if (input.Scope != _actor.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın.", 409);
        var mode = BudgetRules.Mode(key);
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            Dictionary<string, object?>? old = null;
            // Id 0 means a new record and skips the version check; an existing id must be in scope
            // (404 otherwise) and still match the version the client loaded.
            if (input.Id > 0)
            {
                old = await Row(key, input.Id, tx, ct);
                if (input.Version != await RecordVersion(key, input.Id, tx, ct))
                    throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden açın.", 409);
            }
            var id = input.Id;
            if (action == "save")
            {
                // The company column is overwritten after parsing, so the stored company is always
                // the actor's, whatever the input held.
                var values = BudgetRules.Parse(mode, input, old);
                values[mode.Company] = _actor.Company;
                // Keep a forecast's persisted bucket when the operator leaves its type text unchanged.
                if (key == "forecasts" && old is not null && Equals(values["TuruYazi"], old["TuruYazi"]))
                    values.Remove("Turu");
                // A value outside a field's option list is accepted only when it equals the stored
                // value; for example a stored legacy "X" can be saved again unchanged, but a new
                // record or a changed value of "X" is refused.
                foreach (var f in mode.Fields.Where(f => f.Options != null))
                    if (!f.Options.Contains(Convert.ToString(values[f.Key])!) && (old == null || !Equals(values[f.Key], old!.GetValueOrDefault(f.Key))))
                        throw new ArgumentException($"{f.Label} için desteklenen bir değer seçin.");
                if (key == "services")
                {
                    // Code uniqueness within the company is checked only when the code is new or
                    // changed; for a new record @id is 0, so every existing row with that code
                    // counts, and the locked read makes a concurrent inserter wait.
                    if (old == null || !Equals(old["Kodu"], values["Kodu"]))
                    {
                        var rows = await Read(tx, "SELECT Id FROM dbo.ButceTanimlari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Id<>@id",
                            ct, ("@code", values["Kodu"]), ("@id", id));
                        if (rows.Count > 0) throw new ArgumentException("Bütçe Kodu başka bir kartta kullanılıyor.");
                    }
                    // Insert stamps Ekleyen and EklemeTarihi, update stamps Duzenleyen and
                    // DuzenlemeTarihi, using the server's local time.
                    values[id == 0 ? "Ekleyen" : "Duzenleyen"] = _actor.UserName + " · Web App"; values[id == 0 ? "EklemeTarihi" : "DuzenlemeTarihi"] = DateTime.Now;
                }
                if (key == "targets")
                {
                    // A line code passes when it is an active salesperson of the company or
                    // already appears on this target's stored lines, so inactive salespeople kept
                    // on an existing target can still be saved.
                    var allowed = await Read(tx, "SELECT Kodu FROM dbo.Plasiyer WHERE SirketKodu=@company AND Aktif=1", ct);
                    var previous = id > 0 ? await Lines(id, tx, ct) : [];
                    if (input.Lines.Any(l => !allowed.Any(r => Convert.ToString(r["Kodu"]) == l.Code) && !previous.Any(r => Convert.ToString(r["ST_KOD"]) == l.Code)))
                        throw new ArgumentException("Satış Tems(Plasiyer) seçimi geçersiz.");
                    // The product group must name an existing group unless the saved group is
                    // unchanged from the stored one.
                    var groups = await Rows("groups", tx, ct);
                    if (!groups.Any(r => Equals(r["grupadi"], values["URUN_GRUP"])) && (old == null || !Equals(old["URUN_GRUP"], values["URUN_GRUP"])))
                        throw new ArgumentException("Ürün Grubu seçin.");
                    values[id == 0 ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi"] = _actor.UserName + " · Web App";
                    values[id == 0 ? "EkleyenKullaniciId" : "DuzeltenKullaniciId"] = _actor.UserId; values[id == 0 ? "EklemeZamani" : "DuzeltmeZamani"] = DateTime.Now;
                }
                // Group definitions can only be inserted or deleted; an edit of an existing group
                // is refused after validation but before any write.
                if (key == "groups" && id > 0) throw new ArgumentException("ERP dinamik grup tanımı yeni kayıt ve silme ile yönetilir.");
                // For an insert this replaces 0 with the new id, which the detail lines and the
                // final log then use.
                id = await Write(tx, mode.Table, mode.Id, id, values, ct);
                if (key == "targets")
                {
                    // Detail lines are replaced as a whole: all stored lines are deleted and each
                    // input line is inserted anew, so an empty Lines array leaves the target with
                    // none.
                    await Exec(tx, "DELETE dbo.REPORT_TBL_RAPORHEDEFDETAY WHERE HEDEF_REF=@id", ct, ("@id", id));
                    foreach (var t in input.Lines) await Write(tx, "REPORT_TBL_RAPORHEDEFDETAY", "ID", 0,
                        new() { ["HEDEF_REF"] = id, ["ST_KOD"] = t.Code, ["HEDEF"] = t.Target, ["PRIMORAN"] = t.Commission }, ct);
                }
            }
            else if (action == "delete")
            {
                // Delete needs an existing record; old is only set when input.Id was above 0.
                if (old == null) throw new ArgumentException("Silinecek kayıt seçin.");
                // Detail lines go before the header; if a later check throws, the whole
                // transaction rolls back, including this delete.
                if (key == "targets")
                    await Exec(tx, "DELETE dbo.REPORT_TBL_RAPORHEDEFDETAY WHERE HEDEF_REF=@id", ct, ("@id", id));
                // A service referenced by any document line or free movement cannot be deleted;
                // one row from either side is enough to block it.
                var used = key == "services" ? await Read(tx, "SELECT TOP(1) ID FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE ButceId=@id UNION ALL SELECT TOP(1) Id FROM dbo.ButceSerbestHareket WITH(UPDLOCK,HOLDLOCK) WHERE ButceId=@id", ct, ("@id", id)) : [];
                if (used.Count > 0) throw new ArgumentException("Bütçe tanımı belgelerde veya serbest hareketlerde kullanılmış; silinemez.");
                if (key == "groups")
                {
                    // A group is stored as several rows sharing one name, so all of them are
                    // deleted; their ids are read first so each extra row gets its own log entry,
                    // while the row with the requested id is logged by the common Log call below.
                    var matches = await Read(tx, "SELECT Id FROM dbo.ST_TABLO_RAPOR_URUNGRUP WITH(UPDLOCK,HOLDLOCK) WHERE grupadi=@name AND " + Scope(mode), ct, ("@name", old["grupadi"]));
                    await Exec(tx, "DELETE dbo.ST_TABLO_RAPOR_URUNGRUP WHERE grupadi=@name AND " + Scope(mode), ct, ("@name", old["grupadi"]), ("@company", _actor.Company));
                    foreach (var row in matches.Where(r => Convert.ToInt32(r["Id"]) != id))
                        await Log(tx, Convert.ToInt32(row["Id"]), "groups · delete", ct, deleted: true, details: ErpBusinessLog.Card(null, old["grupadi"], old.GetValueOrDefault("aciklama")));
                }
                else
                    await Exec(tx, $"DELETE dbo.[{mode.Table}] WHERE [{mode.Id}]=@id", ct, ("@id", id));
            }
            else if (key == "forecasts" && action is "approve" or "unapprove")
            {
                if (old == null) throw new ArgumentException("Tahmin seçin.");
                // A NULL or false Onaylandi counts as not approved; if the record is already in
                // the requested state, the transaction commits with no write and no log and the
                // result reports Changed as false.
                if ((old["Onaylandi"] is true) == (action == "approve"))
                {
                    await tx.CommitAsync(ct);
                    return new { Id = id, Changed = false, Message = action == "approve" ? "Bu kayıt zaten onaylanmış." : "Bu kayıt zaten onaylı değil." };
                }
                // Approve sets the flag, approver and date; unapprove clears the approver and date
                // to null. Only these three columns are validated and written.
                await Write(tx, mode.Table, mode.Id, id, new()
                {
                    ["Onaylandi"] = action == "approve",
                    ["Onaylayan"] = action == "approve" ? _actor.UserName + " · Web App" : null,
                    ["OnayTarihi"] = action == "approve" ? DateTime.Now : null
                }, ct);
            }
            else throw new ArgumentException("Bütçe komutu geçersiz.");
            // One entry per command; added is set only for a save of a new record, and a group
            // delete also records the group's name and description as card details.
            await Log(tx, id, key + " · " + action, ct, added: input.Id == 0, deleted: action == "delete", details: key == "groups" && action == "delete" ? ErpBusinessLog.Card(null, old!["grupadi"], old.GetValueOrDefault("aciklama")) : null);
            await tx.CommitAsync(ct); return new { Id = id, Changed = true };
        }
        catch { if (tx.Connection != null) await tx.RollbackAsync(CancellationToken.None); throw; }
    }
    /// <summary>
    /// A missing key or null value counts as 0; other values convert with invariant culture, so the
    /// string "12.5" gives 12.5.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string, object?> r, string key)
        => r.GetValueOrDefault(key) == null ? 0m : Convert.ToDecimal(r[key], CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns one page of codes and names from one of four tables chosen by Kind, filtered by the
    /// actor's access scope, a search text and grid filters, plus the total match count.
    /// </summary>
    internal async Task<object> GroupLookup(BudgetLookupQuery query, CancellationToken ct)
    {
        // Permissions/filters stay server-side over ERP company/card columns.
        if (query.Kind is < 0 or > 3 || query.Search?.Length > 100 || query.Page < 1 || query.PageSize is < 1 or > 100) throw new ArgumentException("Grup seçimi, sayfa veya arama geçersiz.");
        // Kind 0 also exposes material columns; every column is typed as text for the filter
        // builder, and only these keys are accepted as sort columns.
        var base_ = query.Kind == 0 ? new[] { "id", "code", "name", "unit", "category", "subcategory", "brand" } : new[] { "id", "code", "name" };
        var fields = base_.ToDictionary(k => k, _ => "text");
        // The sort key is inserted into ORDER BY in brackets, so it must be one of the known
        // column names.
        if (!fields.ContainsKey(query.Sort)) throw new ArgumentException("Grup seçim sırası geçersiz.");
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            // Kind 0 to 3 picks Malzemeler, MalzemeKategorileri, MalzemeAltKategoriler or
            // MalzemeGruplari with that table's code column; Kind was checked to lie in range
            // above.
            var (table, code) = new[] { ("Malzemeler", "Kodu"), ("MalzemeKategorileri", "Kategorikodu"), ("MalzemeAltKategoriler", "AltKategorikodu"), ("MalzemeGruplari", "GrupKodu") }[query.Kind];
            // The access predicate is built for alias m; the @codes and @departments parameters
            // added below are JSON arrays for that predicate to use.
            var scope = await new SqlFinancialReportScope(_connection, tx, _actor.Access, _timeout).Where(table, "m", ct);
            await using var q = new SqlCommand { Connection = _connection, Transaction = tx, CommandTimeout = _timeout };
            q.Parameters.AddWithValue("@company", _actor.Company);
            q.Parameters.AddWithValue("@codes", JsonSerializer.Serialize(_actor.Access.Codes));
            q.Parameters.AddWithValue("@departments", JsonSerializer.Serialize(_actor.Access.Departments));
            q.Parameters.AddWithValue("@search", query.Search ?? "");
            var extra = query.Kind == 0 ? "," + MaterialLookupPresentation.Columns("m") : "";
            // The same CTE feeds both the count and the page query, so the total and the rows see
            // one filter; id and code are the same column.
            var cte = $"WITH choices AS(SELECT m.[{code}] id,m.[{code}] code,m.Adi name {extra} FROM dbo.[{table}] m WHERE {scope}) ";
            // An empty search matches every row; otherwise the search must occur within "code
            // name". GridSqlFilters.Build also adds its own parameters to q.
            var where = "(@search=N'' OR CHARINDEX(@search,code+N' '+name)>0) AND " + GridSqlFilters.Build(query.Filters, q, fields);
            q.CommandText = cte + "SELECT COUNT_BIG(*) FROM choices WHERE " + where;
            var total = Convert.ToInt64(await q.ExecuteScalarAsync(ct));
            // Offset is (Page − 1) × PageSize, e.g. page 3 of size 20 skips 40 rows; checked
            // arithmetic throws on overflow instead of wrapping.
            q.Parameters.AddWithValue("@offset", checked((query.Page - 1) * query.PageSize)); q.Parameters.AddWithValue("@size", query.PageSize);
            // Sorting by a column that may repeat adds code as a tie-breaker so pages do not
            // overlap or skip rows; code and id are already that column.
            var tie = query.Sort is "code" or "id" ? "" : ",[code]";
            q.CommandText = cte + $"SELECT * FROM choices WHERE {where} ORDER BY [{query.Sort}] {(query.Descending ? "DESC" : "ASC")}{tie} OFFSET @offset ROWS FETCH NEXT @size ROWS ONLY";
            var rows = new List<Dictionary<string, object?>>();
            await using var reader = await q.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var values = new Dictionary<string, object?>();
                for (var i = 0; i < reader.FieldCount; i++) values[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(values);
            }
            // The reader must be closed before the transaction can commit on the same connection.
            await reader.CloseAsync();
            await tx.CommitAsync(ct);
            return new { Rows = rows, Total = total, Scope = false };
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Throws ErpAccessDeniedException when any directed document line assigned to a company
    /// service budget (or to the given id when it is not 0) is outside the actor's document scope,
    /// belongs to a customer outside the customer scope, or is hidden while the actor may not see
    /// hidden documents.
    /// </summary>
    internal async Task DemandServiceScope(SqlTransaction tx, CancellationToken ct, int id = 0)
    {
        var scoped = new SqlFinancialReportScope(_connection, tx, _actor.Access, _timeout);
        var documentScope = await scoped.Where("BelgeDetaylari", "d", ct);
        var customerScope = await scoped.Where("Cariler", "c", ct);
        // Lines without a matching customer skip the customer test because of the LEFT JOIN; the
        // JSON lists are parameters for the scope predicates built above.
        var hidden = await Read(tx, $@"SELECT TOP(1) d.ID FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId WHERE d.ButceId IN(SELECT Id FROM dbo.ButceTanimlari WHERE SirketKodu=@company) AND (@id=0 OR d.ButceId=@id) AND d.GirisCikisKodu<>0 AND (NOT ({documentScope}) OR (c.CariId IS NOT NULL AND NOT ({customerScope})) OR (@hidden=0 AND d.GizliBelge=1))",
            ct, ("@id", id), ("@hidden", _actor.CanHidden), ("@codes", JsonSerializer.Serialize(_actor.Access.Codes)), ("@departments", JsonSerializer.Serialize(_actor.Access.Departments)), ("@types", JsonSerializer.Serialize(_actor.Access.HiddenTypes)));
        if (hidden.Count > 0) throw new ErpAccessDeniedException();
    }
    /// <summary>
    /// Checks the service exists in scope and that the actor may see all of its lines, then returns
    /// its document lines and free movements, each with a running balance.
    /// </summary>
    internal async Task<(List<Dictionary<string, object?>> Transactions, List<Dictionary<string, object?>> Free)> MovementRows(int id, SqlTransaction? tx, CancellationToken ct)
    {
        _ = await Row("services", id, tx, ct); await DemandServiceScope(tx!, ct, id);
        // Direction 1 goes to the debit columns and −1 to the credit ones, both net and
        // VAT-inclusive; rows sort by seen date first, and since NULL sorts first ascending in SQL
        // Server, lines not yet seen come before seen ones.
        var tranSql = "SELECT d.ID,d.Tarih,d.No,d.Aciklama,d.ButceHesapGoruldu,d.ButceHesapGorulmeTarihi,d.BelgeId,d.Turu,d.BolumKodu,d.GizliBelge,c.Kodu CariKodu,c.Adi CariAdi,CASE WHEN d.GirisCikisKodu=1 THEN d.Net ELSE 0 END Borc,CASE WHEN d.GirisCikisKodu=-1 THEN d.Net ELSE 0 END Alacak,CASE WHEN d.GirisCikisKodu=1 THEN d.GenelTutar ELSE 0 END KdvliBorc,CASE WHEN d.GirisCikisKodu=-1 THEN d.GenelTutar ELSE 0 END KdvliAlacak,CASE WHEN d.Turu<=9 THEN b.EklemeZamani ELSE d.Tarih END KayitTarihi FROM dbo.BelgeDetaylari d LEFT JOIN dbo.Cariler c ON c.CariId=d.CariHesapId LEFT JOIN dbo.Belgeler b ON b.BelgeId=d.BelgeId WHERE d.SirketKodu=@company AND d.ButceId=@id AND d.GirisCikisKodu<>0 ORDER BY d.ButceHesapGorulmeTarihi,d.Tarih,d.ID";
        var documents = await Read(tx, tranSql, ct, ("@id", id));
        var free = await Read(tx, "SELECT *,CASE WHEN Turu=0 THEN Tutar ELSE 0 END Borc,CASE WHEN Turu=1 THEN Tutar ELSE 0 END Alacak FROM dbo.ButceSerbestHareket WHERE ButceId=@id ORDER BY Id", ct, ("@id", id));
        foreach (var list in new[] { documents, free })
        {
            var balance = 0m; var kdvli = 0m;
            // The running balance follows the list order; debits 100, credit 30, debit 50 give
            // Bakiye 100, 70, 120.
            foreach (var r in list) { balance += N(r, "Borc") - N(r, "Alacak"); r["Bakiye"] = balance;
                // Only document lines carry VAT-inclusive amounts, so only they get KdvliBakiye.
                if (list == documents) { kdvli += N(r, "KdvliBorc") - N(r, "KdvliAlacak"); r["KdvliBakiye"] = kdvli; }
            }
        }
        return (documents, free);
    }
    /// <summary>
    /// The version is built after the balances are added, and from the same anonymous shape
    /// (header, Transactions, free) that MovementCommand rebuilds, so any change to the ledger
    /// changes it.
    /// </summary>
    internal async Task<object> Movements(int id, CancellationToken ct)
    {
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try { var header = await Row("services", id, tx, ct); var rows = await MovementRows(id, tx, ct); var version = Version(new { header, rows.Transactions, free = rows.Free }); await tx.CommitAsync(ct); return new { Id = id, Scope = _actor.Scope, Version = version, Header = CardRecordValues.Text(header), Transactions = Exact(rows.Transactions), Free = Exact(rows.Free) }; }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }
    /// <summary>
    /// ParentId is the service whose ledger is changed; the whole ledger, including balances, must
    /// match the version the client loaded.
    /// </summary>
    internal async Task<object> MovementCommand(string action, BudgetCommand input, CancellationToken ct)
    {
        if (input.Scope != _actor.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var header = await Row("services", input.ParentId, tx, ct);
            var rows = await MovementRows(input.ParentId, tx, ct);
            if (input.Version != Version(new { header, rows.Transactions, free = rows.Free })) // Same shape as Movements().
                throw new CardRuleException("Bütçe hareketleri değişti. Yenileyin.", 409);
            if (action == "free-save")
            {
                var v = input.Values ?? throw new ArgumentException("Serbest hareket alanları eksik.");
                // Turu must be the string "0" or "1", which also makes the int.Parse below
                // succeed; missing No and Aciklama are stored as empty text.
                var t = v.GetValueOrDefault("Turu"); if (t is not ("0" or "1")) throw new ArgumentException("Serbest hareket türü geçersiz.");
                // Free movements are only inserted here, never updated; the date and amount are
                // converted by BudgetRules with the field name for its messages.
                var id = await Write(tx, "ButceSerbestHareket", "Id", 0, new() { ["ButceId"] = input.ParentId, ["Tarih"] = BudgetRules.Date(v.GetValueOrDefault("Tarih") ?? "", "Tarih"), ["Turu"] = int.Parse(v["Turu"]), ["No"] = v.GetValueOrDefault("No") ?? "", ["Aciklama"] = v.GetValueOrDefault("Aciklama") ?? "", ["Tutar"] = BudgetRules.Number(v.GetValueOrDefault("Tutar") ?? "", "Tutar") }, ct);
                await Log(tx, id, "Serbest hareket ekle", ct, added: true);
            }
            else if (action == "free-delete")
            {
                // The movement must belong to the ledger just read for this parent, and the delete
                // is also restricted to that parent.
                if (!rows.Free.Any(r => Convert.ToInt32(r["Id"]) == input.Id)) throw new ErpAccessDeniedException();
                await Exec(tx, "DELETE dbo.ButceSerbestHareket WHERE Id=@id AND ButceId=@parent", ct, ("@id", input.Id), ("@parent", input.ParentId));
                await Log(tx, input.Id, "Serbest hareket sil", ct, deleted: true);
            }
            else if (action is "seen" or "unseen")
            {
                if (input.Ids == null || input.Ids.Length == 0 || input.Ids.Any(id => !rows.Transactions.Any(r => Convert.ToInt32(r["ID"]) == id))) throw new ErpAccessDeniedException(); // ERP marks only visible lines of this service.
                // Distinct keeps a repeated id from being updated and logged twice.
                foreach (var id in input.Ids.Distinct())
                {
                    // Seen stores the current time as the seen date; unseen clears the flag and
                    // sets the date to null.
                    await Exec(tx, "UPDATE dbo.BelgeDetaylari SET ButceHesapGoruldu=@seen,ButceHesapGorulmeTarihi=@date WHERE ID=@id AND ButceId=@parent", ct,
                        ("@id", id), ("@parent", input.ParentId), ("@seen", action == "seen"), ("@date", action == "seen" ? DateTime.Now : null));
                    await Log(tx, id, "Bütçe hareketi · " + action, ct);
                }
            }
            else throw new ArgumentException("Hareket komutu geçersiz.");
            await tx.CommitAsync(ct); return new { Saved = true };
        }
        catch { if (tx.Connection != null) await tx.RollbackAsync(CancellationToken.None); throw; }
    }

    /// <summary>
    /// Returns the bulk-defined service budgets of one year after checking the actor may see every
    /// service line of the company.
    /// </summary>
    internal async Task<object> Monthly(int year, CancellationToken ct)
    {
        if (year is < 2000 or > 2100) throw new ArgumentException("Yıl 2000–2100 arasında olmalıdır.");
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
        await DemandServiceScope(tx!, ct);
        var rows = await Rows("services", tx, ct);
        await tx!.CommitAsync(ct);
        // The version covers all service rows of the company, not only the returned year, matching
        // the check SaveMonthly makes.
        return new { Year = year, Scope = _actor.Scope, Version = Version(rows), Rows = Exact(rows.Where(r => r["TopluTanim"] is true && Convert.ToInt32(r["TopluYil"]) == year).ToList()) };
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Creates or updates one service budget per line and non-zero month, named and coded from the
    /// line code, year and month.
    /// </summary>
    internal async Task<object> SaveMonthly(BudgetCommand input, CancellationToken ct)
    {
        if (input.Scope != _actor.Scope) throw new CardRuleException("Kullanıcı/şirket oturumu değişti.", 409);
        // Each line needs a non-blank code and exactly twelve amounts, January first.
        if (input.Year is < 2000 or > 2100 || input.Months == null || input.Months.Length == 0 || input.Months.Any(l => string.IsNullOrWhiteSpace(l.Code) || l.Amounts == null || l.Amounts.Length != 12))
            throw new ArgumentException("En az bir bütçe satırı ve on iki aylık tutar girin.");
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
            var rows = await Rows("services", tx, ct);
            if (input.Version != Version(rows)) throw new CardRuleException("Bütçe tanımları değişti. Yenileyin.", 409);
            foreach (var line in input.Months)
                for (var month = 1; month <= 12; month++)
                {
                    // A zero month creates nothing and leaves any existing row for that month as
                    // it is.
                    var amount = line.Amounts![month - 1]; if (amount == 0) continue;
                    // Line code "B1" for March 2024 gives "B1-2024-3", with no zero padding.
                    var code = $"{line.Code.Trim()}-{input.Year}-{month}";
                    // Existing rows are found by code among the company's service rows, which the
                    // loop keeps current below, so two input lines with the same code update the
                    // row just inserted instead of inserting twice.
                    var old = rows.FirstOrDefault(r => Equals(r["Kodu"], code));
                    // The period runs from the first to the last day of the month, e.g. February
                    // 2024 gives 2024-02-01 to 2024-02-29.
                    var date = new DateTime(input.Year, month, 1);
                    var values = new Dictionary<string, object?> { ["SirketKodu"] = _actor.Company, ["Kodu"] = code, ["Adi"] = $"{(string.IsNullOrWhiteSpace(line.Name) ? line.Code : line.Name)} - {BudgetRules.Months[month - 1]} {input.Year}", ["HarcamaHedefi"] = amount, ["Baslangic"] = date, ["Bitis"] = date.AddMonths(1).AddDays(-1), ["TopluTanim"] = true, ["TopluAy"] = month, ["TopluYil"] = input.Year };
                    values[old == null ? "Ekleyen" : "Duzenleyen"] = _actor.UserName + " · Web App"; values[old == null ? "EklemeTarihi" : "DuzenlemeTarihi"] = DateTime.Now;
                    // Only new rows are set active; updates leave Aktif as stored.
                    if (old == null) values["Aktif"] = true;
                    var id = await Write(tx, "ButceTanimlari", "Id", old == null ? 0 : Convert.ToInt32(old["Id"]), values, ct);
                    await Log(tx, id, "Toplu tanım", ct, added: old == null);
                    if (old == null) { values["Id"] = id; rows.Add(values); } else foreach (var p in values) old[p.Key] = p.Value;
                }
            await tx.CommitAsync(ct); return new { Saved = true };
        }
        catch { if (tx != null && tx.Connection != null) await tx.RollbackAsync(CancellationToken.None); throw; }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Wraps the report rows for output and echoes the grouping so the client knows how rows were
    /// built.
    /// </summary>
    internal async Task<object> TargetReport(BudgetTargetFilter filter, CancellationToken ct)
    {
        var rows = await TargetRows(filter, ct);
        return new { Rows = Exact(rows), filter.GroupBy };
    }

    internal async Task<List<Dictionary<string, object?>>> TargetRows(BudgetTargetFilter filter, CancellationToken ct)
    {
        // Dates must fit SQL Server's datetime range, grouping and output must be known values,
        // and a non-empty type must be a supported target type.
        if (filter.From.Year < 1753 || filter.To.Year > 9998 || filter.From > filter.To || filter.GroupBy is not ("product" or "salesperson" or "totals") || filter.Output is not ("report" or "table") || (filter.Type != "" && !BudgetRules.TargetTypes.Contains(filter.Type))) throw new ArgumentException("Hedef raporu filtreleri geçersiz.");
        bool totals = filter.GroupBy == "totals";
        // Target totals are produced only as a report, never as a table.
        if (totals && filter.Output == "table") throw new ArgumentException("Tablo olarak hedef toplamları alınamaz. Rapor seçeneğini seçin.");
        await using var tx = (SqlTransaction)await _connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        try
        {
        // For a product table the end is pushed to the last second of the To day, e.g. To
        // 2024-03-31 gives 2024-03-31 23:59:59; otherwise it stays at midnight.
        var (from, to) = (filter.From.Date, filter.Output == "table" && filter.GroupBy == "product" ? filter.To.Date.AddDays(1).AddSeconds(-1) : filter.To.Date);
        // Selects followed targets of the company whose period contains the from date or the to
        // date; Main with Other gives all targets, Main alone gives only main targets, and no Main
        // gives only non-main ones.
        var headers = await Read(tx, "SELECT * FROM dbo.REPORT_TBL_RAPORHEDEF WHERE SIRKETNO=@company AND TAKIPTE=1 AND ((TARIH_BAS<=@from AND TARIH_BIT>=@from) OR (TARIH_BAS<=@to AND TARIH_BIT>=@to)) AND ((@main=1 AND (@other=1 OR ANA_HEDEF=1)) OR (@main=0 AND ANA_HEDEF=0)) AND (@type=N'' OR HEDEF_TUR=@type) ORDER BY ID",
            ct, ("@from", from), ("@to", to), ("@main", filter.Main), ("@other", filter.Other), ("@type", filter.Type));
        // The salesperson range is applied only when targetless salespeople are requested outside
        // totals; otherwise every active salesperson is listed.
        var people = await Read(tx, @"SELECT Kodu code,Adi name FROM dbo.Plasiyer WHERE SirketKodu=@company AND Aktif=1 AND (@include=0 OR Kodu BETWEEN @sellerFrom AND @sellerTo) ORDER BY Kodu",
            ct, ("@include", !totals && filter.IncludeWithoutTarget), ("@sellerFrom", filter.SalespersonFrom), ("@sellerTo", filter.SalespersonTo));
        // Scope predicates use XML lists and are built once for the three aliases, then reused by
        // every sales query below.
        var scope = new SqlFinancialReportScope(_connection, tx, _actor.Access, _timeout, SqlXmlList.Rows);
        var dScope = await scope.Where("BelgeDetaylari", "d", ct);
        var mScope = await scope.Where("Malzemeler", "m", ct);
        var cScope = await scope.Where("Cariler", "customer", ct);
        var items = new List<Dictionary<string, object?>>();
        foreach (var header in headers)
        {
            var id = Convert.ToInt32(header["ID"]);
            var lines = await Lines(id, tx, ct);
            var type = Convert.ToString(header["HEDEF_TUR"])!;
            // One target with an unsupported type stops the whole report with a 409.
            if (!BudgetRules.TargetTypes.Contains(type)) throw new CardRuleException("Hedef türü desteklenmiyor: " + type + ". Hedef tanımından düzeltin.", 409);
            // The group's first row by Id supplies the rule text; its parsed field is the material
            // column the rule tests.
            var rows = await Read(tx, "SELECT TOP(1) * FROM dbo.ST_TABLO_RAPOR_URUNGRUP WHERE grupadi=@group AND " + Scope(BudgetRules.Mode("groups")) + " ORDER BY Id", ct, ("@group", header["URUN_GRUP"]));
            var group = rows.SingleOrDefault() ?? throw new CardRuleException("Hedef ürün grubu bulunamadı: " + header["URUN_GRUP"], 409);
            var rule = BudgetGroupRules.Parse(Convert.ToString(group["cumle"]) ?? "");
            var column = rule.Field;
            // Totals make one pair with no code and no line; product grouping with targetless
            // salespeople makes one pair per listed salesperson with their line or null;
            // salesperson grouping makes one per distinct line code; otherwise one per line.
            var pairs = totals ? [("", (Dictionary<string, object?>?)null)] :
                filter.GroupBy == "product" && filter.IncludeWithoutTarget ? people.Select(p => { var code = Convert.ToString(p["code"]) ?? ""; return (code, lines.FirstOrDefault(l => Code(l) == code)); })
                : (filter.GroupBy == "salesperson" ? lines.DistinctBy(Code) : lines).Select(l => (Code(l), (Dictionary<string, object?>?)l));
            foreach (var (code, line) in pairs)
            {
                // With this option, codes outside the listed salespeople are skipped.
                if (filter.GroupBy == "salesperson" && filter.IncludeWithoutTarget && !people.Any(p => Equals(p["code"], code))) continue;
                await using var q = new SqlCommand { Connection = _connection, Transaction = tx, CommandTimeout = _timeout };
                // Text from SqlXmlList.Materialize for each XML parameter is placed before the
                // query.
                var parameters = SqlXmlList.Materialize("@codes") + SqlXmlList.Materialize("@departments") + SqlXmlList.Materialize("@types");
                (string Name, object? Value)[] args = [("@company", _actor.Company), ("@from", header["TARIH_BAS"]),
                    ("@to", type == "Nokta" ? header["TARIH_BIT"] : ((DateTime)header["TARIH_BIT"]!).Date.AddDays(1).AddSeconds(-1)), ("@code", code), ("@totals", totals),
                    ("@codes", SqlXmlList.Serialize(_actor.Access.Codes)), ("@departments", SqlXmlList.Serialize(_actor.Access.Departments)), ("@types", SqlXmlList.Serialize(_actor.Access.HiddenTypes)),
                    ("@first", rule.From), ("@last", rule.To)];
                // XML lists go in as typed Xml parameters; nulls become DBNull.
                foreach (var (name, argument) in args)
                    if (argument is SqlXmlList.Parameter xml) q.Parameters.Add(name, System.Data.SqlDbType.Xml).Value = xml.Xml;
                    else q.Parameters.AddWithValue(name, argument ?? DBNull.Value);
                string predicate;
                // A range rule tests the column with BETWEEN; a value rule matches it against the
                // XML list of values.
                if (rule.Range) predicate = $"m.[{column}] BETWEEN @first AND @last";
                else
                {
                    q.Parameters.Add("@values", System.Data.SqlDbType.Xml).Value = SqlXmlList.Serialize(rule.Values).Xml;
                    parameters += SqlXmlList.Materialize("@values");
                    predicate = $"m.[{column}] IN(SELECT value FROM {SqlXmlList.Rows("@values")})";
                }
                // Amounts are multiplied by the direction and −1, so lines with direction −1 add
                // and lines with 1 subtract; Koli divides by Brm2Carpan with 0 treated as 1; the
                // default counts distinct customers plus one if any line has none, e.g. A, A, B
                // and one without gives 3.
                var value = type switch { "Net TL" => "SUM(d.Net*d.GirisCikisKodu*-1)", "Brüt TL" => "SUM(d.Brut*d.GirisCikisKodu*-1)", "Genel TL" => "SUM(d.GenelTutar*d.GirisCikisKodu*-1)", "Adet" => "SUM(d.AnaMiktari*d.GirisCikisKodu*-1)", "Koli" => "SUM((d.AnaMiktari*d.GirisCikisKodu*-1)/(CASE WHEN m.Brm2Carpan=0 THEN 1 ELSE m.Brm2Carpan END))", "Kg" => "SUM(d.AnaMiktari*d.GirisCikisKodu*-1*m.Brm1NetKg)", _ => "COUNT(DISTINCT d.CariHesapId)+CASE WHEN COUNT(*)>COUNT(d.CariHesapId) THEN 1 ELSE 0 END" };
                // The customer-count type left-joins customers, accepts lines without a customer
                // and uses types 7,8,9; other types require an in-scope customer, a non-zero
                // direction and no EmanetSevkId. The salesperson filter applies unless totals, and
                // hidden documents are excluded when the actor may not see them.
                q.CommandText = parameters + $"SELECT {value} FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId {(type == "Nokta" ? "LEFT JOIN" : "JOIN")} dbo.Cariler customer ON customer.CariId=d.CariHesapId WHERE {dScope} AND {mScope} AND {(type == "Nokta" ? "((d.CariHesapId IS NULL OR d.CariHesapId=0) OR (" + cScope + "))" : cScope)} AND {predicate} AND d.Tarih>=@from AND d.Tarih<=@to AND (@totals=1 OR d.PlasiyerId IN(SELECT PlasiyerId FROM dbo.Plasiyer WHERE SirketKodu=@company AND Kodu=@code)) AND d.Turu IN({(type == "Nokta" ? "7,8,9" : "8,3,7,9,18,13")})" + (type == "Nokta" ? "" : " AND d.GirisCikisKodu<>0 AND (d.EmanetSevkId=0 OR d.EmanetSevkId IS NULL)") + (_actor.CanHidden ? "" : " AND (d.GizliBelge=0 OR d.GizliBelge IS NULL)");
                var scalar = await q.ExecuteScalarAsync(ct);
                // A sum over no lines gives NULL, reported as 0.
                var sales = scalar is DBNull or null ? 0m : Convert.ToDecimal(scalar);
                // Totals use the header's total target; a salesperson without a line gets target
                // 0.
                var target = totals ? N(header, "HEDEF_TOP") : line == null ? 0 : N(line, "HEDEF");
                var (remaining, realized) = BudgetRules.TargetResult(target, sales);
                // A commission rate appears only in per-salesperson reports, and is 0 when the
                // salesperson has no line.
                decimal? rate = totals || filter.Output != "report" ? null : line == null ? 0 : N(line, "PRIMORAN");
                // Row ids run from 1 across all targets in this report; realized uses
                // TableRealized for tables and TargetResult otherwise.
                items.Add(new Dictionary<string, object?>
                {
                    ["id"] = items.Count + 1,
                    ["targetId"] = id,
                    ["group"] = header["URUN_GRUP"],
                    ["code"] = totals ? "Toplamlar" : code,
                    ["name"] = totals ? "Toplamlar" : people.FirstOrDefault(p => Equals(p["code"], code))?.GetValueOrDefault("name"),
                    ["type"] = type,
                    ["target"] = target,
                    ["sales"] = sales,
                    ["remaining"] = remaining,
                    ["realized"] = filter.Output == "table" ? BudgetRules.TableRealized(target, sales) : realized,
                    ["commissionRate"] = rate,
                    ["commission"] = rate == null ? null : BudgetRules.Commission(target, sales, rate.Value),
                    ["from"] = header["TARIH_BAS"],
                    ["to"] = header["TARIH_BIT"]
                });
            }
        }
        await tx.CommitAsync(ct);
        return items;
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }
    /// <summary>
    /// A null code gives an empty string, so lines without one group together and match nothing in
    /// the salesperson list.
    /// </summary>
    internal static string Code(Dictionary<string, object?> r) => Convert.ToString(r["ST_KOD"]) ?? "";

    #endregion
}
