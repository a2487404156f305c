/*
 * Builds a document-flow view for a date range from supplied data: quotes, orders, dispatches and
 * invoices, plus the settlements and cash/bank payments that close invoices. Calculate validates
 * the filter, then turns reference fields into directed edges between documents and groups linked
 * documents into connected components by breadth-first search. It keeps only the components that
 * touch the period, then adds settlement and payment nodes from closings and direct cash/bank
 * links. Along the way it records findings for inconsistencies, and at the end it sums amounts per
 * chain and per stage. The local collections docs, edges, selected and closed are shared state
 * that later steps read after earlier steps have filled them, so the order of the steps matters.
 */
namespace BrivoVel.Application;

/// <summary>
/// Akış evrenini ve bağlantıları veriden kurar; her bağlantı doğrulanabilir bir kanıt alanı taşır.
/// Hiçbir toplam otomatik tamamlanmaz.
/// </summary>
public static class FlowConsoleRules
{
    /// <summary>
    /// Throws ArgumentException when Kind is neither "sales" nor "purchases", From's year is below
    /// 1753, To equals DateOnly.MaxValue, or From is after To.
    /// </summary>
    public static void Validate(FlowConsoleFilter f)
    {
        if ((f.Kind != "sales" && f.Kind != "purchases") || f.From.Year < 1753 || f.To == DateOnly.MaxValue || f.From > f.To)
            throw new ArgumentException("Akış modu veya tarih aralığı geçersiz.");
    }

    public static FlowConsoleResult Calculate(FlowConsoleFilter filter, FlowConsoleData data)
    {
        Validate(filter);
        // ToDictionary throws on a repeated key, so document keys must be unique; the same holds
        // for order and quote line ids below.
        var docs = data.Documents.ToDictionary(x => x.Key);
        var edges = new Dictionary<string, FlowEdge>();
        var findings = new List<FlowFinding>();
        var findingKeys = new HashSet<(string, string)>();
        var ol = data.OrderLines.ToDictionary(x => x.Id);
        var ql = data.QuoteLines.ToDictionary(x => x.Id);
        string OrderKey(int id) => "order:" + (ol.TryGetValue(id, out var l) ? l.OrderId : id);
        string QuoteKey(int id) => "quote:" + (ql.TryGetValue(id, out var l) ? l.QuoteId : id);
        // A null date is never in the period; only the date part is compared, inclusive at both
        // ends.
        bool InPeriod(DateTime? date) => date is DateTime value && DateOnly.FromDateTime(value) >= filter.From && DateOnly.FromDateTime(value) <= filter.To;
        // Only the first finding per (document, code) pair is kept, so later calls with the same
        // pair lose their message and severity.
        void Finding(string key, string code, string message, string severity = "review")
            { if (findingKeys.Add((key, code))) findings.Add(new FlowFinding(key, code, severity, message)); }
        // Adds or extends the edge from→to and runs customer, chronology and cancellation checks
        // on the pair; the checks rerun on every call but their findings are deduplicated.
        void Link(string from, string to, string evidence, decimal? amount = null)
        {
            if (from == to) return;
            // No edge is made when either end is missing; a "reference" finding is attached to the
            // target only when the target itself exists.
            if (!docs.TryGetValue(from, out var a) || !docs.TryGetValue(to, out var b))
            { if (docs.ContainsKey(to)) Finding(to, "reference", "Bağlı kayıt bulunamadı veya yetkili görünümün dışında. Bağlantı doğrulanamadı."); return; }
            var id = from + ">" + to;
            // A repeated link appends new evidence with " · " but keeps the amount from the first
            // call.
            if (edges.TryGetValue(id, out var e)) { if (!e.Evidence.Split(" · ").Contains(evidence)) edges[id] = e with { Evidence = e.Evidence + " · " + evidence }; }
            else edges[id] = new FlowEdge(from, to, evidence, amount);
            // Customer ids of zero or below count as unknown and never trigger a mismatch.
            if (a.CustomerId > 0 && b.CustomerId > 0 && a.CustomerId != b.CustomerId) Finding(to, "customer", "Bağlı belgelerin cari hesapları farklı.");
            DateTime? aDate = a.Date?.Date;
            DateTime? bDate = b.Date?.Date;
            if (aDate.HasValue && bDate.HasValue && aDate > bDate) Finding(to, "chronology", "Sonraki belgenin tarihi kaynak belgeden önce; tarih sırasını inceleyin.");
            if (a.Cancelled || b.Cancelled) Finding(to, "cancelled-link", "İptal edilmiş bir belgeye bağlantı var.");
        }
        // Stage-level references: an order points back to its quote, and a dispatch points forward
        // to its invoice.
        foreach (var d in data.Documents)
        {
            if (d.Stage == "order" && d.QuoteId > 0) Link("quote:" + d.QuoteId, d.Key, "TeklifId");
            if (d.Stage == "dispatch" && d.InvoiceId > 0) Link(d.Key, "invoice:" + d.InvoiceId, "FaturaId");
        }
        // Quote line → order links: QuoteKey resolves the quote line to its quote, so the edge
        // joins whole documents.
        foreach (var l in data.OrderLines.Where(l => l.QuoteLineId > 0)) Link(QuoteKey(l.QuoteLineId), "order:" + l.OrderId, "TeklifDetayId");
        // Each line links its owning document to the referenced order, quote or dispatch; dispatch
        // links are made only when the owner is an invoice.
        foreach (var line in data.Lines)
        {
            if (line.OrderReference > 0) Link(OrderKey(line.OrderReference), line.Owner, "SiparisId");
            if (line.QuoteReference > 0) Link(QuoteKey(line.QuoteReference), line.Owner, "TeklifId");
            if (line.DispatchId > 0 && line.Owner.StartsWith("invoice:")) Link("dispatch:" + line.DispatchId, line.Owner, "IrsaliyeId");
        }
        // Undirected adjacency over all documents; Link only creates edges between keys present in
        // docs, so indexing by e.From and e.To cannot miss.
        var adjacency = docs.Keys.ToDictionary(k => k, _ => new HashSet<string>());
        foreach (var e in edges.Values) { adjacency[e.From].Add(e.To); adjacency[e.To].Add(e.From); }
        // Marks invoices whose closing counter-movement is dated in the period, so an invoice
        // dated outside the range can still pull its chain in. Both orientations of each closing
        // are tried.
        var moves = data.Movements.ToDictionary(m => m.Id);
        var periodInvoices = new HashSet<int>();
        foreach (var c in data.Closings)
            foreach (var (a, b) in new[] { (c.DebitId, c.CreditId), (c.CreditId, c.DebitId) })
                if (moves.TryGetValue(a, out var m) && m.Module == 3 && moves.TryGetValue(b, out var o) && InPeriod(o.Date)) periodInvoices.Add(m.InvoiceId);
        var sources = data.Sources.ToDictionary(s => (s.Module, s.SourceId), s => s.Document);
        // Invoices paid directly are also marked when their cash or bank source, looked up under
        // module 4 or 7 with the negated id, is dated in the period.
        foreach (var d in data.Documents.Where(d => d.Stage == "invoice"))
            if ((d.Cash && sources.TryGetValue((4, -d.CashId), out var cashPayment) && InPeriod(cashPayment.Date)) ||
                (d.Bank && sources.TryGetValue((7, -d.BankId), out var bankPayment) && InPeriod(bankPayment.Date))) periodInvoices.Add(d.Id);
        var seeds = new HashSet<string>();
        var components = new List<List<string>>();
        // Walking start documents in ordinal key order makes component membership and order
        // deterministic; seeds serves as the visited set shared across all searches.
        foreach (var start in docs.Values.OrderBy(d => d.Key, StringComparer.Ordinal))
        {
            if (!seeds.Add(start.Key)) continue;
            var component = new List<string>();
            var q = new Queue<string>();
            q.Enqueue(start.Key);
            while (q.TryDequeue(out var k))
            {
                component.Add(k);
                foreach (var n in adjacency[k]) if (seeds.Add(n)) q.Enqueue(n);
            }
            // A component is kept if any member is dated in the period or is an invoice marked
            // above.
            if (component.Any(k => InPeriod(docs[k].Date) || (docs[k].Stage == "invoice" && periodInvoices.Contains(docs[k].Id)))) components.Add(component);
        }
        // selected starts as the kept component members and later also receives settlement and
        // payment keys.
        var selected = components.SelectMany(c => c).ToHashSet();
        var movesById = data.Movements.ToDictionary(m => m.Id);
        var payDocs = data.Sources.ToDictionary(s => (s.Module, s.SourceId), s => s.Document);
        var invoiceCustomer = data.Sources.ToDictionary(s => (s.Module, s.SourceId), s => s.CustomerId ?? s.Document.CustomerId);
        var closed = new Dictionary<string, decimal>();
        var cashClosed = new HashSet<int>();
        // Only module 3 movements of selected invoices take part in settlement below.
        var invoiceMoves = data.Movements.Where(m => m.Module == 3 && selected.Contains("invoice:" + m.InvoiceId)).ToDictionary(m => m.Id);
        var invoiceGroups = invoiceMoves.Values.GroupBy(m => m.InvoiceId).ToDictionary(g => g.Key, g => g.ToArray());
        // Closings that share an Id are counted once through the first record; the others only
        // raise "duplicate-closing" on the invoices involved.
        foreach (var group in data.Closings.GroupBy(c => c.Id))
        {
            var c = group.First();
            if (group.Count() > 1)
                foreach (var move in invoiceMoves.Values.Where(m => m.Id == c.DebitId || m.Id == c.CreditId))
                    Finding("invoice:" + move.InvoiceId, "duplicate-closing", "Yinelenen cari kapama kimliği var; bir kez sayıldı.");
            // Each closing is tried with the invoice movement on either side; if both sides are
            // invoice movements, each side gets its own settlement.
            foreach (var (debit, credit) in new[] { (c.DebitId, c.CreditId), (c.CreditId, c.DebitId) })
            {
                if (!invoiceMoves.TryGetValue(debit, out var invoiceMove)) continue;
                var key = "invoice:" + invoiceMove.InvoiceId;
                var doc = docs[key];
                if (doc.Cancelled) continue;
                // Rejects a non-positive amount, a movement closed against itself, a missing
                // counter-movement, or a customer that differs between counter, invoice movement
                // and invoice.
                if (c.Amount <= 0m || debit == credit || !movesById.TryGetValue(credit, out var counter) || counter.CustomerId != invoiceMove.CustomerId || invoiceMove.CustomerId != doc.CustomerId)
                { Finding(key, "closing", "Cari kapama tutarı, karşı hareketi veya cari ilişkisi doğrulanamadı."); continue; }
                // The id used as DebitId must carry a positive Debit, and the id used as CreditId
                // a positive Credit, on both movements.
                if ((debit == c.DebitId && invoiceMove.Debit <= 0m) || (debit == c.CreditId && invoiceMove.Credit <= 0m) || (credit == c.DebitId && counter.Debit <= 0m) || (credit == c.CreditId && counter.Credit <= 0m))
                { Finding(key, "closing-direction", "Kapama borç/alacak yönü hareketlerle uyuşmuyor."); continue; }
                FlowDocument? payment = null;
                // Counter-movements from module 4 or 7 need a source document whose customer,
                // taken from the source or else from its document, matches the counter-movement's
                // customer.
                if (counter.Module is 4 or 7)
                {
                    if (!payDocs.TryGetValue((counter.Module, counter.SourceId), out payment) || invoiceCustomer[(counter.Module, counter.SourceId)] != counter.CustomerId)
                    { Finding(key, "payment-source", "Kapamanın kasa/banka kaydı bulunamadı veya cari ilişkisi/yetkili kapsamı doğrulanamadı."); continue; }
                    if (payment.Cancelled) { Finding(key, "payment-cancelled", "Kapama iptal edilmiş bir ödeme kaydına bağlı."); continue; }
                }
                // One settlement node per closing and side, e.g. closing 12 with invoice movement
                // 30 gives "settlement:12:30". It carries the counter-movement's date and the
                // closing amount.
                var settlementKey = $"settlement:{c.Id}:{debit}";
                docs[settlementKey] = new FlowDocument(settlementKey, "settlement", c.Id, counter.Module, "Kapama #" + c.Id, counter.Date, doc.CustomerId, doc.Customer, doc.CustomerCode, c.Amount, false, doc.Return);
                selected.Add(settlementKey);
                Link(key, settlementKey, "CariOzelHesap", c.Amount);
                // closed accumulates per invoice across closings; cashClosed records which invoice
                // movements received a settlement.
                closed[key] = closed.GetValueOrDefault(key) + c.Amount;
                cashClosed.Add(debit);
                // The payment is added to docs before Link so both ends exist; it becomes selected
                // even if it lay outside every kept component.
                if (payment is not null) { docs[payment.Key] = payment; selected.Add(payment.Key); Link(settlementKey, payment.Key, "Ödeme kaynağı", c.Amount); }
            }
        }
        foreach (var i in data.Documents.Where(d => selected.Contains(d.Key) && d.Stage == "invoice" && !d.Cancelled))
        {
            var invoiceLedger = invoiceGroups.GetValueOrDefault(i.Id) ?? [];
            // Direct cash/bank links are tried only when no movement of this invoice was settled
            // by a closing.
            if (!invoiceLedger.Any(m => cashClosed.Contains(m.Id)))
            {
                var directChoices = new[] { (4, i.Cash ? i.CashId : 0), (7, i.Bank ? i.BankId : 0) }.Where(x => x.Item2 > 0).ToArray();
                if (directChoices.Length > 1)
                    Finding(i.Key, "direct-ambiguous", "Faturada hem kasa hem banka peşin bağlantısı var; tutar otomatik kapatılmadı.");
                else if (directChoices.Length == 1)
                {
                    var choice = directChoices[0];
                    // The payment must not be cancelled, must equal the invoice's absolute amount
                    // exactly, and must have the same customer. Example: a return invoice of -500
                    // matches a payment of 500.
                    if (payDocs.TryGetValue((choice.Item1, -choice.Item2), out var payment) && !payment.Cancelled && payment.Amount == Math.Abs(i.Amount) && payment.CustomerId == i.CustomerId)
                    {
                        var settlementKey = "direct:" + i.Id;
                        var settlement = new FlowDocument(settlementKey, "settlement", i.Id, choice.Item1, "Peşin bağlantı", payment.Date, i.CustomerId, i.Customer, i.CustomerCode, Math.Abs(i.Amount), false, i.Return);
                        docs[settlementKey] = settlement; selected.Add(settlementKey); docs[payment.Key] = payment; selected.Add(payment.Key);
                        Link(i.Key, settlementKey, "Peşin belge bağlantısı", settlement.Amount); Link(settlementKey, payment.Key, "Ödeme kaynağı", settlement.Amount);
                        // Assigned rather than added, since this branch runs only when closings
                        // left no amount for the invoice.
                        closed[i.Key] = settlement.Amount;
                    }
                    else Finding(i.Key, "direct-payment", "Peşin kasa/banka bağlantısının tutarı, durumu veya cari hesabı doğrulanamadı.");
                }
            }
            // The three checks run whether closing came from closings or a direct link;
            // "unallocated" is informational and does not force review status.
            if (closed.GetValueOrDefault(i.Key) > Math.Abs(i.Amount)) Finding(i.Key, "over-closed", "Belgeye bağlanan kapama toplamı fatura tutarını aşıyor.");
            if (invoiceLedger.Length == 0 && !closed.ContainsKey(i.Key)) Finding(i.Key, "no-ledger", "Faturanın cari hareketi bulunamadı; tahsilat/ödeme doğrulanamadı.");
            if (!closed.ContainsKey(i.Key) && Math.Abs(i.Amount) > 0) Finding(i.Key, "unallocated", "Belge bazında doğrulanmış tahsilat/ödeme bağlantısı yok. Cari bakiye üzerinden tahmin yapılmadı.", "info");
        }
        // Each distinct closing is indexed under both of its movement ids. Example: a movement
        // with Debit 100 and closings of 60 and 50 totals 110 > 100, so every invoice movement on
        // those closings is flagged.
        var closingsByMove = data.Closings.DistinctBy(c => c.Id)
            .SelectMany(c => new[] { (c.DebitId, c), (c.CreditId, c) })
            .GroupBy(x => x.Item1).ToDictionary(g => g.Key, g => g.Select(x => x.Item2).ToArray());
        foreach (var m in data.Movements)
        {
            var cs = closingsByMove.GetValueOrDefault(m.Id) ?? [];
            if (cs.Sum(c => c.Amount) > Math.Max(m.Debit, m.Credit))
                foreach (var c in cs) foreach (var id in new[] { c.DebitId, c.CreditId })
                        if (invoiceMoves.TryGetValue(id, out var im)) Finding("invoice:" + im.InvoiceId, "movement-over-closed", "Cari hareketine bağlanan toplam kapama hareket tutarını aşıyor.");
        }
        // Edge indexes are built only now, after every Link call, so they include settlement and
        // payment edges.
        var incoming = edges.Values.GroupBy(e => e.To).ToDictionary(g => g.Key, g => g.ToArray());
        var outgoing = edges.Values.GroupBy(e => e.From).ToDictionary(g => g.Key, g => g.ToArray());
        // ToArray snapshots the cash/bank documents. For each one, settlement amounts flowing in
        // are compared with its absolute amount, and any excess is flagged on the invoices feeding
        // those settlements.
        foreach (var d in docs.Values.Where(d => d.Stage is "cash" or "bank").ToArray())
        {
            var linked = incoming.GetValueOrDefault(d.Key) ?? [];
            var linkedSettlements = linked.Where(e => docs[e.From].Stage == "settlement").ToArray();
            if (linkedSettlements.Sum(e => e.Amount.GetValueOrDefault()) > Math.Abs(d.Amount))
                foreach (var edge in linkedSettlements)
                    foreach (var invoiceEdge in (incoming.GetValueOrDefault(edge.From) ?? Array.Empty<FlowEdge>()).Where(e => docs[e.From].Stage == "invoice"))
                        Finding(invoiceEdge.From, "source-over-closed", "Kasa/banka kaydına bağlanan toplam tutar kaynak fiş tutarını aşıyor.");
        }
        // Grouped after the last finding is recorded, so each chain sees every finding of its
        // documents.
        var findingsByDocument = findings.GroupBy(f => f.Document).ToDictionary(g => g.Key, g => g.ToArray());
        var chains = new List<FlowChain>();
        foreach (var component in components)
        {
            // A chain's keys are its component plus settlements leaving its documents and those
            // settlements' targets, which are the payments.
            var keys = component.ToHashSet();
            var settlements = component.SelectMany(k => outgoing.GetValueOrDefault(k) ?? Array.Empty<FlowEdge>()).Where(e => docs[e.To].Stage == "settlement").Select(e => e.To).Distinct().ToArray();
            keys.UnionWith(settlements);
            keys.UnionWith(settlements.SelectMany(k => outgoing.GetValueOrDefault(k) ?? Array.Empty<FlowEdge>()).Select(e => e.To));
            var roots = component.Select(k => docs[k]);
            var selectedRoots = roots.ToArray();
            var invoices = selectedRoots.Where(d => d.Stage == "invoice" && !d.Cancelled).ToArray();
            // Returns count negatively. Example: invoice 1000 closed 400 and return 200 closed 0
            // give net 800, closed 400, open 600 − 200 = 400; open per invoice never goes below
            // zero.
            var net = invoices.Sum(i => System.Math.Abs(i.Amount) * (i.Return ? -1 : 1));
            var closedTotal = invoices.Sum(i => closed.GetValueOrDefault(i.Key) * (i.Return ? -1 : 1));
            var open = invoices.Sum(i => System.Math.Max(0, System.Math.Abs(i.Amount) - closed.GetValueOrDefault(i.Key)) * (i.Return ? -1 : 1));
            var ownedFindings = keys.SelectMany(k => findingsByDocument.GetValueOrDefault(k) ?? []).ToArray();
            // Priority: any review finding wins; then all documents cancelled; then, with live
            // invoices, "verified" only when each is closed by exactly its amount; otherwise
            // "progress".
            var status = ownedFindings.Any(f => f.Severity == "review") ? "review" : selectedRoots.All(d => d.Cancelled) ? "cancelled" : invoices.Any() ? (invoices.All(i => closed.GetValueOrDefault(i.Key) == System.Math.Abs(i.Amount)) ? "verified" : "waiting") : "progress";
            // Null dates sort first, and ties fall back to ordinal key order; the chain id is the
            // smallest member key.
            var anchor = selectedRoots.OrderBy(d => d.Date).ThenBy(d => d.Key, StringComparer.Ordinal).First();
            chains.Add(new FlowChain(component.OrderBy(k => k, StringComparer.Ordinal).First(), anchor.Customer, anchor.CustomerCode,
                selectedRoots.Max(d => d.Date), status, selectedRoots.Length, net, closedTotal, open, keys.OrderBy(k => k, StringComparer.Ordinal).ToArray(), ownedFindings));
        }
        var output = docs.Values.Where(d => selected.Contains(d.Key)).ToArray();
        // Cash and bank totals come from settlement edge amounts signed by the settlement's Return
        // flag. Other stages sum the signed absolute amounts of non-cancelled documents, while
        // their counts include cancelled ones.
        var stages = new[] { "quote", "order", "dispatch", "invoice", "settlement", "cash", "bank" }.Select(stage =>
        { var ds = output.Where(d => d.Stage == stage).ToArray(); var amount = stage is "cash" or "bank" ? edges.Values.Where(e => docs[e.From].Stage == "settlement" && docs[e.To].Stage == stage && selected.Contains(e.From)).Sum(e => (decimal)(docs[e.From].Return ? -1 : 1) * e.Amount.GetValueOrDefault()) : ds.Where(d => !d.Cancelled).Sum(d => (decimal)(d.Return ? -1 : 1) * System.Math.Abs(d.Amount)); return new FlowStage(stage, ds.Length, amount, ds.Count(d => d.Cancelled), ds.Count(d => d.Return)); }).ToArray();
        // Edges and findings are limited to selected documents; chains are ordered review, then
        // waiting, then all others, newest date first within each group.
        return new FlowConsoleResult(output, edges.Values.Where(e => selected.Contains(e.From) && selected.Contains(e.To)).ToArray(),
            findings.Where(f => selected.Contains(f.Document)).ToArray(),
            chains.OrderBy(c => c.Status == "review" ? 0 : c.Status == "waiting" ? 1 : 2).ThenByDescending(c => c.Date).ToArray(), stages);
    }
}
