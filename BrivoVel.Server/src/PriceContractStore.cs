/*
 * Reads and edits price contracts for the context's company in SQL Server: a header row in
 * FiyatSozlesmeleri, with material lines in FİyatSozlesmeDetaylari and customer links in
 * FiyatSozlesmeCariBaglanti. Every query goes through Rows, which adds the company as @company.
 * Linked material and customer rows are checked through Reference against the context's access
 * rules before they are used. Snapshot builds a version string over the header and both child
 * lists. Open returns that string, and Execute recomputes it inside one serializable transaction
 * and refuses the command with 409 when it differs, then applies the action, logs it and commits.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Keeps no state beyond the constructor's connection, command timeout and context. The context
/// supplies the company, user, scope and access rules that the methods below read.
/// </summary>
internal sealed class PriceContractStore(
    SqlConnection c, int timeout, PriceContractContext context)
{
    /// <summary>
    /// Lists the company's contract headers in Id order, outside any transaction and without
    /// checking linked rows.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> List(CancellationToken ct) =>
        Rows(null,
            "SELECT * FROM dbo.FiyatSozlesmeleri WHERE SirketKodu=@company ORDER BY Id",
            ct);

    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql,
        CancellationToken ct, params(string, object?)[] args) =>
        SqlRowReader.Read(c, t, sql, timeout, ct,
            [("@company", context.Company), ..args]);

    internal async Task<Dictionary<string, object?>> Header(int id,
        SqlTransaction? t, CancellationToken ct)
    {
        // Inside a transaction the header is read with UPDLOCK and HOLDLOCK, so it stays locked
        // until commit under the serializable isolation that Open and Execute use. Without a
        // transaction the hint is empty.
        var rows = await Rows(t,
            "SELECT * FROM dbo.FiyatSozlesmeleri " +
            (t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)") +
            " WHERE SirketKodu=@company AND Id=@id",
            ct, ("@id", id));
        // A missing row, or a row of another company, surfaces as access denied rather than as not
        // found.
        return rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
    }

    internal async Task<(Dictionary<string, object?> Header,
        List<Dictionary<string, object?>> Lines,
        List<Dictionary<string, object?>> Customers, string Version)> Snapshot(
            int id, SqlTransaction? t, CancellationToken ct)
    {
        var header = await Header(id, t, ct);
        string hint = t is null ? "" : "WITH(UPDLOCK,HOLDLOCK)";
        var lines = await Rows(t, $"SELECT * FROM dbo.FİyatSozlesmeDetaylari {hint} " +
            "WHERE FıyatSozlesmeId=@id ORDER BY Id", ct, ("@id", id));
        var customers = await Rows(t, $"SELECT * FROM dbo.FiyatSozlesmeCariBaglanti {hint} " +
            "WHERE FıyatSozlesmeId=@id ORDER BY Id", ct, ("@id", id));
        // Each linked material and customer passes through Reference, so one row outside the
        // user's scope, or one customer of a hidden type, makes the whole snapshot fail. Rows with
        // a null id are skipped.
        foreach (var line in lines)
            if (line["MalzemeId"] is not null)
                await Reference(false, Convert.ToInt32(line["MalzemeId"]), t, false, ct);
        foreach (var row in customers)
            if (row["CariId"] is not null)
                await Reference(true, Convert.ToInt32(row["CariId"]), t, false, ct);
        // The version is built from the header's row version and from the line and customer row
        // versions joined by '|' in Id order. Adding, removing or changing any child row therefore
        // changes the value that Execute compares.
        string version = CardRecordValues.Version(new Dictionary<string, object?>
        {
            ["header"] = CardRecordValues.Version(header),
            ["lines"] = string.Join('|', lines.Select(CardRecordValues.Version)),
            ["customers"] = string.Join('|', customers.Select(CardRecordValues.Version))
        });
        return (header, lines, customers, version);
    }

    /// <summary>
    /// Loads a customer when customer is true, otherwise a material, by its own id column, or by
    /// Kodu when code is given; in that case id is ignored.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Reference(bool customer, int id,
        SqlTransaction? t, bool selecting, CancellationToken ct, string? code = null)
    {
        string table = customer ? "Cariler" : "Malzemeler";
        string ownKey = customer ? "CariId" : "MalzemeId";
        string key = code is null ? ownKey + "=@value" : "Kodu=@value";
        // TOP(2) is enough to tell zero, one and several matches apart, and anything but exactly
        // one match counts as access denied.
        var rows = await Rows(t,
            $"SELECT TOP(2) * FROM dbo.{table} {(t is null ? "" : "WITH(HOLDLOCK)")} " +
            $"WHERE SirketKodu=@company AND {key}", ct, ("@value", code is null ? id : code));
        if (rows.Count != 1) throw new ErpAccessDeniedException();
        var row = rows[0];
        // The row must pass MaterialCardRules.InScope for the user's codes and departments. A
        // customer whose Turu is in the hidden types is refused even when it is in scope.
        if (!MaterialCardRules.InScope(context.Access.Unrestricted, context.Access.Codes,
            context.Access.Departments, Convert.ToString(row.GetValueOrDefault("YetkiKodu")),
            Convert.ToString(row.GetValueOrDefault("BolumKodu"))) ||
            (customer && row.GetValueOrDefault("Turu") is { } customerType &&
            context.Access.HiddenTypes.Contains(Convert.ToInt16(customerType))))
            throw new ErpAccessDeniedException();
        // When selecting, Aktif must be exactly true, and a material also needs a non-null Turu
        // below 5. For example, a material with Turu 5 passes the access check but throws 409
        // here.
        if (selecting && (row.GetValueOrDefault("Aktif") is not true ||
            !customer && (row.GetValueOrDefault("Turu") is not { } productType ||
                Convert.ToInt32(productType) >= 5)))
            throw new CardRuleException("Seçim kaydı artık geçerli değil. Rehberi yenileyin.", 409);
        return row;
    }

    internal async Task<object> Lookup(bool customer, string search, CancellationToken ct)
    {
        // Searches longer than 100 characters are rejected before any query runs.
        if (search.Length > 100) throw new ArgumentException("Arama en fazla 100 karakter olabilir.");
        string table = customer ? "Cariler" : "Malzemeler";
        string ownKey = customer ? "CariId" : "MalzemeId";
        using var q = new SqlCommand { Connection = c };
        // The command here only holds parameters. Whatever parameters Scope adds to it are copied
        // into the Rows call, along with the filter it returns for alias m.
        string scope = MaterialService.Scope(q, context.Access, "m");
        string hidden = "";
        // Unrestricted users see every customer type. Otherwise each hidden type gets its own
        // numbered parameter, while a null Turu stays visible; two hidden types give @type0 and
        // @type1.
        if (customer && !context.Access.Unrestricted)
            for (int index = 0; index < context.Access.HiddenTypes.Count; index++)
            {
                hidden += $" AND (m.Turu IS NULL OR m.Turu<>@type{index})";
                q.Parameters.AddWithValue("@type" + index, context.Access.HiddenTypes[index]);
            }
        // Fetching 101 rows lets the result report truncated whenever more than 100 rows match,
        // without counting them all. An empty search matches every row.
        string sql = $"SELECT TOP(101) m.{ownKey} id,m.Kodu code,m.Adi name FROM dbo.{table} m " +
            $"WHERE m.SirketKodu=@company AND m.Aktif=1 {(customer ? "" : "AND m.Turu<5")} " +
            $"AND ({scope}) {hidden} AND (@search='' OR CHARINDEX(@search,m.Kodu)>0 " +
            $"OR CHARINDEX(@search,CONVERT(nvarchar(max),m.Adi))>0) ORDER BY m.Kodu,m.{ownKey}";
        var rows = await Rows(null, sql, ct, [("@search", search), ..q.Parameters.Cast<SqlParameter>()
            .Select(p => (p.ParameterName, p.Value))]);
        // Count is the number of rows returned, so it is 101 whenever truncated is true.
        return new { rows, truncated = rows.Count > 100, rows.Count };
    }

    /// <summary>
    /// Reads the snapshot and the code and name of every linked material and customer in one
    /// serializable transaction, so that they match the version returned.
    /// </summary>
    internal async Task<object> Open(int id, CancellationToken ct)
    {
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var snap = await Snapshot(id, t, ct);
        foreach (var line in snap.Lines)
        {
            if (line["MalzemeId"] is null) continue;
            var material = await Reference(false, Convert.ToInt32(line["MalzemeId"] ?? 0), t, false, ct);
            line["MalzemeKodu"] = material["Kodu"];
            line["MalzemeAdi"] = material["Adi"];
        }
        foreach (var line in snap.Customers)
        {
            var customer = await Reference(true, Convert.ToInt32(line["CariId"] ?? 0), t, false, ct);
            line["CariKodu"] = customer["Kodu"];
            line["CariAdi"] = customer["Adi"];
        }
        // Currencies are read after the commit, outside the transaction.
        await t.CommitAsync(ct);
        // Lines pass through Exact, so a decimal such as 12.50m reaches the client as the string
        // "12.50".
        return new
        {
            id,
            scope = context.Scope,
            snap.Version,
            header = CardRecordValues.Text(snap.Header),
            lines = snap.Lines.Select(Exact),
            customers = snap.Customers,
            currencies = await Currencies(ct)
        };
    }

    internal Task<List<Dictionary<string, object?>>> Currencies(CancellationToken ct) =>
        Rows(null, "SELECT DovizTuru id,MerkezBankasıKodu code,Aciklama name " +
            "FROM dbo.Dovizturleri ORDER BY DovizTuru", ct);

    /// <summary>
    /// Returns material lines of approved contracts with Turu 1 that are valid on the date and
    /// linked to the customer. The customer itself is checked first, so an out-of-scope customer
    /// fails with access denied.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Selection(int customer, DateTime date,
        string search, CancellationToken ct, SqlTransaction? transaction = null)
    {
        await Reference(true, customer, transaction, false, ct);
        var rows = await Rows(transaction,
            "SELECT d.*,s.Kodu SozlesmeKodu,s.Aciklama SozlesmeAciklama," +
            "m.Kodu MalzemeKodu,m.Adi MalzemeAdi FROM dbo.FİyatSozlesmeDetaylari d " +
            "JOIN dbo.FiyatSozlesmeleri s ON s.Id=d.FıyatSozlesmeId JOIN dbo.Malzemeler m " +
            "ON m.MalzemeId=d.MalzemeId WHERE s.SirketKodu=@company AND m.SirketKodu=@company " +
            "AND s.Turu=1 AND s.Onaylandi=1 AND s.BaslangicTarihi<=@date AND s.BitisTarihi>=@date " +
            "AND m.Turu<>5 AND EXISTS(SELECT 1 FROM dbo.FiyatSozlesmeCariBaglanti b " +
            "WHERE b.FıyatSozlesmeId=s.Id AND b.CariId=@customer) AND (@search='' " +
            "OR CHARINDEX(@search,s.Kodu)>0 OR CHARINDEX(@search,m.Kodu)>0 " +
            "OR CHARINDEX(@search,CONVERT(nvarchar(max),m.Adi))>0) ORDER BY s.Kodu,m.Kodu,d.Id",
            ct, ("@date", date.Date), ("@customer", customer), ("@search", search));
        var allowed = new List<Dictionary<string, object?>>();
        // A line whose material fails the access check is dropped instead of failing the whole
        // list.
        foreach (var row in rows)
        {
            try
            {
                await Reference(false, Convert.ToInt32(row["MalzemeId"]), transaction, false, ct);
                allowed.Add(row);
            }
            catch (ErpAccessDeniedException) { }
        }
        return allowed;
    }

    /// <summary>
    /// Builds a new dictionary in which only decimal values become invariant-culture strings.
    /// </summary>
    internal static Dictionary<string, object?> Exact(Dictionary<string, object?> row) =>
        row.ToDictionary(p => p.Key, p => p.Value is decimal d
            ? (object?)d.ToString(System.Globalization.CultureInfo.InvariantCulture)
            : p.Value);

    /// <summary>
    /// Validates the values against the table's column schema before writing, with id 0 meaning an
    /// insert. Execute uses the result as the contract id after an insert.
    /// </summary>
    async Task<int> Write(SqlTransaction t, string table, int id,
        Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(c, t, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(c, t, table, "Id", id, values, timeout, ct);
    }

    internal async Task<int> Execute(PriceContractCommand input, CancellationToken ct)
    {
        PriceContractRules.Validate(input);
        // A changed scope means the session's user or company differs from the one that opened the
        // contract, so the command is refused with 409.
        if (input.Scope != context.Scope) throw new CardRuleException(
            "Kullanıcı/şirket oturumu değişti. Sözleşmeyi yeniden açın.", 409);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        Dictionary<string, object?>? old = null;
        // For an existing contract the snapshot is taken under locks, and its version must equal
        // the one the client got from Open. The old header is kept for delete.
        if (input.Id > 0)
        {
            var snap = await Snapshot(input.Id, t, ct);
            old = snap.Header;
            if (snap.Version != input.Version)
                throw new CardRuleException("Sözleşme veya bağlı satır başka bir işlemde değişti. Yeniden açın.", 409);
        }
        int id = input.Id;
        // The header is written for every new contract, whatever the action, and for save on an
        // existing one. Any further action then applies to the resulting id.
        if (id == 0 || input.Action == "save")
        {
            var header = input.Header!;
            // The code must be unique within the company, and the range lock stops another
            // transaction from inserting the same code before commit. For a new contract @id is 0,
            // so every existing row is compared.
            if ((await Rows(t, "SELECT Id FROM dbo.FiyatSozlesmeleri WITH(UPDLOCK,HOLDLOCK) " +
                "WHERE SirketKodu=@company AND Kodu=@code AND Id<>@id", ct, ("@code", header.Code),
                ("@id", id))).Count > 0)
                throw new CardRuleException("Fiş Kodu Zaten Başka Bir Kartta Kullanılmış. Lütfen kodu değiştirin.", 400);
            var values = new Dictionary<string, object?>
            {
                ["Kodu"] = header.Code,
                ["BaslangicTarihi"] = header.From,
                ["BitisTarihi"] = header.To,
                ["Aciklama"] = header.Description ?? ""
            };
            // New contracts start unapproved with Turu 1, the type that Selection searches for.
            if (id == 0)
            {
                values["SirketKodu"] = context.Company;
                values["Turu"] = 1;
                values["Onaylandi"] = false;
            }
            var schema = await SqlRecordSchema.Read(c, t, "FiyatSozlesmeleri", timeout, ct);
            // Audit columns are set only where the table schema has them: creator fields on
            // insert, editor fields on update.
            foreach (var pair in new Dictionary<string, object?>
            {
                [id == 0 ? "EkleyenKullaniciId" : "DuzeltenKullaniciId"] = context.UserId,
                [id == 0 ? "EkleyenKullaniciAdiSoyadi" : "DuzeltenKullaniciAdiSoyadi"] =
                    context.UserName + " · Web App",
                [id == 0 ? "EklemeZamani" : "DuzeltmeZamani"] = DateTime.Now
            })
                if (schema.Any(s => Equals(s["name"], pair.Key))) values[pair.Key] = pair.Value;
            id = await Write(t, "FiyatSozlesmeleri", id, values, ct);
        }
        if (input.Action == "add-material")
        {
            // selecting is true here, so an inactive material, or one with Turu 5 or more, is
            // refused with 409.
            await Reference(false, input.ReferenceId, t, true, ct);
            // A missing currency and an unknown one give the same 400 error.
            if (input.Currency is not { } currency ||
                (await Rows(t, "SELECT DovizTuru FROM dbo.Dovizturleri WITH(HOLDLOCK) WHERE DovizTuru=@currency",
                    ct, ("@currency", currency))).Count == 0)
                throw new CardRuleException("Döviz türü bulunamadı.", 400);
            await Write(t, "FİyatSozlesmeDetaylari", 0, new Dictionary<string, object?>
            {
                ["FıyatSozlesmeId"] = id,
                ["MalzemeId"] = input.ReferenceId,
                ["Fiyat"] = PriceContractRules.Price(input.Price),
                ["DovizTuru"] = input.Currency,
                ["KdvDahil"] = false
            }, ct);
        }
        else if (input.Action == "add-customer")
        {
            await Reference(true, input.ReferenceId, t, true, ct);
            await Write(t, "FiyatSozlesmeCariBaglanti", 0, new Dictionary<string, object?>
            {
                ["FıyatSozlesmeId"] = id,
                ["CariId"] = input.ReferenceId
            }, ct);
        }
        else if (input.Action is "remove-material" or "remove-customer")
        {
            string childTable = input.Action == "remove-material"
                ? "FİyatSozlesmeDetaylari" : "FiyatSozlesmeCariBaglanti";
            // The child must belong to this contract. Any affected count other than 1 means it was
            // already removed or belongs elsewhere, and is reported as 409.
            using var cmd = new SqlCommand($"DELETE dbo.[{childTable}] WHERE Id=@child " +
                "AND FıyatSozlesmeId=@id", c, t) { CommandTimeout = timeout };
            cmd.Parameters.AddWithValue("@child", input.ChildId);
            cmd.Parameters.AddWithValue("@id", id);
            int affected = await cmd.ExecuteNonQueryAsync(ct);
            if (affected != 1) throw new CardRuleException(
                "Bağlı satır bulunamadı veya değişti.", 409);
        }
        else if (input.Action is "approve" or "unapprove")
        {
            // Unapproving clears the approver name but leaves the stored OnayTarihi as it is.
            var changes = new Dictionary<string, object?>
            {
                ["Onaylandi"] = input.Action == "approve",
                ["Onaylayan"] = input.Action == "approve"
                    ? context.UserName + " · Web App" : ""
            };
            if (input.Action == "approve") changes["OnayTarihi"] = DateTime.Now;
            await Write(t, "FiyatSozlesmeleri", id, changes, ct);
        }
        else if (input.Action == "delete")
        {
            // The approval flag read in the snapshot decides, through CanDelete, whether the
            // delete goes ahead. A non-bool value counts as not approved.
            PriceContractRules.CanDelete(old!["Onaylandi"] is bool approved && approved);
            // Child rows are deleted before the header, all within the same transaction.
            using var cmd = new SqlCommand(
                "DELETE dbo.FiyatSozlesmeCariBaglanti WHERE FıyatSozlesmeId=@id; " +
                "DELETE dbo.FİyatSozlesmeDetaylari WHERE FıyatSozlesmeId=@id; " +
                "DELETE dbo.FiyatSozlesmeleri WHERE Id=@id AND SirketKodu=@company",
                c, t) { CommandTimeout = timeout };
            cmd.Parameters.AddWithValue("@id", id);
            cmd.Parameters.AddWithValue("@company", context.Company);
            await cmd.ExecuteNonQueryAsync(ct);
        }
        // The log entry is written in the same transaction, so it commits or rolls back together
        // with the change. It is flagged as a creation when the input Id was 0 and as a deletion
        // for delete.
        await ErpBusinessLog.Write(c, t, timeout, context.Company, context.UserId, context.UserName,
            2, 12, id, "Fiyat sözleşmesi · " + input.Action, input.Id == 0, ct,
            input.Action == "delete");
        // An exception before this point disposes the transaction without committing, which rolls
        // back every step above.
        await t.CommitAsync(ct);
        return id;
    }
}
