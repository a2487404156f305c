/*
 * Reads and writes condition records for one company, where a header row in the mode's table owns
 * detail lines (DETAY), included customers (CARILER) and excluded customers (HARICCARILER), all
 * linked by KOSULID. Open loads that graph and its Version. List attaches the version to each
 * header row, and Save and Mutate take it back so Check can reject stale edits with 409. Save and
 * Mutate run in a serializable transaction, call verify before starting and again just before
 * commit, and write an audit entry. Lookup, Groups, Materials and Conflicts read without a
 * transaction.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Every query filters by company. Actor and actorName stamp edits and audit entries, and timeout
/// applies to every command. department is written to DONEMNR on summary headers and on child rows,
/// and mode selects the table set.
/// </summary>
internal sealed class SalesConditionStore(SqlConnection c, string company, int actor, string actorName, int timeout, Action verify, string? department = null, ConditionMode? mode = null)
{
    readonly ConditionMode Mode = mode ?? ConditionMode.Sales;
    /// <summary>
    /// Base table name; child tables are named by appending DETAY, CARILER or HARICCARILER.
    /// </summary>
    string Table => Mode.Table;

    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        await using var tx = c.BeginTransaction(IsolationLevel.Serializable);
        // DETAYSAYISI counts detail lines and CARISAY counts included customers through correlated
        // subqueries; excluded customers are not counted.
        var rows = await SqlRowReader.Read(c, tx, $"SELECT k.*,(SELECT COUNT(*) FROM dbo.{Table}DETAY d WHERE d.KOSULID=k.ID) DETAYSAYISI,(SELECT COUNT(*) FROM dbo.{Table}CARILER a WHERE a.KOSULID=k.ID) CARISAY FROM dbo.{Table} k WHERE k.FIRMANR=@company ORDER BY k.ID", timeout, ct, ("@company", company));
        foreach (var row in rows)
        {
            // The full graph is loaded for each header only to obtain its version, so listing 10
            // conditions issues 1 + 4 × 10 = 41 reads.
            var conditionGraph = await Open(Convert.ToInt32(row["ID"]), tx, ct);
            row["version"] = conditionGraph.Version;
        }
        await tx.CommitAsync(ct);
        return rows;
    }

    internal async Task<SalesConditionGraph> Open(int id, SqlTransaction? tx, CancellationToken ct)
    {
        // Inside a transaction, UPDLOCK and HOLDLOCK keep the rows read here locked until commit,
        // so the version compared in Check cannot change before Save or Mutate writes.
        var hint = tx is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        async Task<List<Dictionary<string, object?>>> Rows(string suffix) => await SqlRowReader.Read(c, tx, $"SELECT * FROM dbo.{Table}{suffix}{hint} WHERE KOSULID=@id ORDER BY ID", timeout, ct, ("@id", id));
        var rows = await SqlRowReader.Read(c, tx, "SELECT * FROM dbo." + Table + hint + " WHERE ID=@id AND FIRMANR=@company", timeout, ct, ("@id", id), ("@company", company));
        // A missing id and an id owned by another company both end in ErpAccessDeniedException.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var lines = await Rows("DETAY");
        var customers = await Rows("CARILER");
        var excluded = await Rows("HARICCARILER");
        return new SalesConditionGraph(row, lines, customers, excluded);
    }
    /// <summary>
    /// Maps a field index from 0 to 6 to the table and column holding valid values, plus whether
    /// names come from an Adi column. For example, customer field 2 yields ("Cariler", "Ozelkod2",
    /// false), and material field 2 yields ("MalzemeKategorileri", "Kategorikodu", true). Material
    /// fields 1–3 return before the array lookup below, so only material indices 0 and 4–6 reach
    /// it.
    /// </summary>
    static (string Table, string Field, bool Desc) LookupDefinition(bool customer, int field)
    {
        if (field is < 0 or > 6) throw new CardRuleException("Tanımlama alanı geçersiz.");
        if (customer && field == 6) return ("CariGruplari", "GrupKodu", true);
        if (!customer && field is >= 1 and <= 3) return field switch
        {
            1 => ("MalzemeGruplari", "GrupKodu", true),
            2 => ("MalzemeKategorileri", "Kategorikodu", true),
            _ => ("MalzemeAltKategoriler", "AltKategorikodu", true)
        };
        return (customer ? "Cariler" : "Malzemeler",
            (customer ? new[] { "Kodu", "Ozelkod1", "Ozelkod2", "Ozelkod3", "Ozelkod4", "Ozelkod5", "GrupKodu" } : new[] { "Kodu", "GrupKodu", "Kategorikodu", "AltKategorikodu", "Ozelkod1", "Ozelkod2", "Ozelkod3" })[field],
            field == 0);
    }

    /// <summary>
    /// Fails with 409 when the id is not positive, the version is blank, or the stored graph's
    /// Version differs. A record deleted meanwhile surfaces from Open as ErpAccessDeniedException
    /// instead.
    /// </summary>
    async Task Check(SqlTransaction tx, int id, string? version, CancellationToken ct)
    {
        if (id <= 0 || string.IsNullOrWhiteSpace(version) || (await Open(id, tx, ct)).Version != version)
            throw new CardRuleException("Koşul veya bağlı kayıtları değişti. Yenileyip tekrar deneyin.", 409);
    }
    /// <summary>
    /// Checks values against the table's schema read now; the last argument marks an insert (id 0).
    /// Save uses the returned value as the condition id for child rows.
    /// </summary>
    async Task<int> Write(SqlTransaction tx, string table, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(c, tx, table, timeout, ct), values, id is 0);
        return await SqlRecordWriter.Write(c, tx, table, "ID", id, values, timeout, ct);
    }
    async Task Exec(SqlTransaction tx, string sql, int id, CancellationToken ct)
    {
        await using var q = new SqlCommand(sql, c, tx) { CommandTimeout = timeout };
        q.Parameters.AddWithValue("@id", id);
        await q.ExecuteNonQueryAsync(ct);
    }
    /// <summary>
    /// The entry text is the mode title plus the action word, and deleted flags removals.
    /// </summary>
    async Task Audit(SqlTransaction tx, int id, string action, bool added, CancellationToken ct, bool deleted = false) =>
        await ErpBusinessLog.Write(c, tx, timeout, company, actor, actorName, Mode.ModuleNo, Mode.ProgramNo, id, Mode.Title + " " + action, added, ct, deleted);
    internal async Task<int> Save(SalesConditionInput input, CancellationToken ct)
    {
        // Header columns come from the input. The store then adds ownership, approval state and
        // editor stamps.
        var values = SalesConditionRules.Header(input);
        verify();
        var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            SalesConditionGraph? previous = null;
            if (input.Id > 0)
            {
                // The version is checked before reloading. The stored summary flag (OZETTANIM)
                // must equal input.Summary, so a stored 0 with Summary true is refused with 409.
                await Check(tx, input.Id, input.Version, ct);
                previous = await Open(input.Id, tx, ct);
                if (Convert.ToInt32(previous.Header.GetValueOrDefault("OZETTANIM") ?? 0) != (input.Summary ? 1 : 0)) throw new CardRuleException("Koşul modu değiştirilemez.", 409);
            }
            else
            {
                // New headers belong to this company and start unapproved.
                values["FIRMANR"] = company;
                values["ONAY"] = (byte)0;
            }
            if (input.Summary) values["DONEMNR"] = department;
            values["DUZENLEYEN"] = actorName + " · Web App";
            values["DUZENLEMEZAMANI"] = DateTime.Now;
            // Summary conditions are defined by a lookup field and value, which must exist in this
            // company; the customer value is skipped when AllCustomers is set.
            if (input.Summary)
            {
                await LookupExists(false, input.MaterialField, input.MaterialValue);
                if (!input.AllCustomers) await LookupExists(true, input.CustomerField, input.CustomerValue);
            }
            // Each line's material id must still exist here with the code the client sent, or the
            // save fails with 409. This check also runs for summary conditions.
            foreach (var line in input.Lines)
            {
                var material = await SqlRowReader.Read(c, tx, "SELECT Kodu FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", timeout, ct, ("@id", line.MaterialId), ("@company", company));
                if (material.Count != 1 || Convert.ToString(material[0]["Kodu"]) != line.Code) throw new CardRuleException("Koşul ürünü bulunamadı veya değişti.", 409);
            }
            // Included and excluded customer codes must each match exactly one Cariler row in this
            // company.
            foreach (var customer in input.Customers.Concat(input.Excluded))
            {
                var found = await SqlRowReader.Read(c, tx, "SELECT CariId FROM dbo.Cariler WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company", timeout, ct, ("@code", customer.Code), ("@company", company));
                if (found.Count != 1) throw new CardRuleException("Cari kodu bu şirkette bulunamadı: " + customer.Code);
            }
            // The header is written first so that child rows can reference its id.
            var id = await Write(tx, Table, input.Id, values, ct);
            // Child tables are rewritten only for detailed conditions; a summary save leaves
            // existing child rows untouched.
            if (!input.Summary)
            {
                // Customer links are deleted in full and reinserted below, whereas detail lines
                // are replaced one material at a time.
                await Exec(tx, $"DELETE dbo.{Table}CARILER WHERE KOSULID=@id; DELETE dbo.{Table}HARICCARILER WHERE KOSULID=@id;", id, ct);
                // Groups old detail rows by URUNLOGREF and drops rows whose reference is null or
                // not positive; a material may have several rows.
                var oldGroups = (previous?.Lines ?? []).Where(r => Convert.ToInt32(r.GetValueOrDefault("URUNLOGREF") ?? 0) > 0)
                    .GroupBy(r => Convert.ToInt32(r["URUNLOGREF"] ?? 0)).ToDictionary(g => g.Key, g => g.ToArray());
                // The union covers materials that were removed as well as materials that were
                // added, so both are handled in the loop.
                foreach (var material in oldGroups.Keys.Union(input.Lines.Select(l => l.MaterialId)))
                {
                    // SingleOrDefault throws if the input lists the same material twice.
                    var line = input.Lines.SingleOrDefault(l => l.MaterialId == material);
                    var old = oldGroups.GetValueOrDefault(material) ?? [];
                    // Returns the largest non-null stored value of a field among this material's
                    // old rows, or null if there is none.
                    decimal? Value(string field)
                    {
                        var amounts = old.Select(r => r.GetValueOrDefault(field) is null ? (decimal?)null : Convert.ToDecimal(r[field])).ToArray();
                        return amounts.Any() ? amounts.Max() : null;
                    }
                    // Unchanged lines keep their existing rows. All six ISK values and ALTSINIR
                    // must match, with null treated as 0, so input [10, null, …] equals stored
                    // ISK1 = 10 with the rest null. New, removed or changed materials fall through
                    // to the delete.
                    if (line is not null && old.Length > 0 && Enumerable.Range(0, 6).All(i => (line.Discounts[i] ?? 0) == (Value("ISK" + (i + 1)) ?? 0)) && (line.Minimum ?? 0) == (Value("ALTSINIR") ?? 0))
                        continue;
                    await using var delete = new SqlCommand($"DELETE dbo.{Table}DETAY WHERE KOSULID=@id AND URUNLOGREF=@material", c, tx) { CommandTimeout = timeout };
                    delete.Parameters.AddWithValue("@id", id);
                    delete.Parameters.AddWithValue("@material", material);
                    await delete.ExecuteNonQueryAsync(ct);
                    // A material missing from the input, or a line that HasDetail rejects, stays
                    // deleted.
                    if (line is null || !SalesConditionRules.HasDetail(line)) continue;
                    var detail = SalesConditionRules.Discounts(line.Discounts, true);
                    // A minimum of 0 is stored as null, which the comparison above treats as 0
                    // again.
                    detail["KOSULID"] = id; detail["FIRMANR"] = company; detail["DONEMNR"] = department; detail["URUNLOGREF"] = line.MaterialId; detail["URUNKODU"] = line.Code; detail["ALTSINIR"] = line.Minimum == 0 ? null : line.Minimum;
                    await Write(tx, Table + "DETAY", 0, detail, ct);
                }
                // Both link tables get the same columns. Excluded rows also get six ISK flags, set
                // to 1 only where ExcludedDiscounts[i] is true, so a null array stores six zeros.
                foreach (var (suffix, customers) in new[] { ("CARILER", input.Customers), ("HARICCARILER", input.Excluded) })
                foreach (var row in customers)
                {
                    var link = new Dictionary<string, object?> { ["KOSULID"] = id, ["FIRMANR"] = company, ["DONEMNR"] = department, ["CARIKODU"] = row.Code };
                    if (suffix == "HARICCARILER") for (var i = 0; i < 6; i++) link["ISK" + (i + 1)] = row.ExcludedDiscounts?[i] is true ? (byte)1 : (byte)0;
                    await Write(tx, Table + suffix, 0, link, ct);
                }
            }
            // The action is Ekledi with added true for inserts, and Düzeltti for updates.
            await Audit(tx, id, input.Id == 0 ? "Ekledi" : "Düzeltti", input.Id == 0, ct);
            // If this second verify throws, the transaction is disposed without commit and every
            // write above is discarded.
            verify();
            await tx.CommitAsync(ct); return id;
        }
        finally { await tx.DisposeAsync(); }
        // Uses the enclosing transaction, so the HOLDLOCK read keeps its locks until Save commits.
        async Task LookupExists(bool customer, int field, string value)
        {
            var d = LookupDefinition(customer, field);
            var rows = await SqlRowReader.Read(c, tx, $"SELECT TOP(1) [{d.Field}] FROM dbo.{d.Table} WITH(HOLDLOCK) WHERE SirketKodu=@company AND [{d.Field}]=@value", timeout, ct, ("@company", company), ("@value", value));
            if (rows.Count == 0) throw new CardRuleException("Koşul tanımlama değeri bu şirkette bulunamadı.");
        }
    }
    /// <summary>
    /// The action must be delete, approve or unapprove. Any other value throws after Check, before
    /// anything is written.
    /// </summary>
    internal async Task Mutate(int id, string version, string action, CancellationToken ct)
    {
        verify();
        var tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            await Check(tx, id, version, ct);
            // Child rows are deleted before the header in a single batch.
            if (action == "delete") await Exec(tx, $"DELETE dbo.{Table}DETAY WHERE KOSULID=@id; DELETE dbo.{Table}CARILER WHERE KOSULID=@id; DELETE dbo.{Table}HARICCARILER WHERE KOSULID=@id; DELETE dbo.{Table} WHERE ID=@id;", id, ct);
            else if (action is "approve" or "unapprove") await Write(tx, Table, id, new() { ["ONAY"] = (byte)(action == "approve" ? 1 : 0), ["ONAYLAYAN"] = action == "approve" ? actorName + " · Web App" : "", ["ONAYZAMANI"] = action == "approve" ? DateTime.Now : null }, ct);
            else throw new CardRuleException("Koşul işlemi geçersiz.");
            await Audit(tx, id, action == "delete" ? "Sildi" : action == "approve" ? "Onayladı" : "Onay İptali", false, ct, action == "delete");
            verify();
            await tx.CommitAsync(ct);
        }
        finally { await tx.DisposeAsync(); }
    }
    /// <summary>
    /// groupField picks one of three group columns. The search is wrapped in %, so an empty search
    /// matches every row, and an empty group disables the group filter. entered keeps only
    /// materials that have a detail row in condition id of this company. SATISFIYATI is the highest
    /// active general price (Turu 0, every customer column '*') valid now, and Barkod is the
    /// highest barcode for unit 1.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Materials(string search, int groupField, string group, bool entered, int id, CancellationToken ct)
    {
        if (groupField is < 0 or > 2) throw new CardRuleException("Malzeme grup türü geçersiz.");
        var code = new[] { "GrupKodu", "Kategorikodu", "AltKategorikodu" }[groupField];
        return await SqlRowReader.Read(c, null, $"SELECT {""} m.MalzemeId,m.Kodu,m.Adi,m.GrupKodu,m.Kategorikodu,m.AltKategorikodu,(SELECT MAX(Fiyat) FROM dbo.Fiyatlar f WHERE f.MalzemeId=m.MalzemeId AND f.Turu=0 AND f.Carikodu='*' AND f.CariGrupKodu='*' AND f.CariAltGrupKodu='*' AND f.Aktif=1 AND f.BaslangicTarihi<=GETDATE() AND f.BitisTarihi>=GETDATE()) SATISFIYATI,(SELECT MAX(Barkod) FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=m.MalzemeId AND b.BirimSira=1) Barkod FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu IN(0,1,2,3) AND (m.Kodu LIKE @search OR m.Adi LIKE @search) AND (@group='' OR m.[{code}]=@group) AND (@entered=0 OR EXISTS(SELECT 1 FROM dbo.{Table}DETAY d JOIN dbo.{Table} k ON k.ID=d.KOSULID WHERE k.FIRMANR=@company AND d.KOSULID=@id AND d.URUNLOGREF=m.MalzemeId)) ORDER BY m.Kodu", timeout, ct, ("@company", company), ("@search", "%" + search + "%"), ("@group", group), ("@entered", entered), ("@id", id));
    }
    internal async Task<List<Dictionary<string, object?>>> Lookup(bool customer, int field, CancellationToken ct)
    {
        var d = LookupDefinition(customer, field);
        // Returns each distinct non-null value once. The name is MAX(Adi) when Desc is set and the
        // code itself otherwise.
        return await SqlRowReader.Read(c, null, $"SELECT [{d.Field}] code,{(d.Desc ? "MAX(Adi)" : "MAX([" + d.Field + "])")} name FROM dbo.{d.Table} WHERE SirketKodu=@company AND [{d.Field}] IS NOT NULL GROUP BY [{d.Field}] ORDER BY [{d.Field}]", timeout, ct, ("@company", company));
    }
    internal Task<List<Dictionary<string, object?>>> Groups(int field, CancellationToken ct)
    {
        if (field is < 0 or > 2) throw new CardRuleException("Malzeme grup türü geçersiz.");
        var column = new[] { "GrupKodu", "Kategorikodu", "AltKategorikodu" }[field];
        var t = new[] { "MalzemeGruplari", "MalzemeKategorileri", "MalzemeAltKategoriler" }[field];
        // Lists the group codes used by active materials of types 0–3. A code with no row in the
        // group table gets a null name.
        return SqlRowReader.Read(c, null, $"SELECT m.[{column}] code,(SELECT MAX(g.Adi) FROM dbo.{t} g WHERE g.SirketKodu=@company AND g.[{column}]=m.[{column}]) name FROM dbo.Malzemeler m WHERE m.SirketKodu=@company AND m.Aktif=1 AND m.Turu IN(0,1,2,3) GROUP BY m.[{column}] ORDER BY m.[{column}]", timeout, ct, ("@company", company));
    }

    /// <summary>
    /// Validates first and returns an empty list for summary input.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Conflicts(SalesConditionInput input, CancellationToken ct)
    {
        SalesConditionRules.Validate(input);
        var result = new List<Dictionary<string, object?>>();
        if (input.Summary) return result;
        foreach (var line in input.Lines.Where(SalesConditionRules.HasDetail))
        {
            // For each line with detail, finds other approved conditions of this company whose
            // dates cover the whole input range and that contain the same product code.
            // Customer-specific input is compared only with customer-specific conditions, and
            // general input only with general ones.
            var rows = await SqlRowReader.Read(c, null, $"SELECT k.ID,k.KOD,d.ISK1,d.ISK2,d.ISK3,d.ISK4,d.ISK5,d.ISK6 FROM dbo.{Table} k JOIN dbo.{Table}DETAY d ON d.KOSULID=k.ID WHERE k.FIRMANR=@company AND k.ID<>@id AND k.ONAY=1 AND k.BASLANGICTARIHI<=@from AND k.BITISTARIHI>=@to AND d.URUNKODU=@code AND ((@specific=0 AND k.CARIYEOZEL<>1) OR (@specific=1 AND k.CARIYEOZEL=1)) ORDER BY k.ID,d.ID", timeout, ct, ("@company", company), ("@id", input.Id), ("@from", input.From.Date), ("@to", input.To.Date), ("@code", line.Code), ("@specific", input.Customers.Length > 0));
            foreach (var row in rows)
            {
                // General input produces one conflict per matching row with an empty CARIKODU.
                // Specific input produces one conflict per customer code shared, ignoring case,
                // with that condition's CARILER list, and none when no code is shared.
                var targets = input.Customers.Length == 0
                    ? [""]
                    : (await SqlRowReader.Read(c, null, "SELECT CARIKODU FROM dbo." + Table + "CARILER WHERE KOSULID=@id", timeout, ct, ("@id", row["ID"])))
                        .Select(r => Convert.ToString(r["CARIKODU"])).Intersect(input.Customers.Select(x => x.Code), StringComparer.OrdinalIgnoreCase).ToArray();
                foreach (var code in targets)
                {
                    // ESIT is true when all six discounts are equal with null as 0, so line [5, 0,
                    // …] against ISK1 = 5 with the rest null gives true.
                    var conflict = new Dictionary<string, object?>(row) { ["URUNKODU"] = line.Code, ["CARIKODU"] = code, ["ESIT"] = Enumerable.Range(0, 6).All(i => (line.Discounts[i] ?? 0) == Convert.ToDecimal(row.GetValueOrDefault("ISK" + (i + 1)) ?? 0)) };
                    result.Add(conflict);
                }
            }
        }
        return result;
    }
}
