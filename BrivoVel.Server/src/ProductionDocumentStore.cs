/*
 * Serves production documents, their component alternatives and the screen options, all limited to
 * the context's company and access rights. Most operations open their own RepeatableRead
 * transaction on the shared connection. Read instead runs inside a transaction the caller supplies
 * and takes update locks on what it loads. Access checks go through Material, Reference and
 * Department, which throw ErpAccessDeniedException. treeMode decides which documents the store
 * accepts, whether expenses or quality rows are loaded, and whether a material missing from every
 * company is tolerated. ComponentPlan builds on Components, re-querying through its own
 * transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class ProductionDocumentStore(
    SqlConnection connection, ProductionDocumentContext context, int timeout,
    bool treeMode = false)
{
    /// <summary>
    /// Captured from the primary constructor. The timeout is applied to every command, and the
    /// context supplies company, access and price rights.
    /// </summary>
    private readonly SqlConnection connection = connection;
    private readonly ProductionDocumentContext context = context;
    private readonly int timeout = timeout;
    /// <summary>
    /// Must match a header's UrunAgaci flag, so a store only reads and lists documents of its own
    /// mode.
    /// </summary>
    private readonly bool treeMode = treeMode;

    /// <summary>
    /// Returns every component definition of the company plus, when component is positive, the
    /// other materials linked to that component, with stock, cost and a price rank.
    /// </summary>
    internal async Task<object> Components(
        int product, int component, int warehouse,
        CancellationToken ct, DateTime? date = null)
    {
        // RepeatableRead keeps every row read here stable until the commit at the end, so costs
        // and amounts come from one consistent view.
        SqlTransaction transaction = (SqlTransaction)
            await connection.BeginTransactionAsync(
                IsolationLevel.RepeatableRead, ct);
        try
        {
            // The result is discarded: this call only fails the whole request when the product is
            // outside the company or the user's scope.
            await Material(product, transaction, ct);
            // A warehouse of zero or less means no source warehouse. Stock then becomes 0 and cost
            // is priced with an empty warehouse code.
            Dictionary<string, object?>? source = warehouse > 0
                ? await Reference(
                    "MalzemeAmbarlari", "ID", warehouse, transaction, ct)
                : null;
            // The LEFT JOIN lists all company components. amount is this product's linked
            // quantity, or 0 when the product has no link to that component.
            List<Dictionary<string, object?>> definitions = await Rows(
                transaction, """
            SELECT b.Id id,b.Kodu code,b.Adi name,b.Brm unit,
                ISNULL(x.Miktari,0) amount
            FROM dbo.MalzemeBilesenleri b
            LEFT JOIN dbo.MalzemeBilesenBaglantiMiktar x
                ON x.BilesenId=b.Id AND x.MalzemeId=@p
            WHERE b.SirketKodu=@c ORDER BY b.Kodu,b.Id
            """, ct, ("@p", product), ("@c", context.Company));
            List<Dictionary<string, object?>> candidates = [];
            // With no component chosen, candidates stays empty and only the definitions are
            // returned.
            if (component > 0)
            {
                // The requested component must be one of the company's definitions; an id outside
                // that set is refused as an access failure.
                if (!definitions.Any(r => I(r, "id") == component))
                    throw new ErpAccessDeniedException();
                // Finds materials of types 0, 1 or 2 that use the same component, excluding the
                // product itself, ordered by code.
                List<Dictionary<string, object?>> sourceRows = await Rows(
                    transaction, """
                    SELECT x.MalzemeId,x.Miktari,x.BilesenId
                    FROM dbo.MalzemeBilesenBaglantiMiktar x
                    JOIN dbo.Malzemeler m ON m.MalzemeId=x.MalzemeId
                    WHERE x.BilesenId=@b AND m.SirketKodu=@c
                      AND m.Turu IN(0,1,2) AND m.MalzemeId<>@product
                    ORDER BY m.Kodu,m.MalzemeId
                    """, ct, ("@b", component),
                    ("@c", context.Company), ("@product", product));
                foreach (Dictionary<string, object?> row in sourceRows)
                {
                    Dictionary<string, object?> raw;
                    // A candidate the user may not see is skipped rather than failing the whole
                    // list.
                    try
                    {
                        raw = await Material(
                            I(row, "MalzemeId"), transaction, ct);
                    }
                    catch (ErpAccessDeniedException)
                    {
                        continue;
                    }
                    // Cost comes from a separate reader forced to UretimMaliyetYontemi 1 and
                    // priced at today. Stock uses the context policy and the optional date.
                    Dictionary<string, object?> item = new()
                    {
                        ["materialId"] = I(raw, "MalzemeId"),
                        ["code"] = S(raw, "Kodu"),
                        ["name"] = S(raw, "Adi"),
                        ["unit"] = S(raw, "Brm1"),
                        ["units"] = InvoiceUnits.Read(raw),
                        ["amount"] = N(row, "Miktari"),
                        ["stock"] = source is null
                            ? 0 : await Stock.ProductionStock(
                                transaction, I(raw, "MalzemeId"),
                                S(source, "AmbarKodu"), "", ct, date),
                        ["cost"] = await new ProductionStockReader(
                            connection, context.Company,
                            context.Access,
                            new() { ["UretimMaliyetYontemi"] = 1 },
                            timeout, true).ProductionPrice(
                            transaction, raw,
                            source is null ? "" : S(source, "AmbarKodu"),
                            DateTime.Today, "", ct)
                    };
                    // Each item is a mutable dictionary so rank can be added below and cost
                    // removed later.
                    candidates.Add(item);
                }
            }
            // Builds the sorted, distinct unit costs over rows with a nonzero amount. For example,
            // cost 10 over amount 2, cost 6 over 2 and cost 9 over 3 give [3, 5].
            decimal[] costs = candidates
                .Where(r => N(r, "amount") != 0)
                .Select(r => N(r, "cost") / N(r, "amount"))
                .OrderBy(r => r).Distinct().ToArray();
            foreach (Dictionary<string, object?> item in candidates)
            {
                // Rank is the position of the row's unit cost in costs, so equal unit costs share
                // a rank. In the example above the two rows at 3 get 0 and the row at 5 gets 1. A
                // zero-amount row looks up decimal.MaxValue, which gives -1 when that value is not
                // among costs.
                item["rank"] = Array.IndexOf(costs,
                    N(item, "amount") == 0
                        ? decimal.MaxValue : N(item, "cost") / N(item, "amount"));
                // Cost is removed only after ranking, so users without price rights still see the
                // cheapest-first order.
                if (!context.CanPrices)
                    item.Remove("cost");
            }
            await transaction.CommitAsync(ct);
            return new ComponentData(definitions, candidates);
        }
        finally { await transaction.DisposeAsync(); }
    }

    /// <summary>
    /// Plans consumption for the chosen component by reusing Components, which already validated
    /// product, warehouse and component.
    /// </summary>
    internal async Task<object> ComponentPlan(
        ProductionComponentPlan input, CancellationToken ct)
    {
        ComponentData data = (ComponentData)await Components(
            input.Product, input.Component, input.Warehouse, ct, input.Date);
        // Targets holds the definitions. The target is null when the component is zero or less,
        // because Components does not refuse that case.
        Dictionary<string, object?>? target = data.Targets.SingleOrDefault(
            r => I(r, "id") == input.Component);
        if (target is null) throw new ErpAccessDeniedException();
        // Only rows ranked 0 with a nonzero amount get a consumption, so every row tied for
        // cheapest unit cost is filled and all others get 0. TargetAmount, when given, replaces
        // the product's own linked amount.
        foreach (Dictionary<string, object?> row in data.Candidates)
            row["use"] = I(row, "rank") == 0 && N(row, "amount") != 0
                ? ProductionDocuments.ComponentConsumption(
                    input.Quantity, input.Factor,
                    input.TargetAmount ?? N(target, "amount"),
                    S(target, "unit"), N(row, "amount"))
                : 0;
        return new CardRuleResult<List<Dictionary<string, object?>>>(
            data.Candidates);
    }

    /// <summary>
    /// Expands each material's component links into consumption rows, with each row's share of the
    /// total input quantity.
    /// </summary>
    internal async Task<object> ComponentResults(
        int[] materials, decimal[] quantities, decimal[] factors,
        CancellationToken ct)
    {
        // The three arrays are parallel per material and capped at 10000 entries. Any mismatch
        // fails before a transaction is opened.
        if (materials.Length != quantities.Length ||
            materials.Length != factors.Length ||
            materials.Length > 10000)
            throw new ArgumentException("Bileşen girdileri geçersiz.");
        SqlTransaction transaction = (SqlTransaction)
            await connection.BeginTransactionAsync(
                IsolationLevel.RepeatableRead, ct);
        try
        {
            // The sum of all quantities is the denominator for every row's Rate.
            decimal total = quantities.Sum();
            var result = new List<object>();
            for (int index = 0; index < materials.Length; index++)
            {
                // An inaccessible material throws here and aborts the whole result, unlike the
                // skipping done in Components.
                var source = await Material(
                    materials[index], transaction, ct);
                var definitions = await Rows(transaction,
                    """
                    SELECT b.Kodu,b.Adi,b.Brm,x.Miktari
                    FROM dbo.MalzemeBilesenBaglantiMiktar x
                    JOIN dbo.MalzemeBilesenleri b ON b.Id=x.BilesenId
                    WHERE x.MalzemeId=@m AND b.SirketKodu=@c
                    ORDER BY b.Kodu,b.Id
                    """, ct, ("@m", materials[index]),
                    ("@c", context.Company));
                foreach (var item in definitions)
                {
                    // Consumption is quantity × factor × linked amount, divided by 100 when the
                    // component unit is "%". For example, quantity 200, factor 1 and 5 % give 10;
                    // with a total of 200 the Rate is 0.05.
                    decimal consumption = quantities[index]
                        * factors[index] * N(item, "Miktari")
                        / (S(item, "Brm") == "%" ? 100M : 1M);
                    result.Add(new
                    {
                        Code = S(item, "Kodu"), Name = S(item, "Adi"),
                        Unit = S(item, "Brm"),
                        MaterialName = S(source, "Adi"),
                        MaterialUnit = S(source, "Brm1"),
                        Consumption = consumption,
                        Rate = total == 0 ? 0 : consumption / total
                    });
                }
            }
            await transaction.CommitAsync(ct);
            return new CardRuleResult<List<object>>(result);
        }
        finally { await transaction.DisposeAsync(); }
    }

    private static decimal N(
        IReadOnlyDictionary<string, object?> r, string k) =>
        Convert.ToDecimal(
            r.GetValueOrDefault(k) ?? 0, CultureInfo.InvariantCulture);

    private static int I(
        IReadOnlyDictionary<string, object?> r, string k) =>
        Convert.ToInt32(
            r.GetValueOrDefault(k) ?? 0, CultureInfo.InvariantCulture);

    private static string S(
        IReadOnlyDictionary<string, object?> r, string k) =>
        Convert.ToString(
            r.GetValueOrDefault(k), CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Runs a parameterised query with the store's timeout. A null transaction is passed by Options
    /// and Numbers, which read outside any transaction.
    /// </summary>
    private Task<List<Dictionary<string, object?>>> Rows(
        SqlTransaction t, string sql, CancellationToken ct,
        params (string Name, object? Value)[] args) =>
        SqlRowReader.Read(connection, t, sql, timeout, ct, args);

    /// <summary>
    /// Null argument values are sent as DBNull so the parameter is still declared.
    /// </summary>
    private async Task Exec(
        SqlTransaction t, string sql, CancellationToken ct,
        params (string Name, object? Value)[] args)
    {
        using SqlCommand q = new(sql, connection, t)
        { CommandTimeout = timeout };
        foreach ((string name, object? value) in args)
            q.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await q.ExecuteNonQueryAsync(ct);
    }

    /// <summary>
    /// Validates values against the table's live schema, treating id 0 as an insert, before the
    /// writer stores them.
    /// </summary>
    private async Task<int> Write(
        SqlTransaction t, string table, string key, int id,
        Dictionary<string, object?> values, CancellationToken ct)
    {
        List<Dictionary<string, object?>> schema = await SqlRecordSchema.Read(
            connection, t, table, timeout, ct);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(
            connection, t, table, key, id,
            values, timeout, ct);
    }

    /// <summary>
    /// A new reader is built on each access, using the context's cost policy.
    /// </summary>
    private ProductionStockReader Stock => new(
        connection, context.Company, context.Access,
        context.Policy, timeout, true);

    /// <summary>
    /// Passes for unrestricted access, for an empty department code, or for a department in the
    /// user's list.
    /// </summary>
    private bool Department(string value) =>
        context.Access.Unrestricted || value == "" ||
        context.Access.Departments.Contains(value);

    /// <summary>
    /// A scope that differs from the context means the session changed, and it is reported as 409
    /// Conflict.
    /// </summary>
    private void Scope(string value)
    {
        if (value != context.Scope)
            throw new CardRuleException(
                "Kullanıcı/şirket oturumu değişti. Ekranı yeniden açın."
                , StatusCodes.Status409Conflict);
    }

    /// <summary>
    /// HOLDLOCK keeps the read material row, or its absence, locked until the transaction ends. A
    /// row that exists but fails InScope is denied the same as a missing one.
    /// </summary>
    private async Task<Dictionary<string, object?>> Material(
        int id, SqlTransaction t, CancellationToken ct,
        bool allowMissing = false)
    {
        List<Dictionary<string, object?>> rows = await Rows(t,
            "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@c",
            ct, ("@id", id), ("@c", context.Company));
        Dictionary<string, object?>? row = rows.SingleOrDefault();
        if (row is null)
        {
            // With allowMissing, a stub holding only MalzemeId is returned when no company has
            // that id. A material that exists under another company is still denied.
            if (allowMissing && (await Rows(t,
                "SELECT MalzemeId FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id",
                ct, ("@id", id))).Count == 0)
                return new() { ["MalzemeId"] = id };
            throw new ErpAccessDeniedException();
        }
        if (!MaterialCardRules.InScope(
            context.Access.Unrestricted, context.Access.Codes,
            context.Access.Departments,
            S(row, "YetkiKodu"), S(row, "BolumKodu")))
            throw new ErpAccessDeniedException();
        return row;
    }

    private async Task<Dictionary<string, object?>> Reference(
        string table, string key, int id,
        SqlTransaction t, CancellationToken ct)
    {
        // table and key become bracketed identifiers in the SQL text, while id and company stay
        // parameters. A missing row counts as an access failure.
        Dictionary<string, object?> row = (await Rows(t,
            $"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE [{key}]=@id AND SirketKodu=@c",
            ct, ("@id", id), ("@c", context.Company))).SingleOrDefault()
            ?? throw new ErpAccessDeniedException();
        if (!Department(S(row, "BolumKodu")))
            throw new ErpAccessDeniedException();
        return row;
    }

    /// <summary>
    /// Loads a full document under the caller's transaction. UPDLOCK with HOLDLOCK locks the
    /// detail, voucher, lot and quality rows so the same transaction can change them without
    /// another writer interleaving.
    /// </summary>
    internal async Task<Snapshot> Read(
        int id, SqlTransaction t, CancellationToken ct)
    {
        Dictionary<string, object?> header = await Reference(
            "Uretimler", "UretimId", id, t, ct);
        // A null or false UrunAgaci counts as a non-tree document. A header of the other mode is
        // refused.
        if (header.GetValueOrDefault("UrunAgaci") is true != treeMode)
            throw new ErpAccessDeniedException();
        // In tree mode the header and line materials may be absent from every company without
        // failing the read.
        await Material(I(header, "MalzemeId"), t, ct, treeMode);
        List<Dictionary<string, object?>> lines = await Rows(t,
            "SELECT * FROM dbo.UretimDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE UretimId=@id ORDER BY ID",
            ct, ("@id", id));
        foreach (Dictionary<string, object?> row in lines)
        {
            // Every line must belong to the company and an allowed department, even though the
            // header already passed.
            if (S(row, "SirketKodu") != context.Company ||
                !Department(S(row, "BolumKodu")))
                throw new ErpAccessDeniedException();
            await Material(I(row, "MalzemeId"), t, ct, treeMode);
        }
        // Vouchers and movements are limited to types 25, 26 and 27 linked to this production.
        List<Dictionary<string, object?>> vouchers = await Rows(t,
            "SELECT * FROM dbo.MalzemeFisleri WITH(UPDLOCK,HOLDLOCK) WHERE UretimId=@id AND Turu IN(25,26,27) ORDER BY Id",
            ct, ("@id", id));
        List<Dictionary<string, object?>> movements = await Rows(t,
            "SELECT d.* FROM dbo.BelgeDetaylari d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.MalzemeFisleri f WITH(HOLDLOCK) ON f.Id=d.BelgeId AND f.Turu=d.Turu WHERE f.UretimId=@id AND f.Turu IN(25,26,27) ORDER BY d.ID",
            ct, ("@id", id));
        // Company and department are checked on vouchers and movements alike before their
        // materials are checked.
        foreach (Dictionary<string, object?> row in vouchers.Concat(movements))
            if (S(row, "SirketKodu") != context.Company ||
                !Department(S(row, "BolumKodu")))
                throw new ErpAccessDeniedException();
        foreach (Dictionary<string, object?> row in movements)
            await Material(
                I(row, "MalzemeId"), t, ct, treeMode);
        List<Dictionary<string, object?>> lots = await Rows(t,
            "SELECT l.* FROM dbo.TBL_DEPO_LOTURUNYERI l WITH(UPDLOCK,HOLDLOCK) WHERE l.ID IN(SELECT d.LotId FROM dbo.BelgeDetaylari d JOIN dbo.MalzemeFisleri f ON f.Id=d.BelgeId AND f.Turu=d.Turu WHERE f.UretimId=@id AND f.Turu IN(25,26,27)) ORDER BY l.ID",
            ct, ("@id", id));
        // Lot rows carry their company in FIRMA rather than SirketKodu.
        foreach (Dictionary<string, object?> row in lots)
            if (S(row, "FIRMA") != context.Company)
                throw new ErpAccessDeniedException();
        List<Dictionary<string, object?>> lotMoves = await Rows(t,
            "SELECT l.* FROM dbo.TBL_DEPO_LOTHAREKET l WITH(UPDLOCK,HOLDLOCK) WHERE l.LOTURUNYERIID IN(SELECT d.LotId FROM dbo.BelgeDetaylari d JOIN dbo.MalzemeFisleri f ON f.Id=d.BelgeId AND f.Turu=d.Turu WHERE f.UretimId=@id AND f.Turu IN(25,26,27)) ORDER BY l.ID",
            ct, ("@id", id));
        List<Dictionary<string, object?>> qualityResults = await Rows(t,
            "SELECT * FROM dbo.UretimKaliteKontrolSonuc WITH(UPDLOCK,HOLDLOCK) WHERE UretimId=@id ORDER BY Id",
            ct, ("@id", id));
        List<Dictionary<string, object?>> qualityDetails = await Rows(t,
            "SELECT d.* FROM dbo.UretimKaliteKontrolSonucDetaylari d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.UretimKaliteKontrolSonuc r ON r.Id=d.KaliteKontrolSonucId WHERE r.UretimId=@id ORDER BY d.Id",
            ct, ("@id", id));
        // Expenses exist only for tree-mode documents; otherwise an empty list is used.
        List<Dictionary<string, object?>> expenses = treeMode
            ? await Rows(t,
                "SELECT * FROM dbo.UretimDetaylariMasraflar WITH(UPDLOCK,HOLDLOCK) WHERE UretimId=@id ORDER BY ID",
                ct, ("@id", id))
            : [];
        foreach (Dictionary<string, object?> row in expenses)
        {
            if (S(row, "SirketKodu") != context.Company ||
                !Department(S(row, "BolumKodu")))
                throw new ErpAccessDeniedException();
            await Material(I(row, "MalzemeId"), t, ct, treeMode);
        }
        // Quality rows are built only outside tree mode, and expenses are attached through the
        // initializer.
        return new Snapshot(
            header, lines,
            treeMode ? [] : await QualityRows(
                header, t, ct, false),
            vouchers, movements, lots, lotMoves, qualityResults, qualityDetails)
        { Expenses = expenses };
    }

    /// <summary>
    /// Lists the company's documents of this store's mode that the user's departments allow, adding
    /// material and status display fields.
    /// </summary>
    internal async Task<object> List(CancellationToken ct)
    {
        SqlTransaction t = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.RepeatableRead, ct);
        try
        {
            // ISNULL lets documents with a null tree flag count as non-tree.
            List<Dictionary<string, object?>> rows = await Rows(t,
                "SELECT * FROM dbo.Uretimler WHERE SirketKodu=@c AND ISNULL(UrunAgaci,0)=@tree ORDER BY UretimId",
                ct, ("@c", context.Company), ("@tree", treeMode));
            List<object> result = [];
            foreach (Dictionary<string, object?> row in rows.Where(
                r => Department(S(r, "BolumKodu"))))
            {
                Dictionary<string, object?> material;
                try { material = await Material(I(row, "MalzemeId"), t, ct); }
                catch (ErpAccessDeniedException)
                {
                    // A row is skipped when its material exists but is out of scope. Only in tree
                    // mode does a material missing from every company keep the row, with empty
                    // code and name.
                    if (!treeMode || (await Rows(t,
                        "SELECT MalzemeId FROM dbo.Malzemeler WHERE MalzemeId=@id",
                        ct, ("@id", I(row, "MalzemeId")))).Count > 0)
                        continue;
                    material = [];
                }
                row["MKodu"] = S(material, "Kodu");
                row["MAdi"] = S(material, "Adi");
                row["DurumKodu"] = row.GetValueOrDefault("Durumu");
                // In tree mode a status of 0 gets its own label instead of the shared status text.
                row["DurumuYazi"] = treeMode && I(row, "Durumu") == 0
                    ? "Bekliyor(İş Emri)." : ProductionDocuments.Status(I(row, "Durumu"));
                // id is added so clients have the same key field as the other endpoints.
                row["id"] = row["UretimId"];
                if (!context.CanPrices) HidePrices(row);
                result.Add(row);
            }
            await t.CommitAsync(ct);
            return result;
        }
        finally { await t.DisposeAsync(); }
    }

    /// <summary>
    /// Removes every column whose name contains Tutar, Maliyet or Fiyat in any case, plus
    /// FifoFaturalar. ToArray copies the keys first, because removing entries while enumerating
    /// Keys would throw.
    /// </summary>
    private static void HidePrices(Dictionary<string, object?> row)
    {
        foreach (string key in row.Keys.Where(k =>
            k.Contains("Tutar", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("Maliyet", StringComparison.OrdinalIgnoreCase) ||
            k.Contains("Fiyat", StringComparison.OrdinalIgnoreCase) ||
            k == "FifoFaturalar").ToArray()) row.Remove(key);
    }

    /// <summary>
    /// Departments are filtered by the user's access but warehouses are not. The department filter
    /// is a deferred Where, so it runs when the result is enumerated.
    /// </summary>
    internal async Task<object> Options(CancellationToken ct) =>
        new
        {
            Mode = context.Scope, context.CanPrices,
            context.CanDeleteSerial, Form = ProductionDocuments.Header,
            ProductLines = ProductionDocuments.Lines,
            Departments = (await Rows(null,
                "SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@c ORDER BY BolumKodu",
                ct, ("@c", context.Company))).Where(r => Department(S(r, "code"))),
            Warehouses = await Rows(null,
                "SELECT ID id,AmbarKodu code,Adi name FROM dbo.MalzemeAmbarlari WHERE SirketKodu=@c ORDER BY AmbarKodu",
                ct, ("@c", context.Company))
        };

    /// <summary>
    /// Refuses a department the user may not use before reading number options for the company,
    /// user and department.
    /// </summary>
    internal async Task<object> Numbers(
        string department, CancellationToken ct)
    {
        if (!Department(department))
            throw new ErpAccessDeniedException();
        return new CardRuleResult<ErpNumberOption[]>(
            await ErpNumbering.Read(connection, null,
                new ErpNumberScope(context.Company,
                    context.UserId, department,
                    9,
                    3),
                ct, false));
    }
}
