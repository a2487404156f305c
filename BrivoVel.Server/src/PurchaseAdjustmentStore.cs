/*
 * Distributes amounts from source invoices across the lines of a Turu 1 target invoice, and in
 * "difference" mode computes, stores and invoices per-line purchase price differences. The mode
 * string picks the table set: exactly "income" selects one set of header, share and source tables;
 * every other mode, "difference" included, selects the other set, and "difference" mode reads
 * FiyatFarklari instead. Each writing path opens a serializable transaction on the shared
 * connection and loads the affected rows with UPDLOCK,HOLDLOCK. It then compares the client's
 * version string with ForeignTradeStore.Snapshot of those rows through Match, and only after that
 * writes through Write/Exec and logs through Log. Access is enforced twice: in SQL by Authorized
 * inside Invoices and ReferenceRows, and in memory by Allowed on loaded rows.
 */
using Microsoft.Data.SqlClient;
using System.Data;
using BrivoVel.Application;
using System.Text.Json;
namespace BrivoVel.Server;

internal sealed class PurchaseAdjustmentStore
{
    /// <summary>
    /// All commands and transactions run on con, so callers must not run other commands on it
    /// concurrently; timeout is applied to every command built here.
    /// </summary>
    private SqlConnection con; private BankContext context; private string mode; private int timeout;
    public PurchaseAdjustmentStore(SqlConnection c, BankContext context, string mode, int timeout) { con = c; this.context = context; this.mode = mode; this.timeout = timeout; }
    /// <summary>
    /// True only for the exact string "income"; "difference" and any other value yield false and so
    /// pick the non-income table and column names below.
    /// </summary>
    private bool Income => mode == "income";
    /// <summary>
    /// These properties return fixed literals that are spliced into SQL inside brackets, so only
    /// these names ever reach the query text.
    /// </summary>
    private string HeaderTable => Income ? "BelgeHizmetDagitma" : "BelgeMasrafDagitma";
    private string ShareTable => Income ? "BelgeHizmetDagilimTablosu" : "BelgeMasrafDagilimTablosu";
    private string SourceTable => Income ? "BelgeHizmetGeliriDagitilanHizmetFaturalari" : "BelgeMasrafDagitilanHizmetFaturalari";
    private string GroupKey => Income ? "BelgeHizmetDagitmaId" : "BelgeMasrafDagitmaId";
    private string AmountField => Income ? "Gelir" : "Masraf";
    private string DetailAmount => Income ? "YansiyanFiyatFarkiHizmetBedeliGelirleri" : "YansiyanGiderlerNet";
    /// <summary>
    /// A missing key, null or DBNull all read as 0, so absent IDs or amounts compare equal to zero
    /// throughout; other values go through Convert.ToDecimal and throw if not numeric.
    /// </summary>
    private static decimal N(Dictionary<string, object?> r, string k) => r.GetValueOrDefault(k) is null or DBNull ? 0m : System.Convert.ToDecimal(r[k]);
    /// <summary>
    /// A missing key or null gives "", and DBNull also converts to an empty string, so callers can
    /// test emptiness with one check.
    /// </summary>
    private static string S(Dictionary<string, object?> r, string k) => System.Convert.ToString(r.GetValueOrDefault(k)) ?? "";
    /// <summary>
    /// With save false this is a preview: it runs every check and the allocation, then commits
    /// without writing, which releases the locks taken while reading.
    /// </summary>
    internal async Task<object> Save(PurchaseAdjustmentSave input, CancellationToken ct, bool save = true)
    {
        // Bounds: a positive invoice id, 1 to 100 sources, at most 10000 line ids and a
        // description of at most 4000 characters; LineIds must be non-null even in income mode
        // where it is ignored.
        if (input.InvoiceId <= 0 || input.LineIds == null || input.Sources == null || input.Sources.Length == 0 || input.Sources.Length > 100 || input.LineIds.Length > 10000 || input.Description?.Length > 4000) throw new ArgumentException("Alım faturası, malzemeler ve hizmet faturaları seçin.");
        // Duplicate source ids are rejected, so each source invoice contributes exactly one source
        // row per distribution.
        if (input.Sources.Select(s => s.Id).Distinct().Count() != input.Sources.Length) throw new ArgumentException("Aynı hizmet faturası tekrar seçilemez.");
        // Serializable isolation plus the UPDLOCK,HOLDLOCK hints on the reads below keeps the rows
        // read here stable until commit or rollback.
        await using var tx = await con.BeginTransactionAsync(IsolationLevel.Serializable, ct); var t = (SqlTransaction)tx;
        try
        {
            // TargetGraph rejects anything but an invoice with Turu 1 and Durumu 0, and its
            // version covers the invoice, its lines and the share rows already pointing at it.
            var g = await TargetGraph(input.InvoiceId, t, ct); Match(input.Version, g.Version);
            // One distribution per target invoice: any existing share row for this BelgeId blocks
            // a second one with 409.
            if (g.Shares.Count > 0) throw new CardRuleException("Bu alım faturası zaten yansıtılmış. Mevcut yansıtmayı inceleyin.", 409);
            // Only lines with a nonzero GirisCikisKodu are eligible; income mode takes all of
            // them, while the other mode keeps only the ids the caller listed.
            var existingLines = g.Lines.Where(l => N(l, "GirisCikisKodu") != 0).ToList(); var lines = Income ? existingLines : existingLines.Where(l => input.LineIds.Contains((int)N(l, "ID"))).ToList();
            if (!Income && (lines.Count != input.LineIds.Length || input.LineIds.Distinct().Count() != input.LineIds.Length)) throw new ErpAccessDeniedException();
            var sources = new List<(Dictionary<string, object?> Invoice, decimal Net, decimal Amount)>();
            // Sources are processed in ascending id order, so the locks on source invoices are
            // taken in the same order by every save.
            foreach (var source in input.Sources.OrderBy(s => s.Id))
            {
                var invoice = await Invoice(source.Id, t, ct); var type = N(invoice, "Turu");
                // Income sources must have Turu 9, other sources Turu 1 or 4, and all must still
                // have Durumu 0.
                if (N(invoice, "Durumu") != 0 || (Income ? type != 9 : (type != 1 && type != 4))) throw new CardRuleException("Hizmet faturası türü veya durumu değişti.", 409);
                // SourceState's version covers the source invoice, its lines and its earlier
                // source rows, and it must equal the version the client received from Candidates.
                var state = await SourceState(invoice, t, ct); Match(source.Version, state.Version);
                // A Turu 1 source qualifies only if it has at least one Turu 1 detail line whose
                // material has Turu 4; those same lines define its total in SourceTotal.
                if (!Income && type == 1 && (await Read(t, $"SELECT d.ID FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.BelgeId=@id AND d.Turu=1 AND m.Turu=4", ct, ("@id", source.Id))).Count == 0) throw new CardRuleException("Alım faturasında hizmet satırı bulunmuyor.", 400);
                // A source that already appears as a target in the share table can no longer be
                // distributed.
                var existing = await Read(t, $"SELECT Id FROM dbo.[{ShareTable}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id", ct, ("@id", source.Id));
                if (existing.Count > 0) throw new CardRuleException("Hizmet faturası artık seçim için uygun değil.", 409);
                // The amount actually taken is decided by PurchaseAdjustmentRules.SourceAmount
                // from the requested amount, the remaining amount and the total; zero or negative
                // results are dropped silently.
                var amount = PurchaseAdjustmentRules.SourceAmount(source.Amount, state.Remaining, state.Total);
                if (amount > 0) sources.Add((invoice, state.Total, amount));
            }
            if (sources.Count == 0) throw new ArgumentException("Yansıtılacak pozitif hizmet tutarı bulunmuyor.");
            // The summed source amounts are split over the chosen lines by
            // PurchaseAdjustmentRules.Allocate, weighted by data from each line's Net and
            // AnaMiktari.
            var shares = PurchaseAdjustmentRules.Allocate(sources.Sum(s => s.Amount), lines.Select(l => new PurchaseAllocationLine((int)N(l, "ID"), N(l, "Net"), N(l, "AnaMiktari"))).ToArray());
            if (!save) { await tx.CommitAsync(ct); return new { Total = sources.Sum(s => s.Amount), Shares = shares.Select(s => new { Id = s.Id, Amount = s.Amount, UnitAmount = s.UnitAmount }), Sources = sources.Count, Lines = lines.Count }; }
            // Write with id 0 inserts, and the returned identity becomes the group id stored in
            // every source and share row below.
            int group = await Write(t, HeaderTable, "Id", 0, new Dictionary<string, object?> { ["SirketKodu"] = context.Company, ["Tarih"] = DateTime.Now, ["Açıklama"] = input.Description ?? "", ["KayitEden"] = context.UserName + " · Web App" }, ct);
            // ToplamTutar keeps the source's full total and DagitilanTutar the part used here;
            // SourceState and List subtract the DagitilanTutar values from the total to get what
            // remains.
            foreach (var s in sources) await Write(t, SourceTable, "Id", 0, new Dictionary<string, object?> { ["SirketKodu"] = context.Company, [GroupKey] = group, ["BelgeId"] = s.Invoice["BelgeId"], ["FaturaNo"] = s.Invoice["No"], ["ToplamTutar"] = s.Net, ["DagitilanTutar"] = s.Amount, ["Aciklama"] = "" }, ct);
            foreach (var share in shares)
            {
                // Single throws if an allocated id is not among the selected lines, which would
                // roll back the whole save.
                var invoice = lines.Single(l => N(l, "ID") == share.Id);
                // Each share row stores the amount both in AmountField and in "Toplam"+AmountField
                // with Miktar 1, and marks HizmetBelgeId as -1 with an empty HizmetFaturaNo.
                await Write(t, ShareTable, "Id", 0, new Dictionary<string, object?> { ["SirketKodu"] = context.Company, [GroupKey] = group, ["BelgeId"] = input.InvoiceId, ["FaturaNo"] = g.Header["No"], ["CariKodu"] = g.Header["CariKodu"], ["HizmetBelgeId"] = -1, ["HizmetFaturaNo"] = "", ["MalzemeKodu"] = invoice["MalzemeKodu"], ["MalzemeId"] = invoice["MalzemeId"], ["KalemId"] = share.Id, ["Miktar"] = 1m, [AmountField] = share.Amount, ["Toplam" + AmountField] = share.Amount, ["Aciklama"] = "" }, ct);
                // Recalculate runs after the share insert, so its sum already includes this share;
                // the per-unit value passed on is that sum over AnaMiktari, e.g. 120 over 40 gives
                // 3.
                var dist = await Recalculate(t, invoice, ct); if (input.AssignPrice) await AssignPrice(t, invoice, dist / N(invoice, "AnaMiktari"), input.ExcludeVat, ct);
            }
            // The log entry and the commit come last, so a failure anywhere above leaves no
            // header, source, share, line or price change behind.
            await Log(t, group, Income ? "Hizmet fiyat farkı yansıtma" : "Alım masraf yansıtma", ct); await tx.CommitAsync(ct);
            return new { id = group, saved = true, total = sources.Sum(s => s.Amount), message = "Yansıtma kaydedildi." };
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Sums every share row for the line, across all groups, and writes that total and its per-unit
    /// value into the line's DetailAmount columns; Save and Command both call it, so the line
    /// always mirrors the shares that still exist.
    /// </summary>
    private async Task<decimal> Recalculate(SqlTransaction t, Dictionary<string, object?> line, CancellationToken ct)
    {
        var distRows = await Read(t, $"SELECT SUM([{AmountField}]) Total FROM dbo.[{ShareTable}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND KalemId=@id", ct, ("@id", line["ID"])); var amount = N(distRows[0], "Total"); var ana = N(line, "AnaMiktari");
        // A nonzero total on a line with AnaMiktari 0 cannot be turned into a unit value, so the
        // transaction is aborted with 409.
        if (amount != 0 && ana == 0) throw new CardRuleException("Bağlı satırın ana miktarı sıfır; işlem geri alındı.", 409);
        // A total of 90 on AnaMiktari 30 stores 90 and 3; a total of 0 stores 0 for both without
        // dividing.
        await Write(t, "BelgeDetaylari", "ID", (int)N(line, "ID"), new Dictionary<string, object?> { [DetailAmount] = amount, [DetailAmount + "Fiyat"] = amount == 0 ? 0 : amount / ana }, ct); return amount;
    }
    /// <summary>
    /// Replaces the material's active generic purchase price (Turu 1, all customer filters '*')
    /// with one computed by PurchaseAdjustmentRules.PurchasePrice, numbering the new row through
    /// ErpNumbering.
    /// </summary>
    private async Task AssignPrice(SqlTransaction t, Dictionary<string, object?> line, decimal unitAmount, bool excludeVat, CancellationToken ct)
    {
        // Lines whose unit net is zero or negative get no new price.
        if (N(line, "Net") / N(line, "AnaMiktari") <= 0) return;
        var price = PurchaseAdjustmentRules.PurchasePrice(N(line, "Net"), N(line, "AnaMiktari"), unitAmount, Income, excludeVat, N(line, "AlisKdv"));
        var scope = new ErpNumberScope(context.Company, context.UserId, S(line, "MaterialDepartment"), 1, 101); var options = await ErpNumbering.Read(con, t, scope, ct, true);
        // The current user's dynamic numbering option wins; otherwise the standard option is used.
        var number = options.FirstOrDefault(o => o.Mode == "dynamic" && o.UserId == context.UserId) ?? options.FirstOrDefault(o => o.Mode == "standard");
        if (number == null || number.Preview.Length == 0) throw new CardRuleException("Alış fiyatı için ERP numara şablonu bulunamadı.", 409);
        // Every active generic Turu 1 price for the material is switched off before the insert, so
        // the new row is the only active one with these filters.
        await Exec(t, "UPDATE dbo.Fiyatlar SET Aktif=0 WHERE SirketKodu=@company AND MalzemeId=@material AND Turu=1 AND Aktif=1 AND CariKodu='*' AND CariGrupKodu='*' AND CariAltGrupKodu='*'", ct, ("@material", line["MalzemeId"]));
        // The new price is valid from January 1 of the current year up to DateTime.MaxValue and is
        // stored with KdvDahil false.
        await Write(t, "Fiyatlar", "Id", 0, new Dictionary<string, object?> { ["No"] = number.Preview, ["SirketKodu"] = context.Company, ["MalzemeId"] = line["MalzemeId"], ["Fiyat"] = price, ["Turu"] = 1, ["Aktif"] = true, ["Aciklama"] = Income ? "Hizmet Geliri Fiyat Farkı Yansıtmadan" : "Satınalma Masraf Yansıtmadan", ["KdvDahil"] = false, ["BaslangicTarihi"] = new DateTime(DateTime.Today.Year, 1, 1), ["BitisTarihi"] = DateTime.MaxValue, ["BolumKodu"] = line["MaterialDepartment"], ["CariKodu"] = "*", ["CariGrupKodu"] = "*", ["CariAltGrupKodu"] = "*", ["OzelKodu"] = "", ["DovizTuru"] = 1, ["KayıtTarihi"] = DateTime.Now }, ct);
        // The number is consumed after the price row is inserted and in the same transaction, so a
        // rollback also keeps the number unused.
        await ErpNumbering.Consume(con, t, scope, number.Mode, number.Id, number.Preview, ct, false);
    }
    /// <summary>
    /// Outside "difference" mode the only accepted action is "delete", which undoes a whole
    /// distribution group.
    /// </summary>
    internal async Task<object> Command(PurchaseAdjustmentCommand input, CancellationToken ct)
    {
        if (input.Id <= 0) throw new ArgumentException("Kayıt seçin.");
        if (mode == "difference") return await DifferenceCommand(input, ct);
        if (input.Action != "delete") throw new ArgumentException("Yansıtma komutu geçersiz.");
        await using var tx = await con.BeginTransactionAsync(IsolationLevel.Serializable, ct); var t = (SqlTransaction)tx;
        try
        {
            // input.Id is the id of a source row; RecordGraph resolves it to the group and loads
            // every row of that group.
            var g = await RecordGraph(input.Id, t, ct); Match(input.Version, g.Version); int group = (int)N(g.Header, "Id");
            // Source, share and header rows of the group are removed in one batch; the share
            // delete must run before Recalculate so the recomputed sums exclude them.
            await Exec(t, $"DELETE dbo.[{SourceTable}] WHERE SirketKodu=@company AND [{GroupKey}]=@id; DELETE dbo.[{ShareTable}] WHERE SirketKodu=@company AND [{GroupKey}]=@id; DELETE dbo.[{HeaderTable}] WHERE SirketKodu=@company AND Id=@id", ct, ("@id", group));
            // Each affected line is recalculated once; a share whose line no longer exists aborts
            // with 409.
            foreach (var id in g.Shares.Select(s => (int)N(s, "KalemId")).Distinct()) { var line = g.Lines.SingleOrDefault(l => N(l, "ID") == id) ?? throw new CardRuleException("Bağlı malzeme satırı bulunamadı; işlem geri alındı.", 409); await Recalculate(t, line, ct); }
            await Log(t, group, Income ? "Hizmet fiyat farkı yansıtma geri al" : "Alım masraf yansıtma geri al", ct); await tx.CommitAsync(ct);
            // Prices created by AssignPrice are not reverted, which is why the reply lists the
            // distinct material codes to check.
            return new { deleted = true, message = "Yansıtma geri alındı. Yansıtma sırasında atanmış alış fiyatlarını malzeme fiyat kayıtlarından kontrol edin.", materials = g.Shares.Select(r => S(r, "MalzemeKodu")).Distinct() };
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }
    private async Task<List<Dictionary<string, object?>>> Read(SqlTransaction? t, string sql, CancellationToken ct, params (string, object?)[] args) => await SqlRowReader.Read(con, t, sql, timeout, ct, args.Prepend(("@company", context.Company)).ToArray());
    private string Authorized(SqlCommand q) { if (context.Access.Unrestricted) return "1=1"; string F(string field, IEnumerable<string> values, string prefix, bool empty) { var v = values.ToArray(); if (v.Length > 500) throw new ErpAccessDeniedException(); var p = v.Select((x, i) => { var n = "@" + prefix + i; q.Parameters.AddWithValue(n, x); return n; }).ToArray(); return "(" + (empty ? $"{field} IS NULL OR {field}=N'' OR " : "") + (p.Length == 0 ? "1=0" : $"{field} IN(" + string.Join(',', p) + ")") + ")"; } return F("b.BolumKodu", context.Access.Departments, "bdep", false) + " AND " + F("b.YetkiKodu", context.Access.Codes, "bcode", true) + " AND " + F("cu.YetkiKodu", context.Access.Codes, "ccode", true) + " AND " + F("cu.BolumKodu", context.Access.Departments, "cdep", true) + (context.Access.HiddenTypes.Count == 0 ? "" : " AND (cu.Turu IS NULL OR cu.Turu NOT IN(" + string.Join(',', context.Access.HiddenTypes) + "))"); }
    /// <summary>
    /// Callers pass condition text that refers to their own parameters in args; locked adds
    /// UPDLOCK,HOLDLOCK on Belgeler, and rows come ordered by Tarih then BelgeId.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Invoices(SqlTransaction? t, string condition, bool locked, CancellationToken ct, params (string, object?)[] args)
    {
        using var q = new SqlCommand { Connection = con, Transaction = t, CommandTimeout = timeout }; q.Parameters.AddWithValue("@company", context.Company); foreach (var (name, value) in args) q.Parameters.AddWithValue(name, value ?? DBNull.Value);
        q.CommandText = "SELECT b.*,cu.Kodu CariKodu,cu.Adi CariAdi FROM dbo.Belgeler b " + (locked ? "WITH(UPDLOCK,HOLDLOCK) " : "") + " LEFT JOIN dbo.Cariler cu ON cu.CariId=b.CariId AND cu.SirketKodu=b.SirketKodu WHERE b.SirketKodu=@company AND " + Authorized(q) + " AND " + condition + " ORDER BY b.Tarih,b.BelgeId";
        return await MaterialService.Read(q, ct);
    }
    /// <summary>
    /// In-memory counterpart of Authorized for any row with BolumKodu and YetkiKodu; here an empty
    /// department also passes.
    /// </summary>
    private bool Allowed(Dictionary<string, object?> r) => context.Access.Unrestricted || ((string.IsNullOrEmpty(S(r, "BolumKodu")) || context.Access.Departments.Contains(S(r, "BolumKodu"))) && (string.IsNullOrEmpty(S(r, "YetkiKodu")) || context.Access.Codes.Contains(S(r, "YetkiKodu"))));
    /// <summary>
    /// Loads an invoice's detail lines with Turu below 10, joined to their material, and takes row
    /// locks only when a transaction is given.
    /// </summary>
    private async Task<List<Dictionary<string, object?>>> Lines(int invoice, SqlTransaction? t, CancellationToken ct)
    {
        var rows = await Read(t, "SELECT d.*,m.MalzemeId ScopedMaterialId,m.Kodu MalzemeKodu,m.Adi MalzemeAdi,m.AlisKdv,m.BolumKodu MaterialDepartment,m.YetkiKodu MaterialCode FROM dbo.BelgeDetaylari d " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + " LEFT JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.SirketKodu=@company AND d.BelgeId=@id AND d.Turu<10 ORDER BY d.ID", ct, ("@id", invoice));
        // ScopedMaterialId is 0 when the LEFT JOIN found no material, so a line with an unknown
        // material stops the whole operation.
        if (rows.Any(r => N(r, "ScopedMaterialId") == 0)) throw new CardRuleException("Belge satırının malzeme kaydı bulunamadı. İşlem yapılmadı.", 409);
        // Both the line's own department and code and its material's department and code must pass
        // Allowed, or access is denied.
        if (rows.Any(r => !Allowed(r) || !Allowed(new() { ["BolumKodu"] = r["MaterialDepartment"], ["YetkiKodu"] = r["MaterialCode"] }))) throw new ErpAccessDeniedException();
        return rows;
    }
    /// <summary>
    /// Exactly one visible row is required; a missing or hidden invoice both end in
    /// ErpAccessDeniedException, and the row is locked only inside a transaction.
    /// </summary>
    private async Task<Dictionary<string, object?>> Invoice(int id, SqlTransaction? t, CancellationToken ct) { var rows = await Invoices(t, "b.BelgeId=@id", t != null, ct, ("@id", id)); if (rows.Count != 1) throw new ErpAccessDeniedException(); return rows[0]; }
    internal async Task<List<Dictionary<string, object?>>> List(CancellationToken ct)
    {
        // Runs without a transaction; visible holds every invoice the user may see, keyed by
        // BelgeId, and is used to filter all rows below.
        var source = await Invoices(null, "1=1", false, ct); var visible = source.ToDictionary(r => (int)N(r, "BelgeId"));
        // Difference records are shown only when their FaturaId invoice is visible, and each row
        // is given a lowercase "id" for the client.
        if (mode == "difference") { var rows = await Read(null, "SELECT * FROM dbo.FiyatFarklari WHERE SirketKodu=@company ORDER BY Tarih,Id", ct); return rows.Where(r => visible.ContainsKey((int)N(r, "FaturaId"))).Select(r => { r["id"] = r["Id"]; return r; }).ToList(); }
        var shares = await Read(null, "SELECT * FROM dbo.[" + ShareTable + "] WHERE SirketKodu=@company ORDER BY Id", ct); var sources = await Read(null, "SELECT * FROM dbo.[" + SourceTable + "] WHERE SirketKodu=@company ORDER BY Id", ct);
        // A group is hidden as a whole if any of its share or source rows points at an invoice the
        // user cannot see.
        var allowedGroups = sources.Select(r => (int)N(r, GroupKey)).ToHashSet(); allowedGroups.RemoveWhere(g => shares.Any(r => (int)N(r, GroupKey) == g && !visible.ContainsKey((int)N(r, "BelgeId")))); allowedGroups.RemoveWhere(g => sources.Any(r => (int)N(r, GroupKey) == g && !visible.ContainsKey((int)N(r, "BelgeId"))));
        // Kalan Tutar subtracts every source row of that BelgeId, across all groups, from this
        // row's ToplamTutar; for example a total of 1000 used by 300 and 200 shows 500 on both
        // rows.
        return sources.Where(r => allowedGroups.Contains((int)N(r, GroupKey)) && visible.ContainsKey((int)N(r, "BelgeId"))).Select(r => { var b = visible[(int)N(r, "BelgeId")]; r["Tarih"] = b["Tarih"]; r["CariKodu"] = b["CariKodu"]; r["CariAdi"] = b["CariAdi"]; r["Kalan Tutar"] = N(r, "ToplamTutar") - sources.Where(s => N(s, "BelgeId") == N(r, "BelgeId")).Sum(s => N(s, "DagitilanTutar")); r["id"] = r["Id"]; return r; }).ToList();
    }
    /// <summary>
    /// Lists at most 100 pickable invoices for the "targets" or "sources" side; it is not available
    /// in "difference" mode.
    /// </summary>
    internal async Task<object> Candidates(string kind, string search, CancellationToken ct)
    {
        if (mode == "difference" || kind is not ("targets" or "sources")) throw new ArgumentException("Seçim türü geçersiz.");
        // Only invoices with Durumu 0 that are not already a target in the share table are
        // offered. An empty search matches all, otherwise it is a substring match on number,
        // customer code or name. Sources also get their total, remaining amount and version, which
        // Save later checks again.
        string condition = kind == "targets" ? "b.Turu=1" : (Income ? "b.Turu=9" : "(b.Turu=4 OR (b.Turu=1 AND EXISTS(SELECT 1 FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.BelgeId=b.BelgeId AND d.SirketKodu=b.SirketKodu AND d.Turu=1 AND m.Turu=4)))"); var rows = await Invoices(null, condition + $" AND b.Durumu=0 AND NOT EXISTS(SELECT 1 FROM dbo.[{ShareTable}] a WHERE a.BelgeId=b.BelgeId AND a.SirketKodu=b.SirketKodu) AND (@search=N'' OR CHARINDEX(@search,b.No)>0 OR CHARINDEX(@search,cu.Kodu)>0 OR CHARINDEX(@search,CONVERT(nvarchar(max),cu.Adi))>0)", false, ct, ("@search", search)); var selected = rows.Take(100).ToList(); foreach (var row in selected) { if (kind == "sources") { var state = await SourceState(row, null, ct); row["Tutar"] = state.Total; row["KalanTutar"] = state.Remaining; row["version"] = state.Version; } else row["Tutar"] = row.GetValueOrDefault("GenelToplam"); row["id"] = row["BelgeId"]; row["FaturaNo"] = row["No"]; }
        // Only the listed keys are sent, and truncated reports whether more than 100 rows matched.
        return new { items = selected.Select(r => PalletReportStore.Wire(r.Where(p => new[] { "id", "BelgeId", "FaturaNo", "Tarih", "CariKodu", "CariAdi", "Tutar", "KalanTutar", "Aciklama", "version" }.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value))), paged = false, truncated = rows.Count > 100 };
    }
    /// <summary>
    /// Income sources and Turu 4 sources use the invoice's GenelToplam; Turu 1 sources sum only the
    /// GenelTutar of Turu 1 lines whose material has Turu 4.
    /// </summary>
    private async Task<decimal> SourceTotal(Dictionary<string, object?> invoice, SqlTransaction? t, CancellationToken ct)
    {
        if (Income || N(invoice, "Turu") == 4) return N(invoice, "GenelToplam");
        var rows = await Read(t, "SELECT SUM(d.GenelTutar) Total FROM dbo.BelgeDetaylari d JOIN dbo.Malzemeler m ON m.MalzemeId=d.MalzemeId AND m.SirketKodu=d.SirketKodu WHERE d.BelgeId=@id AND d.SirketKodu=@company AND d.Turu=1 AND m.Turu=4", ct, ("@id", invoice["BelgeId"]));
        // With no matching lines SUM is NULL, which N turns into 0.
        return N(rows[0], "Total");
    }
    private async Task<(decimal Total, decimal Remaining, string Version)> SourceState(Dictionary<string, object?> invoice, SqlTransaction? t, CancellationToken ct)
    {
        // Loading the lines also enforces access to them and puts them into the version.
        var lines = await Lines((int)N(invoice, "BelgeId"), t, ct);
        var rows = await Read(t, "SELECT * FROM dbo.[" + SourceTable + "] " + (t == null ? "" : "WITH(UPDLOCK,HOLDLOCK) ") + "WHERE SirketKodu=@company AND BelgeId=@id ORDER BY Id", ct, ("@id", invoice["BelgeId"]));
        var total = await SourceTotal(invoice, t, ct);
        // Remaining is the total minus every DagitilanTutar already recorded for this invoice; the
        // version covers the invoice, its lines and those source rows.
        return (total, total - rows.Sum(r => N(r, "DagitilanTutar")), ForeignTradeStore.Snapshot([invoice, .. lines, .. rows]));
    }
    /// <summary>
    /// Loads a target invoice for Save or Open; Sources and Related stay empty, so its version
    /// covers only the header, the lines and the existing share rows.
    /// </summary>
    private async Task<Graph> TargetGraph(int id, SqlTransaction? t, CancellationToken ct)
    {
        var invoice = await Invoice(id, t, ct); if (N(invoice, "Turu") != 1 || N(invoice, "Durumu") != 0) throw new CardRuleException("Geçerli alım faturası seçin.", 400); var lines = await Lines(id, t, ct); var rows = await Read(t, "SELECT * FROM dbo.[" + ShareTable + "] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BelgeId=@id ORDER BY Id", ct, ("@id", id));
        return new(invoice, lines, rows, [],[]);
    }
    /// <summary>
    /// Loads a whole distribution group from one of its source row ids, and fails with access
    /// denied if the source row is missing.
    /// </summary>
    private async Task<Graph> RecordGraph(int id, SqlTransaction? t, CancellationToken ct)
    {
        var recordRows = await Read(t, "SELECT * FROM dbo.[" + SourceTable + "] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Id=@id", ct, ("@id", id)); if (recordRows.Count != 1) throw new ErpAccessDeniedException(); int group = (int)N(recordRows[0], GroupKey);
        var header = await Read(t, "SELECT * FROM dbo.[" + HeaderTable + "] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Id=@group", ct, ("@group", group)); if (header.Count != 1) throw new CardRuleException("Yansıtma başlığı bulunamadı.", 409);
        var shares = await Read(t, $"SELECT * FROM dbo.[{ShareTable}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{GroupKey}]=@group ORDER BY Id", ct, ("@group", group));
        var sources = await Read(t, $"SELECT * FROM dbo.[{SourceTable}] WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND [{GroupKey}]=@group ORDER BY Id", ct, ("@group", group));
        var lines = new List<Dictionary<string, object?>>(); var related = new List<Dictionary<string, object?>>();
        // Every invoice referenced by a share or source row is loaded in ascending id order, and
        // any invoice the user cannot see denies access to the whole group.
        foreach (var invoice in shares.Concat(sources).Select(r => (int)N(r, "BelgeId")).Distinct().Order()) { related.Add(await Invoice(invoice, t, ct)); lines.AddRange(await Lines(invoice, t, ct)); }
        return new(header[0], lines, shares, sources, related);
    }
    /// <summary>
    /// Reads one record for display. In "difference" mode id is a FiyatFarklari id; otherwise a
    /// negative id opens the group of source row -id and a positive id opens a target invoice.
    /// </summary>
    internal async Task<object> Open(int id, string scope, CancellationToken ct)
    {
        if (id == 0) throw new ArgumentException("Kayıt seçin.");
        await using var tx = await con.BeginTransactionAsync(IsolationLevel.Serializable, ct); var t = (SqlTransaction)tx;
        var g = mode == "difference" ? await DifferenceGraph(id, t, ct) : id < 0 ? await RecordGraph(-id, t, ct) : await TargetGraph(id, t, ct);
        // The transaction only gives a consistent locked read; committing releases the locks
        // before the reply is built.
        await tx.CommitAsync(ct); return new { scope, version = g.Version, header = PalletReportStore.Wire(g.Header), lines = g.Lines.Select(PalletReportStore.Wire), shares = g.Shares.Select(PalletReportStore.Wire), sources = g.Sources.Select(PalletReportStore.Wire) };
    }
    /// <summary>
    /// Inserts when id is 0 and updates otherwise, returning the row id; decimal values in the
    /// caller's dictionary are replaced in place by SqlRecordSchema.ComputedDecimal before
    /// validation.
    /// </summary>
    private async Task<int> Write(SqlTransaction t, string table, string key, int id, Dictionary<string, object?> values, CancellationToken ct)
    {
        var schema = await SqlRecordSchema.Read(con, t, table, timeout, ct);
        foreach (var name in values.Keys.ToArray()) if (values[name] is decimal value) values[name] = SqlRecordSchema.ComputedDecimal(schema, name, value);
        SqlRecordSchema.Validate(schema, values, id == 0);
        return await SqlRecordWriter.Write(con, t, table, key, id, values, timeout, ct);
    }
    private async Task Exec(SqlTransaction t, string sql, CancellationToken ct, params (string, object?)[] args) { using var q = new SqlCommand(sql, con, t) { CommandTimeout = timeout }; q.Parameters.AddWithValue("@company", context.Company); foreach (var (n, v) in args) q.Parameters.AddWithValue(n, v ?? DBNull.Value); await q.ExecuteNonQueryAsync(ct); }
    /// <summary>
    /// The entity number passed to the log is 7 in "difference" mode, 9 in income mode and 8
    /// otherwise.
    /// </summary>
    private Task Log(SqlTransaction t, int id, string action, CancellationToken ct) => ErpBusinessLog.Write(con,t,timeout,context.Company,context.UserId,context.UserName,3,mode=="difference"?7:(Income?9:8),id,action,false,ct);
    /// <summary>
    /// A plain string comparison; any difference between the client's version and the freshly built
    /// one fails with 409.
    /// </summary>
    private static void Match(string expected, string actual) { if (expected != actual) throw new CardRuleException("Kayıt veya bağlı bilgiler değişti. Yeniden yükleyin.", 409); }
    /// <summary>
    /// Finds reference rows for the same material with Turu 1, newest first. Order rows qualify if
    /// they are the line's own SiparisId or are dated before the day after the line's date. Invoice
    /// rows qualify if dated no later than the line's date. HOLDLOCK without UPDLOCK keeps these
    /// ranges stable without reserving them for update.
    /// </summary>
    private async Task<List<Dictionary<string,object?>>> ReferenceRows(SqlTransaction t,bool orders,Dictionary<string,object?> line,CancellationToken ct)
    {
        await using var q=new SqlCommand{Connection=con,Transaction=t,CommandTimeout=timeout};q.Parameters.AddWithValue("@company",context.Company);q.Parameters.AddWithValue("@material",line["MalzemeId"]);q.Parameters.AddWithValue("@date",line["Tarih"]);q.Parameters.AddWithValue("@order",N(line,"SiparisId"));q.Parameters.AddWithValue("@end",System.Convert.ToDateTime(line["Tarih"]).Date.AddDays(1));
        q.CommandText="SELECT d.* FROM dbo."+(orders?"SiparisDetaylari":"BelgeDetaylari")+" d WITH(HOLDLOCK) JOIN dbo."+(orders?"Siparisler b WITH(HOLDLOCK) ON b.SiparisId=d.SiparisId":"Belgeler b WITH(HOLDLOCK) ON b.BelgeId=d.BelgeId")+" AND b.SirketKodu=d.SirketKodu LEFT JOIN dbo.Cariler cu ON cu.CariId=b.CariId AND cu.SirketKodu=b.SirketKodu WHERE d.SirketKodu=@company AND d.MalzemeId=@material AND d.Turu=1 AND "+(orders?"(d.ID=@order OR d.Tarih<@end)":"d.Tarih<=@date")+" AND "+Authorized(q)+" ORDER BY d.Tarih DESC,d.ID DESC";
        return await MaterialService.Read(q,ct);
    }
    /// <summary>
    /// Version is computed on each access from header, lines, shares, sources and related rows, in
    /// that order.
    /// </summary>
    private sealed record Graph(Dictionary<string, object?> Header, List<Dictionary<string, object?>> Lines, List<Dictionary<string, object?>> Shares, List<Dictionary<string, object?>> Sources, List<Dictionary<string, object?>> Related) { internal string Version => ForeignTradeStore.Snapshot([Header, .. Lines, .. Shares, .. Sources, .. Related]); }
    /// <summary>
    /// Loads a FiyatFarklari record, its invoice through the access-checked Invoice, the detail
    /// rows for that invoice, and as related rows the invoice, its lines and, if one is linked, the
    /// invoice issued for it.
    /// </summary>
    private async Task<Graph> DifferenceGraph(int id,SqlTransaction t,CancellationToken ct)
    {
        var header=await Read(t,"SELECT * FROM dbo.FiyatFarklari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Id=@id",ct,("@id",id)); if(header.Count!=1) throw new ErpAccessDeniedException(); var inv=await Invoice((int)N(header[0],"FaturaId"),t,ct); var lines=await Read(t,"SELECT * FROM dbo.FiyatFarklariDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE FaturaId=@id ORDER BY Id",ct,("@id",inv["BelgeId"]));var related=await Lines((int)N(inv,"BelgeId"),t,ct);related.Insert(0,inv); if(N(header[0],"KesilenFiyatFarkiId")>0) related.Add(await Invoice((int)N(header[0],"KesilenFiyatFarkiId"),t,ct));
        return new(header[0],lines,[],[],related);
    }
    private async Task<object> DifferenceCommand(PurchaseAdjustmentCommand input,CancellationToken ct)
    {
        // Five actions are accepted; anything else is rejected before a transaction is opened.
        if(!new[]{"delete","unlink","approve","reject","clear"}.Contains(input.Action)) throw new ArgumentException("Fiyat farkı komutu geçersiz.");
        await using var tx=await con.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;try
        {
            var g=await DifferenceGraph(input.Id,t,ct);Match(input.Version,g.Version);
            // Delete removes detail rows linked either by record id or by invoice id, then the
            // record; unlink clears the link to the issued invoice; the other three set Onay to
            // true, false or null, record the time, and record the user name only on approve.
            if(input.Action=="delete")await Exec(t,"DELETE dbo.FiyatFarklariDetaylari WHERE FiyatFarklariId=@id OR FaturaId=@invoice; DELETE dbo.FiyatFarklari WHERE SirketKodu=@company AND Id=@id",ct,("@id",input.Id),("@invoice",g.Header["FaturaId"]));
            else if(input.Action=="unlink")await Write(t,"FiyatFarklari","Id",input.Id,new(){["DonusYapildi"]=false,["KesilenFiyatFarkiTutar"]=0m,["KesilenFiyatFarkiId"]=0},ct);
            else await Write(t,"FiyatFarklari","Id",input.Id,new(){["Onay"]=input.Action=="clear"?null:input.Action=="approve",["OnayTarihi"]=DateTime.Now,["Onaylayan"]=input.Action=="approve"?context.UserName+" · Web App":""},ct);
            await Log(t,input.Id,"Alım fiyat farkı · "+input.Action,ct);await tx.CommitAsync(ct);return new{saved=true,message="Fiyat farkı işlemi kaydedildi."};
        }finally{if(tx!=null)await tx.DisposeAsync();}
    }
    /// <summary>
    /// Computes price differences per purchase line; with save false it returns the plans and a
    /// version, and a save with the same inputs must present that version.
    /// </summary>
    internal async Task<object> Calculate(PurchaseDifferenceCalculate input, bool save, CancellationToken ct)
    {
        // Mode must be 0 to 3 and From no later than To; To cannot be on the last representable
        // day because To.Date.AddDays(1) below would overflow.
        if (input.Mode is < 0 or > 3 || input.From > input.To || input.To.Date == DateTime.MaxValue.Date) throw new ArgumentException("Tarih aralığı veya hesaplama türü geçersiz.");
        await using var tx = await con.BeginTransactionAsync(IsolationLevel.Serializable, ct); var t = (SqlTransaction)tx;
        try
        {
            // With an Id the run is limited to that record's invoice, with a date window from the
            // year 2000 to eight days after today, so the record's own From and To are ignored.
            Dictionary<string,object?>? existingHeader=null;if(input.Id>0){var graph=await DifferenceGraph(input.Id,t,ct);existingHeader=graph.Header;}
            var invoices=await Invoices(t,"b.Turu=1 AND b.Tarih>=@from AND b.Tarih<@to AND (@id=0 OR b.BelgeId=@id)",true,ct,("@from",input.Id>0?new DateTime(2000,1,1):input.From.Date),("@to",input.Id>0?DateTime.Today.AddDays(8):input.To.Date.AddDays(1)),("@id",existingHeader==null?0:existingHeader["FaturaId"]));
            var all = new List<Dictionary<string,object?>>(); var plans = new List<DifferencePlan>();
            foreach (var invoice in invoices)
            {
                // More than one FiyatFarklari record for one invoice is refused.
                var lines = await Lines((int)N(invoice, "BelgeId"), t, ct); var old = await Read(t, "SELECT * FROM dbo.FiyatFarklari WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND FaturaId=@id ORDER BY Id", ct, ("@id", invoice["BelgeId"])); if (old.Count > 1) throw new CardRuleException("Faturaya bağlı birden fazla fiyat farkı fişi var. İlgili kayıtların doğrulanması gerekiyor.", 409);
                // Everything read is added to all before the skip test, so preview and save build
                // the version from the same rows.
                var oldDetails = await Read(t, "SELECT * FROM dbo.FiyatFarklariDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE FaturaId=@id ORDER BY Id", ct, ("@id", invoice["BelgeId"])); all.Add(invoice); all.AddRange(lines); all.AddRange(old); all.AddRange(oldDetails);
                // Invoices that already have a record are left alone unless Recheck is set.
                if (old.Count > 0 && !input.Recheck) continue;
                // Differences are summed per VAT bucket; the keys 0, 1, 8 and 18 match the
                // FarkTutariKdvOran columns written later.
                var details = new List<Dictionary<string, object?>>(); var buckets = new Dictionary<int, decimal> { [0] = 0, [1] = 0, [8] = 0, [18] = 0 };
                // Only lines with GirisCikisKodu 1 are priced.
                foreach (var line in lines.Where(l => N(l, "GirisCikisKodu") == 1))
                {
                    var materialId = line["MalzemeId"]; var material = await Read(t, "SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material", ct, ("@material", materialId)); if (material.Count != 1 || !Allowed(material[0])) throw new ErpAccessDeniedException();
                    all.AddRange(material);
                    // Only active generic purchase prices whose validity range contains the
                    // current time are read.
                    var prices = await Read(t, "SELECT * FROM dbo.Fiyatlar WITH(HOLDLOCK) WHERE SirketKodu=@company AND MalzemeId=@material AND Aktif=1 AND Turu=1 AND CariKodu='*' AND CariGrupKodu='*' AND CariAltGrupKodu='*' AND BaslangicTarihi<=@now AND BitisTarihi>=@now ORDER BY ID", ct, ("@material", materialId), ("@now", DateTime.Now));
                    var orders = await ReferenceRows(t,true,line,ct); var purchases = await ReferenceRows(t,false,line,ct);
                    var purchasePrices=prices.Where(Allowed).ToList(); var orderRows=orders.Where(Allowed).ToList(); var purchaseRows=purchases.Where(Allowed).ToList(); all.AddRange(purchasePrices);all.AddRange(orderRows);all.AddRange(purchaseRows);
                    var anaMiktari = N(line,"AnaMiktari"); if (anaMiktari == 0) throw new CardRuleException("Alım satırının ana miktarı sıfır. Hesaplama kaydedilmedi.", 409);
                    var invoicePrice = PurchaseAdjustmentRules.InvoicePrice(N(line,"Net"), anaMiktari);
                    // orderRow is the order line the invoice line refers to; orderBeforeInvoice is
                    // the newest order row dated before the end of the invoice day, since rows
                    // arrive newest first.
                    var orderRow = orderRows.FirstOrDefault(r => N(r, "ID") == N(line, "SiparisId"));
                    var orderBeforeInvoice = orderRows.FirstOrDefault(r => System.Convert.ToDateTime(r["Tarih"]!) < System.Convert.ToDateTime(line["Tarih"]).Date.AddDays(1));
                    // last is the highest active price, not the most recent one.
                    var last = purchasePrices.Count == 0 ? 0 : purchasePrices.Max(r => N(r, "Fiyat"));
                    decimal other = 0m;
                    decimal fallback = 0m;
                    decimal latest = 0m;
                    // Modes 0 and 2 use the linked order's unit price, or else the earlier
                    // order's. Modes 1 and 3 use the price list; when it is empty they use the
                    // newest purchase row. If that is still zero, mode 3 uses the linked order
                    // when present and otherwise the earlier order. Price returns 0 for a missing
                    // row.
                    if (input.Mode is 0 or 2) { if (orderRow != null) other = Price(orderRow); else fallback = Price(orderBeforeInvoice); }
                    else { if (last == 0) { var latestPurchase = purchaseRows.FirstOrDefault(); latest = Price(latestPurchase); if (latest == 0) { if (input.Mode == 3 && orderRow != null) other = Price(orderRow); else fallback = Price(orderBeforeInvoice); } } }
                    // PurchaseAdjustmentRules.Reference makes the final choice among these
                    // candidates for the mode.
                    var reference = PurchaseAdjustmentRules.Reference(input.Mode,invoicePrice,other,fallback,last,latest,orderRow!=null);
                    var diff = PurchaseAdjustmentRules.Difference(N(line,"Net"),anaMiktari,reference);
                    // Lines with no difference produce no detail row and add nothing to any
                    // bucket.
                    if(diff==0)continue;
                    var bucket = PurchaseAdjustmentRules.Bucket(N(material[0],"Kdv")); buckets[bucket] += diff;
                    // BirimFarki is the invoice unit price minus the reference; Miktar is passed
                    // through double before being stored as decimal.
                    details.Add(new Dictionary<string,object?>{["FaturaId"]=invoice["BelgeId"],["FaturaDetayId"]=line["ID"],["MalzemeKodu"]=line["MalzemeKodu"],["MalzemeAdi"]=line["MalzemeAdi"],["Miktar"]=(decimal)(double)anaMiktari,["BirimFarki"]=invoicePrice-reference,["FaturadakiFiyat"]=invoicePrice,["OlmasiGerekenNetFiyat"]=reference,["ToplamFark"]=diff});
                }
                // A plan is kept only when the buckets add up to a positive amount, so an invoice
                // with a net negative difference leaves any existing record unchanged.
                if (buckets.Values.Sum() > 0) plans.Add(new DifferencePlan(invoice, old.SingleOrDefault(), details, buckets));
            }
            // The version covers every invoice, line, record, detail, material, price and
            // reference row read in this run.
            var version = ForeignTradeStore.Snapshot(all);
            if (save)
            {
                // Saving requires that nothing read has changed since the preview that produced
                // input.Version.
                Match(input.Version, version);
                foreach(var plan in plans)
                {
                    var values = new Dictionary<string, object?> { ["FarkTutariKdvOran0"] = plan.Buckets[0], ["FarkTutariKdvOran1"] = plan.Buckets[1], ["FarkTutariKdvOran8"] = plan.Buckets[8], ["FarkTutariKdvOran18"] = plan.Buckets[18], ["FiyatFarki"] = plan.Buckets.Values.Sum() };
                    var id = plan.Existing == null ? 0 : (int)N(plan.Existing, "Id");
                    if (id == 0)
                    {
                        // A new record takes its number, customer and date from the invoice; the
                        // date is the start of the next day minus 901 ms, so an invoice on any day
                        // D gets D 23:59:59.099.
                        values["SirketKodu"] = context.Company; values["FaturaId"] = plan.Invoice["BelgeId"]; values["FisNo"] = plan.Invoice["No"]; values["Tarih"] = System.Convert.ToDateTime(plan.Invoice["Tarih"]).Date.AddDays(1).AddMilliseconds(-901); values["CariKodu"] = plan.Invoice["CariKodu"]; values["CariAdi"] = plan.Invoice["CariAdi"]; values["Olusturan"] = context.UserName + " · Web App"; values["OlusturmaTarihi"] = DateTime.Now; values["DonusYapildi"] = false; values["Aciklama"] = ""; values["FaturaTutari"] = 0m;
                    }
                    else { values["Onay"] = false; values["Aciklama"] = " Yeniden Hesaplandı." + S(plan.Existing!, "Aciklama"); }
                    id = await Write(t, "FiyatFarklari", "Id", id, values, ct);
                    // All old detail rows of the invoice are removed before the new ones are
                    // inserted with the record id, so details never mix two runs.
                    await Exec(t, "DELETE dbo.FiyatFarklariDetaylari WHERE FaturaId=@invoice", ct, ("@invoice", plan.Invoice["BelgeId"]));
                    foreach (var detail in plan.Details) { detail["FiyatFarklariId"] = id; await Write(t, "FiyatFarklariDetaylari", "Id", 0, detail, ct); }
                    await Log(t, id, "Alım fiyat farkı hesaplama", ct);
                }
            }
            await tx.CommitAsync(ct);
            // Returns the number of invoices with plans, the overall amount and each plan's
            // details, whether or not anything was saved.
            return new { saved = save, version, invoices = plans.Count, amount = plans.Sum(p => p.Buckets.Values.Sum()), lines = plans.Select(p => new { invoiceId = p.Invoice["BelgeId"], invoice = p.Invoice["No"], customer = p.Invoice["CariAdi"], amount = p.Buckets.Values.Sum(), details = p.Details.Select(PalletReportStore.Wire) }) };
        }
        finally { if (tx != null) await tx.DisposeAsync(); }
    }
    /// <summary>
    /// Reads the single parameter row, which has no company filter, and with a non-null input also
    /// stores the four difference service codes.
    /// </summary>
    internal async Task<object> Parameters(PurchaseDifferenceParameters? input,string scope,CancellationToken ct)
    {
        await using var tx=await con.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;
        try
        {
            var rows=await Read(t,"SELECT * FROM dbo.FiyatFarkiParametre WITH(UPDLOCK,HOLDLOCK) ORDER BY Id",ct);
            // More than one row is refused.
            if(rows.Count>1)throw new CardRuleException("Birden fazla fiyat farkı parametre kaydı var. İlgili kayıtların doğrulanması gerekiyor.",409);
            var version=ForeignTradeStore.Snapshot(rows);
            if(input!=null)
            {
                Match(input.Version,version);var values=new Dictionary<string,object?>{["FiyatFarki0HizmetKodu"]=input.Code0,["FiyatFarki1HizmetKodu"]=input.Code1,["FiyatFarki8HizmetKodu"]=input.Code8,["FiyatFarki18HizmetKodu"]=input.Code18};
                foreach(var value in values)
                {
                    var code=System.Convert.ToString(value.Value);
                    // Blank codes and codes equal to the stored value are not checked; any other
                    // code must match exactly one material with Turu other than 5 that passes
                    // Allowed.
                    if(!string.IsNullOrWhiteSpace(code) && (rows.Count!=1 || code!=S(rows[0],value.Key)))
                    {
                        var material=await Read(t,"SELECT * FROM dbo.Malzemeler WHERE SirketKodu=@company AND Kodu=@code AND Turu<>5",ct,("@code",code));
                        if(material.Count!=1 || !Allowed(material[0]))throw new CardRuleException("Hizmet kodu bulunamadı veya erişilemiyor: "+code,400);
                    }
                }
                // Inserts when no row exists yet, otherwise updates it; the log entry uses id 0.
                await Write(t,"FiyatFarkiParametre","Id",rows.Count==0?0:(int)N(rows[0],"Id"),values,ct);await Log(t,0,"Alım fiyat farkı parametre kaydet",ct);
            }
            await tx.CommitAsync(ct);
            // The returned row is the one read before any write, or an empty dictionary when none
            // exists.
            return new{saved=input!=null,scope,version,row=rows.SingleOrDefault()??new Dictionary<string,object?>()};
        }
        finally{if(tx!=null)await tx.DisposeAsync();}
    }
    /// <summary>
    /// Returns Net over AnaMiktari, e.g. Net 250 over 10 gives 25; a null row gives 0, and a zero
    /// AnaMiktari aborts with 409.
    /// </summary>
    internal static decimal Price(Dictionary<string,object?>? row)
    {
        if(row==null) return 0m;
        var anaMiktari=N(row,"AnaMiktari");
        if(anaMiktari==0)throw new CardRuleException("Referans satırının ana miktarı sıfır. Hesaplama kaydedilmedi.",409);
        return N(row,"Net")/anaMiktari;
    }

    /// <summary>
    /// Gathers everything needed to draft the invoice for a difference record and fails if the
    /// record is already linked to one. It requires exactly one parameter row and exactly one
    /// visible customer matching the record's CariKodu whose Turu is not hidden.
    /// </summary>
    private async Task<InvoiceSeed> InvoiceSeedState(int id, SqlTransaction t, CancellationToken ct)
    {
        var graph=await DifferenceGraph(id,t,ct);
        if(N(graph.Header,"KesilenFiyatFarkiId")>0)throw new CardRuleException("Bu fiyat farkı için zaten hizmet faturası kesilmiş.",409);
        var parameters=await Read(t,"SELECT * FROM dbo.FiyatFarkiParametre WITH(HOLDLOCK) ORDER BY Id",ct);
        if(parameters.Count!=1)throw new CardRuleException("Önce fiyat farkı hizmet kodlarını tanımlayın.",409);
        var customers=await Read(t,"SELECT * FROM dbo.Cariler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code",ct,("@code",graph.Header["CariKodu"]));
        if(customers.Count!=1||!Allowed(customers[0])||!context.Access.Unrestricted&&context.Access.HiddenTypes.Contains((short)N(customers[0],"Turu")))throw new ErpAccessDeniedException();
        var materials=new List<Dictionary<string,object?>>();var lines=new List<Dictionary<string,object?>>();
        // Each bucket has its own VAT rate on the drafted line: bucket 0 uses 0, 1 uses 1, 8 uses
        // 10 and 18 uses 20.
        foreach(var rule in new[] { (Bucket: 0, Vat: 0), (Bucket: 1, Vat: 1), (Bucket: 8, Vat: 10), (Bucket: 18, Vat: 20) })
        {
            // Buckets with zero or negative amounts get no line.
            var amount=N(graph.Header,"FarkTutariKdvOran"+rule.Bucket);if(amount<=0)continue;
            var code=S(parameters[0],"FiyatFarki"+rule.Bucket+"HizmetKodu");
            if(string.IsNullOrWhiteSpace(code))throw new CardRuleException($"KDV %{rule.Vat} fiyat farkı hizmet kodu tanımlı değil.",400);
            var rows=await Read(t,"SELECT * FROM dbo.Malzemeler WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kodu=@code AND Turu<>5",ct,("@code",code));
            if(rows.Count!=1||!Allowed(rows[0]))throw new CardRuleException("Fiyat farkı hizmet kodu bulunamadı veya erişilemiyor: "+code,400);
            var material=rows[0];materials.Add(material);
            // One drafted line per bucket with quantity 1 and the bucket amount as price and net;
            // for example 100 in bucket 18 gives GenelTutar 100 + 100*20/100 = 120.
            lines.Add(new(){["ID"]=0,["MalzemeId"]=material["MalzemeId"],["Miktar"]=1m,["AnaMiktari"]=1m,["Brm"]=material["Brm1"],["BrmCarpani"]=1m,["BrmSira"]=1,["BrmFiyati"]=amount,["KdvOran"]=rule.Vat,["Net"]=amount,["Brut"]=amount,["GenelTutar"]=amount+amount*rule.Vat/100m,["Aciklama"]=$"% {rule.Vat} Kdv Fiyat Farkları"});
        }
        // A record with no positive bucket cannot be invoiced.
        if(lines.Count==0)throw new CardRuleException("Faturaya aktarılacak pozitif fiyat farkı bulunmuyor.",400);
        // The version covers the record, its details, its related rows, the parameter row, the
        // customer and the service materials.
        List<Dictionary<string,object?>> all=[graph.Header, .. graph.Lines, .. graph.Related, .. parameters, .. customers, .. materials];
        return new(graph.Header,customers[0],materials.ToArray(),lines.ToArray(),ForeignTradeStore.Snapshot(all));
    }
    /// <summary>
    /// Builds the draft under locks and commits at once, which only releases them; SaveInvoice
    /// later checks the returned Version.
    /// </summary>
    internal async Task<InvoiceSeed> PrepareInvoice(int id,CancellationToken ct)
    {
        await using var tx=await con.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;
        try{var state=await InvoiceSeedState(id,t,ct);await tx.CommitAsync(ct);return state;}
        finally{if(tx!=null)await tx.DisposeAsync();}
    }
    /// <summary>
    /// Saves a new invoice through the caller's delegate and links it to the difference record in
    /// the same transaction.
    /// </summary>
    internal async Task<object> SaveInvoice(PurchaseDifferenceInvoice input,Func<InvoiceEditInput,SqlConnection,SqlTransaction,Task<object>> save,CancellationToken ct)
    {
        // Only a new document (Id 0) with Type 9 and Kind "sales" for a positive record id is
        // accepted.
        if(input.Id<=0||input.Document.Id!=0||input.Document.Type!=9||input.Document.Kind!="sales")throw new ArgumentException("Yeni verilen hizmet faturası bekleniyor.");
        await using var tx=await con.BeginTransactionAsync(IsolationLevel.Serializable,ct);var t=(SqlTransaction)tx;
        // The seed is rebuilt inside the transaction and must match the client's version, and the
        // document's customer must be the record's customer. The delegate runs on this connection
        // and transaction, so the new invoice and the link commit or roll back together. Its
        // result is serialized and must have an integer "id", which becomes KesilenFiyatFarkiId.
        try{var state=await InvoiceSeedState(input.Id,t,ct);Match(input.Version,state.Version);if(input.Document.CustomerId!=(int)N(state.Customer,"CariId"))throw new CardRuleException("Fiyat farkı faturasının carisi kaynak fişle aynı olmalıdır.",400);var result=await save(input.Document,con,t);var output=JsonSerializer.SerializeToElement(result);var invoiceId=output.GetProperty("id").GetInt32();await Write(t,"FiyatFarklari","Id",input.Id,new(){["KesilenFiyatFarkiTutar"]=N(state.Difference,"FiyatFarki"),["FiyatFarkiNo"]=input.Document.Number,["KesilenFiyatFarkiId"]=invoiceId,["DonusYapildi"]=true},ct);await Log(t,input.Id,"Alım fiyat farkı hizmet faturası oluştur ve eşleştir",ct);await tx.CommitAsync(ct);return result;}
        finally{if(tx!=null)await tx.DisposeAsync();}
    }
    /// <summary>
    /// Returned by PrepareInvoice: the difference record, the customer, one material and one
    /// drafted line per positive bucket, and the version SaveInvoice must match.
    /// </summary>
    internal sealed record InvoiceSeed(Dictionary<string,object?> Difference,Dictionary<string,object?> Customer,Dictionary<string,object?>[] Materials,Dictionary<string,object?>[] Lines,string Version);
    /// <summary>
    /// One invoice's computed result in Calculate: its existing record if any, the new detail rows
    /// and the per-bucket totals.
    /// </summary>
    private sealed record DifferencePlan(Dictionary<string, object?> Invoice, Dictionary<string, object?>? Existing, List<Dictionary<string, object?>> Details, Dictionary<int, decimal> Buckets);
}
