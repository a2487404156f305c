/*
 * Loads existing orders into the edit form and hands order actions, location changes,
 * linked-invoice lookups, workflow steps, list commands and maintenance to OrderSaveStore. Each
 * entry point authorizes the order kind with a permission, builds a write context, opens a company
 * connection and creates an OrderSaveStore with a verification callback. Most write paths also
 * pass a guard closure that authorizes again and compares user and company versions and the
 * serialized access against the first snapshot. Existing does its reads itself inside one
 * Serializable transaction and returns the form model from Open, filled in with the order's data.
 */
using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
namespace BrivoVel.Server;
internal sealed partial class OrderEditorService {
    /// <summary>
    /// The operation sets the permission: inspect needs "Oku", copy needs "Ekle" and edit needs
    /// "Duzenle". Any other value, or an id of zero or less, is rejected before any authorization
    /// or database work happens.
    /// </summary>
    internal async Task<object> Existing(string kind, int id, string operation, CancellationToken ct, bool mobileApproval = false) {
        if (id <= 0 || operation is not ("edit" or "copy" or "inspect")) throw new ArgumentException("Sipariş ve form modu geçersiz.");
        DemandLive();
        var readOnly = operation == "inspect";
        var permission = readOnly ? "Oku" : operation == "copy" ? "Ekle" : "Duzenle";
        await MobileContext(kind, mobileApproval, ct);
        var access = await Authorize(kind, ct, permission);
        // The blank form from Open becomes a mutable JsonObject here, so the keys set below add to
        // it or overwrite it.
        var model = JsonSerializer.SerializeToNode(await Open(kind, ct, permission), new JsonSerializerOptions(JsonSerializerDefaults.Web))!.AsObject();
        var context = await WriteContext(access, ct);
        await using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        // With Serializable isolation, the locks taken by LoadGraph and the HOLDLOCK material
        // reads last until CommitAsync at the end. If anything throws first, the transaction is
        // disposed without a commit.
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var store = new OrderSaveStore(connection, context, settings.CommandTimeoutSeconds, rules.Verify);
        store.MobileWorkflow(mobileApproval);
        var graph = await store.LoadGraph(transaction, kind, id, ct);
        string? restriction = null;
        // A copy fails outright unless the source order passes ValidateEditable. An edit only
        // collects a restriction message and stays open. Inspect runs neither check.
        if (!readOnly) {
            if (operation == "copy") await store.ValidateEditable(transaction, graph, true, ct);
            else restriction = await store.EditRestriction(transaction, graph, ct);
        }
        // The case-insensitive copy takes the edits below, while graph.Header stays as loaded and
        // is still read later for the numbering template.
        var header = new Dictionary<string, object?>(graph.Header, StringComparer.OrdinalIgnoreCase);
        // A copy clears No and sets GerceklesmeDurumu to 0, so the new order does not carry the
        // source's number or completion status.
        var copy = operation == "copy"; if (copy) { header["No"] = ""; header["GerceklesmeDurumu"] = 0; }
        // If there is no requested delivery date, the order date Tarih is used instead.
        if (header.GetValueOrDefault("IstenilenTeslimTarihi") is null) header["IstenilenTeslimTarihi"] = header.GetValueOrDefault("Tarih");
        // A null GizliBelge becomes false unless the company setting is exactly true. When that
        // setting is true, the value stays null.
        if (header.GetValueOrDefault("GizliBelge") is null) {
            var baglayici = access.Company.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun");
            if (baglayici is not true) header["GizliBelge"] = false;
        }
        var lines = new List<Dictionary<string, object?>>();
        // The price precision for SiparisDetaylari is read once and attached to every line as
        // priceScale.
        var scale = await ErpPricePrecision.Read(connection, "SiparisDetaylari", ct, transaction);
        foreach (var original in graph.Lines) {
            // Each line's material is read again, limited to the current company. If no row comes
            // back, the result is an access-denied error rather than a not-found.
            var material = (await SqlRowReader.Read(connection, transaction, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", (int)N(original, "MalzemeId")), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Aktif is forced to true on a copy of the row, so CheckCard does not reject an
            // inactive material here. Inactivity is handled on the next line as an edit
            // restriction.
            CheckCard(new Dictionary<string, object?>(material) { ["Aktif"] = true }, context.Access, false);
            // This applies only to edit. The ??= keeps any message from EditRestriction, and only
            // when there is none does an inactive material or a Turu of 5 set this text.
            if (!readOnly && !copy && (material.GetValueOrDefault("Aktif") is false || N(material, "Turu") == 5)) restriction ??= "Pasif veya siparişte kullanılamayan malzeme kartının mali alanları değiştirilemez.";
            var line = new Dictionary<string, object?>(original, StringComparer.OrdinalIgnoreCase) { ["Kodu"] = S(material, "Kodu"), ["MalzemeAdi"] = S(material, "Adi"), ["units"] = InvoiceUnits.Read(material), ["priceScale"] = scale, ["materialVersion"] = OrderSaveStore.MaterialVersion(material), ["WebSerialTracked"] = material.GetValueOrDefault("TeknikServisTakipli") is true };
            // A copy resets the line and order ids, the fulfilled quantities, the quote link and
            // the serial GUID, so the lines are saved as new rows.
            if (copy) { line["ID"] = 0; line["SiparisId"] = 0; line["GerceklesenMiktar"] = 0; line["GerceklesenAnaMiktar"] = 0; line["TeklifDetayId"] = 0; line["MalzemeSeriGuid"] = ""; }
            lines.Add(line);
        }
        // A CariId of 0 means there is no customer. If the lookup finds no row, customer is null
        // and customerName becomes empty.
        Dictionary<string, object?>? customer = (int)N(header, "CariId") == 0 ? null : (await SqlRowReader.Read(connection, transaction, "SELECT Kodu,Adi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", settings.CommandTimeoutSeconds, ct, ("@id", (int)N(header, "CariId")), ("@company", context.Company))).SingleOrDefault();
        // A copy starts with no attachments. Otherwise each document is reduced to its id, file
        // name and description.
        model["attachments"] = JsonSerializer.SerializeToNode(copy ? Array.Empty<object>() : graph.Documents.Select(d => new { id = (int)N(d, "Id"), name = S(d, "DosyaAdi"), descriptionItem = S(d, "Aciklama") }).ToArray());
        model["mobileApproval"] = mobileApproval;
        // preserveLinked is true exactly when an edit restriction was found.
        model["preserveLinked"] = restriction is not null;
        model["editRestriction"] = restriction;
        model["header"] = JsonSerializer.SerializeToNode(header);
        model["lines"] = JsonSerializer.SerializeToNode(lines, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // An edit sends back the order id and graph version. A copy sends id 0 and an empty
        // version, and keeps the source's id and version in copyFromId and copyVersion.
        model["operation"] = operation; model["id"] = copy ? 0 : id; model["version"] = copy ? "" : store.Version(graph);
        model["copyFromId"] = copy ? id : 0; model["copyVersion"] = copy ? store.Version(graph) : "";
        // A template id is offered only for a copy, and only when the company has not set the
        // disable flag to true. For example, copying an order with DinamikNumaraSablonuId 3 gives
        // 3; editing it gives 0.
        model["customerName"] = customer is null ? "" : $"{S(customer, "Kodu")} · {S(customer, "Adi")}"; model["preferredTemplateId"] = copy && access.Company.GetValueOrDefault("DinamikNumaraSablonuKopyalamaliArttirimDevreDisi") is not true ? (int)N(graph.Header, "DinamikNumaraSablonuId") : 0;
        model["readOnly"] = readOnly;
        // In inspect mode canSave is set to false, with a single blocker message explaining why.
        if (readOnly) { model["canSave"] = false; model["blockers"] = JsonSerializer.SerializeToNode(new[] { "Sipariş inceleme modunda; değişiklik yapılamaz." }); }
        // The rules are verified again before the commit. If that verification throws, nothing is
        // committed and no model is returned.
        rules.Verify(); await transaction.CommitAsync(ct); return model;
    }
    /// <summary>
    /// Only the id is checked here and "Cikar" permission is required. No transaction is opened;
    /// Preview works on the bare connection.
    /// </summary>
    internal async Task<object> ActionPreview(string kind, int id, string action, CancellationToken ct, bool rejectApproval = false) {
        if (id <= 0) throw new ArgumentException("Sipariş seçin."); DemandLive();
        var access = await Authorize(kind, ct, "Cikar"); await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new OrderSaveStore(c, await WriteContext(access, ct), settings.CommandTimeoutSeconds, rules.Verify).Preview(kind, id, action, ct, rejectApproval);
    }
    /// <summary>
    /// Apply receives Guard. When Guard runs, it authorizes again with "Cikar" and throws a 409
    /// CardRuleException if the user version, company version or serialized access differ from the
    /// snapshot taken at entry.
    /// </summary>
    internal async Task<object> ApplyAction(string kind, int id, string action, OrderActionInput input, CancellationToken ct, bool rejectApproval = false) {
        if (id <= 0) throw new ArgumentException("Sipariş seçin."); DemandLive();
        var access = await Authorize(kind, ct, "Cikar");
        async Task Guard() {
            var latest = await Authorize(kind, ct, "Cikar");
            if (CardRecordValues.Version(access.User) != CardRecordValues.Version(latest.User)
                || CardRecordValues.Version(access.Company) != CardRecordValues.Version(latest.Company)
                || JsonSerializer.Serialize(access.Access) != JsonSerializer.Serialize(latest.Access))
                throw new CardRuleException("İşlem sırasında yetki veya şirket kapsamı değişti.", 409);
        }
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        return await new OrderSaveStore(c, await WriteContext(access, ct), settings.CommandTimeoutSeconds, rules.Verify).Apply(kind, id, action, input, ct, Guard, rejectApproval);
    }

    /// <summary>
    /// The edition check comes before any authorization or source verification. Unlike ApplyAction,
    /// this guard reports a changed scope as access denied rather than 409.
    /// </summary>
    internal async Task<object> Location(string kind, int id, OrderLocationInput input, IErpEditionLicense edition, CancellationToken ct) {
        if (!edition.Professional()) throw new CardRuleException("Harita özellikleri Professional sürüm gerektirir.", 403);
        VerifyListCommands();
        var access = await Authorize(kind, ct, "Duzenle");
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new OrderSaveStore(c, await WriteContext(access, ct), settings.CommandTimeoutSeconds, VerifyListCommands);
        return await store.Location(kind, id, input, ct, async () => {
            var latest = await Authorize(kind, ct, "Duzenle");
            if (CardRecordValues.Version(access.User) != CardRecordValues.Version(latest.User)
                || CardRecordValues.Version(access.Company) != CardRecordValues.Version(latest.Company)
                || JsonSerializer.Serialize(access.Access) != JsonSerializer.Serialize(latest.Access)) throw new ErpAccessDeniedException();
        });
    }

    internal async Task<object> LinkedInvoices(string kind, int id, CancellationToken ct) {
        VerifyListCommands();
        var access = await Authorize(kind, ct, "Duzenle");
        await using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // LoadGraph runs inside this RepeatableRead transaction before the invoice query, so the
        // order is read under the same transaction.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        var context = await WriteContext(access, ct);
        var store = new OrderSaveStore(c, context, settings.CommandTimeoutSeconds, VerifyListCommands);
        await store.LoadGraph(t, kind, id, ct);
        // TOP(101) fetches one row more than the limit so an overflow can be detected. Only
        // documents with Turu below 10 are included. Here the company parameter comes from
        // menu.SirketNo.
        var rows = await SqlRowReader.Read(c, t, "SELECT DISTINCT TOP(101) h.BelgeId id,h.Turu,h.No FROM dbo.BelgeDetaylari b JOIN dbo.SiparisDetaylari d ON d.ID=b.SiparisId JOIN dbo.Belgeler h ON h.BelgeId=b.BelgeId AND h.Turu=b.Turu AND h.SirketKodu=b.SirketKodu WHERE d.SiparisId=@id AND d.SirketKodu=@company AND b.SirketKodu=@company AND b.Turu<10 ORDER BY h.BelgeId", settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo));
        // For example, 101 rows give a 409 error instead of a truncated list of 100, while exactly
        // 100 rows are returned.
        if (rows.Count > 100) throw new CardRuleException("Siparişin 100'den fazla bağlı faturası var; liste daraltılmadan kısmi sonuç gösterilmedi.", 409);
        return new { items = rows };
    }

    internal async Task<object> Workflow(string kind, int id, string action, OrderWorkflowInput? input, CancellationToken ct) {
        VerifyListCommands();
        // A null input needs only read permission, but the guard below always authorizes again
        // with "Duzenle".
        var access = await Authorize(kind, ct, input is null ? "Oku" : "Duzenle");
        var context = await WriteContext(access, ct);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var store = new OrderSaveStore(c, context, settings.CommandTimeoutSeconds, VerifyListCommands);
        return await store.Workflow(kind, id, action, input, ct, async () => {
            var latest = await Authorize(kind, ct, "Duzenle");
            if (CardRecordValues.Version(access.User) != CardRecordValues.Version(latest.User)
                || CardRecordValues.Version(access.Company) != CardRecordValues.Version(latest.Company)
                || JsonSerializer.Serialize(access.Access) != JsonSerializer.Serialize(latest.Access))
                throw new ErpAccessDeniedException();
        });
    }

    /// <summary>
    /// The service must be live, and the command sources in Configuration/order-list-commands.json
    /// must pass verification against 41. If they do not, the given message stops the operation.
    /// </summary>
    private void VerifyListCommands() {
        DemandLive();
        new MaterialRelatedSourceRules(Path.Combine(AppContext.BaseDirectory, "Configuration"))
            .Verify("order-list-commands.json", 41,
                "ERP sipariş rehberi komut kaynakları değişti. Eşleme ve testler uyarlanmadan işlem uygulanamaz.");
    }

    internal async Task<object> ListCommand(string kind, int id, string action,
        OrderListCommandInput? input, CancellationToken ct) {
        if (id <= 0) throw new ArgumentException("Sipariş seçin.");
        VerifyListCommands();
        // Title is called before authorization, on the action name alone.
        OrderListCommandRules.Title(action);
        var admin = OrderListCommandRules.Admin(action);
        var access = await Authorize(kind, ct, admin ? "Oku" : "Duzenle");
        // Admin actions need only read permission on the kind, but the current user must also have
        // the Admin flag.
        if (admin && !menu.AktifKullanici.Admin) throw new ErpAccessDeniedException();
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var context = await WriteContext(access, ct);
        var store = new OrderSaveStore(c, context, settings.CommandTimeoutSeconds, VerifyListCommands);
        // A null input returns only a preview; otherwise the command is applied under the guard.
        if (input is null) return await store.ListCommandPreview(kind, id, action, ct);
        return await store.ApplyListCommand(kind, id, action, input, ct, async () => {
            var latest = await Authorize(kind, ct, admin ? "Oku" : "Duzenle");
            var latestContext = await WriteContext(latest, ct);
            // This guard rebuilds the write context and compares its Admin flag and serialized
            // Access with the first context, not the raw authorization results.
            if (latestContext.Admin != context.Admin
                || CardRecordValues.Version(latest.User) != CardRecordValues.Version(access.User)
                || CardRecordValues.Version(latest.Company) != CardRecordValues.Version(access.Company)
                || JsonSerializer.Serialize(latestContext.Access)
                   != JsonSerializer.Serialize(context.Access)) throw new ErpAccessDeniedException();
        });
    }

    /// <summary>
    /// Both sales and purchases must allow reading. Each kind gets its own write context, and the
    /// purchase context goes to Maintenance as the last argument.
    /// </summary>
    internal async Task<object> Maintenance(OrderMaintenanceInput? input, CancellationToken ct) {
        DemandLive();
        OrderMaintenanceSource.Verify();
        var access = await Authorize("sales", ct, "Oku");
        var purchases = await Authorize("purchases", ct, "Oku");
        var context = await WriteContext(access, ct);
        var purchaseContext = await WriteContext(purchases, ct);
        await using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        // The store's verification callback checks both the general rules and the maintenance
        // source each time it is called.
        return await new OrderSaveStore(c, context, settings.CommandTimeoutSeconds, () => {
            rules.Verify();
            OrderMaintenanceSource.Verify();
        }).Maintenance(input, ct, async () => {
            var latest = await Authorize("sales", ct, "Oku");
            var latestPurchases = await Authorize("purchases", ct, "Oku");
            var latestContext = await WriteContext(latest, ct);
            // Besides the sales scope, the guard compares user, company and access snapshots for
            // both sales and purchases. Any difference is reported as access denied.
            if (context.Scope != latestContext.Scope
                || CardRecordValues.Version(access.User) != CardRecordValues.Version(latest.User)
                || CardRecordValues.Version(access.Company) != CardRecordValues.Version(latest.Company)
                || JsonSerializer.Serialize(access.Access) != JsonSerializer.Serialize(latest.Access)
                || CardRecordValues.Version(purchases.User) != CardRecordValues.Version(latestPurchases.User)
                || CardRecordValues.Version(purchases.Company) != CardRecordValues.Version(latestPurchases.Company)
                || JsonSerializer.Serialize(purchases.Access) != JsonSerializer.Serialize(latestPurchases.Access))
                throw new ErpAccessDeniedException();
        }, purchaseContext);
    }
}
