/*
 * Reads retail incoming documents (a header, ordered lines and payment rows, all as column
 * dictionaries) from SQL Server, checks each row against the caller's access lists, edits or
 * creates documents, and transfers them into ERP sales invoices, cash or POS receipts and
 * cash-difference records. Graph is the central loader: Documents calls it per id, and List,
 * Report, ReturnLines and Snapshot build on Documents. Writes go through Write, which validates
 * values against the table schema first. Command, Save and Transfer each open a Serializable
 * transaction, reload data under update locks, compare a version or snapshot hash with the
 * caller's, and call reauthorize before committing.
 */
using System.Data;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

/// <summary>
/// Per-request store: one instance shares a connection, the caller's context and company settings
/// across all queries, so its methods run on that connection and join the transaction they are
/// given.
/// </summary>
internal sealed class RetailIncomingStore
{
    /// <summary>
    /// Shared by every query; transactions started here are passed explicitly to each SQL helper.
    /// </summary>
    private readonly SqlConnection db;
    private readonly RetailIncomingContext context;
    /// <summary>
    /// Company settings handed on unchanged to currency defaults, label pricing and the ERP invoice
    /// writer.
    /// </summary>
    private readonly Dictionary<string, object?> company;
    /// <summary>
    /// Command timeout passed to every SQL call, schema read and downstream writer.
    /// </summary>
    private readonly int timeout;

    public RetailIncomingStore(SqlConnection db, RetailIncomingContext context, Dictionary<string, object?> company, int timeout)
    {
        this.db = db;
        this.context = context;
        this.company = company;
        this.timeout = timeout;
    }

    /// <summary>
    /// Reads a column as text with invariant culture; a missing key or null value gives an empty
    /// string, so callers test for "" instead of null.
    /// </summary>
    internal static string S(IReadOnlyDictionary<string, object?> r, string key) => Convert.ToString(r.GetValueOrDefault(key), CultureInfo.InvariantCulture) ?? string.Empty;
    /// <summary>
    /// Reads a column as decimal; a missing key or null gives 0, so absent amounts add nothing to
    /// sums. Ids are read this way and then cast to int.
    /// </summary>
    internal static decimal N(IReadOnlyDictionary<string, object?> r, string key) => r.GetValueOrDefault(key) == null ? 0m : Convert.ToDecimal(r.GetValueOrDefault(key)!);
    /// <summary>
    /// JSON-serializes the value and returns the SHA-256 digest as hex; equal data serialized in
    /// the same shape gives the same string, which is what version checks and grouping keys depend
    /// on.
    /// </summary>
    internal static string Hash(object? value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value)));
    /// <summary>
    /// Single path for all SQL in this class: the shared connection, the optional transaction and
    /// named parameters.
    /// </summary>
    internal Task<List<Dictionary<string, object?>>> Rows(string sql, SqlTransaction? t, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(db, t, sql, timeout, ct, args);

    /// <summary>
    /// A row passes when access is unrestricted, or when its BolumKodu is empty or listed in
    /// Departments, and its YetkiKodu is empty or listed in Codes, and (for customer rows only) its
    /// Turu is not hidden. Example: BolumKodu "A", YetkiKodu "", Departments {"A"} passes unless it
    /// is a customer whose Turu is in HiddenTypes.
    /// </summary>
    internal bool Allowed(IReadOnlyDictionary<string, object?> row, bool customer = false) => context.Access.Unrestricted || ((S(row, "BolumKodu") == "" || context.Access.Departments.Contains(S(row, "BolumKodu")))
        && (S(row, "YetkiKodu") == "" || context.Access.Codes.Contains(S(row, "YetkiKodu"))) && (!customer || !context.Access.HiddenTypes.Contains((short)N(row, "Turu"))));
    internal void Demand(IReadOnlyDictionary<string, object?> row, bool customer = false) { if (!Allowed(row, customer)) throw new ErpAccessDeniedException(); }

    /// <summary>
    /// Loads one card row by a key column and enforces access on it. The table name is checked
    /// against five names before it is placed in the SQL text; the key column goes in as given.
    /// HOLDLOCK keeps the matched range locked until a transaction ends. Zero or several matches
    /// raise a 409, and Cariler rows also get the hidden-type check.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Card(string table, string key, object? code, SqlTransaction? t, CancellationToken ct)
    {
        if (table is not ("Cariler" or "Malzemeler" or "MalzemeAmbarlari" or "KasaKartlari" or "VisaPoslar")) throw new ArgumentException("Kart türü geçersiz.");
        var rows = await Rows($"SELECT * FROM dbo.[{table}] WITH(HOLDLOCK) WHERE SirketKodu=@company AND [{key}]=@code", t, ct, ("@company", context.Company), ("@code", code));
        if (rows.Count != 1) throw new CardRuleException("ERP kartı bulunamadı veya eşleme belirsiz: " + Convert.ToString(code), 409);
        Demand(rows[0], table == "Cariler"); return rows[0];
    }

    /// <summary>
    /// Builds a document graph. With a transaction, header, lines and payments are read
    /// WITH(UPDLOCK,HOLDLOCK) so they cannot change before commit. A header from another company,
    /// or one that does not exist, is reported as access denied rather than not found. The
    /// warehouse card and any customer card must pass Card, so an inaccessible warehouse hides the
    /// whole document.
    /// </summary>
    internal async Task<RetailIncomingGraph> Graph(int id, SqlTransaction? t, CancellationToken ct)
    {
        var header = (await Rows($"SELECT * FROM dbo.PerakendeGelenBelgeler {(t == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")}WHERE Id=@id AND SirketKodu=@company", t, ct, ("@id", id), ("@company", context.Company))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        await Card("MalzemeAmbarlari", "AmbarKodu", S(header, "AmbarKodu"), t, ct);
        if (S(header, "CariKodu") != "") await Card("Cariler", "Kodu", S(header, "CariKodu"), t, ct);
        var lines = await Rows($"SELECT * FROM dbo.PerakendeGelenBelgeDetaylari {(t == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")}WHERE PerakendeBelgeId=@id ORDER BY Id", t, ct, ("@id", id));
        // Each line's material is checked: one from another company is denied, and a restricted
        // one fails Demand. A line whose material row no longer exists is let through.
        foreach (var row in lines)
        {
            var material = (await Rows("SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE MalzemeId=@id", t, ct, ("@id", N(row, "MalzemeId")), ("@company", context.Company))).SingleOrDefault();
            if (material != null && S(material, "SirketKodu") != context.Company) throw new ErpAccessDeniedException(); if (material != null) Demand(material);
        }
        var pays = await Rows($"SELECT * FROM dbo.PerakedenGelenBelgeTahsilati {(t == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")}WHERE PerakendeBelgeId=@id ORDER BY Id", t, ct, ("@id", id));
        return new RetailIncomingGraph(header, lines, pays);
    }
    /// <summary>
    /// Optimistic concurrency: the caller's Version must equal the version of the freshly locked
    /// graph, otherwise a 409 asks for a reload.
    /// </summary>
    internal async Task<RetailIncomingGraph> Locked(RetailIncomingRef record, SqlTransaction? t, CancellationToken ct)
    { var graph = await Graph(record.Id, t, ct); return graph.Version != record.Version ? throw new CardRuleException("Belge veya kalemleri değişti. Listeyi yenileyin.", 409) : graph; }
    /// <summary>
    /// Returns graphs for one warehouse in an inclusive date range, ordered by date then Id; an
    /// empty Salesperson matches all. An empty warehouse skips the card check, but the query then
    /// matches only headers whose AmbarKodu equals the empty string.
    /// </summary>
    internal async Task<List<RetailIncomingGraph>> Documents(RetailIncomingFilter f, SqlTransaction? t, CancellationToken ct)
    {
        RetailIncomingRules.Filter(f); if (f.Warehouse != "") await Card("MalzemeAmbarlari", "AmbarKodu", f.Warehouse, t, ct);
        var ids = await Rows($"SELECT Id FROM dbo.PerakendeGelenBelgeler {(t == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")}WHERE SirketKodu=@company AND AmbarKodu=@warehouse AND Tarih>=@from AND Tarih<=@to AND (@sales=N'' OR PlasiyerKodu=@sales) ORDER BY Tarih,Id", t, ct, ("@company", context.Company), ("@warehouse", f.Warehouse), ("@from", f.From), ("@to", f.To), ("@sales", f.Salesperson));
        // Outside a transaction, documents the user may not see are silently skipped. Inside one,
        // the denial propagates and aborts the whole operation, so a transfer never drops a
        // document from its scope unnoticed.
        var result = new List<RetailIncomingGraph>(); foreach (var row in ids) { try { result.Add(await Graph((int)N(row, "Id"), t, ct)); } catch (ErpAccessDeniedException) when (t == null) { } }
        return result;
    }
    internal async Task<object> List(RetailIncomingFilter f, CancellationToken ct)
    {
        // Loads every salesperson's documents so the shift summary covers all of them, then
        // narrows the item list to the requested salesperson in memory.
        var all = await Documents(f with { Salesperson = "" }, null, ct); var documents = all.Where(g => f.Salesperson == "" || S(g.Header, "PlasiyerKodu") == f.Salesperson).ToList();
        var currencies = await Rows("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri", null, ct);
        // SalesName returns "" for an unknown code because the fallback is an empty dictionary.
        var sales = await Rows("SELECT Kodu,Adi FROM dbo.Plasiyer WHERE SirketKodu=@company", null, ct, ("@company", context.Company)); string SalesName(string code) => S(sales.FirstOrDefault(r => S(r, "Kodu") == code) ?? new(), "Adi");
        // Shift summary per salesperson, counting only documents with at least one payment;
        // amounts are converted with each row's own rate. Example: DovTutarGenel 100 at DovKuru 30
        // gives Satis 3000; payments 50 at 30 and 1000 at 1 give Tahsilat 2500, so Fark is 500.
        var shifts = all.Where(g => g.Payments.Count > 0).GroupBy(g => S(g.Header, "PlasiyerKodu")).Select(group => new { PlasiyerKodu = group.Key, PlasiyerAdi = SalesName(group.Key), Satis = group.Sum(g => N(g.Header, "DovTutarGenel") * N(g.Header, "DovKuru")), Tahsilat = group.Sum(g => g.Payments.Sum(p => N(p, "DovizTutar") * N(p, "DovizKuru"))), Fark = group.Sum(g => N(g.Header, "DovTutarGenel") * N(g.Header, "DovKuru") - g.Payments.Sum(p => N(p, "DovizTutar") * N(p, "DovizKuru"))) });
        var items = new List<Dictionary<string, object?>>(); foreach (var g in documents)
        {
            // Copies the header so the added display fields do not alter the graph, whose version
            // is also returned.
            var h = new Dictionary<string, object?>(g.Header); var customer = S(h, "CariKodu") == "" ? null : await Card("Cariler", "Kodu", S(h, "CariKodu"), null, ct);
            h["CariAdi"] = customer == null ? "" : S(customer, "Adi"); h["TuruYazi"] = N(h, "BelgeTuru") == 3 ? "İade" : "Satış"; h["DovTuruYazi"] = S(currencies.FirstOrDefault(c => N(c, "DovizTuru") == N(h, "DovTuru")) ?? new(), "MerkezBankasıKodu");
            // Tahsilat adds raw payment amounts whatever their currency, while TahsilatTry
            // converts each with its own rate.
            h["Tahsilat"] = g.Payments.Sum(p => N(p, "DovizTutar")); h["TahsilatTry"] = g.Payments.Sum(p => N(p, "DovizTutar") * N(p, "DovizKuru"));
            // Fark reads the Tahsilat value set on the previous line, so these two assignments
            // must stay in this order.
            h["Fark"] = N(h, "DovTutarGenel") - N(h, "Tahsilat"); h["FarkTRY"] = N(h, "DovTutarGenel") * N(h, "DovKuru") - N(h, "TahsilatTry");
            h["PlasiyerAdi"] = SalesName(S(h, "PlasiyerKodu")); h["TemsilciAdi"] = SalesName(S(h, "TemsilciKodu")); h["version"] = g.Version; items.Add(h);
        }
        return new { items, shifts };
    }
    /// <summary>
    /// No transaction, so the read takes no update locks; an access denial surfaces to the caller
    /// instead of being skipped.
    /// </summary>
    internal async Task<object> Detail(int id, CancellationToken ct) { var g = await Graph(id, null, ct); return View(g); }
    /// <summary>
    /// Adds per-line discount and VAT-inclusive unit price, and hides payments whose amount is not
    /// positive. Example: Miktar 2, DovBrmFiyat 50, DovTutarNet 90, DovTutarGenel 108 gives
    /// discount 10 and inclusive price 54; a zero quantity gives null instead of dividing by zero.
    /// </summary>
    internal static object View(RetailIncomingGraph g) => new { g.Header, g.Version, Lines = g.Lines.Select(l => new Dictionary<string, object?>(l) { ["DovIskTutari"] = N(l, "Miktar") * N(l, "DovBrmFiyat") - N(l, "DovTutarNet"), ["DovBrmFiyatDahil"] = N(l, "Miktar") == 0 ? null : N(l, "DovTutarGenel") / N(l, "Miktar") }), Payments = g.Payments.Where(p => N(p, "DovizTutar") > 0).Select(p => new Dictionary<string, object?>(p) { ["TryTutar"] = N(p, "DovizTutar") * N(p, "DovizKuru") }) };

    /// <summary>
    /// Every insert or update is validated against the live table schema first; id 0 is passed to
    /// Validate as the insert case. Inserts return the new key, which Return and Save use as the
    /// new document id.
    /// </summary>
    internal async Task<int> Write(string table, string key, int id, Dictionary<string, object?> values, SqlTransaction t, CancellationToken ct)
    { SqlRecordSchema.Validate(await SqlRecordSchema.Read(db, t, table, timeout, ct), values, id == 0); return await SqlRecordWriter.Write(db, t, table, key, id, values, timeout, ct); }
    /// <summary>
    /// Writes one business-log entry for a document, naming it by date, number, sale or return
    /// type, total and customer; actions ending in "delete" are flagged as deletions.
    /// </summary>
    internal async Task Log(SqlTransaction t, RetailIncomingGraph g, string action, bool create, CancellationToken ct)
    {
        var customer = S(g.Header, "CariKodu") == "" ? null : await Card("Cariler", "Kodu", S(g.Header, "CariKodu"), t, ct);
        var name = ErpBusinessLog.Document(g.Header.GetValueOrDefault("Tarih"), S(g.Header, "No"), N(g.Header, "BelgeTuru") == 3 ? "İade" : "Satış", N(g.Header, "GenelTutar"), ErpBusinessLog.RecordName(S(g.Header, "CariKodu"), customer == null ? "" : S(customer, "Adi")), null, null, S(g.Header, "Aciklama"), "Tutar TL");
        await ErpBusinessLog.Write(db, t, timeout, context.Company, context.UserId, context.UserName, 3, 1, (int)N(g.Header, "Id"), action, create, ct, action.EndsWith("delete", StringComparison.Ordinal), null, name);
    }
    /// <summary>
    /// Rewrites the header totals as the sums of its lines, scoped to the company. If no lines
    /// remain, SUM over no rows yields NULL, so the totals become NULL rather than 0.
    /// </summary>
    internal async Task Recalculate(int id, SqlTransaction t, CancellationToken ct) => await Rows("UPDATE b SET NetTutar=s.NetTutar,GenelTutar=s.GenelTutar,DovTutarNet=s.DovTutarNet,DovTutarGenel=s.DovTutarGenel FROM dbo.PerakendeGelenBelgeler b CROSS APPLY(SELECT SUM(NetTutar) NetTutar,SUM(GenelTutar) GenelTutar,SUM(DovTutarNet) DovTutarNet,SUM(DovTutarGenel) DovTutarGenel FROM dbo.PerakendeGelenBelgeDetaylari d WHERE d.PerakendeBelgeId=b.Id)s WHERE b.Id=@id AND b.SirketKodu=@company", t, ct, ("@id", id), ("@company", context.Company));
    /// <summary>
    /// Turns an input line into a detail row priced in the header's currency and rate. The material
    /// must have Aktif exactly true and Turu 0 to 3. When an existing line keeps the same material,
    /// its unit, factor and discounts are kept; otherwise the material's Brm1 with factor 1 is used
    /// and discounts start at 0.
    /// </summary>
    internal async Task<Dictionary<string, object?>> Line(RetailIncomingLine input, Dictionary<string, object?> header, SqlTransaction? t, CancellationToken ct, Dictionary<string, object?>? old = null)
    {
        var m = await Card("Malzemeler", "MalzemeId", input.MaterialId, t, ct); if (m.GetValueOrDefault("Aktif") is not true || N(m, "Turu") is < 0 or > 3) throw new ArgumentException("Aktif bir malzeme seçin.");
        var unit = old != null && N(old, "MalzemeId") == input.MaterialId ? S(old, "Brm") : S(m, "Brm1"); bool same = old != null && N(old, "MalzemeId") == input.MaterialId;
        var u = InvoiceUnits.Resolve(m, new(0, input.MaterialId, unit, input.Quantity, input.Price, N(m, "Kdv"), Array.Empty<decimal>(), "", same && unit != "" ? 0 : 1, same && unit != "" ? N(old!, "Carpan") : 1));
        // Amounts come from RetailIncomingRules.Calculate using the header rate, which fills both
        // the currency and local-currency totals.
        var rate = N(header, "DovKuru"); var a = RetailIncomingRules.Calculate(input.Quantity, input.Price, N(m, "Kdv"), rate);
        // AnaMiktar converts the quantity to the base unit. Example: 3 of a unit whose factor is
        // 12 gives 36.
        return new() { ["PerakendeBelgeId"] = header.GetValueOrDefault("Id"), ["MalzemeId"] = input.MaterialId, ["MalzemeKodu"] = S(m, "Kodu"), ["MalzemeAdi"] = S(m, "Adi"), ["Miktar"] = input.Quantity, ["AnaMiktar"] = input.Quantity * u.Factor, ["Brm"] = u.Name, ["Carpan"] = u.Factor, ["DovBrmFiyat"] = a.Price, ["KdvOran"] = N(m, "Kdv"), ["DovTuru"] = header["DovTuru"], ["DovKuru"] = rate, ["DovTutarNet"] = a.Net, ["DovKdvTutar"] = a.Tax, ["DovTutarGenel"] = a.Total, ["NetTutar"] = a.LocalNet, ["KdvTutar"] = a.LocalTax, ["GenelTutar"] = a.LocalTotal, ["Aciklama"] = input.Description, ["Barkod"] = input.Barcode, ["Isk1"] = old?.GetValueOrDefault("Isk1") ?? 0m, ["Isk2"] = old?.GetValueOrDefault("Isk2") ?? 0m };
    }

    /// <summary>
    /// Applies one action to one or more selected documents in a single Serializable transaction.
    /// The scope must match the session, at least one record is required and ids may not repeat;
    /// the payments action also needs CanPayment.
    /// </summary>
    internal async Task<object> Command(RetailIncomingCommand input, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        if (input.Scope != context.Scope || input.Records == null || input.Records.Length == 0 || input.Records.Select(r => r.Id).Distinct().Count() != input.Records.Length) throw new ArgumentException("Belge seçimi veya oturum geçersiz.");
        if (input.Action == "payments" && !context.CanPayment) throw new ErpAccessDeniedException();
        using var t = (SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Locks documents in ascending Id order, so two commands over overlapping selections take
        // locks in the same order; any stale version aborts before anything is written.
        var graphs = new List<RetailIncomingGraph>(); foreach (var r in input.Records.OrderBy(r => r.Id)) graphs.Add(await Locked(r, t, ct));
        // These actions read a line id or a single set of values, so they accept exactly one
        // document.
        if (new[] { "date", "return", "line", "line-delete", "payments" }.Contains(input.Action) && graphs.Count != 1) throw new ArgumentException("Tek belge seçin.");
        // Stays 0 unless the action is "return", in which case it holds the new return document's
        // id.
        var resultId = 0;
        foreach (var g in graphs)
        {
            var id = (int)N(g.Header, "Id");
            switch (input.Action)
            {
                // Deletes lines and payments before the header; the header delete is also scoped
                // by company.
                case "delete": await Rows("DELETE FROM dbo.PerakendeGelenBelgeDetaylari WHERE PerakendeBelgeId=@id; DELETE FROM dbo.PerakedenGelenBelgeTahsilati WHERE PerakendeBelgeId=@id; DELETE FROM dbo.PerakendeGelenBelgeler WHERE Id=@id AND SirketKodu=@company", t, ct, ("@id", id), ("@company", context.Company)); break;
                // The year must be 1753 to 9998; 1753 is the lower bound of SQL Server's datetime
                // type.
                case "date": if (input.Date is not { } date || date.Year is < 1753 or >= 9999) throw new ArgumentException("Tarih geçersiz."); await Write("PerakendeGelenBelgeler", "Id", id, new() { ["Tarih"] = date }, t, ct); break;
                // Fills Barkodlar only when it is empty, joining line barcodes in line Id order
                // with no separator.
                case "barcodes": if (S(g.Header, "Barkodlar") == "") await Write("PerakendeGelenBelgeler", "Id", id, new() { ["Barkodlar"] = string.Concat(g.Lines.Select(l => S(l, "Barkod"))) }, t, ct); break;
                case "line":
                    // LineId 0 adds a new line; any other id must belong to this document,
                    // otherwise access is denied, so another document's line cannot be edited.
                    var old = input.LineId == 0 ? null : g.Lines.SingleOrDefault(l => N(l, "Id") == input.LineId) ?? throw new ErpAccessDeniedException();
                    var lineValues = await Line(input.Line ?? throw new ArgumentException("Kalem eksik."), g.Header, t, ct, old);
                    // Header totals are recalculated right after the line write so they match the
                    // lines within the same transaction.
                    await Write("PerakendeGelenBelgeDetaylari", "Id", input.LineId, lineValues, t, ct); await Recalculate(id, t, ct); break;
                case "line-delete":
                    // The delete is limited to this document's id as well, and the header totals
                    // are then recalculated.
                    if (!g.Lines.Any(l => N(l, "Id") == input.LineId)) throw new ErpAccessDeniedException();
                    await Rows("DELETE FROM dbo.PerakendeGelenBelgeDetaylari WHERE Id=@line AND PerakendeBelgeId=@id", t, ct, ("@line", input.LineId), ("@id", id)); await Recalculate(id, t, ct); break;
                case "return": resultId = await Return(g, input.LineId, t, ct); break;
                case "payments":
                    // Correction mode: non-positive amounts are dropped and payment definitions
                    // without a warehouse are offered.
                    await Payments(id, S(g.Header, "AmbarKodu"), input.Payments ?? Array.Empty<RetailIncomingPayment>(), true, t, ct); break;
                // Any other action is mapped by RetailIncomingRules.Flag to a single header column
                // and value.
                default: var flag = RetailIncomingRules.Flag(input.Action); await Write("PerakendeGelenBelgeler", "Id", id, new() { [flag.Item1] = flag.Item2 }, t, ct); break;
            }
            // Logged with the graph loaded before the change, so deleted documents can still be
            // named.
            await Log(t, g, "Perakende gelen belge · " + input.Action, false, ct);
        }
        // Reauthorization runs after all writes but before commit; if it throws, the undisposed
        // transaction is rolled back.
        await reauthorize(ct); await t.CommitAsync(ct);
        return new { ok = true, id = resultId };
    }
    /// <summary>
    /// Creates a return document from one line of a sale: it copies selected header fields, sets
    /// BelgeTuru 3, suffixes the number and description, and takes header totals from that line
    /// only. A document that is already a return is refused, and the line must belong to it.
    /// </summary>
    private async Task<int> Return(RetailIncomingGraph g, int lineId, SqlTransaction t, CancellationToken ct)
    {
        if (N(g.Header, "BelgeTuru") == 3) throw new ArgumentException("Belge türü zaten iade; iade alınamaz.");
        var line = g.Lines.SingleOrDefault(l => N(l, "Id") == lineId) ?? throw new ErpAccessDeniedException();
        var v = new Dictionary<string, object?>(); foreach (var name in new[] { "AmbarKodu", "CariKodu", "DovKuru", "DovTuru", "PlasiyerId", "PlasiyerKodu", "Tarih", "SirketKodu" }) v[name] = g.Header.GetValueOrDefault(name);
        v["Aciklama"] = S(g.Header, "Aciklama") + " İadesi"; v["Aktarildi"] = false; v["BelgeTuru"] = 3; v["No"] = S(g.Header, "No") + "_İade"; v["PerakendeErpBelgeId"] = 0;
        foreach (var f in new[] { "DovTutarGenel", "DovTutarNet", "GenelTutar", "NetTutar" }) v[f] = line.GetValueOrDefault(f);
        var newId = await Write("PerakendeGelenBelgeler", "Id", 0, v, t, ct);
        // The line is copied without its Id so the write inserts a new detail under the new
        // header.
        var detail = new Dictionary<string, object?>(line); detail.Remove("Id"); detail["PerakendeBelgeId"] = newId; detail["Aciklama"] = S(line, "Aciklama") + " İadesi";
        await Write("PerakendeGelenBelgeDetaylari", "Id", 0, detail, t, ct); return newId;
    }

    /// <summary>
    /// Returns the payment definitions for a warehouse, plus warehouse-less ones in correction
    /// mode. A cash definition (OdemeTipi 1) needs an accessible cash card and a POS one (OdemeTipi
    /// 2) an accessible POS card; definitions failing access are dropped silently, but other card
    /// errors such as a missing card still propagate.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Definitions(string warehouse, bool correction, SqlTransaction? t, CancellationToken ct)
    {
        await Card("MalzemeAmbarlari", "AmbarKodu", warehouse, t, ct);
        var all = await Rows("SELECT p.*,d.MerkezBankasıKodu DovizTipiYazi FROM dbo.PerakendeOdemeTipleri p LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=p.DovizTipi WHERE p.AmbarKodu=@warehouse OR (@correction=1 AND ISNULL(p.AmbarKodu,N'')=N'') ORDER BY p.Id", t, ct, ("@warehouse", warehouse), ("@correction", correction));
        var result = new List<Dictionary<string, object?>>(); foreach (var d in all) { try { if (N(d, "OdemeTipi") == 1 && S(d, "KasaKodu") != "") await Card("KasaKartlari", "KasaKodu", S(d, "KasaKodu"), t, ct); if (N(d, "OdemeTipi") == 2 && S(d, "PosKodu") != "") await Card("VisaPoslar", "Kodu", S(d, "PosKodu"), t, ct); result.Add(d); } catch (ErpAccessDeniedException) { } }
        return result;
    }

    /// <summary>
    /// Prepares payment-entry rows. Id 0 means a new document on the given warehouse. For an
    /// existing document, CanPayment is required and the warehouse is taken from the document,
    /// overriding the argument.
    /// </summary>
    internal async Task<object> PaymentEditor(string warehouse, int id, DateTime date, CancellationToken ct)
    {
        var graph = id == 0 ? null : await Graph(id, null, ct);
        if (graph != null) { if (!context.CanPayment) throw new ErpAccessDeniedException(); warehouse = S(graph.Header, "AmbarKodu"); }
        var definitions = await Definitions(warehouse, id != 0, null, ct); var rows = new List<Dictionary<string, object?>>();
        foreach (var d in definitions)
        {
            // An existing payment is matched to a definition by currency and by its stored
            // description text.
            var existing = graph?.Payments.FirstOrDefault(p => N(p, "DovizTuru") == N(d, "DovizTipi") && S(p, "OdemeTipiYazi") == S(d, "Aciklama"));
            // Keeps the rate already stored on a matching payment; otherwise uses the default
            // sales rate for the date and the definition's currency.
            var currency = existing != null ? new InvoiceCurrency((int)N(d, "DovizTipi"), N(existing, "DovizKuru")) : await DocumentCurrencyDefaults.Read(db, null, context.Company, company, "sales", date, timeout, ct, (int)N(d, "DovizTipi"));
            d["DovKur"] = currency.Rate; d["DovTutar"] = existing?.GetValueOrDefault("DovizTutar");
            rows.Add(d);
        }
        return new { items = rows, version = graph?.Version };
    }

    /// <summary>
    /// Replaces all payments of a document with the given inputs. Each definition may appear once,
    /// and each must be among the definitions available to this warehouse, otherwise access is
    /// denied.
    /// </summary>
    internal async Task Payments(int id, string warehouse, RetailIncomingPayment[] inputs, bool correction, SqlTransaction t, CancellationToken ct)
    {
        if (inputs.Select(p => p.DefinitionId).Distinct().Count() != inputs.Length) throw new ArgumentException("Ödeme satırı yineleniyor.");
        var definitions = await Definitions(warehouse, correction, t, ct); var values = new List<Dictionary<string, object?>>();
        foreach (var p in inputs)
        {
            var d = definitions.SingleOrDefault(d => N(d, "Id") == p.DefinitionId) ?? throw new ErpAccessDeniedException();
            // In correction mode a null or non-positive amount drops the row; outside correction
            // it is stored as given.
            if (correction && !(p.Amount > 0)) continue;
            // A rate is required only for a non-null, non-zero amount.
            if (p.Amount != null && p.Amount != 0 && p.Rate <= 0) throw new ArgumentException("Ödeme döviz kuru bulunamadı.");
            values.Add(new() { ["PerakendeBelgeId"] = id, ["OdemeTipi"] = d["OdemeTipi"], ["OdemeTipiYazi"] = d["Aciklama"], ["DovizTuru"] = d["DovizTipi"], ["DovizTuruYazi"] = d["DovizTipiYazi"], ["DovizTutar"] = p.Amount, ["DovizKuru"] = p.Rate });
        }
        // Delete-then-insert, so payments left out of the input are removed.
        await Rows("DELETE FROM dbo.PerakedenGelenBelgeTahsilati WHERE PerakendeBelgeId=@id", t, ct, ("@id", id));
        foreach (var v in values) await Write("PerakedenGelenBelgeTahsilati", "Id", 0, v, t, ct);
    }

    /// <summary>
    /// Preview pricing without a transaction or writes; the stand-alone header carries only
    /// currency and rate, so the lines have no document id.
    /// </summary>
    internal async Task<object> Calculate(RetailIncomingSave input, CancellationToken ct)
    {
        var header = new Dictionary<string, object?> { ["DovTuru"] = input.Currency, ["DovKuru"] = input.Rate }; var lines = new List<Dictionary<string, object?>>();
        foreach (var l in input.Lines) lines.Add(await Line(l, header, null, ct));
        return new { lines, net = lines.Sum(l => N(l, "DovTutarNet")), tax = lines.Sum(l => N(l, "DovKdvTutar")), total = lines.Sum(l => N(l, "DovTutarGenel")), localTotal = lines.Sum(l => N(l, "GenelTutar")) };
    }
    /// <summary>
    /// Creates a document with its lines and payments. Type must be 3 or 7, there must be 1 to
    /// 10000 lines, payments must be non-null and the number non-blank.
    /// </summary>
    internal async Task<object> Save(RetailIncomingSave input, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        if (input.Scope != context.Scope || input.Date.Year is < 1753 or >= 9999 || input.Type is not (3 or 7) || input.Lines == null || input.Lines.Length is > 10000 or 0 || input.Payments == null || string.IsNullOrWhiteSpace(input.Number)) throw new ArgumentException("Fiş alanlarını, numarayı ve kalemleri kontrol edin.");
        using var t = (SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The customer is looked up by CariId and must be active with Turu 0 to 2.
        await Card("MalzemeAmbarlari", "AmbarKodu", input.Warehouse, t, ct); var customer = await Card("Cariler", "CariId", input.CustomerId, t, ct);
        if (customer.GetValueOrDefault("Aktif") is not true || N(customer, "Turu") is < 0 or > 2) throw new ArgumentException("Aktif bir cari hesap seçin.");
        // The number must be unused in the company. UPDLOCK,HOLDLOCK under Serializable holds the
        // range, so a concurrent save with the same number waits instead of also inserting.
        if ((await Rows("SELECT Id FROM dbo.PerakendeGelenBelgeler WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND No=@number", t, ct, ("@company", context.Company), ("@number", input.Number))).Count > 0) throw new CardRuleException("Bu numaralı perakende belgesi zaten var.", 409);
        if (!(await Rows("SELECT DovizTuru FROM dbo.Dovizturleri WHERE DovizTuru=@currency", t, ct, ("@currency", input.Currency))).Any()) throw new ArgumentException("Döviz türü bulunamadı.");
        var header = new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["Tarih"] = input.Date, ["No"] = input.Number, ["AmbarKodu"] = input.Warehouse, ["CariKodu"] = S(customer, "Kodu"), ["BelgeTuru"] = input.Type, ["PlasiyerId"] = 0, ["PerakendeErpBelgeId"] = 0, ["DovTuru"] = input.Currency, ["DovKuru"] = input.Rate };
        var lines = new List<Dictionary<string, object?>>(); foreach (var l in input.Lines) lines.Add(await Line(l, header, t, ct));
        // Header totals are the sums of the computed line totals.
        foreach (var field in new[] { "DovTutarNet", "DovTutarGenel", "NetTutar", "GenelTutar" }) header[field] = lines.Sum(l => N(l, field));
        // The number is consumed inside the same transaction, so a failed save rolls it back as
        // well.
        await ErpNumbering.Consume(db, t, new(context.Company, context.UserId, context.Department, 3, 7), input.NumberingMode, input.NumberTemplateId, input.Number, ct);
        var id = await Write("PerakendeGelenBelgeler", "Id", 0, header, t, ct);
        // Lines are built before the header exists and receive its id only after the header
        // insert.
        foreach (var l in lines) { l["PerakendeBelgeId"] = id; await Write("PerakendeGelenBelgeDetaylari", "Id", 0, l, t, ct); }
        // Payments are written without correction mode, and the log reloads the new graph under
        // the transaction.
        await Payments(id, input.Warehouse, input.Payments, false, t, ct); await Log(t, await Graph(id, t, ct), "Yeni perakende fişi", true, ct);
        await reauthorize(ct); await t.CommitAsync(ct);
        return new { ok = true, id };
    }
    /// <summary>
    /// Searches active materials or customers by code or name with a LIKE on both sides; materials
    /// also match an exact barcode. Offset must be non-negative and limit 1 to 100.
    /// </summary>
    internal async Task<object> Lookup(string kind, string search, int offset, int limit, CancellationToken ct)
    {
        if (offset < 0 || limit is < 1 or > 100) throw new ArgumentException("Sayfa geçersiz.");
        var sql = kind == "materials" ? "SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND Aktif=1 AND Turu IN(0,1,2,3) AND (Kodu LIKE @search OR Adi LIKE @search OR EXISTS(SELECT 1 FROM dbo.MalzemeBarkodlari b WHERE b.MalzemeId=Malzemeler.MalzemeId AND b.SirketKodu=@company AND b.Barkod=@exact)) ORDER BY Kodu,MalzemeId" : kind == "customers" ? "SELECT * FROM dbo.Cariler WHERE SirketKodu=@company AND Aktif=1 AND Turu IN(0,1,2) AND (Kodu LIKE @search OR Adi LIKE @search) ORDER BY Kodu,CariId" : throw new ArgumentException("Seçim türü geçersiz.");
        // Access is applied in memory after the query, so paging and total count only rows the
        // user may see.
        var rows = await Rows(sql, null, ct, ("@company", context.Company), ("@search", "%" + search + "%"), ("@exact", search)); var filtered = rows.Where(r => Allowed(r, kind == "customers")).ToList();
        // Customer rows lack material columns, which come back as empty strings or 0 through S and
        // N.
        return new { items = filtered.Skip(offset).Take(limit).Select(r => new { id = N(r, kind == "materials" ? "MalzemeId" : "CariId"), kodu = S(r, "Kodu"), adi = S(r, "Adi"), birim = S(r, "Brm1"), kategori = S(r, "KategoriKodu"), altKategori = S(r, "AltKategorikodu"), marka = S(r, "Marka"), dovizTuru = N(r, "DovizTuru"), kdv = N(r, "Kdv") }), total = filtered.Count };
    }
    /// <summary>
    /// Returns true only when no MalzemeAmbarlari row with this code belongs to a different
    /// company; a NULL company counts as different unless the current company code is empty.
    /// </summary>
    internal async Task<bool> SharedWarehouse(string warehouse, SqlTransaction? t, CancellationToken ct) => !(await Rows("SELECT TOP(1) ID FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE AmbarKodu=@warehouse AND ISNULL(SirketKodu,N'')<>@company", t, ct, ("@warehouse", warehouse), ("@company", context.Company))).Any();
    internal async Task<object> Dayends(RetailIncomingFilter f, CancellationToken ct)
    {
        RetailIncomingRules.Filter(f); await Card("MalzemeAmbarlari", "AmbarKodu", f.Warehouse, null, ct);
        // The day-end table is filtered by warehouse and date only, so it is read only when the
        // warehouse code belongs to this company alone.
        if (!await SharedWarehouse(f.Warehouse, null, ct)) throw new CardRuleException("Bu ambar kodu birden fazla şirkette kullanılıyor. ERP gün sonu tablosunda şirket alanı bulunmadığından şirket kapsamı belirlenemedi.", 409);
        var rows = await Rows("SELECT * FROM dbo.PerakendeGunSonu WHERE AmbarKodu=@warehouse AND Tarih>=@from AND Tarih<=@to ORDER BY Tarih,Id", null, ct, ("@warehouse", f.Warehouse), ("@from", f.From), ("@to", f.To)); return new { items = rows };
    }
    internal async Task<object> Currency(int currency, DateTime date, CancellationToken ct)
    { var c = await DocumentCurrencyDefaults.Read(db, null, context.Company, company, "sales", date, timeout, ct, currency); return c; }
    /// <summary>
    /// Flattens document lines for return selection, each carrying its document's version so a
    /// later Command can check it.
    /// </summary>
    internal async Task<object> ReturnLines(RetailIncomingFilter f, CancellationToken ct)
    {
        var documents = await Documents(f, null, ct); var currencies = await Rows("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri", null, ct);
        return new { items = documents.SelectMany(g => g.Lines.Select(l => new Dictionary<string, object?>(l) { ["Aciklama"] = g.Header.GetValueOrDefault("Aciklama"), ["version"] = g.Version, ["Tarih"] = g.Header["Tarih"], ["No"] = g.Header["No"], ["CariKodu"] = g.Header["CariKodu"], ["TuruYazi"] = N(g.Header, "BelgeTuru") == 3 ? "İade" : "Satış", ["DovTuruYazi"] = S(currencies.FirstOrDefault(c => N(c, "DovizTuru") == N(l, "DovTuru")) ?? new(), "MerkezBankasıKodu"), ["DovIskTutari"] = N(l, "Miktar") * N(l, "DovBrmFiyat") - N(l, "DovTutarNet") })) };
    }

    /// <summary>
    /// Returns a VAT-inclusive unit price for a material and optional customer. Price rows are
    /// tried in three steps: this warehouse and payment code, no warehouse with payment code, then
    /// neither.
    /// </summary>
    internal async Task<object> Quote(int materialId, int customerId, string warehouse, int currency, DateTime date, CancellationToken ct)
    {
        const int Sequence = 1;
        var material = await Card("Malzemeler", "MalzemeId", materialId, null, ct);
        var customer = customerId == 0 ? null : await Card("Cariler", "CariId", customerId, null, ct);
        if (warehouse != "") await Card("MalzemeAmbarlari", "AmbarKodu", warehouse, null, ct);
        var rate = await DocumentCurrencyDefaults.Read(db, null, context.Company, company, "sales", date, timeout, ct, currency);
        var currencyRow = (await Rows("SELECT MerkezBankasıKodu FROM dbo.Dovizturleri WHERE DovizTuru=@currency", null, ct, ("@currency", currency))).SingleOrDefault() ?? new();
        var rateType = S(currencyRow, "MerkezBankasıKodu"); decimal price = 0;
        foreach (var (points, payment) in new[] { (warehouse, rateType), ("", rateType), ("", "") })
        {
            // Price rows store customer code, group and subgroup as patterns whose '*' becomes
            // '%'; the customer's values are matched against them.
            var sql = "SELECT TOP(1) Fiyat FROM dbo.Fiyatlar WHERE Turu=0 AND SirketKodu=@company AND MalzemeId=@material AND DovizTuru=@currency AND Aktif=1 AND ISNULL(VaryantTablosuId,0)=0 AND BaslangicTarihi<=@date AND BitisTarihi>=@date AND (@code LIKE REPLACE(CariKodu,'*','%')) AND (@group LIKE REPLACE(CariGrupKodu,'*','%')) AND (@sub LIKE REPLACE(CariAltGrupKodu,'*','%'))";
            // Special-code patterns are matched against an empty string, so only empty or
            // all-wildcard patterns pass; a NULL pattern makes LIKE unknown and excludes the row.
            foreach (var i in Enumerable.Range(1, 5)) sql += $" AND N'' LIKE REPLACE(CariOzelKod{i},'*','%')";
            // The most specific customer code, then subgroup, then group wins, and the newest ID
            // breaks ties.
            sql += " AND ((@payment=N'' AND ISNULL(OdemeKodu,N'')=N'') OR (@payment<>N'' AND OdemeKodu LIKE @payment)) AND ((@warehouse=N'' AND ISNULL(AmbarKodu,N'')=N'') OR (@warehouse<>N'' AND AmbarKodu LIKE @warehouse)) ORDER BY CariKodu DESC,CariAltGrupKodu DESC,CariGrupKodu DESC,ID DESC";
            var rows = await Rows(sql, null, ct, ("@company", context.Company), ("@material", materialId), ("@currency", currency), ("@date", date), ("@code", customer == null ? "" : S(customer, "Kodu")), ("@group", customer == null ? "" : S(customer, "GrupKodu")), ("@sub", customer == null ? "" : S(customer, "AltGrupKodu")), ("@payment", payment), ("@warehouse", points));
            // When no price row exists, the material label price divided by the rate is used at
            // once; later steps are tried only when that result is also zero, and a zero rate
            // gives 0.
            var row = rows.SingleOrDefault(); price = row == null ? rate.Rate > 0 ? ErpPricingRules.MaterialLabelFixed(material, company) / rate.Rate : 0 : N(row, "Fiyat"); if (price != 0) break;
        }
        // Unit resolution here supplies only the unit name.
        var unit = InvoiceUnits.Resolve(material, new(0, materialId, S(material, "Brm1"), 1, price, N(material, "Kdv"), Array.Empty<decimal>(), "", 1, Sequence));
        // Converts to a VAT-inclusive price. Example: 100 with Kdv 20 gives 120.
        return new { materialId, code = S(material, "Kodu"), name = S(material, "Adi"), unit = unit.Name, tax = N(material, "Kdv"), price = price * (1 + N(material, "Kdv") / 100), currency, rate = rate.Rate };
    }
    /// <summary>
    /// Builds report rows for three kinds: "cash" gives one row per positive payment, "materials"
    /// one row per line, and "x" one row per document. The returned lists name the filterable and
    /// summed columns for each kind.
    /// </summary>
    internal async Task<object> Report(string kind, RetailIncomingFilter filter, CancellationToken ct)
    {
        if (kind is not ("x" or "cash" or "materials")) throw new ArgumentException("Rapor türü geçersiz.");
        var documents = await Documents(filter, null, ct); var rows = new List<Dictionary<string, object?>>();
        var currencies = await Rows("SELECT DovizTuru,MerkezBankasıKodu FROM dbo.Dovizturleri", null, ct);
        foreach (var g in documents)
        {
            var h = g.Header; var customer = S(h, "CariKodu") == "" ? null : await Card("Cariler", "Kodu", S(h, "CariKodu"), null, ct);
            // Fields shared by every row of one document; SaatDakika is empty when Tarih is not a
            // DateTime.
            var shared = new Dictionary<string, object?> { ["Tarih"] = h["Tarih"], ["No"] = h["No"], ["CariKodu"] = h["CariKodu"], ["CariAdi"] = customer == null ? "" : S(customer, "Adi"), ["SaatDakika"] = h["Tarih"] is DateTime time ? time.ToString("HH:mm") : "", ["TuruYazi"] = N(h, "BelgeTuru") == 3 ? "İade" : "Satış" };
            if (kind == "cash") { foreach (var p in g.Payments.Where(p => N(p, "DovizTutar") > 0)) rows.Add(new(shared) { ["OdemeTipiYazi"] = p.GetValueOrDefault("OdemeTipiYazi"), ["DovizTuruYazi"] = p.GetValueOrDefault("DovizTuruYazi"), ["DovizTutar"] = p.GetValueOrDefault("DovizTutar"), ["DovizKuru"] = p.GetValueOrDefault("DovizKuru"), ["TryTutar"] = N(p, "DovizTutar") * N(p, "DovizKuru") }); continue; }
            if (kind == "materials") { foreach (var l in g.Lines) { var row = new Dictionary<string, object?>(shared); foreach (var n in new[] { "MalzemeKodu", "MalzemeAdi", "AnaMiktar", "DovTutarGenel", "GenelTutar", "DovTutarNet", "NetTutar", "DovKuru" }) row[n] = l.GetValueOrDefault(n); row["DovizTuruYazi"] = S(currencies.FirstOrDefault(c => N(c, "DovizTuru") == N(l, "DovTuru")) ?? new(), "MerkezBankasıKodu"); rows.Add(row); } continue; }
            var common = new Dictionary<string, object?>(shared); foreach (var name in new[] { "DovTutarNet", "DovTutarGenel", "NetTutar", "GenelTutar", "DovKuru", "OdemeKodu" }) common[name] = h.GetValueOrDefault(name);
            common["DovizTuruYazi"] = S(currencies.FirstOrDefault(c => N(c, "DovizTuru") == N(h, "DovTuru")) ?? new(), "MerkezBankasıKodu");
            // Signed copies for summing, negative for returns. Example: a return with
            // DovTutarGenel 200 gives DovTutarGenelEksi -200.
            foreach (var name in new[] { "DovTutarNet", "DovTutarGenel", "NetTutar", "GenelTutar" }) common[name + "Eksi"] = N(h, name) * (N(h, "BelgeTuru") == 3 ? -1 : 1);
            rows.Add(common);
        }
        return new { rows, filter = kind == "x" ? new[] { "CariAdi", "TuruYazi", "DovizTuruYazi" } : kind == "cash" ? new[] { "TuruYazi", "DovizTuruYazi" } : new[] { "TuruYazi", "MalzemeKodu", "MalzemeAdi" }, filterNumbers = kind == "materials" ? new[] { "DovizTuruYazi" } : Array.Empty<string>(), total = kind == "x" ? new[] { "DovTutarNetEksi", "DovTutarGenelEksi", "DovTutarNet", "DovTutarGenel", "NetTutar", "GenelTutar" } : kind == "cash" ? new[] { "DovizTutar", "TryTutar" } : new[] { "AnaMiktar", "DovTutarGenel", "GenelTutar" } };
    }

    /// <summary>
    /// Resolves each positive payment to a cash or POS account for transfer. Definitions match on
    /// description text and currency with this warehouse or none; warehouse-specific ones sort
    /// first, and the stable sort keeps Id order within each group.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> CollectionRows(List<RetailIncomingGraph> documents, SqlTransaction? t, CancellationToken ct)
    {
        var definitions = await Rows("SELECT * FROM dbo.PerakendeOdemeTipleri ORDER BY Id", t, ct);
        var result = new List<Dictionary<string, object?>>();
        foreach (var g in documents) foreach (var p in g.Payments.Where(p => N(p, "DovizTutar") > 0))
        {
            var matches = definitions.Where(d => S(d, "Aciklama") == S(p, "OdemeTipiYazi") && N(d, "DovizTipi") == N(p, "DovizTuru") && (S(d, "AmbarKodu") == S(g.Header, "AmbarKodu") || S(d, "AmbarKodu") == "")).OrderByDescending(d => S(d, "AmbarKodu") != "").ToList();
            // No match gives an empty definition and so no account. Two top matches with the same
            // warehouse but different cash or POS codes are ambiguous and raise a 409.
            var d = matches.FirstOrDefault() ?? new(); if (matches.Count > 1 && S(matches[0], "AmbarKodu") == S(matches[1], "AmbarKodu") && (S(matches[0], "KasaKodu") != S(matches[1], "KasaKodu") || S(matches[0], "PosKodu") != S(matches[1], "PosKodu"))) throw new CardRuleException("Ödeme tanımı aynı öncelikte farklı hesaplarla eşleşiyor.", 409);
            // A payment flagged CariTahsilat uses its own CariKasaKodu and CariPosKodu instead of
            // the definition's accounts.
            var target = p.GetValueOrDefault("CariTahsilat") is true;
            var cash = target ? S(p, "CariKasaKodu") : S(d, "KasaKodu"); var pos = target ? S(p, "CariPosKodu") : S(d, "PosKodu");
            if (cash != "") await Card("KasaKartlari", "KasaKodu", cash, t, ct); if (pos != "") await Card("VisaPoslar", "Kodu", pos, t, ct);
            result.Add(new(p) { ["BelgeId"] = g.Header["Id"], ["BelgeTuru"] = g.Header["BelgeTuru"], ["AktarildiTahsilat"] = g.Header.GetValueOrDefault("AktarildiTahsilat"), ["KasaKodu"] = cash, ["PosKodu"] = pos, ["CariKodu"] = g.Header["CariKodu"], ["Turu"] = N(g.Header, "BelgeTuru") == 3 ? "İade" : "Satış" });
        }
        return result;
    }
    /// <summary>
    /// Grouping key over currency, payment type, rate, customer and accounts; BelgeTuru is included
    /// only when types is true, keeping sales and returns apart.
    /// </summary>
    internal static string CollectionKey(IReadOnlyDictionary<string, object?> p, bool types) => Hash(new[] { S(p, "DovizTuru"), S(p, "DovizTuruYazi"), S(p, "OdemeTipi"), S(p, "OdemeTipiYazi"), S(p, "DovizKuru"), S(p, "CariKodu"), S(p, "KasaKodu"), S(p, "PosKodu"), types ? S(p, "BelgeTuru") : "" });
    /// <summary>
    /// Merges payment rows sharing a key, keeping the first row's other fields. Without types,
    /// returns are subtracted and the group is labelled as a sale. Example: a sale of 100 and a
    /// return of 30 at rate 30 give DovizTutar 70 and TryTutar 2100.
    /// </summary>
    internal static List<Dictionary<string, object?>> GroupCollections(List<Dictionary<string, object?>> rows, bool types) => rows.GroupBy(p => CollectionKey(p, types)).Select(group =>
    {
        var row = new Dictionary<string, object?>(group.First());
        row["key"] = group.Key;
        row["Turu"] = types ? S(row, "Turu") : "Satış";
        row["DovizTutar"] = group.Sum(r => N(r, "DovizTutar") * (!types && N(r, "BelgeTuru") == 3 ? -1 : 1));
        row["TryTutar"] = group.Sum(r => N(r, "DovizTutar") * N(r, "DovizKuru") * (!types && N(r, "BelgeTuru") == 3 ? -1 : 1));
        return row;
    }).ToList();
    /// <summary>
    /// Gathers everything a transfer depends on and hashes it into one version string. Day-end and
    /// cash-difference rows are read only when the warehouse code belongs to this company alone;
    /// otherwise they stay empty lists.
    /// </summary>
    internal async Task<(List<RetailIncomingGraph> docs, List<Dictionary<string, object?>> payments, List<Dictionary<string, object?>> ends, List<Dictionary<string, object?>> differences, string version, bool shared)> Snapshot(RetailIncomingFilter f, SqlTransaction? t, CancellationToken ct)
    {
        var docs = await Documents(f, t, ct); var payments = await CollectionRows(docs, t, ct);
        var shared = await SharedWarehouse(f.Warehouse, t, ct);
        var ends = shared ? await Rows("SELECT * FROM dbo.PerakendeGunSonu WHERE AmbarKodu=@warehouse AND Tarih>=@from AND Tarih<=@to AND (@sales=N'' OR GonderenKullanici=@sales) ORDER BY Id", t, ct, ("@warehouse", f.Warehouse), ("@from", f.From), ("@to", f.To), ("@sales", f.Salesperson)) : new();
        var differences = shared ? await Rows($"SELECT * FROM dbo.PerakendeTahsilatKasaFarklari {(t == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ")}WHERE AmbarKodu=@warehouse AND Tarihbas=@from AND Tarihbit=@to ORDER BY Id", t, ct, ("@warehouse", f.Warehouse), ("@from", f.From), ("@to", f.To)) : new();
        var definitions = await Rows("SELECT * FROM dbo.PerakendeOdemeTipleri ORDER BY Id", t, ct);
        // The preview computes this hash without locks and Transfer recomputes it under locks; any
        // change to documents, payments, definitions, day-ends or differences in between makes
        // them differ.
        return (docs, payments, ends, differences, Hash(new { context.Scope, filter = f, versions = docs.Select(d => d.Version), payments, ends, differences, definitions, shared }), shared);
    }
    internal async Task<object> TransferPreview(RetailIncomingFilter f, CancellationToken ct)
    {
        var snap = await Snapshot(f, null, ct); var groups = GroupCollections(snap.payments, false);
        // Attaches earlier recorded actual amounts and differences by currency, customer, accounts
        // and payment type, and fills in customer names.
        foreach (var p in groups) { var actual = snap.differences.FirstOrDefault(d => N(d, "DovizTuru") == N(p, "DovizTuru") && S(d, "CariKodu") == S(p, "CariKodu") && S(d, "KasaKodu") == S(p, "KasaKodu") && S(d, "PosKodu") == S(p, "PosKodu") && N(d, "OdemeTipi") == N(p, "OdemeTipi") && S(d, "Turu") == "Satış"); p["GercekTutar"] = actual?.GetValueOrDefault("GercekTutar"); p["Fark"] = actual?.GetValueOrDefault("Fark"); if (S(p, "CariKodu") != "") { var customer = await Card("Cariler", "Kodu", S(p, "CariKodu"), null, ct); p["CariAdi"] = S(customer, "Adi"); } }
        // Fixed summary rows: name, currency id, payment type, day-end amount column, day-end rate
        // column and whether the row covers returns.
        var defs = new List<object>(); var rules = new[] { ("Nakit TRY", 1, 1, "KasaTry", "", false), ("Nakit USD", 2, 1, "KasaUsd", "KurUsd", false), ("Nakit EUR", 3, 1, "KasaEuro", "KurEuro", false), ("Nakit GBP", 5, 1, "KasaGbp", "KurGbp", false), ("Pos Kredi Kartı 1 TRY", 1, 2, "VisaTry1", "", false), ("Pos Kredi Kartı 2 TRY", 1, 0, "VisaTry2", "", false), ("Nakit TRY -İade", 1, 1, "", "", true), ("Nakit USD -İade", 2, 1, "", "KurUsd", true), ("Nakit EUR -İade", 3, 1, "", "KurEuro", true) };
        foreach (var def in rules)
        {
            // Return rows take BelgeTuru 3 and the others take BelgeTuru above 5, so type 7 sales.
            var rows = snap.payments.Where(p => N(p, "DovizTuru") == def.Item2 && N(p, "OdemeTipi") == def.Item3 && (def.Item6 ? N(p, "BelgeTuru") == 3 : N(p, "BelgeTuru") > 5)).ToList();
            // Currency 1 uses rate 1; others take the highest day-end rate, or 0 when there are
            // none. An empty column name reads as 0 through N, so return rows show no ERP amount.
            var rate = def.Item2 == 1 ? 1 : snap.ends.Select(d => N(d, def.Item5)).DefaultIfEmpty(0).Max(); var actual = snap.ends.Sum(d => N(d, def.Item4));
            defs.Add(new { name = def.Item1, currency = def.Item2 == 1 ? "TRY" : def.Item2 == 2 ? "USD" : def.Item2 == 3 ? "EUR" : "GBP", rate, erp = actual, erpTry = actual * rate, collection = rows.Sum(p => N(p, "DovizTutar")), collectionTry = rows.Sum(p => N(p, "DovizTutar") * N(p, "DovizKuru")), difference = def.Item6 ? 0 : actual - rows.Sum(p => N(p, "DovizTutar")) });
        }
        // The warning text depends on whether the warehouse belongs to this company alone.
        var lines = snap.docs.SelectMany(g => g.Lines.Select(l => new Dictionary<string, object?>(l) { ["Aciklama"] = g.Header.GetValueOrDefault("Aciklama"), ["version"] = g.Version, ["Tarih"] = g.Header["Tarih"], ["No"] = g.Header["No"], ["CariKodu"] = g.Header["CariKodu"], ["TuruYazi"] = N(g.Header, "BelgeTuru") == 3 ? "İade" : "Satış" })); return new { version = snap.version, shared = snap.shared, salesLines = lines, collections = groups, definitions = defs, warnings = snap.shared ? new[] { "Kaynak ERP’de POS iade aktarımı bulunmuyor; bu kayıt varsa tahsilat aktarımı yapılmaz." } : new[] { "Ambar kodu birden fazla şirkette kullanılıyor. Şirket alanı olmayan gün sonu/kasa farkı verileri gösterilemiyor; yalnız satış aktarımı yapılabilir." } };
    }

    /// <summary>
    /// Transfers sales and collections into ERP records in one Serializable transaction. Type 1
    /// moves sales only, type 2 collections only, and 0 both. Hidden transfers need CanHidden, and
    /// a restricted user's own department must be in their access list.
    /// </summary>
    internal async Task<object> Transfer(RetailIncomingTransfer input, CashWriteContext cash, CustomerVoucherContext pos, Func<CancellationToken, Task> reauthorize, CancellationToken ct)
    {
        if (input.Scope != context.Scope || input.Type is < 0 or > 2 || (input.Hidden && !context.CanHidden) || (!context.Access.Unrestricted && !context.Access.Departments.Contains(context.Department))) throw new ErpAccessDeniedException();
        using var t = (SqlTransaction)await db.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The locked snapshot must hash to the version the preview returned.
        var snap = await Snapshot(input.Filter, t, ct); if (input.Version != snap.version) throw new CardRuleException("Aktarım kapsamı, belge, ödeme veya gün sonu verileri değişti. Önizlemeyi yenileyin.", 409);
        // Without day-end scope, only the sales transfer is allowed.
        if (!snap.shared && input.Type != 1) throw new CardRuleException("Ambar kodu birden fazla şirkette kullanılıyor. Şirket alanı olmayan kasa farkı kayıtlarının kapsamı belirlenemedi; yalnız satış aktarımı kullanılabilir.", 409);
        // Documents already flagged Aktarildi and payments already flagged AktarildiTahsilat are
        // left out, so a repeated transfer does not post them again.
        var dueDocs = input.Type == 2 ? new List<RetailIncomingGraph>() : snap.docs.Where(g => g.Header.GetValueOrDefault("Aktarildi") is not true).ToList();
        var duePayments = input.Type == 1 ? new List<Dictionary<string, object?>>() : snap.payments.Where(p => p.GetValueOrDefault("AktarildiTahsilat") is not true).ToList();
        // Materials of every due line are checked up front so an access failure aborts before
        // anything is posted.
        foreach (var g in dueDocs) foreach (var l in g.Lines) _ = await Card("Malzemeler", "MalzemeId", (int)N(l, "MalzemeId"), t, ct);
        if (duePayments.Any(p => N(p, "OdemeTipi") == 2 && N(p, "BelgeTuru") == 3)) throw new CardRuleException("Kaynak ERP'de POS iade aktarımı uygulanmamış. Satış İşlemlerini Aktar seçeneğiyle belgeleri aktarabilirsiniz.", 409);
        // Collections are grouped with types kept apart, so sales and returns post separately.
        // Cash groups post a linked customer receipt and POS groups a POS receipt; other payment
        // types are counted but nothing is written for them.
        var collections = 0; foreach (var p in GroupCollections(duePayments, true))
        {
            if (N(p, "DovizKuru") <= 0) throw new ArgumentException("Tahsilat döviz kuru bulunamadı.");
            // Receipts are dated at the end of the filter range.
            var customer = await Card("Cariler", "Kodu", S(p, "CariKodu"), t, ct); var date = input.Filter.To; var desc = "Perakende Kasa " + input.Description;
            if (N(p, "OdemeTipi") == 1) { var account = await Card("KasaKartlari", "KasaKodu", S(p, "KasaKodu"), t, ct); await new CashDocumentStore(db, cash, timeout, () => { }).SaveLinkedCustomerReceipt(new(N(p, "BelgeTuru") == 3, context.Department, (int)N(customer, "CariId"), (int)N(account, "ID"), date, "", "Perakaende Kasa", N(p, "TryTutar"), N(p, "DovizTutar"), (int)N(p, "DovizTuru"), N(p, "DovizKuru"), desc, true, date, 0, 0), t, ct); }
            else if (N(p, "OdemeTipi") == 2) { var account = await Card("VisaPoslar", "Kodu", S(p, "PosKodu"), t, ct); if (account.GetValueOrDefault("VadeHesabaGecmeGunu") == null) throw new ArgumentException("POS hesaba geçme günü tanımlı değil."); await new CustomerVoucherWriteStore(db, pos, timeout, () => { }).SaveLinkedPosReceipt(new(context.Department, (int)N(customer, "CariId"), (int)N(account, "PosId"), date, "", "Perakaende Kasa", N(p, "TryTutar"), N(p, "DovizTutar"), (int)N(p, "DovizTuru"), N(p, "DovizKuru"), desc, true, date.Date.AddDays((double)N(account, "VadeHesabaGecmeGunu"))), t, ct); }
            collections++;
        }
        if (input.Type != 1)
        {
            // Every snapshot document not yet flagged gets AktarildiTahsilat, including documents
            // with no due payments, before cash differences are recorded.
            foreach (var g in snap.docs.Where(x => x.Header.GetValueOrDefault("AktarildiTahsilat") is not true)) await Write("PerakendeGelenBelgeler", "Id", (int)N(g.Header, "Id"), new() { ["AktarildiTahsilat"] = true }, t, ct);
            await Differences(input, snap.payments, snap.differences, cash, t, ct);
        }
        // Sales invoices are produced per group from RetailIncomingRules.TransferGroup; an empty
        // group raises an error.
        var generated = 0; foreach (var group in dueDocs.GroupBy(g => RetailIncomingRules.TransferGroup(g.Header, input.Merge)))
        {
            var graphs = group.ToList(); var h = graphs[0].Header; var lines = graphs.SelectMany(g => g.Lines).ToList(); if (lines.Count == 0) throw new ArgumentException("Aktarılacak belgede kalem bulunmuyor.");
            var customer = await Card("Cariler", "Kodu", S(h, "CariKodu"), t, ct); var warehouse = await Card("MalzemeAmbarlari", "AmbarKodu", S(h, "AmbarKodu"), t, ct);
            // With merge, lines identical in currency, material, rate, unit, price, factor, VAT,
            // discounts and description become one line with summed quantity. Example: quantities
            // 2 and 3 give 5.
            var normalized = input.Merge ? lines.GroupBy(l => Hash(new[] { S(l, "DovTuru"), S(l, "MalzemeId"), S(l, "DovKuru"), S(l, "Brm"), S(l, "DovBrmFiyat"), S(l, "Carpan"), S(l, "KdvOran"), S(l, "Isk1"), S(l, "Isk2"), S(l, "Aciklama") })).Select(g => { var x = new Dictionary<string, object?>(g.First()); x["Miktar"] = g.Sum(l => N(l, "Miktar")); return x; }).ToList() : lines;
            // Unit prices are converted to local currency with the line rate; a blank unit
            // resolves with factor 1.
            var resolved = new List<SimpleInvoiceResolvedLine>(); foreach (var d in normalized) { var m = await Card("Malzemeler", "MalzemeId", (int)N(d, "MalzemeId"), t, ct); if (N(d, "DovKuru") <= 0) throw new ArgumentException("Kalem döviz kuru bulunamadı."); var u = InvoiceUnits.Resolve(m, new(0, (int)N(d, "MalzemeId"), S(d, "Brm"), N(d, "Miktar"), N(d, "DovBrmFiyat"), N(d, "KdvOran"), Array.Empty<decimal>(), "", S(d, "Brm") == "" ? 1 : 0, S(d, "Brm") == "" ? 1 : N(d, "Carpan"))); resolved.Add(new(new(N(d, "Miktar"), S(d, "Brm"), N(d, "DovBrmFiyat") * N(d, "DovKuru"), N(d, "KdvOran"), new[] { N(d, "Isk1"), N(d, "Isk2"), 0, 0, 0, 0 }, 0, 0, 0, S(d, "Aciklama"), 0, "", null, u.Sequence, u.Factor), m, warehouse)); }
            // Merged invoices are dated at the last millisecond of the first header's day, e.g.
            // 10:15 becomes 23:59:59.999 on the same date; the copy number combines warehouse, end
            // date, customer and currency, while single invoices use warehouse and number.
            var d0 = normalized[0]; decimal rate = N(d0, "DovKuru"); var currency = (int)N(d0, "DovTuru"); var baseDate = (DateTime)h["Tarih"]!; var invoiceDate = input.Merge ? baseDate.Date.AddDays(1).AddMilliseconds(-1) : baseDate; var copy = input.Merge ? S(h, "AmbarKodu") + "_" + input.Filter.To.ToString("yyyyMMdd") + "_" + S(h, "CariKodu") + S(h, "DovTuru") : S(h, "AmbarKodu") + "_" + S(h, "No");
            // Header fields come from the group's first document; returns stay type 3 and
            // everything else becomes 7.
            var invoice = new SimpleInvoiceDocument(copy, "Perakende", invoiceDate, input.Merge ? input.Filter.To : baseDate, input.Merge ? "" : S(h, "Aciklama"), currency, rate, resolved.ToArray(), "Perakende gelen belgeler satış aktarımı", N(h, "BelgeTuru") == 3 ? (short)3 : (short)7, 0, (int)N(h, "PlasiyerId"), 0, false, 0, false, false);
            var saved = await new ErpSimpleSalesInvoiceWriter(db, new(context.Company, context.UserId, context.UserName, context.UserName, context.Department), timeout).Write(invoice, customer, warehouse, company, t, ct);
            // The new invoice id is read from the "id" property of the writer's result.
            var id = JsonSerializer.SerializeToElement(saved).GetProperty("id").GetInt32();
            // Detail rows are paired with normalized lines by index in ID order, so their counts
            // must match.
            var rows = await Rows("SELECT ID,GenelTutar FROM dbo.BelgeDetaylari WHERE BelgeId=@id ORDER BY ID", t, ct, ("@id", id)); if (rows.Count != normalized.Count) throw new InvalidOperationException("ERP kalem sayısı uyuşmuyor.");
            // Currency total is derived back from the local total. Example: GenelTutar 3000 at
            // rate 30 gives 100.
            for (int i = 0; i < rows.Count; i++) await Write("BelgeDetaylari", "ID", (int)N(rows[i], "ID"), new() { ["GizliBelge"] = input.Hidden, ["DovizTuru"] = (short)N(normalized[i], "DovTuru"), ["DovizKuru"] = N(normalized[i], "DovKuru"), ["DovizBirimFiyat"] = N(normalized[i], "DovBrmFiyat"), ["DovizGenelTutar"] = N(rows[i], "GenelTutar") / N(normalized[i], "DovKuru") }, t, ct);
            // GibeGonderildi is set only for unmerged invoices.
            var header = new Dictionary<string, object?> { ["GizliBelge"] = input.Hidden }; if (!input.Merge) header["GibeGonderildi"] = true;
            await Write("Belgeler", "BelgeId", id, header, t, ct);
            await Rows("UPDATE dbo.CariHareketleri SET GizliBelge=@hidden WHERE SirketKodu=@company AND HareketModul=3 AND HareketBelgeId=@id", t, ct, ("@hidden", input.Hidden), ("@company", context.Company), ("@id", id));
            // Source documents are marked transferred with the ERP document id, so later snapshots
            // exclude them.
            foreach (var g in graphs) { await Write("PerakendeGelenBelgeler", "Id", (int)N(g.Header, "Id"), new() { ["Aktarildi"] = true, ["PerakendeErpBelgeId"] = id }, t, ct); await Log(t, g, "Satış aktarımı · ERP belge " + id, false, ct); }
            generated++;
        }
        // Every snapshot document gets a general transfer log entry, whether or not it was posted.
        foreach (var g in snap.docs) await Log(t, g, "Perakende aktarımı", false, ct);
        await reauthorize(ct); await t.CommitAsync(ct); return new { ok = true, salesDocuments = generated, collections };
    }

    /// <summary>
    /// Records cash differences per merged collection group and posts a receipt for new non-zero
    /// differences. Every key the caller sent must still exist among the groups, otherwise the
    /// scope is treated as changed.
    /// </summary>
    private async Task Differences(RetailIncomingTransfer input, List<Dictionary<string, object?>> payments, List<Dictionary<string, object?>> old, CashWriteContext cash, SqlTransaction t, CancellationToken ct)
    {
        var groups = GroupCollections(payments, false);
        if (input.Actual != null && input.Actual.Keys.Any(key => !groups.Any(p => S(p, "key") == key))) throw new ArgumentException("Kasa farkı kapsamı değişti.");
        // Only cash groups are considered, and groups without an entered actual amount are
        // skipped.
        foreach (var p in groups.Where(p => N(p, "OdemeTipi") == 1))
        {
            if (input.Actual == null || !input.Actual.TryGetValue(S(p, "key"), out var actual)) continue;
            // Example: actual 950 against collected 1000 gives -50, which posts a "Kasa Farkı
            // Eksik" receipt of 50.
            var difference = actual - N(p, "DovizTutar");
            var previous = old.SingleOrDefault(d => N(d, "DovizTuru") == N(p, "DovizTuru") && S(d, "CariKodu") == S(p, "CariKodu") && S(d, "KasaKodu") == S(p, "KasaKodu") && S(d, "PosKodu") == S(p, "PosKodu") && N(d, "OdemeTipi") == N(p, "OdemeTipi") && S(d, "Turu") == "Satış");
            // No earlier record and no difference means nothing to store.
            if (previous == null && difference == 0) continue;
            // Inserts a new difference record or updates the matched one; empty codes are stored
            // as NULL.
            await Write("PerakendeTahsilatKasaFarklari", "Id", previous == null ? 0 : (int)N(previous, "Id"), new() { ["Tarihbas"] = input.Filter.From, ["Tarihbit"] = input.Filter.To, ["AmbarKodu"] = input.Filter.Warehouse, ["Turu"] = "Satış", ["DovizTuru"] = p["DovizTuru"], ["CariKodu"] = S(p, "CariKodu") == "" ? null : p["CariKodu"], ["KasaKodu"] = S(p, "KasaKodu") == "" ? null : p["KasaKodu"], ["PosKodu"] = S(p, "PosKodu") == "" ? null : p["PosKodu"], ["OdemeTipi"] = p["OdemeTipi"], ["GercekTutar"] = actual, ["Fark"] = difference, ["DovizKuru"] = p["DovizKuru"] }, t, ct);
            // A receipt is posted only when the record is new and the difference is non-zero, so
            // updating an earlier record does not post again.
            if (previous != null || difference == 0) continue;
            // The receipt's customer is the warehouse card's CariHesapKodu.
            var warehouse = await Card("MalzemeAmbarlari", "AmbarKodu", input.Filter.Warehouse, t, ct); var customer = await Card("Cariler", "Kodu", S(warehouse, "CariHesapKodu"), t, ct); var account = await Card("KasaKartlari", "KasaKodu", S(p, "KasaKodu"), t, ct);
            if (N(p, "DovizKuru") <= 0) throw new ArgumentException("Kasa farkı döviz kuru bulunamadı.");
            var amount = Math.Abs(difference);
            // The sign picks the direction flag and text, while the posted amount is the absolute
            // value converted with the group's rate.
            await new CashDocumentStore(db, cash, timeout, () => { }).SaveLinkedCustomerReceipt(new(difference < 0, context.Department, (int)N(customer, "CariId"), (int)N(account, "ID"), input.Filter.To, "", difference > 0 ? "Kasa Farkı Fazla" : "Kasa Farkı Eksik", amount * N(p, "DovizKuru"), amount, (int)N(p, "DovizTuru"), N(p, "DovizKuru"), (difference > 0 ? "Kasa Farkı Fazla " : "Kasa Farkı Eksik ") + input.Description, true, input.Filter.To, 0, 0), t, ct);
        }
    }
}
