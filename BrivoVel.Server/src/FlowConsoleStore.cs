/*
 * Loads a sales or purchases document flow for a date range inside one serializable transaction:
 * quotes, orders, dispatches and invoices, their lines, the invoice ledger movements with their
 * closings, and the cash and bank slips behind them. Read builds a load helper that applies
 * department scope, column checks and a row cap, then passes it to SelectPeriod. SelectPeriod
 * seeds headers by date and by payments in the period, then widens them through line and detail
 * links until no new header appears. Read then maps the collected rows into FlowConsoleData,
 * resolving customers, tying lines to their invoice or dispatch, and following ledger movements to
 * closings, cash and bank. LastTable and LastPhase record the latest query target and linking
 * phase, so a caller can tell where a failure happened.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// The connection must already be open, because Read begins a transaction on it. When observe is
/// given, it receives each executed query's table, row count and elapsed milliseconds.
/// </summary>
internal sealed class FlowConsoleStore(
    SqlConnection connection, FlowConsoleScope context, int timeout,
    Action<string, int, long>? observe = null)
{
    /// <summary>
    /// Set at the start of every load, including loads that skip the query, so after an exception
    /// it names the table that was being loaded.
    /// </summary>
    internal string LastTable { get; private set; } = "";
    /// <summary>
    /// Only line-loading phases and the reference-expansion step set this. It stays "" before the
    /// first of them and is not reset by later header expansions.
    /// </summary>
    internal string LastPhase { get; private set; } = "";

    internal async Task<FlowConsoleData> Read(FlowConsoleFilter filter, CancellationToken ct)
    {
        FlowConsoleRules.Validate(filter);
        var kind = filter.Kind;
        // Maps the mode to the Turu value used by quote and order rules through @side: sales is 2,
        // purchases is 1, and any other kind throws.
        var side = kind == "sales" ? 2 : kind == "purchases" ? 1 : throw new ArgumentException("Akış modu geçersiz.");
        // Serializable isolation keeps the rows from all the separate queries consistent with one
        // another. If anything throws, disposing the uncommitted transaction rolls it back.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        await using var keys = new FlowConsoleIds(connection, tx, timeout);
        var scope = new SqlFinancialReportScope(connection, tx, context.Access, timeout, SqlXmlList.Rows);
        // These parameters are passed to every query. @flowUntil is an exclusive bound: a To of
        // day D becomes midnight of D+1, so "Tarih<@flowUntil" keeps every time on D.
        var parameters = new (string, object)[]
        {
            ("@company", context.Company), ("@codes", SqlXmlList.Serialize(context.Access.Codes)),
            ("@departments", SqlXmlList.Serialize(context.Access.Departments)),
            ("@types", SqlXmlList.Serialize(context.Access.HiddenTypes)), ("@user", context.UserId),
            ("@side", side), ("@flowFrom", filter.From.ToDateTime(TimeOnly.MinValue)),
            ("@flowUntil", filter.To.AddDays(1).ToDateTime(TimeOnly.MinValue))
        };
        string In(string column, IEnumerable<int> values) => keys.In(column, values);
        // Shared query helper: (table, comma-separated fields, extra WHERE condition,
        // strictDepartment). It returns at most 20000 rows as column-name dictionaries and throws
        // rather than return a partial set.
        Func<string, string, string, bool, Task<List<Dictionary<string, object?>>>> load = async (table, fields, condition, strictDepartment) =>
        {
            LastTable = table;
            // A condition that is exactly 1=0, or that begins with "(1=0) AND ", can match
            // nothing, so it returns an empty list without touching the database.
            if (condition == "1=0" || condition.StartsWith("(1=0) AND ", StringComparison.Ordinal)) return [];
            var columns = await scope.Columns(table, ct);
            var required = fields.Split(',');
            // Every requested field must be among the table's visible columns. Otherwise the whole
            // read fails instead of showing incomplete figures.
            if (required.Any(field => !columns.Contains(field)))
                throw new CardRuleException(
                    $"Akış için gerekli ERP alanları eksik: {table}. Kısmi sonuç gösterilmedi.");
            var department = await scope.Where(table, "a", ct);
            // Header tables pass true. Their rows must carry a BolumKodu that exists in Bolumler
            // and, for restricted users, is one of the user's departments.
            if (strictDepartment)
            {
                if (!columns.Contains("BolumKodu")) throw new CardRuleException($"Belge bölüm kapsamı doğrulanamıyor: {table}");
                department += " AND EXISTS(SELECT 1 FROM dbo.Bolumler fb WHERE fb.SirketKodu=a.SirketKodu AND fb.BolumKodu=a.BolumKodu)";
                if (!context.Access.Unrestricted) department += " AND a.BolumKodu IN(SELECT value FROM " + SqlXmlList.Rows("@departments") + ")";
            }
            // The timing also covers the key flush below, not only the SELECT.
            var observed = System.Diagnostics.Stopwatch.StartNew();
            // Runs after the condition's In calls have been built and before the query that uses
            // them.
            await keys.Flush(ct);
            // Asking for 20001 rows lets one row past the 20000 cap reveal an overflow without
            // reading the whole table.
            var rows = await SqlRowReader.Read(connection, tx,
                $"SELECT TOP(20001) {string.Join(',', required.Select(f => "a.[" + f + "]"))} FROM dbo.[{table}] a WHERE ({department}) AND ({condition}) OPTION(RECOMPILE)",
                timeout, ct, parameters);
            observe?.Invoke(table, rows.Count, observed.ElapsedMilliseconds);
            if (rows.Count > 20000) throw new CardRuleException("Akış kapsamı tablo başına 20.000 kaydı aşıyor. Kısmi mali sonuç gösterilmedi.");
            return rows;
        };
        var selected = await SelectPeriod(filter, load, In, ct);

        var quotesById = selected.Quotes;
        var ordersById = selected.Orders;
        var dispatches = selected.Dispatches;
        var invoices = selected.Invoices;
        var orderLineById = selected.OrderLines;
        var quoteLineById = selected.QuoteLines;
        var rawLines = selected.Lines;
        // ToDictionary would throw on a repeated id. SelectPeriod's per-kind dictionaries already
        // make ids unique.
        var dispatchById = dispatches.ToDictionary(r => I(r, "Id"));
        var invoiceById = invoices.ToDictionary(r => I(r, "BelgeId"));
        // Customers are loaded only for CariIds that appear on some header, without the strict
        // department check.
        var customers = await load("Cariler", "CariId,Kodu,Adi",
            In("a.CariId", quotesById.Concat(ordersById).Concat(dispatches).Concat(invoices).Select(r => I(r, "CariId"))), false);
        var customerById = customers.ToDictionary(r => I(r, "CariId"));

        (string name, string code) customer(int id) => customerById.TryGetValue(id, out var row)
            ? (S(row, "Adi"), S(row, "Kodu")) : ("Cari belirtilmemiş", "");
        FlowDocument doc(Dictionary<string, object?> r, string stage, string idField)
        {
            var id = I(r, idField);
            var (name, code) = customer(I(r, "CariId"));
            var raw = I(r, "Turu");
            // Turu 19 is tagged credit. Turu 3/13 follow SalesReturnsInPurchases, and 6/16 follow
            // PurchaseReturnsInSales. Any other type takes the requested kind, so Turu 6 with the
            // flag off is "purchases" even in a sales read.
            var flowSide = raw == 19 ? "credit" : raw is 3 or 13 ? context.SalesReturnsInPurchases ? "purchases" : "sales"
                : raw is 6 or 16 ? context.PurchaseReturnsInSales ? "sales" : "purchases" : kind;
            // Fields a row lacks read as 0, false or null through the helpers. For example, quote
            // rows carry no FaturaId, so it is 0. Turu 3, 6, 13, 15 and 16 mark a return.
            return new FlowDocument(stage + ":" + id, stage, id, raw, S(r, "No"), D(r, "Tarih"), I(r, "CariId"),
                name, code, N(r, "GenelToplam"), I(r, "Durumu") != 0, raw is 3 or 6 or 13 or 15 or 16,
                I(r, "TeklifId"), I(r, "FaturaId"), I(r, "KasaHareketId"), I(r, "BankaFisId"),
                B(r, "Pesin"), B(r, "Banka"), 0, flowSide, B(r, "Legacy"));
        }
        // The stage prefix keeps keys unique across tables that reuse ids, e.g. "quote:42" and
        // "invoice:42".
        var quotes = quotesById.Select(r => doc(r, "quote", "TeklifId")).ToArray();
        var orders = ordersById.Select(r => doc(r, "order", "SiparisId")).ToArray();
        var dispatchDocs = dispatches.Select(r => doc(r, "dispatch", "Id")).ToArray();
        var invoiceDocs = invoices.Select(r => doc(r, "invoice", "BelgeId")).ToArray();
        var documents = quotes.Concat(orders).Concat(dispatchDocs).Concat(invoiceDocs).ToArray();
        var lines = new List<FlowDocumentLine>();
        foreach (var r in rawLines)
        {
            var type = I(r, "Turu");
            string? key = null;
            // A line with Turu below 10 belongs to invoice BelgeId, and 10 or above belongs to
            // dispatch IrsaliyeId. Either way the header must be loaded with the same Turu; for
            // example, Turu 7 on BelgeId 42 attaches only if invoice 42 has Turu 7. Lines matching
            // neither are dropped.
            if (type < 10 && invoiceById.TryGetValue(I(r, "BelgeId"), out var invoice) && I(invoice, "Turu") == type)
                key = "invoice:" + I(r, "BelgeId");
            else if (type >= 10 && dispatchById.TryGetValue(I(r, "IrsaliyeId"), out var dispatch) && I(dispatch, "Turu") == type)
                key = "dispatch:" + I(r, "IrsaliyeId");
            if (key != null) lines.Add(new FlowDocumentLine(key, I(r, "SiparisId"), I(r, "TeklifId"), I(r, "IrsaliyeId")));
        }

        // HareketModul 3 movements are those whose HareketBelgeId is one of the loaded invoices.
        var ledger = await load("CariHareketleri", "ID,CariId,HareketModul,HareketBelgeId,Borc,Alacak,Tarih",
            "a.HareketModul=3 AND " + In("a.HareketBelgeId", invoiceById.Keys), false);
        // Closings that touch any of those movements on either the debit or the credit side.
        var closings = await load("CariOzelHesap", "Id,CariHareketBorcId,CariHareketAlacakId,Tutar",
            In("a.CariHareketBorcId", ledger.Select(r => I(r, "ID"))) + " OR " + In("a.CariHareketAlacakId", ledger.Select(r => I(r, "ID"))), false);
        // Loads the counterpart movements named by those closings, so payments that settle an
        // invoice come in even when they are not themselves invoice movements.
        var closingMovements = await load("CariHareketleri", "ID,CariId,HareketModul,HareketBelgeId,Borc,Alacak,Tarih",
            In("a.ID", closings.SelectMany(r => new[]{I(r,"CariHareketBorcId"),I(r,"CariHareketAlacakId")})), false);
        // Merges both sets without repeats. allClosings is then reloaded over the wider set, so
        // closings between counterpart movements are included too.
        ledger = ledger.Concat(closingMovements).DistinctBy(r => I(r, "ID")).ToList();
        var allClosings = await load("CariOzelHesap", "Id,CariHareketBorcId,CariHareketAlacakId,Tutar",
            In("a.CariHareketBorcId", ledger.Select(r => I(r, "ID"))) + " OR " + In("a.CariHareketAlacakId", ledger.Select(r => I(r, "ID"))), false);
        // Cash slips come from module 4 ledger movements and from cash-paid invoices (Pesin)
        // through KasaHareketId.
        var cash = await load("KasaFisleri", "ID,KasaId,CariId,Turu,No,Tarih,Toplam,Durumu",
            In("a.ID", ledger.Where(r=>I(r,"HareketModul")==4).Select(r=>I(r,"HareketBelgeId")).Concat(invoices.Where(r=>B(r,"Pesin")).Select(r=>I(r,"KasaHareketId")))), false);
        // Module 7 ledger movements name a BankaHareketleri row directly. Bank-paid invoices name
        // the whole slip through BankaFisId.
        var bankMovements = await load("BankaHareketleri", "ID,BankaFisId,BankaId,CariId,Tutar",
            In("a.ID", ledger.Where(r=>I(r,"HareketModul")==7).Select(r=>I(r,"HareketBelgeId"))) + " OR " + In("a.BankaFisId", invoices.Where(r=>B(r,"Banka")).Select(r=>I(r,"BankaFisId"))), false);
        var bankSlips = await load("BankaFisleri", "ID,Turu,No,Tarih,Tutar,Durumu",
            In("a.ID", bankMovements.Select(r=>I(r,"BankaFisId")).Concat(invoices.Where(r=>B(r,"Banka")).Select(r=>I(r,"BankaFisId")))), false);
        var sources = new List<FlowPaymentSource>();
        foreach (var r in cash) {
            var party = customer(I(r, "CariId"));
            var document = new FlowDocument("cash:" + I(r, "ID"), "cash", I(r, "ID"), I(r, "Turu"), S(r, "No"),
                D(r, "Tarih"), I(r, "CariId"), party.name, party.code, N(r, "Toplam"), I(r, "Durumu") != 0,
                false, 0, 0, 0, 0, false, false, I(r, "KasaId"));
            // Each cash slip is registered under both its id and its negated id with module 4,
            // both pointing at the same document.
            sources.Add(new FlowPaymentSource(4, I(r, "ID"), document));
            sources.Add(new FlowPaymentSource(4, -I(r, "ID"), document));
        }
        foreach (var r in bankSlips) {
            var id = I(r, "ID");
            var rows = bankMovements.Where(m => I(m, "BankaFisId") == id).ToArray();
            // The slip gets a customer only when all its movements share one CariId. Otherwise
            // party is 0 and customer(0) decides the shown name.
            var parties = rows.Select(m => I(m, "CariId")).Distinct().ToArray();
            var party = parties.Length == 1 ? parties[0] : 0;
            var partyInfo = customer(party);
            var document = new FlowDocument("bank:" + id, "bank", id, I(r, "Turu"), S(r, "No"), D(r, "Tarih"), party,
                partyInfo.name, partyInfo.code, N(r, "Tutar"), I(r, "Durumu") != 0, false, 0, 0, 0, 0, false, false, 0);
            // The negated slip id stands for the whole slip, and each movement id stands for that
            // movement with its own CariId.
            sources.Add(new FlowPaymentSource(7, -id, document));
            foreach (var movement in rows) sources.Add(new FlowPaymentSource(7, I(movement, "ID"), document, I(movement, "CariId")));
        }
        var result = new FlowConsoleData(documents,
            orderLineById.Select(r => new FlowOrderLine(I(r, "ID"), I(r, "SiparisId"), I(r, "TeklifDetayId"))).ToArray(),
            quoteLineById.Select(r => new FlowQuoteLine(I(r, "ID"), I(r, "TeklifId"))).ToArray(), lines,
            ledger.Select(r => new FlowMovement(I(r,"ID"), I(r,"HareketModul")==3?I(r,"HareketBelgeId"):0, I(r,"CariId"), I(r,"HareketModul"), I(r,"HareketBelgeId"), N(r,"Borc"), N(r,"Alacak"), D(r,"Tarih"))).ToArray(),
            allClosings.Select(r => new FlowClosing(I(r,"Id"), I(r,"CariHareketBorcId"), I(r,"CariHareketAlacakId"), N(r,"Tutar"))).ToArray(),
            sources);
        // Committing only ends the read transaction; Read runs no statement that changes data.
        await tx.CommitAsync(ct);
        return result;
    }
    /// <summary>
    /// A missing or null value reads as 0.
    /// </summary>
    static int I(Dictionary<string, object?> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0);
    static decimal N(Dictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0m);
    /// <summary>
    /// A missing or null value reads as "".
    /// </summary>
    static string S(Dictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key)) ?? "";
    /// <summary>
    /// Anything that is not a DateTime, including a missing value, becomes null.
    /// </summary>
    static DateTime? D(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is DateTime d ? d : null;
    /// <summary>
    /// Only a boxed true counts, so null or a missing column is false.
    /// </summary>
    static bool B(Dictionary<string, object?> r, string key) => r.GetValueOrDefault(key) is true;
    /// <summary>
    /// Collects header and detail rows into dictionaries keyed by id, so each row is kept once.
    /// Every header query also excludes ids already held, so repeated expansions fetch only new
    /// rows.
    /// </summary>
    async Task<Selection> SelectPeriod(FlowConsoleFilter filter,
        Func<string, string, string, bool, Task<List<Dictionary<string, object?>>>> load,
        Func<string, IEnumerable<int>, string> In, CancellationToken ct)
    {
        var sales = filter.Kind == "sales";
        var q = new Dictionary<int, Dictionary<string, object?>>();
        var o = new Dictionary<int, Dictionary<string, object?>>();
        var d = new Dictionary<int, Dictionary<string, object?>>();
        var i = new Dictionary<int, Dictionary<string, object?>>();
        var ol = new Dictionary<int, Dictionary<string, object?>>();
        var ql = new Dictionary<int, Dictionary<string, object?>>();
        var lines = new Dictionary<int, Dictionary<string, object?>>();
        // With OwnQuotes or OwnOrders, only rows the user created, or rows with no recorded
        // creator, are visible. Sales orders can also hide mobile orders that are not yet
        // approved.
        var quoteRule = "a.Turu=@side" + (context.OwnQuotes ? " AND (a.EkleyenKullaniciId=@user OR a.EkleyenKullaniciId IS NULL)" : "");
        var orderRule = "a.Turu=@side" + (context.OwnOrders ? " AND (a.EkleyenKullaniciId=@user OR a.EkleyenKullaniciId IS NULL)" : "") +
            (context.HideMobile && sales ? " AND (ISNULL(a.MobilSiparis,0)=0 OR a.Onaylandi=1)" : "");
        // Sales dispatches are 17/18, plus 13 with DispatchReturns and 19 with Credit. Purchases
        // are 11, plus 16 with DispatchReturns, and 15 as well unless PurchaseReturnsInSales.
        var dispatchTypes = sales ? new List<int> { 17, 18 } : new List<int> { 11 };
        if (context.DispatchReturns) { if (sales) dispatchTypes.Add(13); else { dispatchTypes.Add(16); if (!context.PurchaseReturnsInSales) dispatchTypes.Add(15); } }
        if (sales && context.Credit) dispatchTypes.Add(19);
        // Sales invoices are 7/8/9 and purchases 1/2/4; InvoiceReturns adds 3 or 6.
        var invoiceTypes = sales ? new List<int> { 7,8,9 } : new List<int> { 1,2,4 };
        if (context.InvoiceReturns) invoiceTypes.Add(sales ? 3 : 6);

        // An empty exclusion list becomes "1=1", so nothing is excluded.
        string NotIn(string field, IEnumerable<int> values)
        {
            var ids = values.ToArray();
            return ids.Length == 0 ? "1=1" : "NOT(" + In(field, ids) + ")";
        }
        // Loads headers of one kind matching condition under that kind's visibility rule, skipping
        // ids already collected.
        async Task Expand(string kind, string condition)
        {
            if (condition == "1=0") return;
            List<Dictionary<string, object?>> rows;
            switch (kind)
            {
                case "quote":
                    Collect(q, await load("Teklifler",
                        "TeklifId,Turu,No,Tarih,CariId,GenelToplam,Durumu",
                        $"({quoteRule}) AND ({condition}) AND ({NotIn("a.TeklifId", q.Keys)})", true), "TeklifId");
                    break;
                case "order":
                    Collect(o, await load("Siparisler",
                        "SiparisId,Turu,No,Tarih,CariId,GenelToplam,Durumu,TeklifId",
                        $"({orderRule}) AND ({condition}) AND ({NotIn("a.SiparisId", o.Keys)})", true), "SiparisId");
                    break;
                case "dispatch":
                    Collect(d, await load("MalzemeFisleri",
                        "Id,Turu,No,Tarih,CariId,GenelToplam,Durumu,FaturaId",
                        $"({In("a.Turu", dispatchTypes)}) AND ({condition}) AND ({NotIn("a.Id", d.Keys)})", true), "Id");
                    break;
                case "legacy":
                    // Older dispatches kept in Belgeler count only when no MalzemeFisleri row has
                    // the same id in the same company, so one id never stands for two dispatches.
                    rows = await load("Belgeler",
                        "BelgeId,Turu,No,Tarih,CariId,GenelToplam,Durumu",
                        $"({In("a.Turu", dispatchTypes)}) AND ({condition}) AND ({NotIn("a.BelgeId", d.Keys)}) AND NOT EXISTS(SELECT 1 FROM dbo.MalzemeFisleri mf WHERE mf.Id=a.BelgeId AND mf.SirketKodu=a.SirketKodu)", true);
                    // Renamed to Id and flagged Legacy so they share the dispatch dictionary and
                    // FlowDocument marks them.
                    foreach (var r in rows) { r["Id"] = r["BelgeId"]; r["Legacy"] = true; }
                    Collect(d, rows, "Id");
                    break;
                case "invoice":
                    Collect(i, await load("Belgeler",
                        "BelgeId,Turu,No,Tarih,CariId,GenelToplam,Durumu,Pesin,Banka,KasaHareketId,BankaFisId",
                        $"({In("a.Turu", invoiceTypes)}) AND ({condition}) AND ({NotIn("a.BelgeId", i.Keys)})", true), "BelgeId");
                    break;
            }
        }
        // Loads BelgeDetaylari rows linked through field to ids, skipping lines already held. The
        // phase name goes into LastPhase first.
        async Task ProcessLines(string phase, string field, IEnumerable<int> ids, string extra = "1=1")
        {
            var condition = In(field, ids);
            if (condition == "1=0") return;
            LastPhase = phase;
            Collect(lines, await load("BelgeDetaylari", "ID,BelgeId,Turu,IrsaliyeId,SiparisId,TeklifId", $"({condition}) AND ({extra}) AND {NotIn("a.ID", lines.Keys)}", false), "ID");
        }
        // Seeds every header kind by its own date in the period.
        foreach (var row in new[] {
            ("quote","a.Tarih>=@flowFrom AND a.Tarih<@flowUntil"),
            ("order","a.Tarih>=@flowFrom AND a.Tarih<@flowUntil"),
            ("dispatch","a.Tarih>=@flowFrom AND a.Tarih<@flowUntil"),
            ("legacy","a.Tarih>=@flowFrom AND a.Tarih<@flowUntil"),
            ("invoice","a.Tarih>=@flowFrom AND a.Tarih<@flowUntil")}) await Expand(row.Item1, row.Item2);
        // Pulls in invoices of the mode's types whose ledger movement is closed against a movement
        // dated in the period, on either side of the closing.
        var payments = await load("CariHareketleri", "ID,HareketBelgeId",
            "a.HareketModul=3 AND a.HareketBelgeId IN(SELECT ib.BelgeId FROM dbo.Belgeler ib WHERE ib.SirketKodu=@company AND " + In("ib.Turu", invoiceTypes) + ") AND a.ID IN(SELECT c.CariHareketBorcId FROM dbo.CariHareketleri p JOIN dbo.CariOzelHesap c ON c.CariHareketAlacakId=p.ID AND c.SirketKodu=p.SirketKodu WHERE p.SirketKodu=@company AND p.Tarih>=@flowFrom AND p.Tarih<@flowUntil UNION ALL SELECT c.CariHareketAlacakId FROM dbo.CariHareketleri p JOIN dbo.CariOzelHesap c ON c.CariHareketBorcId=p.ID AND c.SirketKodu=p.SirketKodu WHERE p.SirketKodu=@company AND p.Tarih>=@flowFrom AND p.Tarih<@flowUntil)", false);
        await Expand("invoice", In("a.BelgeId", payments.Select(r=>I(r,"HareketBelgeId"))));
        // Also adds invoices paid in cash or by bank through a slip dated in the period, even when
        // the invoice itself falls outside it.
        await Expand("invoice", "a.Pesin=1 AND a.KasaHareketId IN(SELECT k.ID FROM dbo.KasaFisleri k WHERE k.SirketKodu=@company AND k.Tarih>=@flowFrom AND k.Tarih<@flowUntil)");
        await Expand("invoice", "a.Banka=1 AND a.BankaFisId IN(SELECT b.ID FROM dbo.BankaFisleri b WHERE b.SirketKodu=@company AND b.Tarih>=@flowFrom AND b.Tarih<@flowUntil)");
        // With no header at all there is nothing to link, so the empty selection skips the loop.
        if (q.Count + o.Count + d.Count + i.Count == 0) return new Selection([], [], [], [], [], [], []);
        // Repeats until a pass adds no header. Detail and line counts are not part of that check.
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            var before = q.Count + o.Count + d.Count + i.Count;
            // A line's TeklifId and an order detail's TeklifDetayId are matched as quote detail
            // ids here.
            Collect(ql, await load("TeklifDetaylari", "ID,TeklifId", $"({In("a.TeklifId", q.Keys)} OR {In("a.ID", ol.Values.Select(r=>I(r,"TeklifDetayId")).Concat(lines.Values.Select(r=>I(r,"TeklifId"))))}) AND {NotIn("a.ID", ql.Keys)}", false), "ID");
            Collect(ol, await load("SiparisDetaylari", "ID,SiparisId,TeklifDetayId", $"({In("a.SiparisId", o.Keys)} OR {In("a.ID", lines.Values.Select(r=>I(r,"SiparisId")))} OR {In("a.TeklifDetayId", ql.Values.Where(r=>q.ContainsKey(I(r,"TeklifId"))).Select(r=>I(r,"ID")))}) AND {NotIn("a.ID", ol.Keys)}", false), "ID");
            var orderDetails = ol.Values.Where(r=>o.ContainsKey(I(r,"SiparisId"))).Select(r=>I(r,"ID"));
            var quoteDetails = ql.Values.Where(r=>q.ContainsKey(I(r,"TeklifId"))).Select(r=>I(r,"ID"));
            await ProcessLines("invoice-lines", "a.BelgeId", i.Keys, "a.Turu<10");
            await ProcessLines("dispatch-lines", "a.IrsaliyeId", d.Keys, "1=1");
            await ProcessLines("order-detail-links", "a.SiparisId", orderDetails, "1=1");
            // A line's SiparisId can hold an order detail id or an order header id. Matching it to
            // a header counts only when the value is not also one of those order detail ids;
            // quotes below follow the same rule.
            await ProcessLines("order-header-links", "a.SiparisId", o.Keys, "a.SiparisId NOT IN(SELECT sd.ID FROM dbo.SiparisDetaylari sd WHERE sd.SirketKodu=@company AND " + In("sd.ID", o.Keys) + ")");
            await ProcessLines("quote-detail-links", "a.TeklifId", quoteDetails, "1=1");
            await ProcessLines("quote-header-links", "a.TeklifId", q.Keys, "a.TeklifId NOT IN(SELECT td.ID FROM dbo.TeklifDetaylari td WHERE td.SirketKodu=@company AND " + In("td.ID", q.Keys) + ")");

            // Turns links found on lines and details back into detail rows, and then into the
            // headers that own them.
            LastPhase = "reference-expansion";
            Collect(ol, await load("SiparisDetaylari", "ID,SiparisId,TeklifDetayId",
                $"({In("a.ID", lines.Values.Select(r=>I(r,"SiparisId")))}) AND {NotIn("a.ID", ol.Keys)}", false), "ID");
            var quoteDetailIds = lines.Values.Select(r=>I(r,"TeklifId")).Concat(ol.Values.Select(r=>I(r,"TeklifDetayId")));
            Collect(ql, await load("TeklifDetaylari", "ID,TeklifId",
                $"({In("a.ID", quoteDetailIds)}) AND {NotIn("a.ID", ql.Keys)}", false), "ID");
            // Line SiparisId values with no loaded detail are taken as order header ids, and the
            // same holds for TeklifId below.
            var orderIds = ol.Values.Select(r=>I(r,"SiparisId")).Concat(lines.Values.Select(r=>I(r,"SiparisId")).Where(id=>!ol.ContainsKey(id)));
            var quoteIds = ql.Values.Select(r=>I(r,"TeklifId")).Concat(o.Values.Select(r=>I(r,"TeklifId"))).Concat(lines.Values.Select(r=>I(r,"TeklifId")).Where(id=>!ql.ContainsKey(id)));
            await Expand("quote", In("a.TeklifId", quoteIds));
            await Expand("order", In("a.SiparisId", orderIds) + " OR " + In("a.TeklifId", q.Keys));
            var dispatchIds = lines.Values.Select(r=>I(r,"IrsaliyeId"));
            // Dispatches come from lines and also from any loaded invoice they point to through
            // FaturaId.
            await Expand("dispatch", In("a.Id", dispatchIds) + " OR " + In("a.FaturaId", i.Keys));
            await Expand("legacy", In("a.BelgeId", dispatchIds));
            await Expand("invoice", In("a.BelgeId", lines.Values.Where(r=>I(r,"Turu")<10).Select(r=>I(r,"BelgeId")).Concat(d.Values.Select(r=>I(r,"FaturaId")))));
            // When no new header arrived in this pass the link graph is closed.
            if (q.Count+o.Count+d.Count+i.Count==before) break;
        }
        return new Selection(q.Values.ToList(), o.Values.ToList(), d.Values.ToList(), i.Values.ToList(), ol.Values.ToList(), ql.Values.ToList(), lines.Values.ToList());
    }

    /// <summary>
    /// TryAdd keeps the first row seen for an id. The cap applies to the dictionary's running
    /// total, not to one query.
    /// </summary>
    internal static void Collect(Dictionary<int, Dictionary<string, object?>> target, IEnumerable<Dictionary<string, object?>> rows, string id)
    {
        foreach (var row in rows) target.TryAdd(I(row, id), row);
        if (target.Count > 20000) throw new CardRuleException("Seçili akış zinciri tablo başına 20.000 kaydı aşıyor. Kısmi mali sonuç gösterilmedi.");
    }

    /// <summary>
    /// Raw rows per kind, in dictionary value order.
    /// </summary>
    private sealed record Selection(
        List<Dictionary<string, object?>> Quotes,
        List<Dictionary<string, object?>> Orders,
        List<Dictionary<string, object?>> Dispatches,
        List<Dictionary<string, object?>> Invoices,
        List<Dictionary<string, object?>> OrderLines,
        List<Dictionary<string, object?>> QuoteLines,
        List<Dictionary<string, object?>> Lines);
}
