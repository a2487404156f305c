/*
 * Builds the flow graph linking an invoice to its related documents, and holds helpers for
 * foreign-trade references, generated sales invoices and per-line import warehouses. Flow checks
 * the root invoice, then lets InvoiceFlowStore walk related rows, calling back once per row so
 * each linked record is re-opened through its own service before its data is used. The collected
 * data goes through InvoiceFlowRules, and the resulting nodes are merged by id, dangling edges are
 * dropped and per-node details are attached. TradeSnapshot, GeneratedSalesCore and
 * ImportWarehouses work inside the caller's connection and transaction, so their locks and reads
 * belong to the caller's save.
 */
using System.Data;
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.InvoiceFlow;
using BrivoVel.Contracts;
using ErpIdentity = BrivoVel.Server.ErpIdentity;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns an anonymous object holding the flow graph and a per-node detail map keyed by node
    /// id. Where a linked invoice, order or dispatch read returns anything but exactly one row,
    /// ErpAccessDeniedException is thrown and the whole flow fails instead of showing a partial
    /// graph.
    /// </summary>
    internal async Task<object> Flow(string kind, int id, OrderReadStore orders, SqlDispatchReader dispatches, QuoteContractService quotes, AccountingVoucherService accountingVouchers, CashService cash, CashSourceRules cashRules, BankService bank, CancellationToken ct)
    {
        Program(kind);
        if (id <= 0)
        {
            throw new ArgumentException("Fatura seçin.");
        }
        if (Demo)
        {
            throw new CardRuleException("Fatura akış şeması için ERP bağlantısı gereklidir.", 409, null);
        }
        // A one-row page filtered on the id: a count other than one means the invoice is missing
        // or outside the user's scope for this kind, and both cases are reported as access denied
        // rather than not found.
        var page = await invoices.Read(kind, new InvoiceRequest(1, 1, "Tarih", false, null, Filter(id)), ct);
        if (page.Items.Count != 1)
        {
            throw new ErpAccessDeniedException();
        }
        // Capabilities are serialized to JSON only to read the pricesVisible flag; the flow shows
        // amounts, so a user who cannot see prices is refused.
        if (!JsonSerializer.SerializeToElement(page.Capabilities).GetProperty("pricesVisible").GetBoolean()) throw new ErpAccessDeniedException();
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program(kind));
        // Keys already checked, so repeated rows are not re-checked; a Belgeler row with BelgeId
        // 42 gives "Belgeler:42", while every CariHareketleri row shares the bare table name, so
        // only the first movement triggers its check.
        var checkedRows = new HashSet<string>();
        // Records which side each document was found on, seeded with the root invoice; rowKind
        // below reads it.
        var documentKinds = new Dictionary<int, string> { [id] = kind };
        var dispatchKinds = new Dictionary<int, string>();
        using var connection = menu.SirketBaglantisiOlustur();
        await connection.OpenAsync(ct);
        var data = await new InvoiceFlowStore(connection, menu.SirketNo, access, settings.CommandTimeoutSeconds,
            async (table, row, token) =>
            {
                var key = (table == "CariHareketleri" ? table : table + ":" + N(row, table switch { "Belgeler" => "BelgeId", "Siparisler" => "SiparisId", "Teklifler" => "TeklifId", "MalzemeFisleri" or "MuhasebeFisleri" => "Id", _ => "ID" }));
                if (!checkedRows.Add(key))
                {
                    return;
                }
                var type = (int)N(row, "Turu");
                var record = (int)N(row, table switch { "Belgeler" => "BelgeId", "Siparisler" => "SiparisId", "Teklifler" => "TeklifId", "MalzemeFisleri" or "MuhasebeFisleri" => "Id", _ => "ID" });
                // Turu 1 maps to purchases and any other value to sales; only the order and quote
                // checks use this.
                var side = type == 1 ? "purchases" : "sales";
                switch (table)
                {
                    case "Belgeler":
                        // The root invoice was checked above; it is read again here with the
                        // callback's token.
                        if (record == id)
                        {
                            var preview = await invoices.Read(kind, new InvoiceRequest(1, 1, "Tarih", false, null, Filter(id)), token);
                            if (preview.Items.Count != 1) throw new ErpAccessDeniedException();
                            break;
                        }
                        // Types 10 and up are handled through the dispatch program (11 as
                        // purchases, others as sales) instead of being read as invoices.
                        if (type >= 10)
                        {
                            await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, token, DispatchDocumentTypes.Program(type == 11 ? "purchases" : "sales"));
                            // Waybill-generated invoices are not ordinary invoice workspace records.
                            documentKinds[record] = type == 11 ? "purchases" : "sales";
                            break;
                        }
                        // Tries the requested side first, then the other one; for example, a sales
                        // flow linked to purchase invoice 57 gets no row from the sales read, one
                        // row from the purchases read, and stores documentKinds[57] = "purchases".
                        var invoice = await invoices.Read(kind, new InvoiceRequest(1, 1, "Tarih", false, null, Filter(record)), token);
                        var invoiceSide = kind;
                        if (invoice.Items.Count != 1)
                        {
                            invoiceSide = kind == "sales" ? "purchases" : "sales";
                            invoice = await invoices.Read(invoiceSide, new InvoiceRequest(1, 1, "Tarih", false, null, Filter(record)), token);
                        }
                        if (invoice.Items.Count != 1) throw new ErpAccessDeniedException();
                        documentKinds[record] = invoiceSide;
                        break;
                    case "Siparisler":
                        var order = await orders.Read(side, new OrderRequest(1, 1, "Tarih", false, null, Filter(record)), token);
                        if (order.Items.Count != 1) throw new ErpAccessDeniedException();
                        break;
                    case "Teklifler":
                        await quotes.EditorOpen(side, record, "inspect", token);
                        break;
                    case "MalzemeFisleri":
                        // Same two-side lookup as for invoices, kept in a separate map because
                        // rowKind reads it only for IrsaliyeFatura nodes.
                        var dispatch = await dispatches.Read(kind, new InvoiceRequest(1, 1, "Tarih", false, null, Filter(record)), token);
                        var dispatchSide = kind;
                        if (dispatch.Items.Count != 1)
                        {
                            dispatchSide = kind == "sales" ? "purchases" : "sales";
                            dispatch = await dispatches.Read(dispatchSide, new InvoiceRequest(1, 1, "Tarih", false, null, Filter(record)), token);
                        }
                        if (dispatch.Items.Count != 1) throw new ErpAccessDeniedException();
                        dispatchKinds[record] = dispatchSide;
                        break;
                    case "MuhasebeFisleri":
                        await accountingVouchers.Open(record, true, false, token); break;
                    case "KasaFisleri":
                        // The cash voucher is opened with the KasaId taken from the row itself.
                        await cash.OpenDocument((int)N(row, "KasaId"), record, cashRules, token, false, true); break;
                    case "BankaFisleri":
                        await bank.OpenVoucher(record, type, token, true, false); break;
                    case "CariHareketleri":
                        // Checks customer access under a fixed program code; nothing from the
                        // movement row is passed.
                        await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, token, "4-2-5");
                        break;
                }
            }).Read(id, ct);
        var flow = new InvoiceFlowRules(data).Getir(id);
        // Nodes sharing an Id collapse to the first one; for BelgeFatura nodes the amounts are
        // summed, so two nodes with 100 and 250 become one node of 350, while other stages keep
        // the first node's amount.
        flow.Dugumler = flow.Dugumler.GroupBy(n => n.Id).Select(g =>
        {
            var node = g.First();
            if (g.Count() > 1 && node.Asama == FaturaAkisAsama.BelgeFatura)
                node.Tutar = g.Sum(n => n.Tutar);
            return node;
        }).ToList();
        var nodes = flow.Dugumler.Select(n => n.Id).ToHashSet();
        // Drops edges whose source or target is not among the merged nodes.
        flow.Baglar = flow.Baglar.Where(e => nodes.Contains(e.KaynakId) && nodes.Contains(e.HedefId)).ToList();
        // ToDictionary needs unique keys, which the grouping above guarantees.
        var rowDetails = flow.Dugumler.ToDictionary(n => n.Id, n =>
        {
            // Only the first movement matching both the source document and the module is kept.
            var movement = data.CariHareketleri.FirstOrDefault(h => h.HareketBelgeId == n.KaynakId && h.HareketModul == n.HareketModul);
            // Non-dispatch nodes use the side recorded for invoices, else derive it from
            // KaynakTuru; dispatch nodes prefer dispatchKinds, then documentKinds, then the
            // requested kind.
            var rowKind = n.Asama != FaturaAkisAsama.IrsaliyeFatura
                ? documentKinds.GetValueOrDefault(n.KaynakId, n.KaynakTuru == 1 ? "purchases" : "sales")
                : dispatchKinds.GetValueOrDefault(n.KaynakId, documentKinds.GetValueOrDefault(n.KaynakId, kind));
            var cashBook = data.KasaFisleri.FirstOrDefault(h => h.ID == n.KaynakId)?.KasaId;
            var payment = n.Asama == FaturaAkisAsama.IrsaliyeFatura && n.HareketModul == 3 && n.KaynakTuru >= 10;
            // Document lines are attached only for IrsaliyeFatura nodes in module 3; every other
            // node gets an empty array.
            var commission = n.Asama == FaturaAkisAsama.IrsaliyeFatura && n.HareketModul == 3
                ? data.BelgeDetaylari.Where(l => l.BelgeId == n.KaynakId).ToArray() : [];
            return new
            {
                rowKind, cashBook, payment, commission, movement,
                movementInfo = movement is null ? null : new Dictionary<string, object?> { ["id"] = movement.ID, ["HareketModul"] = movement.HareketModul, ["HareketBelgeId"] = movement.HareketBelgeId, ["Turu"] = movement.Turu }
            };
        });
        return new { flow, rows = rowDetails };
    }

    /// <summary>
    /// Builds the JSON grid filter for a single id equality, formatting the id with the invariant
    /// culture so digits are not localized.
    /// </summary>
    private static string Filter(int id) => JsonSerializer.Serialize(new GridFilter[] { new("id", "eq", id.ToString(CultureInfo.InvariantCulture)) });

    private async Task<Dictionary<string, object?>> TradeSnapshot(SqlConnection c, SqlTransaction t, InvoiceEditInput input, Dictionary<string, object?>? old, CustomerAccess access, CancellationToken ct)
    {
        // Returns an empty dictionary when none of the three trade fields is supplied, including
        // when Other is null.
        if (input.Other is not { ForeignTrade: not null } and not { ExportId: not null } and not { ImportId: not null }) return [];
        // Missing fields fall back to the stored row; with no stored row the flag becomes false
        // and both ids 0.
        var active = input.Other.ForeignTrade ?? old?.GetValueOrDefault("DisTicaret") is true;
        var export = input.Other.ExportId ?? (old is null ? 0 : (int)N(old, "IhracatId"));
        var import = input.Other.ImportId ?? (old is null ? 0 : (int)N(old, "IthalatId"));
        // Each positive export or import id must resolve to exactly one reference visible to this
        // customer access; an id of 0 is not checked.
        foreach (var (value, kind) in new[] { (export, "exports"), (import, "imports") })
        {
            var requested = value > 0;
            if (requested && (await ForeignTradeReferenceReader.Read(c, t, settings.CommandTimeoutSeconds, menu.SirketNo, access, kind, "", value, ct)).Count != 1)
                throw new ErpAccessDeniedException();
        }
        return new() { ["DisTicaret"] = active, ["IhracatId"] = export, ["IthalatId"] = import };
    }

    internal async Task<object> TradeLookup(string kind, string target, string? search, CancellationToken ct)
    {
        // Searches over 100 characters are rejected; a null search is sent as an empty string.
        if (search?.Length > 100) throw new ArgumentException("Dış ticaret fiş araması geçersiz.");
        await AuthorizeLookup(kind, ct);
        // Demo mode returns an empty list, but only after the lookup was authorized.
        if (Demo) return new { items = Array.Empty<object>() };
        var company = menu.AktifKullanici;
        var access = await identities.CustomersAsync(company, menu.SirketNo, ct, Program(kind));
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // The read runs in a RepeatableRead transaction that is committed once the rows are read.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.RepeatableRead, ct);
        // Passes 0 as the id, whereas TradeSnapshot passes the specific id it is validating.
        var rows = await ForeignTradeReferenceReader.Read(c, t, settings.CommandTimeoutSeconds, menu.SirketNo, access, target, search ?? "", 0, ct);
        await t.CommitAsync(ct);
        return new { items = rows };
    }

    internal async Task<InvoiceSaveReceipt> GeneratedSalesCore(SqlConnection c, SqlTransaction tx, int customerId, int type, DateTime date, DateTime due, InvoiceLineInput[] lines, string? description, string? documentNumber, bool hidden, GeneratedSalesConfirmations? confirmed, CancellationToken ct, string sourceProgram = "2-2-16")
    {
        // Only program codes listed in GeneratedSalesPrograms may create generated sales invoices.
        if (!GeneratedSalesPrograms.Contains(sourceProgram)) throw new ErpAccessDeniedException();
        // Generated invoices intentionally validate ERP rules but do not accept a
        // user-selected warehouse or voucher number.
        var authority = await CaptureWriteAuthority("sales", false, ct, sourceProgram);
        var access = authority.Access;
        // UPDLOCK and HOLDLOCK keep the customer row locked until the caller's transaction ends.
        var customers = await Rows(c, tx, "SELECT * FROM dbo.Cariler WITH(UPDLOCK,HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customerId), ("@company", authority.Company));
        var customer = customers.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!RecordInScope(access, customer) || access.HiddenTypes.Contains((short)N(customer, "Turu"))) throw new ErpAccessDeniedException();
        // Warehouses with RehberSira 1 come first, then by ID; the first one in the user's scope
        // is used.
        var warehouses = await Rows(c, tx, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE SirketKodu=@company ORDER BY CASE WHEN RehberSira=1 THEN 0 ELSE 1 END,ID", ct, ("@company", authority.Company));
        var warehouse = warehouses.FirstOrDefault(r => RecordInScope(access, r)) ?? throw new ArgumentException("Yetkili ambar bulunamadı.");
        var sections = await Rows(c, tx, "SELECT BolumKodu FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", ct, ("@company", authority.Company));
        var department = S(authority.UserOptions, "AktifBolum");
        // The user's active department is kept only if it exists and is permitted; otherwise the
        // first permitted section in code order is used, and having none denies access.
        if (department == "" || !sections.Any(r => S(r, "BolumKodu") == department) || !access.Unrestricted && !access.Departments.Contains(department)) department = sections.Select(r => S(r, "BolumKodu")).FirstOrDefault(d => access.Unrestricted || access.Departments.Contains(d)) ?? throw new ErpAccessDeniedException();
        // 1 when the customer has Efatura set, else 2 when the company option EarsivKullanicisi is
        // set, else 0.
        var e = Present(customer.GetValueOrDefault("Efatura")) ? 1 : Present(authority.CompanyOptions.GetValueOrDefault("EarsivKullanicisi")) ? 2 : 0;
        // For example, a visible type 1 invoice for an e-invoice customer gets (16, 1), while a
        // hidden type 1 invoice gets (3, 31) whatever the customer's setting.
        var numberScope = new ErpNumberScope(authority.Company, authority.User.Id, department, hidden ? 3 : e == 0 ? 3 : 16, hidden ? type + 30 : e == 0 ? type : e);
        var numbers = await ErpNumbering.Read(c, tx, numberScope, ct, true);
        var number = numbers.FirstOrDefault(n => n.Mode == "standard" && !string.IsNullOrEmpty(n.Preview)) ?? throw new ArgumentException("Bu işlem için ERP standart fatura numara şablonu bulunamadı.");
        // A hidden invoice consumes its number here and is then saved in manual mode with number
        // id 0; a visible one passes the mode and id on to Save.
        if (hidden)
        {
            await ErpNumbering.Consume(c, tx, numberScope, number.Mode, number.Id, number.Preview, ct, false);
        }
        // Without confirmations, every warning is treated as unconfirmed.
        var confirmations = confirmed ?? new GeneratedSalesConfirmations(false, false, false, false, false);
        var input = new InvoiceEditInput("sales", 0, "", type, number.Preview, date, customerId, department, (int)N(warehouse, "ID"), 0, due, description, "", documentNumber, "", "", 0m, false, lines, $"{authority.User.Id}:{authority.CompanyId}", hidden ? "manual" : number.Mode, hidden ? 0 : number.Id, confirmations.WithholdingBelowLimit, false, confirmations.BelowCost, null, confirmations.RiskLimit, null, confirmations.StockWarning, confirmations.ZeroPrice, null, null, null, null, null, null, null, null, true, null, null, null, null, null);
        // Save runs on the caller's connection and transaction, so the locks taken above still
        // hold during it.
        return (InvoiceSaveReceipt)await Save(input, ct, false, batchConnection: c, batchTransaction: tx, importProgram: sourceProgram, generatedSales: true, sourceVisibility: new InvoiceSourceVisibility(hidden));
    }

    private async Task<Dictionary<int, Dictionary<string, object?>>> ImportWarehouses(SqlConnection c, SqlTransaction t, InvoiceEditInput input, int[]? ids, CancellationToken ct)
    {
        // Null means no per-line warehouses were sent, and an empty map is returned.
        if (ids is null) return [];
        // Per-line warehouses are accepted only for a new invoice, with one positive id per line
        // and no incoming or dispatch data.
        if (input.Id != 0 || ids.Length != input.Lines.Length || ids.Any(id => id <= 0) || input.Incoming is not null || input.DispatchBilling is not null || input.DispatchChange is not null) throw new ArgumentException("Aktarım satır ambarları geçersiz.");
        var result = new Dictionary<int, Dictionary<string, object?>>();
        // Each distinct id must match exactly one warehouse of the current company, locked with
        // HOLDLOCK; the map is keyed by warehouse id, not by line.
        foreach (var id in ids.Distinct()) result[id] = (await Rows(c, t, "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        return result;
    }
}
