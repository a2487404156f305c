/*
 * Serves a company-scoped personnel workspace over SQL Server: listing, reading, saving and
 * deleting records for each program code described by PersonnelWorkspaceMode, saving child lists,
 * seeding standard rows, syncing the official-holiday calendar, approving leave, calculating
 * annual leave entitlement and transferring one day's attendance into the daily timesheet tables.
 * Every query goes through Read, which binds the constructor's company as @company. Write methods
 * open a Serializable transaction on the shared connection and re-read what they depend on with
 * UPDLOCK,HOLDLOCK. Most also compare a version hash, produced by an earlier read such as
 * AnnualPreview, Row or Daily, with the caller's version before writing. Writes go through
 * SqlRecordWriter, and each write is logged with ErpBusinessLog inside the same transaction before
 * the commit.
 */
using System.Data;
using System.Text.Json;
using BrivoVel.Application;
using PersonnelPayrollModel = BrivoVel.Application.PersonnelPayrollModel;
using PersonnelDailyModel = BrivoVel.Application.PersonnelDailyModel;
using Microsoft.Data.SqlClient;

namespace BrivoVel.Server;

internal sealed class PersonnelWorkspaceStore(SqlConnection connection, string company, int timeout, string department = "")
{
    /// <summary>
    /// Builds the annual entitlement preview for one year from active personnel, that year's leave
    /// rows and existing entitlement rows, and returns all three along with a version hash of them.
    /// A null tx gives an unlocked preview for display. CalculateAnnual passes its transaction, so
    /// the same data is read under locks and the two versions can be compared.
    /// </summary>
    internal async Task<PersonnelAnnualSnapshot> AnnualPreview(int year, SqlTransaction? tx, CancellationToken ct)
    {
        PersonnelAnnualLeaveRules.ValidateYear(year);
        // UPDLOCK,HOLDLOCK keeps the read rows and key ranges locked until the transaction ends,
        // so nothing can change between the version check and the writes. Without a transaction
        // the hint is left out.
        string hint = tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        var people = await Read($"SELECT PersonelId,Kodu,Adi,Soyad,IseBaslangicTarihi,AyrilmaTarihi FROM dbo.Personel {hint} WHERE SirketKodu=@company AND (Aktif=1 OR Aktif IS NULL) ORDER BY PersonelId", tx, ct);
        // A leave is counted when its start or its end falls between Jan 1 00:00 and Dec 31
        // 23:59:59. The person must belong to the company, while the leave's own SirketKodu may be
        // the company, null or empty. For example, a leave from Dec 28 to Jan 3 is read for both
        // years, and its whole Gun value is counted in each.
        var leaves = await Read($"SELECT i.* FROM dbo.Personelizin i {hint} INNER JOIN dbo.Personel p ON p.PersonelId=i.PersonelId WHERE p.SirketKodu=@company AND (i.SirketKodu=@company OR i.SirketKodu IS NULL OR i.SirketKodu=N'') AND i.YillikIzin=1 AND i.Raporlu=0 AND ((i.BaslangicTarihi>=@from AND i.BaslangicTarihi<=@to) OR (i.BitisTarihi>=@from AND i.BitisTarihi<=@to)) ORDER BY i.ID", tx, ct, ("@from", new DateTime(year, 1, 1)), ("@to", new DateTime(year, 12, 31, 23, 59, 59)));
        var existing = await Read($"SELECT * FROM dbo.[PersonelYillikIzınHakedisi] {hint} WHERE SirketKodu=@company AND Yil=@year ORDER BY Id", tx, ct, ("@year", year));
        // The year and all three row sets feed the hash. Any edit to a person, a leave or an
        // existing entitlement row changes it, and CalculateAnnual then refuses a stale preview.
        string version = CardRecordValues.Version(new Dictionary<string, object?> { ["year"] = year, ["people"] = ChildrenVersion(people), ["leaves"] = ChildrenVersion(leaves), ["existing"] = ChildrenVersion(existing) });
        var items = new List<Dictionary<string, object?>>();
        foreach (Dictionary<string, object?> person in people)
        {
            int personId = Convert.ToInt32(person["PersonelId"]);
            DateTime? start = person["IseBaslangicTarihi"] as DateTime?;
            int seniority = PersonnelAnnualLeaveRules.Seniority(start, person["AyrilmaTarihi"] as DateTime?, year);
            // Sums Gun over every leave row of this person. A row without a Gun key counts as 0.
            decimal used = leaves.Where(i => Convert.ToInt32(i["PersonelId"]) == personId).Sum(i => Convert.ToDecimal(i.GetValueOrDefault("Gun") ?? 0));
            // Each item mixes storable columns with display-only keys (id, PKodu, PAdi, KidemYili,
            // KullanilanGun). Aciklama formats the used days in tr-TR, so 12.5 days appears as
            // "12,5".
            items.Add(new Dictionary<string, object?> {
                ["id"] = personId,
                ["PersonelId"] = personId,
                ["PKodu"] = person["Kodu"],
                ["PAdi"] = Convert.ToString(person["Adi"]) + " " + Convert.ToString(person["Soyad"]),
                ["Yil"] = year,
                ["Tarih"] = start,
                ["KidemYili"] = seniority,
                ["KullanilanGun"] = used,
                ["HakedilenGun"] = PersonnelAnnualLeaveRules.Entitlement(seniority),
                ["Aciklama"] = $"Kıdem: {seniority} yıl, Kullanılan: {used.ToString(System.Globalization.CultureInfo.GetCultureInfo("tr-TR"))} gün"
            });
        }
        return new(version, items, existing);
    }

    /// <summary>
    /// Recomputes the preview inside a Serializable transaction and rejects it if its version no
    /// longer matches the one the client previewed. It then inserts or updates one entitlement row
    /// per previewed person and returns how many people were processed.
    /// </summary>
    internal async Task<int> CalculateAnnual(PersonnelAnnualLeaveCommand input, int user, string name, CancellationToken ct)
    {
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var snapshot = await AnnualPreview(input.Year, tx, ct);
        if (snapshot.Version != input.Version) throw new CardRuleException("Personel, izin veya hakediş verileri değişti. Hesaplamayı yeniden önizleyin.");
        var schema = await SqlRecordSchema.Read(connection, tx, "PersonelYillikIzınHakedisi", timeout, ct);
        foreach (Dictionary<string, object?> item in snapshot.Items)
        {
            // Matches an existing row for the year by PersonelId. With no match, id stays 0 and
            // the write inserts a new row.
            var old = snapshot.Existing.FirstOrDefault(r => Equals(r["PersonelId"], item["PersonelId"]));
            int id = old == null ? 0 : Convert.ToInt32(old["Id"]);
            // Only these five keys are persisted. The display-only keys from AnnualPreview are
            // dropped here.
            var values = item.Where(p => new[] { "PersonelId", "Yil", "Tarih", "HakedilenGun", "Aciklama" }.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value);
            values["SirketKodu"] = company;
            // Audit columns are added before Validate so that they are checked against the schema
            // as well. The id == 0 flag marks an insert in both calls.
            AuditFields(schema, values, id == 0, user, name);
            SqlRecordSchema.Validate(schema, values, id == 0);
            id = await SqlRecordWriter.Write(connection, tx, "PersonelYillikIzınHakedisi", "Id", id, values, timeout, ct);
            await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, id, "Personel yıllık izin hakedişi hesapla", old == null, ct);
        }
        // Commits only after every person has been written. An exception before this point leaves
        // the transaction uncommitted, and disposing it rolls back all rows.
        await tx.CommitAsync(ct); return snapshot.Items.Count;
    }

    private Task<List<Dictionary<string, object?>>> Read(string sql, SqlTransaction? tx, CancellationToken ct, params (string, object?)[] args) =>
        SqlRowReader.Read(connection, tx, sql, timeout, ct, args.Concat([("@company", company)]).ToArray());
    /// <summary>
    /// Builds the company filter for a mode's table. Global modes get no filter. Program "7-2-4"
    /// also accepts rows whose SirketKodu is null or empty when their PersonelId belongs to a
    /// company person. That subquery refers to the outer table by the name Personelizin. All other
    /// programs match SirketKodu exactly.
    /// </summary>
    private static string Scope(PersonnelWorkspaceMode mode) => mode.Global ? "1=1" : mode.Program == "7-2-4" ? "(SirketKodu=@company OR ((SirketKodu IS NULL OR SirketKodu=N'') AND EXISTS(SELECT 1 FROM dbo.Personel p WHERE p.PersonelId=Personelizin.PersonelId AND p.SirketKodu=@company)))" : "SirketKodu=@company";

    /// <summary>
    /// Loads one record by key within the mode's scope, locked when a transaction is given. A
    /// missing record and one outside the scope both raise ErpAccessDeniedException, so callers use
    /// this as their access check. If more than one row matches, SingleOrDefault throws.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Row(PersonnelWorkspaceMode mode, int id, SqlTransaction? tx, CancellationToken ct)
    {
        // The table and key names are spliced into the SQL text inside brackets. Only @id and
        // @company are parameters.
        var rows = await Read($"SELECT * FROM dbo.[{mode.Table}] {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE [{mode.Key}]=@id AND {Scope(mode)}", tx, ct, ("@id", id));
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Returns every in-scope row of a mode's table, with program-specific filters, ordering and
    /// extra display fields. Binary columns are removed before the rows are returned.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> List(PersonnelWorkspaceMode mode, int? year, int? month, CancellationToken ct)
    {
        // The filters depend on the program. "7-1-15" and "7-1-3" filter Yil when a year is given.
        // "7-2-11" also treats year 0 as all years. "7-1-3" filters Ay. "7-1-11" and "7-1-12" show
        // only active rows, which matches Delete's soft delete. @year and @month are always bound,
        // even when unused.
        string extra = (mode.Program is "7-1-15" or "7-1-3" ? " AND (@year IS NULL OR Yil=@year)" : "") + (mode.Program == "7-2-11" ? " AND (@year IS NULL OR @year=0 OR Yil=@year)" : "") + (mode.Program == "7-1-3" ? " AND (@month IS NULL OR Ay=@month)" : "") + (mode.Program is "7-1-11" or "7-1-12" ? " AND (Aktif=1 OR Aktif IS NULL)" : "");
        var rows = await Read($"SELECT * FROM dbo.[{mode.Table}] WHERE {Scope(mode)}{extra} ORDER BY {(mode.Program == "7-1-12" ? "KalemAdi,Kodu" : "[" + mode.Key + "]")}", null, ct, ("@year", year), ("@month", month));
        // Loads the company's personnel once, only for the three programs that show a person, and
        // joins them to rows in memory.
        var people = mode.Program is "7-2-4" or "7-4-1" or "7-2-11" ? await Read("SELECT PersonelId,Kodu,CONCAT(Adi,N' ',Soyad) Adi FROM dbo.Personel WHERE SirketKodu=@company", null, ct) : [];
        foreach (Dictionary<string, object?> row in rows)
        {
            // Copies the mode's key column into "id" for the client.
            row["id"] = row[mode.Key];
            // These flags must be set before the byte[] columns are stripped below. They tell the
            // client that a document or image exists without sending its contents.
            if (mode.Program == "7-2-4") { row["BelgeVar"] = row.GetValueOrDefault("IlgiliBelge") is byte[]; row["ResimVar"] = row.GetValueOrDefault("IlgiliResim") is byte[]; }
            if (mode.Program is "7-2-4" or "7-4-1" or "7-2-11")
            {
                // A row whose PersonelId matches no company person gets empty PKodu and PAdi.
                Dictionary<string, object?>? p = people.FirstOrDefault(p => Equals(p["PersonelId"], row.GetValueOrDefault("PersonelId")));
                row["PKodu"] = p?.GetValueOrDefault("Kodu") ?? "";
                row["PAdi"] = p?.GetValueOrDefault("Adi") ?? "";
            }
            // ToArray takes the keys first so the dictionary is not changed while it is being
            // enumerated.
            foreach (string key in row.Where(p => p.Value is byte[]).Select(p => p.Key).ToArray()) row.Remove(key);
            // ShiftHours throws ArgumentException on a bad stored time. The exception is caught so
            // one bad row does not fail the whole list. That row gets a null Sure and a warning
            // text instead.
            if (mode.Program == "7-1-5") try { row["Sure"] = BrivoVel.Application.PersonnelWorkspaceRules.ShiftHours(Convert.ToString(row.GetValueOrDefault("BaslangicSaat")), Convert.ToString(row.GetValueOrDefault("BitisSaat"))); } catch (ArgumentException) { row["Sure"] = null; row["SaatUyarisi"] = "Mevcut saat biçimi geçersiz; saatleri düzenleyerek düzeltebilirsiniz."; }
        }
        return rows;
    }

    /// <summary>
    /// Inserts (Id 0) or updates one record. For an update it locks the stored row and checks its
    /// version. It then merges the parsed changes over the stored values, normalizes them, applies
    /// program rules, uniqueness and reference checks, adds audit fields, validates, writes the
    /// record and its optional children, logs and commits. It returns the record id.
    /// </summary>
    internal async Task<int> Save(PersonnelWorkspaceMode mode, PersonnelWorkspaceSave input, int user, string name, CancellationToken ct)
    {
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        // Row both locks the record and proves it is in scope before anything else runs. For an
        // insert, old is empty.
        Dictionary<string, object?> old = input.Id > 0 ? await Row(mode, input.Id, tx, ct) : [];
        if (input.Id > 0 && CardRecordValues.Version(old) != input.Version) throw new CardRuleException("Kayıt başka bir işlemde değişti. Yeniden açın.");
        var changes = PersonnelRules.Parse(mode.Fields, input.Values);
        // For a new "7-1-12" row, TryAdd fills only the keys the client did not send. Aktif and
        // the five flags default to true and Degeri defaults to 1.
        if (mode.Program == "7-1-12" && input.Id == 0) { changes.TryAdd("Aktif", true); changes.TryAdd("Degeri", 1m); foreach (string key in new[] { "BordrodaGoster", "SifirPuantajGoster", "SSK", "Gelir", "Damga" }) changes.TryAdd(key, true); }
        // merged is the full record after the edit: the stored values overlaid with the parsed
        // changes. It is used wherever a rule needs fields the client did not send.
        var merged = new Dictionary<string, object?>(old); foreach (var item in changes) merged[item.Key] = item.Value;
        // For "7-1-5", Normalize works on the changes alone and its result is copied into merged
        // on the next line. Every other program normalizes merged directly.
        PersonnelWorkspaceRules.Normalize(mode.Program, mode.Program == "7-1-5" ? changes : merged);
        if (mode.Program == "7-1-5") foreach (var item in changes) merged[item.Key] = item.Value;
        // Copies the normalized values back into changes for fields that were sent. For "7-2-4",
        // the six day, date, type and flag fields are always written as they stand in merged, even
        // when the client did not send them.
        foreach (var f in mode.Fields)
            if (merged.ContainsKey(f.Key) && (changes.ContainsKey(f.Key) || mode.Program == "7-2-4" && new[] { "Gun", "BaslangicTarihi", "BitisTarihi", "IzınTuru", "Raporlu", "YillikIzin" }.Contains(f.Key)))
                changes[f.Key] = merged[f.Key];
        if (mode.Program == "7-1-10")
        {
            // For "7-1-10", BolumKodu is always the constructor's department. TehlikeDerecesi is
            // written only when TehlikeDerecesiYazi was sent, and it takes the value in merged
            // after normalization.
            changes["BolumKodu"] = department;
            if (changes.ContainsKey("TehlikeDerecesiYazi")) changes["TehlikeDerecesi"] = merged["TehlikeDerecesi"];
        }
        if (mode.Program == "7-1-3")
        {
            // An existing "7-1-3" record cannot change its Yil or Ay. Convert.ToInt32 turns a
            // missing value into 0, so a missing value on only one side also counts as a change.
            if (input.Id > 0 && (Convert.ToInt32(old.GetValueOrDefault("Yil")) != Convert.ToInt32(merged.GetValueOrDefault("Yil")) || Convert.ToInt32(old.GetValueOrDefault("Ay")) != Convert.ToInt32(merged.GetValueOrDefault("Ay")))) throw new CardRuleException("Başka döneme aktarmak için Kopyala komutuyla yeni dönem kaydı oluşturun.");
            // Both the target period and, on update, the stored period must have no
            // PersonelPuantajKaydi row. Otherwise the save is refused.
            await DemandOpenPeriod(merged, tx, ct);
            if (old.Count > 0) await DemandOpenPeriod(old, tx, ct);
            // Only one "7-1-3" record may exist per company, year and month. ID<>@id excludes the
            // record itself, and an insert passes 0.
            var duplicate = await Read("SELECT TOP(1) ID FROM dbo.PersonelBordroSabitleri WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Yil=@year AND Ay=@month AND ID<>@id", tx, ct, ("@year", merged.GetValueOrDefault("Yil")), ("@month", merged.GetValueOrDefault("Ay")), ("@id", input.Id));
            if (duplicate.Count > 0) throw new CardRuleException("Bu dönem için sabit değerler zaten kayıtlı.");
        }
        // Picks the column that must be unique per program: a code, a description or a holiday
        // date. Other programs have no uniqueness check.
        string? code = mode.Program switch { "7-1-2" => "Kodu", "7-1-5" => "Aciklama", "7-1-15" => "TatilTarihi", _ => null };
        // Checks uniqueness only on insert or when that column's value changed, within the mode's
        // scope and excluding the record itself. For example, a second "7-1-15" row on an existing
        // TatilTarihi is rejected.
        if (code != null && (input.Id == 0 || !Equals(old.GetValueOrDefault(code), merged.GetValueOrDefault(code))) && (await Read($"SELECT TOP(1) [{mode.Key}] FROM dbo.[{mode.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE {Scope(mode)} AND [{code}]=@value AND [{mode.Key}]<>@id", tx, ct, ("@value", merged.GetValueOrDefault(code)), ("@id", input.Id))).Count > 0) throw new CardRuleException("Aynı kod/ad/tarih ile kayıt zaten mevcut.");
        // Each reference that was sent with a positive id must match exactly one row of the same
        // company in its table. Otherwise access is denied. Values of 0 or below are not checked.
        foreach ((string key, string table, string target) in new[] { ("PersonelId", "Personel", "PersonelId"), ("IsyeriId", "PersonelIsYerleri", "IsyeriId"), ("BolumId", "PersonelDepertman", "ID") })
            if (changes.TryGetValue(key, out object? value) && Convert.ToInt32(value) > 0)
            {
                var rows = await Read($"SELECT [{target}] FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{target}]=@value AND SirketKodu=@company", tx, ct, ("@value", value));
                if (rows.Count != 1) throw new ErpAccessDeniedException();
            }
        if (mode.Program == "7-2-4")
        {
            // Two leaves of the same person overlap when the new start is on or before the other
            // leave's end and the new end is on or after its start. Missing stored bounds are
            // replaced by the new leave's own dates. For example, a stored leave from the 10th to
            // the 15th and a new one from the 15th to the 20th conflict, because they share the
            // 15th.
            if ((await Read("SELECT TOP(1) ID FROM dbo.Personelizin WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND PersonelId=@person AND ID<>@id AND @start<=ISNULL(BitisTarihi,@end) AND @end>=ISNULL(BaslangicTarihi,@start)", tx, ct, ("@person", merged["PersonelId"]), ("@id", input.Id), ("@start", merged["BaslangicTarihi"]), ("@end", merged["BitisTarihi"]))).Count > 0) throw new CardRuleException("İzin tarihleri çakışıyor. Kayıt reddedildi.");
            // Any save of a leave clears its approval fields, so an edited leave has to go through
            // Approve again.
            changes["IslemTarihi"] = null; changes["OnayTarihi"] = null; changes["IzınGerceklesti"] = false; changes["OnayAciklama"] = null; changes["Onaylayan"] = null;
        }
        if (mode.Program == "7-4-1" && input.Id == 0) changes["Cevaplandi"] = false;
        // For non-global modes, whatever SirketKodu the client sent is replaced with the store's
        // company.
        if (!mode.Global) changes["SirketKodu"] = company;
        var schema = await SqlRecordSchema.Read(connection, tx, mode.Table, timeout, ct);
        // Drops keys that are not columns of the table, comparing names case-insensitively. This
        // includes defaults added above for columns the table may not have.
        if (mode.Program == "7-1-12") KeepAvailable(schema, changes);
        AuditFields(schema, changes, input.Id == 0, user, name);
        SqlRecordSchema.Validate(schema, changes, input.Id == 0);
        int id = await SqlRecordWriter.Write(connection, tx, mode.Table, mode.Key, input.Id, changes, timeout, ct);
        // Children are written in the same transaction under the saved record's id. They fail or
        // commit together with the parent.
        if (input.Children != null) await SaveChildren(mode, id, input.Children, user, name, tx, ct);
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, id, mode.Title + " kaydet", input.Id == 0, ct); await tx.CommitAsync(ct); return id;
    }

    /// <summary>
    /// Turns IsClosedPeriod into a CardRuleException, so a closed period blocks the save.
    /// </summary>
    private async Task DemandOpenPeriod(Dictionary<string, object?> row, SqlTransaction? tx, CancellationToken ct)
    {
        if (await IsClosedPeriod(row, tx, ct)) throw new CardRuleException("Bu döneme ait onaylı/kapatılmış puantaj/bordro kayıtları bulunduğundan sabitler değiştirilemez.");
    }
    /// <summary>
    /// Treats a year and month as closed when any PersonelPuantajKaydi row exists for the company
    /// in that period. Ay and Yil come from the given row, and missing values are bound as null.
    /// Under a transaction the range stays locked, so no such row can appear before commit.
    /// </summary>
    internal async Task<bool> IsClosedPeriod(Dictionary<string, object?> row, SqlTransaction? tx, CancellationToken ct)
    {
        var rows = await Read($"SELECT TOP(1) ID FROM dbo.PersonelPuantajKaydi {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company AND Ay=@month AND Yil=@year", tx, ct, ("@month", row.GetValueOrDefault("Ay")), ("@year", row.GetValueOrDefault("Yil")));
        return rows.Count > 0;
    }

    /// <summary>
    /// Returns a record's child rows for the mode's child definition, ordered by Id. It throws
    /// ArgumentException when the program has no child list. A positive parent is first checked
    /// through Row, and parent 0 returns an empty list without a query.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Children(PersonnelWorkspaceMode mode, int parent, SqlTransaction? tx, CancellationToken ct)
    {
        var definition = PersonnelWorkspaceChild.For(mode.Program) ?? throw new ArgumentException("Alt liste tanımlı değil.");
        if (parent > 0) await Row(mode, parent, tx, ct);
        return parent == 0 ? [] : await Read($"SELECT * FROM dbo.[{definition.Table}] {(tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)")} WHERE SirketKodu=@company AND [{definition.ParentKey}]=@parent ORDER BY Id", tx, ct, ("@parent", parent));
    }

    /// <summary>
    /// Hashes each row, joins the hashes with '|' and hashes the result. The result depends on row
    /// order, so the queries that feed it use ORDER BY to keep it stable.
    /// </summary>
    internal static string ChildrenVersion(IEnumerable<Dictionary<string, object?>> rows) =>
        CardRecordValues.Version(new Dictionary<string, object?> { ["items"] = string.Join('|', rows.Select(CardRecordValues.Version)) });

    /// <summary>
    /// Applies a child-list edit to one parent: updates and inserts from Items, then deletes the
    /// ids in DeletedIds. Every id is checked against the stored children first, and each write is
    /// logged.
    /// </summary>
    private async Task SaveChildren(PersonnelWorkspaceMode mode, int parent, PersonnelWorkspaceChildren input, int user, string name, SqlTransaction tx, CancellationToken ct)
    {
        var definition = PersonnelWorkspaceChild.For(mode.Program) ?? throw new ArgumentException("Alt liste tanımlı değil.");
        // Rejects a missing Items or DeletedIds array, more than 1000 items, and null items.
        if (input.Items == null || input.DeletedIds == null || input.Items.Length > 1000 || input.Items.Any(r => r == null)) throw new ArgumentException("Alt liste geçersiz.");
        var old = await Children(mode, parent, tx, ct);
        // The version check is skipped only when there are no stored children and the client sent
        // an empty version, as on the first save of a new parent.
        if (old.Count != 0 || input.Version != "")
            if (ChildrenVersion(old) != input.Version) throw new CardRuleException("Alt liste başka bir işlemde değişti. Yeniden açın.");
        var ids = new HashSet<int>();
        var deleted = input.DeletedIds.ToHashSet();
        // Deleted ids must be distinct and must each be a current child of this parent. Otherwise
        // access is denied.
        if (deleted.Count != input.DeletedIds.Length || deleted.Any(id => !old.Any(r => Convert.ToInt32(r["Id"]) == id))) throw new ErpAccessDeniedException();
        var schema = await SqlRecordSchema.Read(connection, tx, definition.Table, timeout, ct);
        foreach (var input2 in input.Items)
        {
            // A missing or non-numeric Id means a new child, with id 0.
            int id = int.TryParse(input2.GetValueOrDefault("Id"), out int parsed) ? parsed : 0;
            // A negative id is rejected. A positive id must appear only once, must not also be
            // deleted and must be a current child.
            if (id < 0 || id > 0 && (!ids.Add(id) || deleted.Contains(id) || !old.Any(r => Convert.ToInt32(r["Id"]) == id))) throw new ErpAccessDeniedException();
            // Id is removed before parsing so it is never written as a column value.
            var cleaned = PersonnelRules.Parse(definition.Fields, input2.Where(p => p.Key != "Id").ToDictionary(p => p.Key, p => p.Value));
            // For "7-1-2", a child with a blank Adi is skipped without being written. For
            // "7-1-10", a blank BolumKodu fails the whole save.
            if (mode.Program == "7-1-2" && string.IsNullOrWhiteSpace(Convert.ToString(cleaned.GetValueOrDefault("Adi")))) continue;
            if (mode.Program == "7-1-10" && string.IsNullOrWhiteSpace(Convert.ToString(cleaned.GetValueOrDefault("BolumKodu")))) throw new ArgumentException("Bölüm kodu boş bırakılamaz.");
            // SirketKodu and the parent key are forced, so a child cannot be attached to another
            // company or parent.
            cleaned["SirketKodu"] = company; cleaned[definition.ParentKey] = parent; AuditFields(schema, cleaned, id == 0, user, name);
            SqlRecordSchema.Validate(schema, cleaned, id == 0);
            int childId = await SqlRecordWriter.Write(connection, tx, definition.Table, "Id", id, cleaned, timeout, ct);
            await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, childId, definition.Title + " kaydet", id == 0, ct);
        }
        // Deletes run after all upserts. Each DELETE is also limited by company and parent, and
        // the stored row supplies the log's card text.
        foreach (int id in deleted)
        {
            var row = old.Single(r => Convert.ToInt32(r["Id"]) == id);
            await Read($"DELETE dbo.[{definition.Table}] WHERE Id=@id AND SirketKodu=@company AND [{definition.ParentKey}]=@parent", tx, ct, ("@id", id), ("@parent", parent));
            await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, id, definition.Title + " sil", false, ct, true, null, ErpBusinessLog.Card(row.GetValueOrDefault("BolumKodu"), row.GetValueOrDefault("Adi") ?? row.GetValueOrDefault("BolumAdi")));
        }
    }

    /// <summary>
    /// Returns 0 for a null row, a missing key, null or DBNull. Otherwise it converts the value to
    /// decimal.
    /// </summary>
    private static decimal Hours(Dictionary<string, object?>? row, string key) =>
        row?.GetValueOrDefault(key) is { } value and not DBNull ? Convert.ToDecimal(value) : 0m;

    /// <summary>
    /// Removes every value whose key is not a column in the schema, comparing names
    /// case-insensitively.
    /// </summary>
    private static void KeepAvailable(List<Dictionary<string, object?>> schema, Dictionary<string, object?> values)
    {
        var available = schema.Select(c => Convert.ToString(c["name"])!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (string key in values.Keys.Where(k => !available.Contains(k)).ToArray()) values.Remove(key);
    }

    /// <summary>
    /// Sets the audit columns the table actually has, comparing names case-sensitively, and
    /// overwrites any value the client supplied. Update stamps are set on every write, and creation
    /// stamps only when added is true.
    /// </summary>
    private static void AuditFields(List<Dictionary<string, object?>> schema, Dictionary<string, object?> changes, bool added, int user, string name)
    {
        var columns = schema.Select(c => Convert.ToString(c["name"])!).ToHashSet();
        foreach ((string key, object? value) in new[] { ("GuncellemeTarihi", (object?)DateTime.Now), ("GuncelleyenKullaniciId", user), ("DuzeltenKullaniciId", user), ("DuzeltenKullaniciAdiSoyadi", name + " · Web App") })
            if (columns.Contains(key)) changes[key] = value;
        if (added)
            foreach ((string key, object? value) in new[] { ("OlusturmaTarihi", (object?)DateTime.Now), ("OlusturanKullaniciId", user), ("EkleyenKullaniciId", user), ("EkleyenKullaniciAdiSoyadi", name + " · Web App") })
                if (columns.Contains(key)) changes[key] = value;
    }

    /// <summary>
    /// Locks the record, checks its version and then removes it. "7-1-11" and "7-1-12" are
    /// soft-deleted by setting Aktif to false, which List then hides. All other programs are
    /// deleted outright within scope. The deletion is logged with a card built from the old row,
    /// and then committed.
    /// </summary>
    internal async Task Delete(PersonnelWorkspaceMode mode, PersonnelWorkspaceCommand input, int user, string name, CancellationToken ct)
    {
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var old = await Row(mode, input.Id, tx, ct);
        if (CardRecordValues.Version(old) != input.Version) throw new CardRuleException("Kayıt değişti. Yeniden açın.");
        if (mode.Program is "7-1-11" or "7-1-12")
        {
            var changes = new Dictionary<string, object?> { ["Aktif"] = false };
            AuditFields(await SqlRecordSchema.Read(connection, tx, mode.Table, timeout, ct), changes, false, user, name);
            await SqlRecordWriter.Write(connection, tx, mode.Table, mode.Key, input.Id, changes, timeout, ct);
        }
        else await Read($"DELETE dbo.[{mode.Table}] WHERE [{mode.Key}]=@id AND {Scope(mode)}", tx, ct, ("@id", input.Id));
        // Uses the first non-null candidate for each card part. For example, a holiday row without
        // Kodu shows its TatilTarihi, and its TatilAciklamasi when no Adi, KisaAd or KalemAdi is
        // present.
        string result = ErpBusinessLog.Card(old.GetValueOrDefault("Kodu") ?? old.GetValueOrDefault("TatilTarihi"), old.GetValueOrDefault("Adi") ?? old.GetValueOrDefault("KisaAd") ?? old.GetValueOrDefault("KalemAdi") ?? old.GetValueOrDefault("TatilAciklamasi") ?? mode.Title, old.GetValueOrDefault("Aciklama"));
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, input.Id, mode.Title + " sil", false, ct, true, null, result);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Inserts each of mode.Standards that is not present yet, matching on the program's code
    /// column. It returns the number added. Unlike Save, there is no version check.
    /// </summary>
    internal async Task<int> Standards(PersonnelWorkspaceMode mode, int user, string name, CancellationToken ct)
    {
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        int added = 0; string code = mode.Program switch { "7-1-6" => "SSKGrupKodu", "7-1-7" => "SigortaKodu", "7-1-8" => "MeslekKodu", "7-1-9" => "KanunKodu", _ => "Kodu" };
        var schema = await SqlRecordSchema.Read(connection, tx, mode.Table, timeout, ct);
        foreach (var standard in mode.Standards)
        {
            // For "7-1-12", a standard counts as present when an active row has the same Kodu or
            // KalemAdi. A soft-deleted one is therefore added again. Other programs match only the
            // code column.
            if (await Read($"SELECT TOP(1) [{mode.Key}] FROM dbo.[{mode.Table}] WITH(UPDLOCK,HOLDLOCK) WHERE {Scope(mode)} AND {(mode.Program == "7-1-12" ? "(Kodu=@code OR KalemAdi=@label) AND (Aktif=1 OR Aktif IS NULL)" : "[" + code + "]=@code")}", tx, ct, ("@code", standard[code]), ("@label", standard.GetValueOrDefault("KalemAdi"))) is not { Count: > 0 })
            {
                // By default, the standard's values are inserted as they are. Only the "7-1-11"
                // and "7-1-12" branches below add audit fields.
                var values = standard.ToDictionary(p => p.Key, p => (object?)p.Value);
                if (!mode.Global) values["SirketKodu"] = company;
                if (mode.Program == "7-1-11") { values["Damga"] = false; values["Aktif"] = true; AuditFields(schema, values, true, user, name); }
                if (mode.Program == "7-1-12")
                {
                    // For "7-1-12", the values are rebuilt through PersonnelRules.Parse. Amounts
                    // are forced to 0, text fields default to an empty string, and columns the
                    // table lacks are dropped.
                    values = PersonnelRules.Parse(mode.Fields, standard.ToDictionary(p => p.Key, p => p.Value));
                    values["SirketKodu"] = company;
                    values["Aktif"] = true;
                    values["Degeri"] = 0m;
                    values["HarcirahGunlukTutar"] = 0m;
                    values["Aciklama"] = "Standart tanım";
                    foreach (var field in mode.Fields.Where(f => f.Kind == "text")) values.TryAdd(field.Key, "");
                    KeepAvailable(schema, values);
                    AuditFields(schema, values, true, user, name);
                }
                SqlRecordSchema.Validate(schema, values, true);
                int id = await SqlRecordWriter.Write(connection, tx, mode.Table, mode.Key, 0, values, timeout, ct);
                await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, id, mode.Title + " standart ekle", true, ct);
                added++;
            }
        }
        await tx.CommitAsync(ct); return added;
    }

    /// <summary>
    /// Syncs the company-independent ResmiTatil table for one year with the calendar; none of its
    /// queries filter by SirketKodu. First it deletes automatic rows on dates the calendar no
    /// longer lists. Religious rows are deleted only when the year's calendar has religious
    /// entries. Then it inserts or corrects one row per expected date. It returns the added,
    /// updated and deleted counts and whether religious holidays apply.
    /// </summary>
    internal async Task<object> HolidayStandards(PersonnelHolidayCalendar calendar, int year, int user, string name, CancellationToken ct)
    {
        var expected = calendar.ForYear(year);
        var dates = expected.Select(h => h.Date).ToHashSet();
        bool religious = expected.Any(h => PersonnelHolidayCalendar.IsReligious(h.Description));
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var existing = await Read("SELECT * FROM dbo.ResmiTatil WITH(UPDLOCK,HOLDLOCK) WHERE Yil=@year ORDER BY ID", tx, ct, ("@year", year));
        int added = 0, updated = 0, deleted = 0;
        foreach (Dictionary<string, object?> row in existing.ToArray())
        {
            if (calendar.IsAutomatic(Convert.ToString(row["TatilAciklamasi"])) && (!PersonnelHolidayCalendar.IsReligious(Convert.ToString(row["TatilAciklamasi"])) || religious) && row["TatilTarihi"] is DateTime date && !dates.Contains(date.Date))
            {
                int id = Convert.ToInt32(row["ID"]);
                await Read("DELETE dbo.ResmiTatil WHERE ID=@id", tx, ct, ("@id", id));
                // The deleted row is also removed from existing so the second pass cannot match
                // it. Iterating over a copy made with ToArray allows this removal.
                existing.Remove(row);
                deleted++;
                await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, id, "Standart hatalı tatili sil", false, ct, true, null, ErpBusinessLog.Card(date, row["TatilAciklamasi"]));
            }
        }
        foreach (var holiday in expected)
        {
            // Rows are matched by date only. A matching row is rewritten when its description or
            // Yil differs from the expected holiday, and that counts as an update rather than an
            // insert.
            var row = existing.FirstOrDefault(r => r["TatilTarihi"] is DateTime date && date.Date == holiday.Date);
            if (row == null || !Equals(row["TatilAciklamasi"], holiday.Description) || Convert.ToInt32(row["Yil"]) != year)
            {
                int id = row == null ? 0 : Convert.ToInt32(row["ID"]);
                var values = new Dictionary<string, object?> { ["TatilTarihi"] = holiday.Date, ["TatilAciklamasi"] = holiday.Description, ["Yil"] = year };
                SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, "ResmiTatil", timeout, ct), values, id == 0);
                int holidayId = await SqlRecordWriter.Write(connection, tx, "ResmiTatil", "ID", id, values, timeout, ct);
                if (id == 0) added++; else updated++;
                await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, holidayId, "Standart tatil eşitle", id == 0, ct);
            }
        }
        await tx.CommitAsync(ct); return new { eklenen = added, guncellenen = updated, silinen = deleted, dinitatilveikramiyeileuygulanabilirdurum = religious };
    }

    /// <summary>
    /// Approves or revokes one leave record of program "7-2-4" after locking it and checking its
    /// version. Revoking clears the approver, the realized flag, the description and the approval
    /// date. Approving needs an approver who is a person of the company.
    /// </summary>
    internal async Task Approve(PersonnelWorkspaceMode mode, PersonnelLeaveApproval input, int user, string name, CancellationToken ct)
    {
        if (mode.Program != "7-2-4" || input.Id <= 0) throw new ArgumentException("İzin kaydı geçersiz.");
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var old = await Row(mode, input.Id, tx, ct);
        if (CardRecordValues.Version(old) != input.Version) throw new CardRuleException("İzin kaydı değişti. Yeniden açın.");
        // These are the revoke values. IslemTarihi is set only when approving.
        var values = new Dictionary<string, object?> { ["Onaylayan"] = null, ["IzınGerceklesti"] = false, ["OnayAciklama"] = null, ["OnayTarihi"] = null };
        if (!input.Revoke)
        {
            if (input.ApproverId <= 0) throw new ArgumentException("Onaylayan personel seçilmedi.");
            var person = (await Read("SELECT Adi,Soyad FROM dbo.Personel WITH(HOLDLOCK) WHERE PersonelId=@id AND SirketKodu=@company", tx, ct, ("@id", input.ApproverId))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Stores the approver as a display name, not as an id.
            values["Onaylayan"] = Convert.ToString(person["Adi"]) + " " + Convert.ToString(person["Soyad"])?.Trim();
            values["IzınGerceklesti"] = input.Realized;
            values["OnayAciklama"] = input.Description?.Trim() ?? "";
            values["OnayTarihi"] = DateTime.Now;
            values["IslemTarihi"] = DateTime.Now;
        }
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, mode.Table, timeout, ct), values, false);
        await SqlRecordWriter.Write(connection, tx, mode.Table, mode.Key, input.Id, values, timeout, ct);
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, input.Id, input.Revoke ? "İzin onay geri al" : "İzin onayla", false, ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Loads everything the daily engine needs for one company and day: active personnel, payroll
    /// constants, shifts, work plans with their headers, and attendance records. Each set is
    /// materialized to its typed model. The window runs from 00:00 to 23:59:59. Under a transaction
    /// every read is locked for TransferDay.
    /// </summary>
    internal async Task<PersonnelDailySnapshot> DailySnapshot(DateOnly day, SqlTransaction? tx, CancellationToken ct)
    {
        var date = day.ToDateTime(TimeOnly.MinValue);
        var end = date.AddDays(1).AddSeconds(-1);
        string hint = tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        // Binds @day and @end to every query, whether or not that query uses them.
        async Task<T[]> Values<T>(string sql)
        { var rows = await Read(sql, tx, ct, ("@day", date), ("@end", end)); return rows.Select(CardRecordValues.Materialize<T>).ToArray(); }
        return new PersonnelDailySnapshot { Company = company,
            Personel = await Values<PersonnelPayrollModel.Personel>("SELECT PersonelId,Kodu,Adi,Soyad,Aktif,SirketKodu,VardiyaId FROM dbo.Personel " + hint + " WHERE SirketKodu=@company AND (Aktif=1 OR Aktif IS NULL) ORDER BY Kodu,PersonelId"),
            PersonelBordroSabitleri = await Values<PersonnelPayrollModel.PersonelBordroSabitleri>("SELECT * FROM dbo.PersonelBordroSabitleri " + hint + " WHERE SirketKodu=@company ORDER BY ID"),
            PersonelVardiya = await Values<PersonnelDailyModel.PersonelVardiya>("SELECT * FROM dbo.PersonelVardiya " + hint + " WHERE SirketKodu=@company ORDER BY Id"),
            PersonelCalisma = await Values<PersonnelDailyModel.PersonelCalisma>("SELECT cal.* FROM dbo.PersonelCalisma cal " + hint + " INNER JOIN dbo.Personel p ON p.PersonelId=cal.PersonelId WHERE p.SirketKodu=@company AND (cal.Tarih=@day OR EXISTS(SELECT 1 FROM dbo.PersonelCalismaMain m WHERE m.Id=cal.MainId AND m.Tarih=@day)) ORDER BY cal.Id"),
            PersonelCalismaMain = await Values<PersonnelDailyModel.PersonelCalismaMain>("SELECT m.* FROM dbo.PersonelCalismaMain m " + hint + " WHERE m.Tarih=@day AND EXISTS(SELECT 1 FROM dbo.PersonelCalisma cal INNER JOIN dbo.Personel p ON p.PersonelId=cal.PersonelId WHERE cal.MainId=m.Id AND p.SirketKodu=@company) ORDER BY m.Id"),
            PersonelDevamKontrolMerkezKayitlari = await Values<PersonnelDailyModel.PersonelDevamKontrolMerkezKayitlari>("SELECT k.* FROM dbo.PersonelDevamKontrolMerkezKayitlari k " + hint + " INNER JOIN dbo.Personel p ON p.PersonelId=k.PersonelId AND p.SirketKodu=k.SirketKodu WHERE k.SirketKodu=@company AND ((k.GirisSaatiDt>=@day AND k.GirisSaatiDt<=@end) OR (k.CikisSaatiDt>=@day AND k.CikisSaatiDt<=@end) OR (k.Tarih>=@day AND k.Tarih<=@end)) ORDER BY k.Id") };
    }

    /// <summary>
    /// Hashes the serialized snapshot together with the month's daily timesheet header (Turu=0),
    /// its detail rows and its total rows. A change to the inputs or to already transferred data in
    /// that month therefore invalidates a preview.
    /// </summary>
    private async Task<string> DailyVersion(DateOnly day, PersonnelDailySnapshot snapshot, SqlTransaction? tx, CancellationToken ct)
    {
        string hint = tx == null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        var args = new (string, object?)[] { ("@year", day.Year), ("@month", day.Month) };
        var headers = await Read("SELECT * FROM dbo.PersonelGunlukPuantajKaydi " + hint + " WHERE SirketKodu=@company AND Yil=@year AND Ay=@month AND Turu=0 ORDER BY Id", tx, ct, args);
        var details = await Read("SELECT d.* FROM dbo.PersonelGunlukPuantaj d " + hint + " INNER JOIN dbo.PersonelGunlukPuantajKaydi h ON h.Id=d.PuantajKaydiId WHERE h.SirketKodu=@company AND h.Yil=@year AND h.Ay=@month AND h.Turu=0 ORDER BY d.Id", tx, ct, args);
        var totals = await Read("SELECT d.* FROM dbo.PersonelGunlukPuantajOzeti d " + hint + " INNER JOIN dbo.PersonelGunlukPuantajKaydi h ON h.Id=d.PuantajKaydiId WHERE h.SirketKodu=@company AND h.Yil=@year AND h.Ay=@month AND h.Turu=0 ORDER BY d.Id", tx, ct, args);
        return CardRecordValues.Version(new Dictionary<string, object?> { ["snapshot"] = JsonSerializer.Serialize(snapshot), ["headers"] = ChildrenVersion(headers), ["details"] = ChildrenVersion(details), ["totals"] = ChildrenVersion(totals) });
    }

    /// <summary>
    /// Converts a DataTable into dictionaries, with DBNull turned into null, and adds a 1-based
    /// "id" from the row position.
    /// </summary>
    private static List<Dictionary<string, object?>> DailyRows(System.Data.DataTable table) =>
        [.. table.Rows.Cast<System.Data.DataRow>().Select((row, index) => table.Columns.Cast<System.Data.DataColumn>().ToDictionary(col => col.ColumnName, col => row[col] is DBNull ? null : row[col]).Concat(new[] { new KeyValuePair<string, object?>("id", index + 1) }).ToDictionary(p => p.Key, p => p.Value))];

    /// <summary>
    /// Builds the unlocked preview: the computed summary, the detail rows, the warnings and the
    /// version that TransferDay must receive back.
    /// </summary>
    internal async Task<object> Daily(DateOnly day, CancellationToken ct)
    {
        var snapshot = await DailySnapshot(day, null, ct);
        var result = PersonnelDailyEngine.Calculate(day.ToDateTime(TimeOnly.MinValue), snapshot);
        var summary = DailyRows(result.Summary);
        var detail = DailyRows(result.Detail);
        string warnings = result.Warnings;
        string version = await DailyVersion(day, snapshot, null, ct);
        return new { results = summary, ayrinti = detail, durum = warnings, versiyon = version };
    }

    /// <summary>
    /// Writes one day's computed hours into the month's daily timesheet under a Serializable
    /// transaction. Per person, it updates a day row and a month summary row and marks the
    /// attendance records as transferred. It returns the number of people written.
    /// </summary>
    internal async Task<int> TransferDay(PersonnelDailyTransfer input, int user, string name, CancellationToken ct)
    {
        var day = input.Date;
        await using var tx = connection.BeginTransaction(IsolationLevel.Serializable);
        var snapshot = await DailySnapshot(day, tx, ct);
        // Recomputes the version from locked data. Any change since the preview rejects the
        // transfer.
        if (await DailyVersion(day, snapshot, tx, ct) != input.Version)
            throw new CardRuleException("Giriş/çıkış, çalışma planı veya puantaj kayıtları değişti. Listeyi yenileyin.");
        // The calculation runs again on the locked snapshot, so the written values match the
        // inputs that were verified.
        var result = PersonnelDailyEngine.Calculate(day.ToDateTime(TimeOnly.MinValue), snapshot);
        int month = day.Month, year = day.Year; var date = day.ToDateTime(TimeOnly.MinValue);
        // The first Turu=0 header of the month is reused, and only its edit stamp is changed. When
        // there is none, a header is created with the creation fields.
        var currentHeaders = await Read("SELECT * FROM dbo.PersonelGunlukPuantajKaydi WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Ay=@month AND Yil=@year AND Turu=0 ORDER BY Id", tx, ct, ("@month", month), ("@year", year));
        var header = currentHeaders.FirstOrDefault();
        int id = header == null ? 0 : Convert.ToInt32(header["Id"]);
        var values = header != null ? new Dictionary<string, object?> { ["DuzenlemeTarihi"] = DateTime.Now, ["Duzenleyen"] = name + " · Web App" } : new Dictionary<string, object?> { ["SirketKodu"] = company, ["Ay"] = month, ["Yil"] = year, ["OlusturmaTarihi"] = DateTime.Now, ["Olusturan"] = name + " · Web App", ["Aciklama"] = date.ToString("dd.MM.yyyy") + " tarihli günlük puantaj kaydı", ["Turu"] = 0 };
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, "PersonelGunlukPuantajKaydi", timeout, ct), values, id == 0);
        id = await SqlRecordWriter.Write(connection, tx, "PersonelGunlukPuantajKaydi", "Id", id, values, timeout, ct);
        int count = 0;
        foreach (System.Data.DataRow row in result.Summary.Rows)
        {
            // Summary rows without a PersonelKodu are skipped. The person is looked up by code in
            // the snapshot's personnel.
            string code = Convert.ToString(row["PersonelKodu"])!; if (string.IsNullOrEmpty(code)) continue;
            var person = snapshot.Personel.First(p => p.Kodu == code);
            var args = new (string, object?)[] { ("@header", id), ("@person", person.PersonelId), ("@year", year), ("@month", month), ("@day", day.Day) };
            Dictionary<string, object?>? dayPrevious = null;
            // The day row (filtered by Gun) is handled before the month summary. Its stored values
            // are kept in dayPrevious so the summary can subtract what this day contributed
            // before.
            foreach ((string table, bool summary) in new[] { ("PersonelGunlukPuantaj", false), ("PersonelGunlukPuantajOzeti", true) })
            {
                var previousRows = await Read($"SELECT * FROM dbo.[{table}] WITH(UPDLOCK,HOLDLOCK) WHERE PersonelId=@person AND PuantajKaydiId=@header AND Yil=@year AND Ay=@month{(summary ? "" : " AND Gun=@day")} ORDER BY Id", tx, ct, args);
                var previous = previousRows.FirstOrDefault(); var changes = new Dictionary<string, object?>();
                if (!summary) dayPrevious = previous;
                // New rows get their key columns. New day rows also get the date and both leave
                // flags set to false.
                if (previous == null) { changes["PersonelId"] = person.PersonelId; changes["PuantajKaydiId"] = id; changes["Yil"] = year; changes["Ay"] = month; if (!summary) { changes["Gun"] = day.Day; changes["Tarih"] = date; changes["Ucretliizınli"] = false; changes["Ucretsizizinli"] = false; } }
                foreach ((string source, string target) in new[] { ("CalismaSaati", summary ? "NormalSaat" : "Saat"), ("EksikSaat", "EksikSaat"), ("FazlaSaat", "FazlaSaat") })
                {
                    // Converts "H:MM" to decimal hours: "07:30" becomes 7.5. "00:00" and "Gelmedi"
                    // leave the column unchanged. For the summary, the new value is the day's
                    // hours plus the previous summary minus the day's previous value. For example,
                    // with a summary of 40, an old day value of 8 and a new one of 7.5, the
                    // summary becomes 40 + 7.5 − 8 = 39.5, so transferring a day again does not
                    // count it twice.
                    string value = Convert.ToString(row[source]) ?? "00:00"; if (value != "00:00" && value != "Gelmedi") { var v = value.Split(':'); if (v.Length >= 2) { decimal hours = (decimal)(int.Parse(v[0]) + int.Parse(v[1]) / 60.0); changes[target] = summary ? hours + Hours(previous, target) - Hours(dayPrevious, source == "CalismaSaati" ? "Saat" : target) : hours; } }
                }
                // A row is written only when something changed. An existing row whose values were
                // all skipped is left untouched.
                if (changes.Count > 0) { SqlRecordSchema.Validate(await SqlRecordSchema.Read(connection, tx, table, timeout, ct), changes, previous == null); await SqlRecordWriter.Write(connection, tx, table, "Id", previous == null ? 0 : Convert.ToInt32(previous["Id"]), changes, timeout, ct); }
            }
            // Marks the person's attendance records in the same day window as transferred.
            await Read("UPDATE dbo.PersonelDevamKontrolMerkezKayitlari SET PuantajAktarildi=1 WHERE SirketKodu=@company AND PersonelId=@person AND ((Tarih>=@date AND Tarih<=@end) OR (GirisSaatiDt>=@date AND GirisSaatiDt<=@end) OR (CikisSaatiDt>=@date AND CikisSaatiDt<=@end))", tx, ct, ("@person", person.PersonelId), ("@date", date), ("@end", date.AddDays(1).AddSeconds(-1)));
            count++;
        }
        await ErpBusinessLog.Write(connection, tx, timeout, company, user, name, 18, 0, id, "Günlük giriş çıkış puantaj aktar", header == null, ct, false, null, ErpBusinessLog.Fields(("Tarih", date), ("Personel Sayısı", count)));
        await tx.CommitAsync(ct);
        return count;
    }
}
