/*
 * Serves the mobile order editor with material selection, a pre-shipment control check,
 * print-state tracking, quote-to-order drafting, and order header metadata saves. Each public
 * entry point first authorizes the user for the document kind and then works on a fresh company
 * connection. Reads run inside transactions, and print state is guarded by a version string
 * computed from the order header and lines. Most paths reload data through OrderSaveStore.
 * Metadata saves re-run authorization through a callback so that permission or company-rule
 * changes during the save are rejected.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using static BrivoVel.Server.SqlParameters;
using System.Text.Json.Nodes;
using BrivoVel.Application;
namespace BrivoVel.Server;
/// Mobil sipariş başlığı, metadata ve yazdırma sözleşmesi.
internal sealed partial class OrderEditorService
{
    /// <summary>
    /// Returns either package rows (target "packages") or barcode or code matches (target
    /// "barcode") for the order line editor. An existing order (order &gt; 0) is checked for
    /// readability before any materials are listed.
    /// </summary>
    internal async Task<object> MaterialSelection(string kind, string target, string? search, int order, CancellationToken ct)
    {
        // A null search passes the length test, because `?.` yields null and the comparison is
        // false. Only the barcode branch later rejects blank input.
        if (target is not ("barcode" or "packages") || search?.Length > 100 || order < 0)
            throw new ArgumentException("Sipariş malzeme seçim kaynağı geçersiz.");
        // Paket satır seçimi yalnız aktif sipariş editöründe yapılır; satış siparişi dışından
        // paket sorgusu/ stok okuma yetkisi istemci bayrağıyla atlanamaz.
        if (target == "packages" && kind != "sales") throw new ErpAccessDeniedException();
        // A positive order id means the user is editing, so edit permission is required; zero
        // means a new order, which needs add permission.
        OrderEditorContext ctx = await Authorize(kind, ct, order > 0 ? "Duzenle" : "Ekle");
        // Demo mode short-circuits before any connection is opened and always returns an empty
        // material list.
        if (Demo) return new { materials = Array.Empty<object>() };

        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Düzenlemede sipariş başlığı önce mevcut yetki kapsamında okunur.
        if (order > 0)
        {
            using SqlTransaction owner = (SqlTransaction)await c.BeginTransactionAsync(ct);
            // Header read with a no-op verification callback; it throws if the order is outside
            // the caller's scope, and its transaction is committed immediately.
            await new OrderSaveStore(c, await WriteContext(ctx, ct), erpSettings.CommandTimeoutSeconds, () => { }).ReadHeader(owner, kind, order, ct);
            await owner.CommitAsync(ct);
        }
        if (target == "packages")
        {
            // The packages branch accepts a null or empty search, which is passed on as "".
            var packages = await ErpPackageSelectionReader.Read(c, menu.SirketNo, ctx.Access, search ?? "", erpSettings.CommandTimeoutSeconds, ct);
            // Quantity and unit sequence fall back to 1 when the stored value is zero or negative,
            // so Miktar 0 becomes quantity 1. materialVersion is hashed over the row minus the
            // package display columns, so it reflects material data only.
            return new { materials = packages.Select(r => new { id = (int)N(r, "Id"), code = S(r, "code"), name = S(r, "name"), packageCode = r["packageCode"], packageDate = r["packageDate"], packageDescription = r["packageDescription"], materialId = (int)N(r, "MalzemeId"), quantity = N(r, "Miktar") > 0 ? N(r, "Miktar") : 1, lineUnitSequence = N(r, "BirimSira") > 0 ? (int)N(r, "BirimSira") : 1, lineUnitName = S(r, "Birim"), lineUnitMultiplier = N(r, "BirimCarpan"), lineInformation = S(r, "SatirAciklamasi"), measurements = InvoiceLineMeasurements.Fields.ToDictionary(f => f, f => r.GetValueOrDefault(f)), materialVersion = CardRecordValues.Version(r.Where(p => p.Key is not ("code" or "name" or "packageCode" or "packageDate" or "packageDescription")).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase)) }) };
        }
        if (string.IsNullOrWhiteSpace(search)) throw new ArgumentException("Barkod veya malzeme kodu girin.");
        // Resolver yalnız bu snapshot okumasıdır; yazma transaction'ı açık değil.
        using SqlTransaction tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // RepeatableRead keeps the candidate rows stable until the fallback lookup below has
        // finished.
        List<Dictionary<string, object?>> matches = await SqlMaterialBarcodeStore.Candidates(c, tx, menu.SirketNo, ctx.Access, search, erpSettings.CommandTimeoutSeconds, ct);
        // When no barcode matches, the search is retried as an exact, trimmed material code,
        // excluding rows whose Turu is 5.
        if (matches.Count == 0)
        {
            // SingleOrDefault throws if the code matches more than one row; no row raises the "not
            // found" card rule error.
            var m = (await SqlRowReader.Read(c, tx, "SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND Kodu=@code AND ISNULL(Turu,0)<>5", erpSettings.CommandTimeoutSeconds, ct, P("@company", menu.SirketNo), P("@code", search.Trim()))).SingleOrDefault() ?? throw new CardRuleException("Barkod veya malzeme kodu bulunamadı.");
            CheckCard(m, ctx.Access, false);
            // The fallback match uses id 0 and sequence 1 to mark that it came from a code lookup
            // rather than a barcode row.
            matches.Add(new() { ["id"] = 0, ["materialId"] = m["MalzemeId"], ["code"] = m["Kodu"], ["name"] = m["Adi"], ["sequence"] = 1 });
        }
        await tx.CommitAsync(ct);
        return new { matches };
    }

    /// <summary>
    /// Runs the sales order control service for one order and reports how many warnings remain
    /// unconfirmed. When the service does not apply, it returns a not-controlled result.
    /// </summary>
    internal async Task<OrderPreShipmentControlResult> PreShipmentControl(
        string kind,
        int id,
        OrderPreShipmentControlInput? input,
        CancellationToken ct,
        int loadingOrderId = 0,
        bool batch = false)
    {
        // The input scope is required so it can be compared against the server-computed write
        // scope below.
        if (id <= 0 || input is null || string.IsNullOrWhiteSpace(input.Scope)) throw new ArgumentException("Kontrol edilecek sipariş ve kullanıcı/şirket kapsamı gerekli.");
        DemandLive();
        VerifyListCommands();
        OrderEditorContext access = await Authorize(kind, ct, "Duzenle");
        OrderWriteContext context = await WriteContext(access, ct);
        // A scope string from another user or company is rejected even if the caller has edit
        // permission.
        if (input.Scope != context.Scope) throw new ErpAccessDeniedException();
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        var source = new OrderSaveStore(c, context, erpSettings.CommandTimeoutSeconds, VerifyListCommands);
        // The control path runs only for sales orders and only when the user flag is exactly the
        // boolean true.
        if (kind == "sales" && access.User.GetValueOrDefault("SiparisKontrolServisiAktif") is true)
        {
            var control = new OrderControlStore(c, context.Company, erpSettings.CommandTimeoutSeconds, context.Access, 3, 2, null);
            var company = new Dictionary<string, object?>(access.Company) { ["SirketKodu"] = context.Company };
            // The header loader is passed as a delegate so the control store reloads the order
            // inside its own transaction.
            await control.ControlOrder(id, company, context.UserId, menu.AktifKullanici.DisplayName, ct, async t => (await source.LoadGraph(t, kind, id, ct)).Header, () => { VerifyListCommands(); return Task.CompletedTask; }, true);
            VerifyListCommands();
            // Warnings already confirmed (UyariOnaylandi true) are excluded from the count and
            // summary.
            var warnings = control.CurrentWarnings.Where(w => w.GetValueOrDefault("UyariOnaylandi") is not true).ToArray();
            return new(id, true, warnings.Length, OrderControlStore.WarningSummary(warnings.Select(w => Convert.ToString(w.GetValueOrDefault("UyariDetay")))));
        }
        using DbTransaction tx = await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        await source.LoadGraph((SqlTransaction)tx, kind, id, ct);
        await tx.CommitAsync(ct);
        return new(id, false, 0, "");
    }

    /// Yalnız ERP ekranının yapacağı okuma/hak/ akış doğrulamasını yapar; yazdırma
    /// işaretçisini güncellemez.
    internal async Task<OrderGraph> PrintRecord(SqlConnection c, SqlTransaction t, string kind, int id, CancellationToken ct, bool approval = true)
    {
        // Requires a live session and a positive id, then loads the full order graph under the
        // caller's transaction.
        DemandLive();
        if (id <= 0) throw new ArgumentException("Sipariş seçin.");
        OrderEditorContext access = await Authorize(kind, ct, "Oku");
        // Non-admin users whose price and amount fields are hidden cannot print at all.
        if (!menu.AktifKullanici.Admin && access.User.GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true) throw new ErpAccessDeniedException();
        var graph = await new OrderSaveStore(c, await WriteContext(access, ct), erpSettings.CommandTimeoutSeconds, sourceRules.Verify).LoadGraph(t, kind, id, ct);
        // Approval blocks printing only when every part holds: the approval flag is set, the order
        // is sales, the company forbids printing unapproved orders, Onaylandi is not true, and the
        // order either needs approval or is a mobile order. A mobile, unapproved order under that
        // company setting therefore gets 409.
        if (approval && kind == "sales" && access.Company.GetValueOrDefault("OnaylanmayanSiparislerYazdirilamasin") is true
            && graph.Header.GetValueOrDefault("Onaylandi") is not true
            && (graph.Header.GetValueOrDefault("OnayGerekli") is true
            || graph.Header.GetValueOrDefault("MobilSiparis") is true))
            throw new CardRuleException("Sipariş yazdırılabilmesi için onay gerekli.", 409);
        return graph;
    }

    /// <summary>
    /// Version token over header and lines; SetPrintState compares it with the client's copy to
    /// detect concurrent edits.
    /// </summary>
    internal static string PrintVersion(OrderGraph graph) => AccountingVoucherStore.Version(new { graph.Header, graph.Lines });

    /// <summary>
    /// Approval defaults to false here, so the state can be read for unapproved orders; the
    /// returned version feeds SetPrintState.
    /// </summary>
    internal async Task<OrderPrintState> PrintState(string kind, int id, CancellationToken ct, bool approval = false)
    {
        await menu.YukleAsync(ct);
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlTransaction tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var graph = await PrintRecord(c, tx, kind, id, ct, approval);
        return new(PrintVersion(graph), S(graph.Header, "No"));
    }

    internal async Task<object> SetPrintState(string kind, int id, OrderPrintStateInput input, CancellationToken ct)
    {
        // Only "printed" and "unprinted" are accepted; any other action fails before the database
        // is touched.
        if (input.Action is not ("printed" or "unprinted")) throw new ArgumentException("Yazdırma işlemi geçersiz.");
        await menu.YukleAsync(ct);
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using SqlTransaction tx = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // DocumentPrint doubles as the approval switch, so only document prints enforce the
        // approval rule.
        var graph = await PrintRecord(c, tx, kind, id, ct, input.DocumentPrint);
        // A stale version means the order changed after the client read it, so the update is
        // refused with 409.
        if (PrintVersion(graph) != input.Version) throw new CardRuleException("Sipariş değişti; yeniden deneyin.", 409);
        // "printed" increments the stored count, for example 2 becomes 3, while "unprinted" resets
        // it to 0. checked makes an int overflow throw instead of wrapping.
        int count = input.Action == "printed" ? checked((int)N(graph.Header, "YazdirlimaSayisi") + 1) : 0;
        // Goruntulenmedi is cleared only for document prints; the trailing SELECT gives the row
        // reader a result set.
        await SqlRowReader.Read(c, tx, "UPDATE dbo.Siparisler SET YazdirlimaSayisi=@count,YazdirmaZamani=@now,Goruntulenmedi=CASE WHEN @document=1 THEN 0 ELSE Goruntulenmedi END WHERE SiparisId=@id AND SirketKodu=@company; SELECT @count Count", erpSettings.CommandTimeoutSeconds, ct, P("@document", input.DocumentPrint), P("@count", count), P("@now", DateTime.Now), P("@id", id), P("@company", menu.SirketNo));
        // Writes an audit log row marked as a modification (Degistirme=1) under module 3, program
        // 2.
        await SqlRowReader.Read(c, tx, "INSERT dbo.Log(Tarih,Header,Details,KullaniciId,KullaniciAdiSoyadi,ModuleNo,ProgramNo,KayitId,SirketKodu,Ekleme,Degistirme,Silme) VALUES(@now,@header,@details,@user,@name,3,2,@id,@company,0,1,0); SELECT @id Id", erpSettings.CommandTimeoutSeconds, ct, P("@now", DateTime.Now), P("@header", "Web App · Sipariş yazdırma durumu"), P("@details", "Web App · Sipariş No: " + S(graph.Header, "No") + " · " + input.Action), P("@user", menu.AktifKullanici.Id), P("@name", menu.AktifKullanici.UserName + " · Web App"), P("@id", id), P("@company", menu.SirketNo));
        // Verification runs before commit, so a failure leaves the update and log uncommitted.
        sourceRules.Verify();
        await tx.CommitAsync(ct);
        return new { copies = count };
    }

    /// Teklif satırlarını sunucuda sipariş taslağı satırlarına açar.
    internal async Task<object> QuoteConversionDraft(SqlConnection c, SqlTransaction t, string kind, QuoteEditorGraph graph, CancellationToken ct)
    {
        DemandLive();
        // Starts from the blank "Ekle" editor payload, so defaults and permissions match a new
        // order.
        var data = JsonSerializer.SerializeToNode(await Open(kind, ct, "Ekle"), ErpDecimalJson.Api)!.AsObject();
        var h = data["header"]!.AsObject();
        // Only the listed header fields are copied, and only when the quote header contains them.
        foreach (string f in new[] { "CariId", "BolumKodu", "AmbarId", "PlasiyerId", "CariSubeId", "BelgeNo", "Ozelkod", "YetkiKodu", "GizliAciklama", "DovizTuru", "DovizKuru", "Durumu", "DisTicaret", "IhracatId", "IthalatId" }) if (graph.Header.TryGetValue(f, out object? v)) h[f] = JsonSerializer.SerializeToNode(v, ErpDecimalJson.Api);
        foreach (var (key, value) in DocumentTradeLink.Read(graph.Header)) h[key] = JsonSerializer.SerializeToNode(value, ErpDecimalJson.Api);
        // The order number is left empty and the description is prefixed with the quote number.
        h["No"] = ""; h["Aciklama"] = "Teklif : " + S(graph.Header, "No") + " " + S(graph.Header, "Aciklama");
        int scale = await ErpPricePrecision.Read(c, "SiparisDetaylari", ct, t);
        var lines = new List<Dictionary<string, object?>>();
        var lineIds = new List<int>();
        // Only quote lines with remaining available quantity above zero become draft lines.
        foreach (Dictionary<string, object?> source in graph.Lines.Where(l => N(l, "WebAvailableQuantity") > 0))
        {
            var materials = await SqlRowReader.Read(c, t, "SELECT * FROM dbo.Malzemeler WHERE MalzemeId=@id AND SirketKodu=@company", erpSettings.CommandTimeoutSeconds, ct, P("@id", (int)N(source, "MalzemeId")), P("@company", menu.SirketNo));
            // A material missing for this company is treated as an access denial, not as a missing
            // record.
            var material = materials.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Ids are zeroed so the rows save as new lines, and WebQuoteLineId keeps the link to
            // the quote line. AnaMiktari is available quantity times unit multiplier, for example
            // 5 × 12 = 60.
            var row = new Dictionary<string, object?>(source, StringComparer.OrdinalIgnoreCase) { ["WebSerialTracked"] = material.GetValueOrDefault("TeknikServisTakipli") is true, ["ID"] = 0, ["SiparisId"] = 0, ["WebQuoteLineId"] = (int)N(source, "ID"), ["Kodu"] = S(material, "Kodu"), ["MalzemeAdi"] = S(material, "Adi"), ["Miktar"] = N(source, "WebAvailableQuantity"), ["AnaMiktari"] = N(source, "WebAvailableQuantity") * N(source, "BrmCarpani"), ["GerceklesenMiktar"] = 0m, ["GerceklesenAnaMiktar"] = 0m, ["units"] = InvoiceUnits.Read(material), ["priceScale"] = scale, ["materialVersion"] = CardRecordValues.Version(material) };
            lines.Add(row); lineIds.Add((int)N(source, "ID"));
        }
        // With CariId 0 no customer query runs; customerName then becomes "".
        var customer = (int)N(graph.Header, "CariId") == 0 ? null : (await SqlRowReader.Read(c, t, "SELECT Kodu,Adi FROM dbo.Cariler WHERE CariId=@id AND SirketKodu=@company", erpSettings.CommandTimeoutSeconds, ct, P("@id", (int)N(graph.Header, "CariId")), P("@company", menu.SirketNo))).SingleOrDefault();
        data["customerName"] = customer is null ? "" : S(customer, "Kodu") + " · " + S(customer, "Adi");
        data["id"] = 0;
        data["version"] = "";
        data["lines"] = JsonSerializer.SerializeToNode(lines, ErpDecimalJson.Api);
        // Sunucu, istemciden başlık/Fin kopyası kabul etmez; yalnız finalize aşamasına referans taşır.
        data["quoteConversion"] = JsonSerializer.SerializeToNode(new QuoteOrderReference((int)N(graph.Header, "TeklifId"), graph.Version, lineIds.ToArray()), ErpDecimalJson.Api);
        return data;
    }

    /// <summary>
    /// Reads a sales order header under the caller's transaction after checking read permission.
    /// </summary>
    internal async Task<Dictionary<string, object?>> RiskApprovalHeader(SqlConnection connection, SqlTransaction tx, int id, CancellationToken ct)
    {
        DemandLive();
        OrderEditorContext access = await Authorize("sales", ct, "Oku");
        return await new OrderSaveStore(connection, await WriteContext(access, ct), erpSettings.CommandTimeoutSeconds, sourceRules.Verify).ReadHeader(tx, "sales", id, ct);
    }

    /// <summary>
    /// Runs only for mobile approval requests and requires the session user to have order read
    /// rights and be able to load the customer list.
    /// </summary>
    private async Task MobileContext(string kind, bool enabled, CancellationToken ct)
    {
        if (!enabled) return;
        OrderDocumentTypes.Get(kind);
        // Mobil sipariş kör bir bayrakla yetki almaz: mevcut oturumun kullanıcısı sipariş
        // ve cari kayıtlarını okuyabilmelidir.
        await menu.YukleAsync(ct);
        ErpIdentity user = await erpIdentity.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        // Permission 15-2-3 is tried first; 2-2-5 is a fallback for sales only. If neither is
        // held, the request is denied.
        string orderPermission = await erpIdentity.CustomerPermission(user, "Oku", ct, "15-2-3") ? "15-2-3" : kind == "sales" && await erpIdentity.CustomerPermission(user, "Oku", ct, "2-2-5") ? "2-2-5" : null!;
        if (orderPermission is null) throw new ErpAccessDeniedException();
        await erpIdentity.CustomersAsync(user, menu.SirketNo, ct, orderPermission);
    }

    internal async Task<object> Metadata(string kind, int id, OrderMetadataInput input, CancellationToken ct)
    {
        DemandLive();
        // Mobile checks run before the normal edit authorization.
        await MobileContext(kind, input.MobileApproval, ct);
        OrderEditorContext access = await Authorize(kind, ct, "Duzenle");
        using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // SaveMetadata receives ReauthorizeEdit as a callback, so authorization can be checked
        // again against the context captured here.
        return await new OrderSaveStore(c, await WriteContext(access, ct), erpSettings.CommandTimeoutSeconds, sourceRules.Verify).SaveMetadata(kind, id, input!, ct, () => ReauthorizeEdit(kind, input.MobileApproval, access, ct));
    }

    /// <summary>
    /// Recomputes authorization and compares user, company and access snapshots with the captured
    /// context; any difference aborts the save with 409.
    /// </summary>
    private async Task ReauthorizeEdit(string kind, bool mobile, OrderEditorContext expected, CancellationToken ct)
    {
        await MobileContext(kind, mobile, ct);
        OrderEditorContext current = await Authorize(kind, ct, "Duzenle");
        if (CardRecordValues.Version(expected.User) != CardRecordValues.Version(current.User) ||
            CardRecordValues.Version(expected.Company) != CardRecordValues.Version(current.Company) ||
            JsonSerializer.Serialize(expected.Access) != JsonSerializer.Serialize(current.Access))
            throw new CardRuleException("Sipariş kaydı sırasında kullanıcı yetkileri veya şirket kuralları değişti.", 409);
    }
}
