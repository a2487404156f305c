/*
 * Builds the invoice editor's lookup payloads: the numbering context (delivery medium, e-invoice
 * scenario, numbering options and a check of a given number), the VAT exemption code lists, and
 * the pending or selected order lines that can be appended to an invoice. Each entry point
 * authorizes the caller for the document kind first. In demo mode it then returns fixed or empty
 * results, or refuses. Otherwise it opens a company connection and filters customers and rows by
 * the access set from identities. Order rows are read and shaped inside a transaction that commits
 * only after every row passes, and the two conversion methods forward graphs to the shared
 * material draft builder.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// The type must be editable and the department at most 100 characters, or an ArgumentException
    /// follows; lookup authorization runs before this check.
    /// </summary>
    internal async Task<object> NumberContext(string kind, int type, int customerId,
        string department, CancellationToken ct, string? number = null, DateTime? date = null)
    {
        await AuthorizeLookup(kind, ct);
        if (!InvoiceDocumentTypes.Editable(type) || department.Length > 100)
            throw new ArgumentException("Numara bağlamı geçersiz.");
        await ValidateDocumentList(kind, type, ct);
        // Demo mode returns a fixed paper payload with one sample option, has no `no` field, and
        // skips the department and customer access checks.
        if (Demo)
            return new
            {
                medium = "paper",
                mediumName = "Kağıt Fatura",
                scenario = "",
                type = type == 6 ? "IADE" : "SATIS",
                order = "Henüz kaydedilmedi",
                orderSource = false,
                options = new[]
                {
                    new ErpNumberOption(1, "dynamic", "Örnek dinamik şablon", "WEB00000001", 1)
                },
                selected = new ErpNumberOption(1, "dynamic", "Örnek dinamik şablon", "WEB00000001", 1)
            };
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct,
            Program(kind));
        // An empty department skips this check; otherwise a restricted user must have the
        // department in their list.
        if (!string.IsNullOrEmpty(department) && !access.Unrestricted &&
            !access.Departments.Contains(department))
            throw new ErpAccessDeniedException();

        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        Dictionary<string, object?>? customer = null;
        // A customerId of zero or less means no customer, so the medium can only be earsiv or
        // paper.
        if (customerId > 0)
        {
            const string sql = "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company";
            var rows = await Rows(c, null, sql, ct, ("@id", customerId), ("@company", menu.SirketNo));
            // A customer that is missing or belongs to another company is reported as access
            // denied, not as not found.
            customer = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            if (!access.Unrestricted)
            {
                // && binds tighter than ||, so a restricted user is denied when the customer's
                // non-empty department or authorization code is outside their lists, or when the
                // customer's Turu is a hidden type.
                if (!string.IsNullOrEmpty(S(customer, "BolumKodu")) &&
                        !access.Departments.Contains(S(customer, "BolumKodu")) ||
                    !string.IsNullOrEmpty(S(customer, "YetkiKodu")) &&
                        !access.Codes.Contains(S(customer, "YetkiKodu")) ||
                    access.HiddenTypes.Contains((short)N(customer, "Turu")))
                    throw new ErpAccessDeniedException();
            }
        }
        using var system = menu.SistemBaglantisiOlustur();
        await system.OpenAsync(ct);
        const string companySql = "SELECT * FROM dbo.Sirketler WHERE ID=@id";
        // Single requires exactly one row for the active company in the system database.
        var company = (await Rows(system, null, companySql, ct,
            ("@id", menu.AktifSirket.Id))).Single();
        // Only sales types can be electronic: efatura when the customer has the Efatura flag,
        // otherwise earsiv when the company is an e-archive user, otherwise paper. Example: a
        // sales invoice for a customer without Efatura, where the company has EarsivKullanicisi
        // set, gives "earsiv".
        var medium = InvoiceDocumentTypes.Sales(type)
            ? customer is not null && Present(customer.GetValueOrDefault("Efatura"))
                ? "efatura"
                : Present(company.GetValueOrDefault("EarsivKullanicisi")) ? "earsiv" : "paper"
            : "paper";
        // Paper scopes use 3 with the document type itself; electronic scopes use 16 with 1 for
        // efatura and 2 for earsiv.
        var scope = new ErpNumberScope(menu.SirketNo, menu.AktifKullanici.Id, department,
            medium == "paper" ? 3 : 16, medium == "paper" ? type : medium == "efatura" ? 1 : 2);
        // Bölüm boşken hiçbir yapılandırma okunmaz veya öneriye dönüştürülmez.
        var options = string.IsNullOrEmpty(department)
            ? Array.Empty<ErpNumberOption>()
            : await ErpNumbering.Read(c, null, scope, ct);
        // A dynamic option owned by the current user wins, then any standard option; selected is
        // null when neither exists, which includes every call with an empty department.
        var selected = options.FirstOrDefault(x => x.Mode == "dynamic" && x.UserId == scope.UserId) ??
            options.FirstOrDefault(x => x.Mode == "standard");
        // Unlike the medium choice, this electronic flag needs a customer: without one it is false
        // even when the company is an e-archive user.
        object no = await NumberCheck(c, number, date, customer is not null &&
            (Present(customer.GetValueOrDefault("Efatura")) ||
                Present(company.GetValueOrDefault("EarsivKullanicisi"))), ct);
        // For efatura, the customer's scenario text is used when present. Otherwise the numeric
        // EfaturaSenaryo indexes the nine names, so 1 gives TICARIFATURA, and any index outside
        // 0–8 gives "Tanımsız senaryo".
        return new
        {
            no,
            medium,
            mediumName = medium == "efatura"
                ? "E-Fatura"
                : medium == "earsiv" ? "E-Arşiv Fatura" : "Kağıt Fatura",
            scenario = medium == "efatura"
                ? customer is null ||
                        string.IsNullOrEmpty(S(customer, "EfaturaSenaryoText"))
                    ? new[]
                        {
                            "TEMELFATURA","TICARIFATURA","IHRACAT","YOLCUBERABERFATURA",
                            "HKS","KAMU","ILAC_TIBBICIHAZ","ENERJI","YATIRIMTESVIK"
                        }.ElementAtOrDefault(customer is null ? 0 :
                            (int)N(customer, "EfaturaSenaryo")) ?? "Tanımsız senaryo"
                    : S(customer, "EfaturaSenaryoText")
                : medium == "earsiv" ? "EARSIVFATURA" : "",
            type = type == 6 ? "IADE" : "SATIS",
            order = "Henüz kaydedilmedi",
            orderSource = false,
            options,
            selected
        };
    }

    /// <summary>
    /// When invoiceId is positive, the menu is loaded and the invoice must be in the caller's
    /// scope; otherwise plain lookup authorization applies.
    /// </summary>
    internal async Task<object> ElectronicOptions(string kind, CancellationToken ct, int invoiceId = 0)
    {
        if (invoiceId > 0)
        {
            await menu.YukleAsync(ct);
            await Scope(kind, invoiceId, ct);
        }
        else await AuthorizeLookup(kind, ct);
        static object Options(IEnumerable<object> taxWithholdings, IEnumerable<object> specialBases,
            IEnumerable<object> exports) => new
        {
            taxWithholdings,
            specialBases,
            exports
        };
        // Demo mode returns three empty lists without a database call.
        if (Demo)
            return Options(Array.Empty<object>(), Array.Empty<object>(), Array.Empty<object>());
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        const string sql = "SELECT Kodu,Adi,IhracKayitli,OzelMatrah FROM dbo.KdvIstisnaKodlari ORDER BY Kodu";
        var rows = await Rows(c, null, sql, ct);
        static object Reason(Dictionary<string, object?> r) => new
        {
            value = S(r, "Kodu"),
            name = $"{S(r, "Kodu")} - {S(r, "Adi")}",
            exportRegistered = Present(r.GetValueOrDefault("IhracKayitli")),
            specialBase = Present(r.GetValueOrDefault("OzelMatrah"))
        };
        // Each exemption code row is sorted by its flags: rows with neither flag become tax
        // withholding reasons, OzelMatrah rows special bases, and IhracKayitli rows exports. A row
        // with both flags appears in both of the last two lists.
        return Options(
            rows.Where(r => !Present(r.GetValueOrDefault("IhracKayitli")) &&
                !Present(r.GetValueOrDefault("OzelMatrah"))).Select(Reason),
            rows.Where(r => Present(r.GetValueOrDefault("OzelMatrah"))).Select(Reason),
            rows.Where(r => Present(r.GetValueOrDefault("IhracKayitli"))).Select(Reason));
    }

    /// <summary>
    /// Lists one page of pending order lines for the query's customer. Headers mode returns the
    /// store rows unchanged and skips the price scale lookup. The max of 99,999 matches the
    /// selection limit in ValidateOrderSelection.
    /// </summary>
    internal async Task<object> PendingOrderSources(string kind, InvoiceOrderQuery query,
        CancellationToken ct)
    {
        var access = await OrderSelectionAccess(kind, query, ct);
        // Demo mode echoes the requested page and size with no items and no max.
        if (Demo) return new { items = Array.Empty<object>(), total = 0, page = query.Page, size = query.Size };
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = c.BeginTransaction();
        const string customerSql = "SELECT * FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company";
        var customer = (await Rows(c, t, customerSql, ct,
            ("@id", query.CustomerId), ("@company", menu.SirketNo))).SingleOrDefault();
        // The customer must exist in the company, fall within the access scope, and for restricted
        // users not be of a hidden type.
        if (customer is null || !RecordInScope(access, customer) ||
            !access.Unrestricted && access.HiddenTypes.Contains((short)N(customer, "Turu")))
            throw new ErpAccessDeniedException();
        var store = new InvoiceOrderAppendStore(c, t, menu.SirketNo, access, settings.CommandTimeoutSeconds);
        var (rows, total) = await store.PendingRows(query, ct);
        var scale = query.Headers ? 0 : await PriceScale(c, ct, t);
        var items = query.Headers
            ? rows.Cast<object>().ToArray()
            : rows.Select(row => OrderSourceView(row, scale)).ToArray();
        await t.CommitAsync(ct);
        return new { items, total, page = query.Page, size = query.Size, max = 99_999 };
    }

    /// <summary>
    /// Shapes an order line row into an editor source item, with quantities and discounts read
    /// numerically and the price material at the given scale.
    /// </summary>
    private static object OrderSourceView(Dictionary<string, object?> row, int scale)
    {
        const string fields =
            "Brm,BrmSira,BrmCarpani,BrmFiyati,Isk1,Isk2,Isk3,Isk4,Isk5,Isk6,MasrafMerkeziId," +
            "ProjeId,IsTanimId,AmbarKodu,Aciklama,DetayAciklama,DovizTuru,DovizKuru,DovizBirimFiyat";
        return new
        {
            siparisStokId = (int)N(row, "ID"),
            siparisId = (int)N(row, "SiparisId"),
            webOrderNo = S(row, "WebOrderNo"),
            webOrderDate = row.GetValueOrDefault("WebOrderDate"),
            siparisStokRef = new InvoiceOrderSource((int)N(row, "ID"),
                InvoiceOrderAppendStore.Version(row)),
            Material = MaterialView(
                InvoiceOrderAppendStore.Material(row), scale), Miktar = N(row, "Miktar"),
            kullanilabilirMiktar = InvoiceOrderAppendRules.Remaining(N(row, "Miktar"),
                N(row, "GerceklesenMiktar")), Brm = S(row, "Brm"),
            unitPrice = N(row, "BrmFiyati"),
            materialCode = S(row, "materialCode"),
            materialName = S(row, "materialName"),
            Isk1 = N(row, "Isk1"), Isk2 = N(row, "Isk2"), Isk3 = N(row, "Isk3"),
            Isk4 = N(row, "Isk4"), Isk5 = N(row, "Isk5"), Isk6 = N(row, "Isk6"),
            copyFields = fields.Split(',').ToDictionary(f => f, f => row.GetValueOrDefault(f))
        };
    }

    /// <summary>
    /// The order is fixed: query rules, authorization (editing when InvoiceId is positive),
    /// document list validation, the existing invoice's scope, then customer access. Demo mode gets
    /// unrestricted access with empty lists.
    /// </summary>
    private async Task<CustomerAccess> OrderSelectionAccess(string kind,
        InvoiceOrderQuery query, CancellationToken ct)
    {
        InvoiceOrderAppendRules.Validate(query);
        await Authorize(kind, query.InvoiceId > 0, ct);
        await ValidateDocumentList(kind, query.Type, ct);
        if (query.InvoiceId > 0) await Scope(kind, query.InvoiceId, ct);
        return Demo
            ? new CustomerAccess(true, Array.Empty<string>(), Array.Empty<string>(), Array.Empty<short>())
            : await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct,
                Program(kind));
    }

    internal async Task<object> ValidateOrderSelection(string kind,
        InvoiceOrderSelection input, CancellationToken ct)
    {
        // The selection needs 1 to 99,999 non-null sources with positive, distinct IDs.
        if (input.Sources is null || input.Sources.Length is < 1 or > 99_999 ||
            input.Sources.Any(s => s is null || s.Id <= 0) ||
            input.Sources.Select(s => s.Id).Distinct().Count() != input.Sources.Length)
            throw new ArgumentException("Aktarılacak sipariş kalemlerini seçin.");
        // Builds a query from the selection's type, customer and invoice so the same checks as for
        // listing pending sources apply.
        var access = await OrderSelectionAccess(kind, new(input.Type, input.CustomerId, input.InvoiceId,
            0, false, 1, 100, null, null, true, null), ct);
        // Demo mode has no ERP orders, so any selection is refused with status 409.
        if (Demo) throw new CardRuleException(
            "Örnek ortamda aktarılacak ERP siparişi bulunmuyor.", 409);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = c.BeginTransaction();
        var store = new InvoiceOrderAppendStore(c, t, menu.SirketNo, access, settings.CommandTimeoutSeconds);
        // IDs are already distinct, so ToDictionary cannot meet a duplicate key.
        var rows = (await store.Sources(input.Sources.Select(s => s.Id).ToArray(), ct))
            .ToDictionary(r => (int)N(r, "ID"));
        var result = new List<object>();
        var scale = await PriceScale(c, ct, t);
        foreach (var source in input.Sources)
        {
            // A requested ID that the store did not return counts as access denied. Results keep
            // the input order.
            if (!rows.TryGetValue(source.Id, out var row)) throw new ErpAccessDeniedException();
            InvoiceOrderAppendStore.ValidateSource(row, source, input.Type, input.CustomerId);
            result.Add(OrderSourceView(row, scale));
        }
        await t.CommitAsync(ct);
        return new { items = result };
    }

    /// <summary>
    /// Maps input line indexes to validated order rows for new lines only. The result is empty when
    /// no line carries an order source.
    /// </summary>
    private async Task<Dictionary<int, Dictionary<string, object?>>> PrepareAppendedOrderSources(
        SqlConnection c, SqlTransaction t, InvoiceEditInput input,
        List<Dictionary<string, object?>> previous, CustomerAccess access, CancellationToken ct)
    {
        var result = new Dictionary<int, Dictionary<string, object?>>();
        if (!input.Lines.Any(l => l.OrderSource is not null)) return result;
        var old = previous.ToDictionary(r => (int)N(r, "ID"));
        var orderStore = new InvoiceOrderAppendStore(c, t, menu.SirketNo, access, settings.CommandTimeoutSeconds);
        // Source IDs of new lines are deduplicated and fetched in one call.
        var rows = (await orderStore.Sources(input.Lines.Where(l => l.Id == 0 && l.OrderSource is not null)
            .Select(l => l.OrderSource!.Id).Distinct().ToArray(), ct))
            .ToDictionary(r => (int)N(r, "ID"));
        for (var i = 0; i < input.Lines.Length; i++)
        {
            var line = input.Lines[i];
            var source = line.OrderSource;
            if (source is null) continue;
            if (line.Id != 0)
            {
                // An existing line must name the same SiparisId as the stored row with its ID;
                // such lines are not revalidated.
                if (!old.TryGetValue(line.Id, out var oldRow) || N(oldRow, "SiparisId") != source.Id)
                    throw new ErpAccessDeniedException();
                continue;
            }
            // New order-sourced lines are refused with 409 when the input also carries incoming,
            // dispatch billing or dispatch change data.
            if (input.Incoming is not null || input.DispatchBilling is not null ||
                input.DispatchChange is not null)
                throw new CardRuleException("Kaynak belge kalem yapısı korunur.", 409);
            // Called only for its check on input.Type; the return value is unused.
            InvoiceOrderAppendRules.OrderType(input.Type);
            if (!rows.TryGetValue(source.Id, out var row)) throw new ErpAccessDeniedException();
            InvoiceOrderAppendStore.ValidateSource(row, source, input);
            result[i] = row;
        }
        return result;
    }

    /// <summary>
    /// Passes the order header and lines to the shared draft builder, with the sixth flag false.
    /// </summary>
    internal Task<object> OrderConversionDraft(SqlConnection c, SqlTransaction t, string kind, string target,
        OrderGraph graph, string version, CancellationToken ct, int loadingOrderId = 0,
        bool triStateHidden = false, bool skipInactive = false)
        => MaterialDocumentConversionDraft(c, t, kind, target, graph.Header, graph.Lines, version, ct,
            loadingOrderId, false, triStateHidden, skipInactive);

    /// <summary>
    /// Quotes always convert to "invoice" with no loading order, the sixth flag true, and the
    /// hidden and inactive options off.
    /// </summary>
    internal Task<object> QuoteConversionDraft(SqlConnection c, SqlTransaction t, string kind,
        QuoteEditorGraph graph, CancellationToken ct)
        => MaterialDocumentConversionDraft(c, t, kind, "invoice", graph.Header,
            graph.Lines, graph.Version, ct, 0, true, false, false);
}
