/*
 * Serves the order editor's material command panels, the conversion of orders into invoice drafts
 * and invoices, and the shared access checks. Entry points first call Authorize, which loads the
 * menu state, resolves the user's identity and customer scope, and checks the permission for the
 * document kind's program. CheckCard then filters a material card by its active flag, department
 * and authorization code. Command reads and conversions run on a company connection, and
 * conversions run inside one serializable transaction that is committed only after the command
 * rules are verified again. The JSON helpers rebuild a client-sent batch draft into an invoice
 * input, and RefreshConversionNumber swaps in a fresh number preview.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using System.Globalization;
using System.Data;
using System.Text;
using System.Text.Json;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OrderEditorService {
    /// <summary>
    /// Rejects a non-positive material id, a negative order id or any action outside the six names.
    /// orderId 0 means a new order.
    /// </summary>
    internal async Task<object> CommandContext(string kind, int materialId, string action, int orderId, CancellationToken ct) {
        if (materialId <= 0 || orderId < 0 || action is not "stock" and not "sales-prices" and not "purchase-prices" and not "order-movements" and not "costs" and not "card-version") throw new ArgumentException("Sipariş komut bağlamı geçersiz.");
        // Picks the permission. order-movements needs Oku. Other actions need Duzenle for an
        // existing order, e.g. orderId 57, and Ekle when orderId is 0.
        DemandLive(); sourceRules.VerifyCommands(); var access = await Authorize(kind, ct, action == "order-movements" ? "Oku" : orderId > 0 ? "Duzenle" : "Ekle");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var reader = new OrderCommandReadStore(c, menu.SirketNo, access.Access, erpSettings.CommandTimeoutSeconds);
        // The material is loaded and checked before any action, so an inactive or out-of-scope
        // card is denied for every action.
        var material = await reader.Material(materialId, ct); CheckCard(material, access.Access);
        // card-version returns only the card version and its units, without further queries.
        if (action == "card-version") return new { version = OrderSaveStore.MaterialVersion(material), units = InvoiceUnits.Read(material) };
        if (action == "order-movements") {
            // Gathers this material's lines from every candidate order. contexts caches one
            // authorization per mode, and null marks a mode the user may not read.
            var contexts = new Dictionary<string, OrderEditorContext?>(); var writeContexts = new Dictionary<string, OrderWriteContext>(); var items = new List<Dictionary<string, object?>>(); var sourceChecked = false;
            foreach (var candidate in await reader.Candidates(materialId, ct)) {
                // Turu 2 maps to sales and Turu 1 to purchases. Any other type yields an empty
                // mode and is skipped.
                var mode = N(candidate, "Turu") == 2 ? "sales" : N(candidate, "Turu") == 1 ? "purchases" : "";
                if (mode == "") continue;
                // A denied mode is recorded as null rather than rethrown, so its orders are
                // silently left out while other modes still load.
                if (!contexts.ContainsKey(mode)) { try { contexts[mode] = await Authorize(mode, ct, "Oku"); } catch (ErpAccessDeniedException) { contexts[mode] = null; } }
                var context = contexts[mode];
                if (context == null) continue;
                if (!writeContexts.ContainsKey(mode)) writeContexts[mode] = await WriteContext(context, ct);
                // Each candidate order is read in its own serializable transaction. An
                // ErpAccessDeniedException from that read rolls it back and skips only that order.
                using var t = (SqlTransaction)(await c.BeginTransactionAsync(IsolationLevel.Serializable, ct));
                try {
                    var graph = await new OrderSaveStore(c, writeContexts[mode], erpSettings.CommandTimeoutSeconds, () => sourceRules.VerifyCommands()).MaterialMovements(t, mode, (int)N(candidate, "SiparisId"), materialId, ct);
                    // Keeps only lines for this material. Each copy carries the order's No, Tarih
                    // and Durumu plus the mode as kind.
                    foreach (var line in graph.Lines.Where(line => N(line, "MalzemeId") == materialId)) items.Add(new Dictionary<string, object?>(line, StringComparer.Ordinal) { ["id"] = line["ID"], ["No"] = graph.Header.GetValueOrDefault("No"), ["Tarih"] = graph.Header.GetValueOrDefault("Tarih"), ["kind"] = mode, ["BelgeDurumu"] = graph.Header.GetValueOrDefault("Durumu") });
                    // The limit is checked after each order is added, so the count may pass 10000
                    // by one order's lines before the throw. The throw aborts the whole call, and
                    // this transaction is never committed.
                    if (items.Count > 10000) throw new CardRuleException("Sipariş hareketleri 10.000 satır sınırını aşıyor; kısmi liste verilmedi.");
                    await t.CommitAsync(ct);
                } catch (ErpAccessDeniedException) { await t.RollbackAsync(ct); continue; }
            }
            // Re-authorizes every readable mode after the loop. A change in the user or company
            // version, or in the serialized access scope, denies the entire result.
            foreach (var entry in contexts.Where(entry => entry.Value != null)) {
                var context = await Authorize(entry.Key, ct, "Oku");
                if (CardRecordValues.Version(entry.Value!.User) != CardRecordValues.Version(context.User) || CardRecordValues.Version(entry.Value.Company) != CardRecordValues.Version(context.Company) || JsonSerializer.Serialize(entry.Value.Access) != JsonSerializer.Serialize(context.Access)) throw new ErpAccessDeniedException();
            }
            sourceRules.Verify(); sourceRules.VerifyCommands();
            return new { items };
        }
        // stock, the price lists and costs are answered directly by the read store.
        return await reader.Read(action, materialId, ct);
    }

    /// <summary>
    /// Builds an invoice draft from an order inside one serializable transaction. This needs
    /// Duzenle on the order kind, plus the loading-order checks when loadingOrderId is positive.
    /// </summary>
    internal async Task<object> ConversionDraft(string kind, int id, string target, InvoiceEditorService documents, CancellationToken ct, bool batch = false, int loadingOrderId = 0, bool skipInactive = false) {
        VerifyListCommands();
        var access = await Authorize(kind, ct, "Duzenle");
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var t = (SqlTransaction)(await c.BeginTransactionAsync(IsolationLevel.Serializable, ct));
        if (loadingOrderId > 0) await DemandLoadingConversion(c, t, access.Access, loadingOrderId, id, target, ct);
        var context = await WriteContext(access, ct);
        var store = new OrderSaveStore(c, context, erpSettings.CommandTimeoutSeconds, VerifyListCommands);
        var graph = await store.ConversionGraph(t, kind, id, target, ct, batch, loadingOrderId, skipInactive);
        // A line is usable only when both available quantities are positive and KalemSevkIptal is
        // not true. With skipInactive and no usable line, the skipped lines are reported instead
        // of a draft.
        if (skipInactive && !graph.Lines.Any(line => N(line, "WebAvailableQuantity") > 0 && N(line, "WebAvailableMain") > 0 && line.GetValueOrDefault("KalemSevkIptal") is not true)) throw new OrderInactiveOnlyException(OrderSaveStore.SkippedInactive(graph));
        // The hidden-document-structure flag is passed only when the company option holds boolean
        // true.
        var result = await documents.OrderConversionDraft(c, t, kind, target, graph, store.Version(graph), ct, loadingOrderId, context.CompanyOptions.GetValueOrDefault("GizliBelgeYapisiFiiliGercekSeklindeOlsun") is true, skipInactive);
        // List command rules are verified again before commit. A failure there leaves the
        // transaction uncommitted.
        VerifyListCommands(); await t.CommitAsync(ct); return result;
    }

    /// <summary>
    /// Passes straight through to CreateInvoicesFromOrders, with the arguments reordered.
    /// </summary>
    internal async Task<object> ApplyConversion(string kind, OrderConversionInput request, InvoiceEditorService documents, CancellationToken ct, bool batch = false, Func<SqlConnection, SqlTransaction, CancellationToken, Task<string>>? numberOverride = null, bool batchHidden = false) => await CreateInvoicesFromOrders(request, kind, ct, batch, numberOverride, batchHidden, documents);

    /// <summary>
    /// Only the prepared-invoice target is allowed, and the user needs Duzenle on program 19-2-6.
    /// The loading order, read in the same transaction, must list this order as a document with
    /// BelgeTuru 2 or 3.
    /// </summary>
    private async Task DemandLoadingConversion(SqlConnection c, SqlTransaction t, CustomerAccess access, int loadingId, int orderId, string target, CancellationToken ct) {
        if (target != "prepared-invoice" || !await erpIdentity.CustomerPermission(menu.AktifKullanici, "Duzenle", ct, "19-2-6")) throw new ErpAccessDeniedException();
        var graph = await new LoadingOrderStore(c, new BankContext(menu.SirketNo, menu.AktifSirket.Id, menu.AktifKullanici.Id, menu.AktifKullanici.DisplayName, access), erpSettings.CommandTimeoutSeconds).UseTransaction(t).Graph(loadingId, ct);
        if (!graph.Documents.Any(d => LoadingOrderStore.I(d, "BelgeId") == orderId && LoadingOrderStore.I(d, "BelgeTuru") is 2 or 3)) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Rebuilds a conversion request from the draft JSON. Missing line fields become 0 or an empty
    /// string, and discounts come from Isk1 to Isk6. Only measurement fields present in the line
    /// are copied, and a JSON null stays null. GetProperty throws when header, lines, Tarih or Vade
    /// is absent.
    /// </summary>
    internal static OrderConversionInput BatchConversionInput(JsonElement draft, string target) {
        var h = draft.GetProperty("header"); var lines = draft.GetProperty("lines").EnumerateArray().Select(l => new InvoiceLineInput(0, (int)NV(l, "MalzemeId"), S(l, "Brm"), NV(l, "Miktar"), NV(l, "BrmFiyati"), NV(l, "KdvOran"), Enumerable.Range(1, 6).Select(i => NV(l, "Isk" + i)).ToArray(), S(l, "Aciklama"), (int)NV(l, "BrmSira"), NV(l, "BrmCarpani"), new InvoiceLineExtra((int)NV(l, "ProjeId"), (int)NV(l, "IsTanimId"), (int)NV(l, "ButceId"), S(l, "TevkifatKodu"), NV(l, "TevfikatPay"), NV(l, "TevfikatPayda"), S(l, "DetayAciklama"), S(l, "Aciklama2"), S(l, "Aciklama3"), S(l, "Aciklama4"), S(l, "Aciklama5"), S(l, "OzelMusteriKodu"), S(l, "GtipKodu"), S(l, "KapCinsi"), (int)NV(l, "MasrafMerkeziId"), InvoiceLineMeasurements.Fields.Where(f => l.TryGetProperty(f, out _)).ToDictionary(f => f, f => (decimal?)(l.GetProperty(f).ValueKind == JsonValueKind.Null ? null : NV(l, f))), false, null), Currency(l), null, 0, null, null, null, null, (int?)NV(l, "OdemeId"), null, null, null)).ToArray();
        // The document is always built with kind sales, and the header's Tarih is also passed
        // separately as the conversion date.
        var d = new InvoiceEditInput("sales", 0, "", (int)NV(h, "Turu"), S(h, "No"), h.GetProperty("Tarih").GetDateTime(), (int)NV(h, "CariId"), S(h, "BolumKodu"), (int)NV(h, "AmbarId"), (int)NV(h, "PlasiyerId"), h.GetProperty("Vade").GetDateTime(), S(h, "Aciklama"), S(h, "GizliAciklama"), S(h, "BelgeNo"), S(h, "Ozelkod"), S(h, "YetkiKodu"), NV(h, "GenelIsk1"), false, lines, draft.GetProperty("scope").GetString()!, "manual", 0, false, false, false, null, false, null, false, false, null, null, null, null, null, (int?)NV(h, "CariSubeId"), Currency(h), null, true, null, null, null, null, null);
        var source = JsonSerializer.Deserialize<OrderConversionReference>(draft.GetProperty("orderConversion"), ConversionInputJson) ?? throw new ArgumentException("Sipariş dönüşüm kaynağı eksik.");
        // The embedded conversion reference must name the same target the caller asked for.
        if (source.Target != target) throw new ArgumentException("Sipariş hedefi uyuşmuyor.");
        return new OrderConversionInput(d, source, h.GetProperty("Tarih").GetDateTime());
    }

    /// <summary>
    /// Manual numbering is returned unchanged. Otherwise, numbering options are fetched for
    /// dispatches or for ordinary documents, depending on the target.
    /// </summary>
    internal async Task<OrderConversionInput> RefreshConversionNumber(OrderConversionInput request, InvoiceEditorService documents, CancellationToken ct) {
        if (request.Document.NumberingMode == "manual") return request;
        var input = request.Document;
        object value = OrderConversionRules.Dispatch(request.Source.Target)
            ? await documents.DispatchNumbering(input.Kind, input.Type, input.CustomerId, input.Department, ct)
            : await documents.NumberContext(input.Kind, input.Type, input.CustomerId, input.Department, ct);
        // The numbering result is round-tripped through JSON so its options array can be read the
        // same way for both sources.
        var converted = JsonSerializer.SerializeToElement(value, ConversionInputJson);
        // Exactly one option must match both the template id and the mode. No match throws the
        // template-changed error, and more than one match makes SingleOrDefault throw.
        var option = converted.GetProperty("options").EnumerateArray().Select(value => JsonSerializer.Deserialize<ErpNumberOption>(value, ConversionInputJson)!).SingleOrDefault(value => value.Id == input.NumberTemplateId && value.Mode == input.NumberingMode)
            ?? throw new CardRuleException("Belge numara şablonu değişti.");
        return request with { Document = input with { Number = option.Preview } };
    }

    /// <summary>
    /// The fields come from the primary constructor. The aliases below return the same instances
    /// under other names.
    /// </summary>
    readonly FormMenu menu = menu; readonly ErpIdentityService erpIdentity = erpIdentity; readonly ErpDatabaseSettings erpSettings = erpSettings; readonly IConfiguration configuration = configuration; readonly OrderSourceRules sourceRules = sourceRules;
    FormMenu formMenu => menu; ErpIdentityService identity => erpIdentity; ErpDatabaseSettings settings => erpSettings; ErpDatabaseSettings database => erpSettings; OrderSourceRules rules => sourceRules;

    /// <summary>
    /// In demo mode no map key is read, and an empty string is returned.
    /// </summary>
    internal Task<string> BrowserMapKey(CancellationToken ct) => Demo ? Task.FromResult(string.Empty) : ErpMapCompanySettings.Read(menu, erpSettings, ct);
    /// <summary>
    /// Demo applies when the database is not configured or Platform:ForceDemo is true.
    /// </summary>
    bool Demo => !erpSettings.Configured || configuration.GetValue<bool>("Platform:ForceDemo");
    /// <summary>
    /// Null becomes an empty string. Other values are formatted with the invariant culture.
    /// </summary>
    static string S(Dictionary<string, object?> row, string key) => Convert.ToString(row.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? "";
    // A batch conversion draft as the client sends it back: camel-case names, numbers as JSON numbers or invariant strings.
    static readonly JsonSerializerOptions ConversionInputJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Returns string values as is, and null or undefined as an empty string. Other kinds return
    /// their raw JSON text, e.g. 12.50 gives "12.50" and true gives "true".
    /// </summary>
    static string S(JsonElement row, string key) => row.TryGetProperty(key, out var v) ? v.ValueKind switch { JsonValueKind.String => v.GetString()!, JsonValueKind.Null or JsonValueKind.Undefined => "", _ => v.GetRawText() } : "";
    /// <summary>
    /// Strings are parsed with the invariant culture, so "1,234.5" gives 1234.5 and unparsable text
    /// gives 0. true gives 1, and false, null or a missing key gives 0.
    /// </summary>
    static decimal NV(JsonElement row, string key) => row.TryGetProperty(key, out var v) ? v.ValueKind switch { JsonValueKind.Number => v.GetDecimal(), JsonValueKind.String => decimal.TryParse(v.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0, JsonValueKind.True => 1, _ => 0 } : 0;
    /// <summary>
    /// No currency unless DovizTuru is positive. A non-positive rate defaults to 1, e.g. DovizTuru
    /// 2 with DovizKuru 0 gives (2, 1).
    /// </summary>
    static InvoiceCurrency? Currency(JsonElement row) => NV(row, "DovizTuru") > 0 ? new((int)NV(row, "DovizTuru"), NV(row, "DovizKuru") > 0 ? NV(row, "DovizKuru") : 1) : null;
    /// <summary>
    /// A missing, null or DBNull value gives 0. Other values go through Convert.ToDecimal, which
    /// throws on non-numeric text.
    /// </summary>
    static decimal N(Dictionary<string, object?> row, string key) => row.GetValueOrDefault(key) is null or DBNull ? 0 : Convert.ToDecimal(row[key], CultureInfo.InvariantCulture);

    /// <summary>
    /// Runs the query without a transaction.
    /// </summary>
    Task<List<Dictionary<string, object?>>> Rows(SqlConnection c, string sql, CancellationToken ct, params (string, object)[] args) => SqlRowReader.Read(c, null, sql, erpSettings.CommandTimeoutSeconds, ct, args);

    /// <summary>
    /// Resolves the document type, loads the menu, finds the identity and its customer scope, and
    /// checks the permission on the type's program or the given override. Single() throws if the
    /// user or company row is missing.
    /// </summary>
    async Task<OrderEditorContext> Authorize(string kind, CancellationToken ct, string permission = "Ekle", bool allowRestrictedRead = false, string? program = null) {
        var mode = OrderDocumentTypes.Get(kind); await menu.YukleAsync(ct);
        var identity = await erpIdentity.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        var access = await erpIdentity.CustomersAsync(identity, menu.SirketNo, ct, program ?? mode.Program);
        if (!await erpIdentity.CustomerPermission(identity, permission, ct, program ?? mode.Program)) throw new ErpAccessDeniedException();
        using var system = menu.SistemBaglantisiOlustur(); await system.OpenAsync(ct);
        var options = (await Rows(system, "SELECT * FROM dbo.Kullanicilar WHERE ID=@id", ct, ("@id", identity.Id))).Single();
        // When the user's price-and-amount fields are closed, non-admins are denied. The
        // exceptions are Cikar, and Oku when allowRestrictedRead is set.
        if (permission != "Cikar" && !(allowRestrictedRead && permission == "Oku") && !identity.Admin && options.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        var row = (await Rows(system, "SELECT * FROM dbo.Sirketler WHERE ID=@id", ct, ("@id", menu.AktifSirket.Id))).Single();
        return new OrderEditorContext(mode, access, row, options);
    }

    /// <summary>
    /// Denies a card whose Aktif is false. For restricted users, a non-empty department or
    /// authorization code must be in their lists, and customer cards also must not have a hidden
    /// Turu. Empty codes pass.
    /// </summary>
    static void CheckCard(Dictionary<string, object?> row, CustomerAccess access, bool customer = false) {
        if (row.GetValueOrDefault("Aktif") is false || !access.Unrestricted && (!string.IsNullOrEmpty(S(row, "BolumKodu")) && !access.Departments.Contains(S(row, "BolumKodu")) || !string.IsNullOrEmpty(S(row, "YetkiKodu")) && !access.Codes.Contains(S(row, "YetkiKodu")) || customer && access.HiddenTypes.Contains((short)N(row, "Turu")))) throw new ErpAccessDeniedException();
    }

}
