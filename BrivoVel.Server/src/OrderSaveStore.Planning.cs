/*
 * Handles three kinds of order writes: saving one lot cut plan for an order line, recomputing
 * delivered quantities and fulfilment status for every order in a date range, and appending
 * transfer notes to package rows taken into a sales order. SaveLotPlanning and Maintenance share
 * one pattern. Each opens a Serializable transaction on the shared connection, clears the schemas
 * cache, and rejects the request when a version hash of freshly loaded state differs from the
 * caller's. Each then writes rows plus a Log entry, runs reauthorize and verifySource, and
 * commits. On any exception they roll back and rethrow. DemandBatchHeader is a separate guard for
 * batch work on a sales header.
 */
using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OrderSaveStore
{
    /// <summary>
    /// Returns the reloaded planning view. A quantity of zero or less removes this lot's plan for
    /// the line instead of saving one.
    /// </summary>
    internal async Task<object> SaveLotPlanning(int orderId, int lineId, OrderLotInput input, CancellationToken ct, Func<Task> reauthorize)
    {
        // A null Version gives null != 64, which is true, so a missing version is rejected like a
        // wrong-length one.
        if (!input.Confirmed || input.LotId <= 0 || input.Version?.Length != 64)
            throw new ArgumentException("Lot seçimi, güncel sürüm ve kayıt onayı gereklidir.");
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            schemas.Clear();
            var state = await LotState(transaction, orderId, lineId, ct);
            if (state.Version != input.Version) throw new CardRuleException("Sipariş, lot bakiyesi veya plan değişmiş. Planlamayı yeniden yükleyin.");
            await LockedDate(transaction, Convert.ToDateTime(state.Graph.Header["Tarih"]), ct);
            // A lot that is not among the lots loaded for this line is treated as access denied,
            // not as a missing record.
            var lot = state.Lots.SingleOrDefault(l => N(l, "id") == input.LotId) ?? throw new ErpAccessDeniedException();
            var plan = state.Plans.SingleOrDefault(p => N(p, "SiparisDetayId") == lineId && N(p, "LotId") == input.LotId);
            // k is the plan's Kesildi value, or null when the lot has no plan yet; only a true
            // value blocks the change.
            var ch = plan; object? cs; if (ch == null) { cs = null; } else { cs = ch.GetValueOrDefault("Kesildi"); } var k = cs;
            if (k is bool cut && cut) throw new CardRuleException("Kesilen planlama değiştirilemez veya silinemez.");
            // This sums other lots' plans on the same line and leaves out this lot, so replacing
            // its own plan is not counted twice. For example, with plans of 40 on lot 7 and 25 on
            // lot 9, saving lot 7 gives allocated = 25.
            var allocated = state.Plans.Where(p => N(p, "SiparisDetayId") == lineId && N(p, "LotId") != input.LotId).Sum(p => N(p, "Miktar"));
            // Stock is clamped at zero before the rule runs. Density is passed only when the
            // material's OlcuMiktarHesaplasin flag is true and is null otherwise.
            var (quantity, pieces) = OrderCommandRules.Lot(
                input.Quantity, input.Pieces, input.FromPieces, Math.Max(0, N(lot, "StokMiktari")), N(state.Line, "Miktar"), allocated,
                input.Width, input.Length, input.Height, ((k = state.Material.GetValueOrDefault("OlcuMiktarHesaplasin")) is bool dim && dim ? N(state.Material, "OlcuDensity_kg_m3") : null));
            // This check runs after OrderCommandRules.Lot, so a dimension-based request on a
            // material without the flag can still fail inside Lot first.
            if (input.FromPieces && (state.Material.GetValueOrDefault("OlcuMiktarHesaplasin") is not bool e || !e))
                throw new ArgumentException("Bu malzemede ölçüden miktar hesabı etkin değil.");
            var user = context.UserName + " · Web App";
            var line = state.Line; decimal basics = N(line, "AnaMiktari"), qty = N(line, "Miktar");
            // The factor converts the line unit to the base unit. With AnaMiktari 500 and Miktar
            // 100 the factor is 5, so a quantity of 12 gives amount 60. If either value is zero or
            // negative, the factor is 1.
            var factor = basics > 0 && qty > 0 ? basics / qty : 1;
            var amount = quantity * factor;
            // Quantity, base amount and pieces are checked against the column definitions read
            // inside this transaction, before anything is written.
            var precision = SqlDecimalPrecision.Checker(await Schema(transaction, "LotluSiparisKesimPlanlama", ct));
            precision(quantity, "Miktar"); precision(amount, "AnaMiktar"); precision(pieces, "PlanlananLotAdeti");
            // When there is no existing plan, nothing is deleted, but a Log row is still written
            // below. In the else branch, Write gets key 0 for a new plan or the existing plan Id.
            // Pieces of 0 are stored as null.
            if (quantity <= 0)
            { if (plan != null) await Rows(transaction, "DELETE FROM dbo.LotluSiparisKesimPlanlama WHERE Id=@id AND SirketKodu=@company", ct, ("@id", (int)N(plan, "Id")), ("@company", context.Company)); }
            else await Write(transaction, "LotluSiparisKesimPlanlama", "Id", new() { ["SirketKodu"] = context.Company, ["SiparisId"] = orderId, ["SiparisDetayId"] = lineId, ["LotId"] = input.LotId, ["Miktar"] = quantity, ["AnaMiktar"] = amount, ["Brm"] = S(line, "Brm"), ["Planlayan"] = user, ["PlanlamaTarihi"] = DateTime.Now, ["PlanlananLotAdeti"] = pieces > 0 ? pieces : null }, ct, false, plan == null ? 0 : (int)N(plan, "Id"));
            // Silme is true for any quantity of zero or less, even when no plan existed. The audit
            // HTML uses state.Plans as loaded before this write, so it keeps the previous
            // planning.
            await Write(transaction, "Log", "Id", new() { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · Sipariş Lot Kesim Planlama", ["Details"] = "Web App · Sipariş " + S(state.Graph.Header, "No") + " · Kalem " + lineId + " · Lot " + input.LotId, ["KullaniciId"] = context.UserId, ["KullaniciAdiSoyadi"] = user, ["SirketKodu"] = context.Company, ["ModuleNo"] = 3, ["ProgramNo"] = 2, ["KayitId"] = orderId, ["Silme"] = quantity <= 0, ["Ekleme"] = plan == null && quantity > 0, ["Degistirme"] = plan != null && quantity > 0, ["OncekiHaliHtml"] = RecordAuditHtml.Create("Sipariş Lot Planlama", state.Graph.Header, state.Plans, context.Company, user, null, null, false) }, ct);
            // Authorization and source are checked again before commit, so a failure there rolls
            // back every row written above.
            await reauthorize(); verifySource();
            await transaction.CommitAsync(ct);
        }
        catch { await transaction.RollbackAsync(CancellationToken.None); throw; }
        // The view is reloaded only after commit, outside the transaction.
        return await LotPlanning(orderId, lineId, ct);
    }
    internal async Task<object> Maintenance(OrderMaintenanceInput input, CancellationToken ct, Func<Task> reauthorize, OrderWriteContext? purchaseContext = null)
    {
        // A purchase context from another company or scope is refused before any database work
        // starts.
        if (purchaseContext is not null && (purchaseContext.Company != context.Company || purchaseContext.Scope != context.Scope)) throw new ErpAccessDeniedException();
        var range = OrderMaintenanceRules.Range(input);
        // An unconfirmed call is a preview: it computes the result and version and commits with no
        // writes.
        if (input.Confirmed && string.IsNullOrWhiteSpace(input.Version)) throw new ArgumentException("Güncel bakım önizlemesi gerekli.");
        await using var transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            verifySource(); schemas.Clear();
            // Reading 1001 rows is enough to detect more than 1000 orders without loading the
            // whole range. The locks hold the orders until commit.
            var rows = await Rows(transaction, "SELECT TOP(1001) SiparisId,Turu FROM dbo.Siparisler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Tarih>=@from AND Tarih<=@to ORDER BY Tarih,No,SiparisId", ct, ("@company", context.Company), ("@from", range.From), ("@to", range.To));
            if (rows.Count > 1000) throw new CardRuleException("Bakım aralığı 1.000 siparişi aşıyor. Tarih aralığını daraltın; kısmi işlem uygulanmadı.");
            var orders = new List<MaintenanceOrder>();
            foreach (var row in rows)
            {
                // Turu 1 maps to purchases and 2 to sales. Any other value aborts the whole run
                // before anything is written.
                var kind = N(row, "Turu") switch { 1m => "purchases", 2m => "sales", _ => throw new CardRuleException("Tarih aralığında desteklenmeyen sipariş türü var; kısmi bakım uygulanmadı.") };
                // When a purchase context is given, purchase orders load through a separate store
                // bound to it; sales orders always use this store.
                var orderStore = kind == "purchases" && purchaseContext is not null ? new OrderSaveStore(connection, purchaseContext, timeout, verifySource, null, false) : this;
                var graph = await orderStore.LoadGraph(transaction, kind, (int)N(row, "SiparisId"), ct);
                var lines = new List<OrderMaintenanceLine>(); var links = new List<Dictionary<string, object?>>();
                foreach (var line in graph.Lines)
                {
                    // These are the document detail rows that point at this line and carry a
                    // nonzero GirisCikisKodu. A merged document among them makes the whole run
                    // fail as access denied.
                    var relations = await Rows(transaction, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SiparisId=@id AND GirisCikisKodu IS NOT NULL AND GirisCikisKodu<>0 ORDER BY ID", ct, ("@id", (int)N(line, "ID")));
                    if (relations.Any(b => b["BirlestirmeId"] is not null || b["BirlestirmeIrsaliyeId"] is not null)) throw new ErpAccessDeniedException();
                    links.AddRange(relations);
                    // Delivered amounts come from the summed base quantities of the linked rows
                    // and the line's unit multiplier, when the line has one.
                    var delivered = OrderMaintenanceRules.Delivered(relations.Sum(b => N(b, "AnaMiktari")), line.GetValueOrDefault("BrmCarpani") is null ? null : N(line, "BrmCarpani"));
                    lines.Add(new OrderMaintenanceLine((int)N(line, "ID"), N(line, "AnaMiktari"), N(line, "GerceklesenAnaMiktar"), N(line, "GerceklesenMiktar"), delivered.Base, delivered.Quantity));
                }
                orders.Add(new MaintenanceOrder(graph, links, lines, OrderMaintenanceRules.Status(graph.Header.GetValueOrDefault("Durumu") is null or DBNull ? null : (int)N(graph.Header, "Durumu"), graph.Header.GetValueOrDefault("GerceklesmeDurumu") is null or DBNull ? null : (int)N(graph.Header, "GerceklesmeDurumu"), lines)));
            }
            // The hash covers scope, range, both access sets, each order's loaded lines and the
            // computed status. A confirm therefore succeeds only when nothing has moved since the
            // preview that produced the version.
            var version = AccountingVoucherStore.Version(new { context.Scope, range, context.Access, purchaseAccess = purchaseContext?.Access, orders = orders.Select(o => new { id = S(o.Graph.Header, "SiparisId"), graphLines = o.Graph.Lines, o.Lines, o.Status }) });
            if (input.Confirmed && version != input.Version) throw new CardRuleException("Sipariş listesi veya bağlı belgeler değişti. Bakım önizlemesini yeniden alın.");
            // The result is built before any update, so oldStatus shows the stored value, not the
            // new one.
            var result = orders.Select(o => new { id = (int)N(o.Graph.Header, "SiparisId"), no = S(o.Graph.Header, "No"), turu = (int)N(o.Graph.Header, "Turu"), date = o.Graph.Header.GetValueOrDefault("Tarih"), oldStatus = o.Graph.Header.GetValueOrDefault("GerceklesmeDurumu"), status = o.Status, changedLines = o.Lines.Count(l => l.OldBase != l.Base || l.OldQuantity != l.Quantity), o.Lines }).ToArray();
            if (input.Confirmed)
            {
                foreach (var order in orders)
                {
                    var header = order.Graph.Header; var oldStatus = header.GetValueOrDefault("GerceklesmeDurumu") is null ? (int?)null : (int)N(header, "GerceklesmeDurumu"); var changed = order.Lines.Where(l => l.OldBase != l.Base || l.OldQuantity != l.Quantity).ToArray();
                    // Orders with no changed line and an unchanged status get no writes and no Log
                    // row.
                    if (changed.Length == 0 && oldStatus == order.Status) continue;
                    var now = DateTime.Now; var username = context.UserName + " · Web App"; var id = (int)N(header, "SiparisId"); var archive = RecordAuditHtml.Create("Sipariş", header, order.Graph.Lines, context.Company, username, null, null, false);
                    // Only lines whose base or quantity changed are rewritten.
                    foreach (var line in changed) await Write(transaction, "SiparisDetaylari", "ID", new() { ["GerceklesenAnaMiktar"] = line.Base, ["GerceklesenMiktar"] = line.Quantity }, ct, true, line.Id);
                    await Write(transaction, "Siparisler", "SiparisId", new() { ["GerceklesmeDurumu"] = order.Status, ["DuzeltenKullaniciId"] = context.UserId, ["DuzeltenKullaniciAdiSoyadi"] = username, ["DuzeltmeZamani"] = now }, ct, false, id);
                    await Write(transaction, "Log", "Id", new() { ["Tarih"] = now, ["Header"] = "Web App · Sipariş Sevk Bakım", ["Details"] = "Web App · Sipariş No: " + S(header, "No") + " · Güncellenen kalem: " + changed.Length, ["KullaniciId"] = context.UserId, ["KullaniciAdiSoyadi"] = username, ["ModuleNo"] = 3, ["ProgramNo"] = 2, ["KayitId"] = id, ["SirketKodu"] = context.Company, ["Ekleme"] = false, ["Degistirme"] = true, ["Silme"] = false, ["OncekiHaliHtml"] = archive }, ct);
                }
            }
            await reauthorize(); verifySource();
            await transaction.CommitAsync(ct);
            // convertedOrders counts every order in range, including orders that were skipped as
            // unchanged.
            return new { version, confirmed = input.Confirmed, orders = result, convertedOrders = orders.Count, convertedLines = result.Sum(o => o.changedLines), statusChanged = result.Count(o => !Equals(o.oldStatus, o.status)) };
        }
        catch { await Rollback(transaction); throw; }
    }
    private async Task UpdateOrderPackages(SqlTransaction t, OrderSaveInput input, CancellationToken ct)
    {
        // Each package detail id is processed once, even when several lines refer to it.
        foreach (var line in input.Lines.Where(l => l.PackageDetailId > 0).DistinctBy(l => l.PackageDetailId))
        {
            // The sales check is inside the loop, so a non-sales order with no package lines
            // passes without error.
            if (input.Kind != "sales") throw new ErpAccessDeniedException();
            var rows = await Rows(t, "SELECT * FROM dbo.PaketlemeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Id=@id", ct, ("@company", context.Company), ("@id", line.PackageDetailId));
            var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // The row must still hold the same material and the version the client saw. Otherwise
            // the client must pick the package again.
            if (N(row, "MalzemeId") != line.MaterialId || CardRecordValues.Version(row) != line.PackageVersion)
                throw new CardRuleException("Paket kalemi başka bir işlemde değişti. Paketi yeniden seçin.");
            var now = DateTime.Now;
            var note = now.ToString("g", CultureInfo.GetCultureInfo("tr-TR")) + " - " + input.Number.Trim() + " numaralı siparişe aktarıldı · Web App";
            // The new note goes on its own line after the existing text, which is trimmed at the
            // end first.
            await Write(t, "PaketlemeDetaylari", "Id", new() { ["AktarimBilgisi"] = string.IsNullOrWhiteSpace(S(row, "AktarimBilgisi")) ? note : S(row, "AktarimBilgisi").TrimEnd() + Environment.NewLine + note, ["AktarimZamani"] = now }, ct, true, line.PackageDetailId);
        }
    }
    /// <summary>
    /// Passes only a sales header with Durumu 0, not merged, and GerceklesmeDurumu 0 or 2. A null
    /// or DBNull status fails.
    /// </summary>
    private static void DemandBatchHeader(string kind, Dictionary<string, object?> header)
    {
        if (kind != "sales" || header.GetValueOrDefault("Durumu") is null or DBNull || N(header, "Durumu") != 0 || (header.GetValueOrDefault("Birlestirilmis") is bool merged && merged) || header.GetValueOrDefault("GerceklesmeDurumu") is null or DBNull || (int)N(header, "GerceklesmeDurumu") is not 0 and not 2)
            throw new CardRuleException("Toplu işlem için geçerli, birleştirilmemiş, bekleyen/kısmi alınan sipariş gerekli.");
    }
}
