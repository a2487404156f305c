/*
 * Links open sales order lines to unlinked document lines for one company and date range, either
 * as a preview or by writing the links. All reads and writes run in one serializable transaction
 * behind a per-company application lock. Order lines, customer and material cards, candidate
 * document lines and their headers are read under locks and filtered by visibility. Matches then
 * come from OrderAutoLinkRules. A version built from the scope and every row read is returned with
 * the preview. An execute call must send that version back, and it only writes when the freshly
 * computed version still equals it.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class OrderSaveStore
{
    /// <summary>
    /// Short alias for the shared write context, which supplies the company, user and access values
    /// used throughout.
    /// </summary>
    private OrderWriteContext scope => context;
    /// <summary>
    /// A preview passes execute as false and only reads. Either way, reauthorize runs just before
    /// commit.
    /// </summary>
    internal async Task<object> AutoLink(OrderAutoLinkInput input, bool execute, CancellationToken ct, Func<Task> reauthorize)
    {
        OrderAutoLinkRules.Validate(input);
        // Preview skips this check. Writing needs explicit confirmation plus the version string a
        // preview returned.
        if (execute && (!input.Confirmed || string.IsNullOrEmpty(input.Version))) throw new ArgumentException("Güncel önizleme ve bağlama onayı gerekli.");

        using SqlTransaction transaction = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            schemas.Clear();
            // The lock is owned by the transaction, so commit or rollback releases it. Two runs
            // for the same company cannot overlap, and a waiting run gives up after 15 seconds.
            using (SqlCommand applock = new("DECLARE @r int; EXEC @r=sys.sp_getapplock @Resource=@key,@LockMode='Exclusive',@LockOwner='Transaction',@LockTimeout=15000; SELECT @r;", connection, transaction) { CommandTimeout = timeout })
            {
                applock.Parameters.AddWithValue("@key", "Quantum.OrderAutoLink:" + scope.Company);
                // sp_getapplock returns a negative code when the lock is not granted, which is
                // reported as a 409 conflict.
                if (Convert.ToInt32(await applock.ExecuteScalarAsync(ct)) < 0) throw new CardRuleException("Başka bir sipariş bağlama işlemi sürüyor. Tekrar deneyin.", 409);
            }

            // The range is end-exclusive on the day after To. With From equal to To, it reads from
            // that day's midnight up to, but not including, the next midnight. Only partly
            // fulfilled or unfulfilled lines on headers with a customer are read.
            var rows = await Rows(transaction, "SELECT d.* FROM dbo.SiparisDetaylari d WITH(UPDLOCK,HOLDLOCK) JOIN dbo.Siparisler h WITH(UPDLOCK,HOLDLOCK) ON h.SiparisId=d.SiparisId AND h.SirketKodu=d.SirketKodu AND h.Turu=2 WHERE d.SirketKodu=@company AND d.Turu=2 AND d.GirisCikisKodu<>0 AND d.Tarih>=@from AND d.Tarih<@until AND d.GerceklesenAnaMiktar<d.AnaMiktari AND h.CariId>0 ORDER BY d.Tarih,d.SiparisId,d.ID", ct, ("@company", scope.Company), ("@from", input.From.ToDateTime(TimeOnly.MinValue)), ("@until", input.To.AddDays(1).ToDateTime(TimeOnly.MinValue)));
            Dictionary<int, Dictionary<string, object?>> headers = [];
            Dictionary<int, Dictionary<string, object?>> cards = [], materialCards = [];
            List<OrderAutoLinkOrder> orders = [];
            List<Dictionary<string, object?>> accepted = [];
            foreach (var line in rows.Where(r => AutoLinkVisible(r, false)))
            {
                int id = (int)N(line, "SiparisId");
                if (!headers.TryGetValue(id, out var header))
                {
                    // A header the user may not read skips this line. It is not cached, so a later
                    // line of the same order tries again.
                    try { header = await ReadHeader(transaction, "sales", id, ct); }
                    catch (ErpAccessDeniedException) { continue; }
                    headers[id] = header;
                }
                int customer = (int)N(header, "CariId"), product = (int)N(line, "MalzemeId");
                // Single throws if the customer card is missing or duplicated, which aborts the
                // whole run.
                if (!cards.ContainsKey(customer)) cards[customer] = (await Rows(transaction, "SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE CariId=@id AND SirketKodu=@company", ct, ("@id", customer), ("@company", scope.Company))).Single();
                // A line whose material card is missing is dropped rather than failing.
                if (!materialCards.TryGetValue(product, out var material)) { material = (await Rows(transaction, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct, ("@id", product), ("@company", scope.Company))).SingleOrDefault(); if (material is null) continue; materialCards[product] = material; }
                if (!AutoLinkVisible(material!, false)) continue;
                // Unit code "001" with sequence 0 or 1 forces a multiplier of 1; any other unit
                // passes the stored BrmCarpani to InvoiceUnits.Resolve.
                var unit = InvoiceUnits.Resolve(material!, new InvoiceLineInput(0, product, S(line, "Brm"), N(line, "Miktar"), 0, 0, [], "", (int)N(line, "BrmSira"), S(line, "Brm") == "001" && (int)N(line, "BrmSira") is 0 or 1 ? 1m : N(line, "BrmCarpani")));
                orders.Add(new((int)N(line, "ID"), id, product, customer, S(line, "AmbarKodu"), (DateTime)line["Tarih"]!, N(line, "AnaMiktari"), N(line, "GerceklesenAnaMiktar"), unit.Factor));
                accepted.Add(line);
            }
            List<Dictionary<string, object?>> documents = [];
            Dictionary<string, Dictionary<string, object?>?> heads = [];
            if (orders.Count > 0)
            {
                // The earliest accepted order date is the lower bound, since no document line may
                // predate the order it links to.
                List<Dictionary<string, object?>> eligible = await Rows(transaction, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Turu IN(7,8,18) AND GirisCikisKodu<>0 AND (SiparisId IS NULL OR SiparisId=0) AND Tarih>=@from AND AnaMiktari>0 ORDER BY ID", ct, ("@company", scope.Company), ("@from", orders.Min(o => o.Date)));
                // A document line must match the order's product, customer and warehouse, and its
                // date must not be earlier than the order date. The latest allowed date is today
                // plus 20 days.
                foreach (var line in eligible.Where(r => AutoLinkVisible(r, false) && orders.Any(o => N(r, "MalzemeId") == o.MaterialId && N(r, "CariHesapId") == o.CustomerId && S(r, "AmbarKodu") == o.Warehouse && S(r, "AmbarKodu").Length >= 3 && (DateTime)r["Tarih"]! >= o.Date && (DateTime)r["Tarih"]! <= DateTime.Now.Date.AddDays(20))))
                {
                    // Document headers are looked up by id and type together, so the cache key
                    // joins both.
                    string key = S(line, "BelgeId") + ":" + S(line, "Turu");
                    if (!heads.TryGetValue(key, out var head))
                    {
                        head = (await Rows(transaction, "SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu=@type AND SirketKodu=@company", ct, ("@id", (int)N(line, "BelgeId")), ("@type", (int)N(line, "Turu")), ("@company", scope.Company))).SingleOrDefault();
                        // A missing header is not cached and its line is dropped.
                        if (head is null) continue;
                        heads[key] = head;
                    }
                    // The header is cached even when hidden, but then none of its lines are kept.
                    if (AutoLinkVisible(head!, false)) documents.Add(line);
                }
            }
            var matches = OrderAutoLinkRules.Match(orders, documents.Select(d => new OrderAutoLinkDocument((int)N(d, "ID"), (int)N(d, "MalzemeId"), (int)N(d, "CariHesapId"), S(d, "AmbarKodu"), (DateTime)d["Tarih"]!, N(d, "AnaMiktari"), d["SiparisId"] is null ? null : (int)N(d, "SiparisId"))));
            // The version covers scope, options, the range and every row read. A change to any of
            // them between preview and execute gives a different value.
            string version = AccountingVoucherStore.Version(new { scope.Scope, scope.Company, scope.Access, scope.Admin, scope.CompanyOptions, scope.UserOptions, input.From, input.To, accepted, headers, materialCards, cards, documents, heads });
            // Every match refers to a kept document line and an accepted order, so these
            // dictionary lookups find their entries.
            var changes = matches.Select(m => (m, d: documents.First(x => (int)N(x, "ID") == m.DocumentLineId))).Select(x => new { x.m.DocumentLineId, x.m.OrderLineId, x.m.OrderId, CustomerName = S(cards[(int)N(headers[x.m.OrderId], "CariId")], "Adi"), ProductCode = S(materialCards[(int)N(x.d, "MalzemeId")], "Kodu"), WarehouseCode = S(x.d, "AmbarKodu"), x.m.BaseQuantity, x.m.Quantity, DocumentNo = S(heads[S(x.d, "BelgeId") + ":" + S(x.d, "Turu")]!, "No") }).ToArray();
            if (execute)
            {
                // A stale preview aborts before any write, and the catch rolls the transaction
                // back.
                if (input.Version != version) throw new CardRuleException("Siparişler, belgeler veya kapsam değişti. Önizlemeyi yeniden hazırlayın.", 409);
                foreach (var group in matches.GroupBy(m => m.OrderId))
                {
                    var line = headers[group.Key];
                    // Runs against the order header's date before anything for that order is
                    // written.
                    await LockedDate(transaction, (DateTime)line["Tarih"]!, ct);
                    string user = scope.UserName + " · Web App"; DateTime now = DateTime.Now;
                    foreach (var lineGroup in group.GroupBy(m => m.OrderLineId))
                    {
                        var orderLine = accepted.Single(o => (int)N(o, "ID") == lineGroup.Key);
                        // Each matched document line receives the order line id as its SiparisId.
                        foreach (var match in lineGroup) await Write(transaction, "BelgeDetaylari", "ID", new() { { "SiparisId", match.OrderLineId } }, ct, true, match.DocumentLineId);
                        // Amounts are added to the values read under lock. Example: fulfilled base
                        // 4 plus matches of 3 and 2 writes 9.
                        await Write(transaction, "SiparisDetaylari", "ID", new() { { "GerceklesenAnaMiktar", N(orderLine, "GerceklesenAnaMiktar") + lineGroup.Sum(m => m.BaseQuantity) }, { "GerceklesenMiktar", N(orderLine, "GerceklesenMiktar") + lineGroup.Sum(m => m.Quantity) } }, ct, true, lineGroup.Key);
                    }
                    // The header fulfilment status is set to 2 for every order with at least one
                    // match.
                    await Write(transaction, "Siparisler", "SiparisId", new() { { "GerceklesmeDurumu", 2 }, { "DuzeltenKullaniciId", scope.UserId }, { "DuzeltenKullaniciAdiSoyadi", user }, { "DuzeltmeZamani", now } }, ct, false, group.Key);
                    await Write(transaction, "Log", "Id", new() { { "Tarih", now }, { "Header", "Web App · Otomatik Alınan Sipariş Bağlama" }, { "Details", "Web App · Sipariş No: " + S(line, "No") + " · Bağlı belge satırları: " + string.Join(",", group.Select(m => m.DocumentLineId)) }, { "KullaniciId", scope.UserId }, { "KullaniciAdiSoyadi", user }, { "ModuleNo", 3 }, { "ProgramNo", 2 }, { "KayitId", group.Key }, { "SirketKodu", scope.Company }, { "Ekleme", false }, { "Degistirme", true }, { "Silme", false } }, ct, false, 0);
                }
            }
            // The preview also commits, which writes nothing but releases the row locks and the
            // application lock.
            await reauthorize();
            await transaction.CommitAsync(ct);
            // openLines counts accepted lines with no match. For example, 5 accepted lines with
            // matches on 2 distinct lines gives 3.
            return new { version, changes, matched = matches.Length, linkedLines = matches.Select(m => m.OrderLineId).Distinct().Count(), openLines = orders.Count - matches.Select(m => m.OrderLineId).Distinct().Count(), execute };
        }
        catch
        {
            // Any failure, including a lock timeout or version conflict, undoes all writes before
            // the exception is rethrown.
            await Rollback(transaction);
            throw;
        }
    }
}
