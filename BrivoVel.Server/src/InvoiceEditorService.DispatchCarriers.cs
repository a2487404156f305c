/*
 * Handles dispatch records (MalzemeFisleri) and the invoices (Belgeler) linked to them. It
 * finishes billing a set of dispatches onto an invoice, and it updates carrier fields in bulk in
 * two steps. DispatchCarrierDraft reads the dispatch/invoice graph and returns a scope string and
 * version stamps. DispatchCarrierSave takes those back, rebuilds the same graph under a
 * serializable transaction, refuses to proceed if any stamp differs, and writes one shared value
 * map to every dispatch and linked invoice. DispatchCandidates lists the dispatches an invoice may
 * take, and for a single dispatch adds a hash built by DispatchSnapshot and DispatchVersion.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// For each source dispatch in the plan, compares the detail rows already written to the
    /// invoice for that dispatch with the selections that point at its lines. It then stamps the
    /// dispatch header, refreshes its totals and logs the change. Sources with no selected line are
    /// skipped without any write.
    /// </summary>
    private async Task CompleteDispatchBilling(SqlConnection c, SqlTransaction t, DispatchBillingPlan plan, int invoiceId, CancellationToken ct)
    {
        foreach (var source in plan.Sources)
        {
            int id = (int)N(source.Header, "Id");
            var billed = await Rows(c, t, "SELECT * FROM dbo.BelgeDetaylari WHERE SirketKodu=@company AND BelgeId=@invoice AND Turu=@type AND IrsaliyeId=@dispatch ORDER BY ID", ct, ("@company", menu.SirketNo), ("@invoice", invoiceId), ("@type", DispatchDocumentTypes.InvoiceType((int)N(source.Header, "Turu"))), ("@dispatch", id));
            // A selection belongs to this source only if its DispatchSourceId equals one of the
            // source's line IDs; selections for other sources are left for their own pass.
            var selected = plan.Selections.Where(l => source.Lines.Any(s => N(s, "ID") == l.DispatchSourceId)).ToArray();
            if (selected.Length == 0) continue;
            // Example: if 3 selections match but only 2 billed rows exist for this dispatch and
            // type, the counts differ and the call throws before anything is written for this
            // source.
            if (billed.Count != selected.Length) throw new CardRuleException("Faturaya taşınan kalem sayısı uyuşmuyor.");
            var values = new Dictionary<string, object?> { ["FaturaId"] = invoiceId, ["DuzeltenKullaniciId"] = menu.AktifKullanici.Id, ["DuzeltenKullaniciAdiSoyadi"] = menu.AktifKullanici.DisplayName + " · Web App", ["DuzeltmeZamani"] = DateTime.Now };
            // FaturaId is kept only for a complete billing. With a partial reference it is removed
            // if the source already has earlier invoices, not every line is selected, or any
            // selected quantity differs from its line's Miktar (e.g. 4 of 10). The header then
            // gets only the editor fields.
            if (plan.Reference.Partial && (source.HasPreviousInvoices || selected.Length != source.Lines.Count || selected.Any(l => l.Quantity != N(source.Lines.Single(s => N(s, "ID") == l.DispatchSourceId), "Miktar")))) values.Remove("FaturaId");
            await Write(c, t, "MalzemeFisleri", "Id", id, values, ct);
            await RefreshDispatchTotals(c, t, source.Header, ct, true);
            await DispatchLog(c, t, id, "faturalaştırdı · Fatura ID: " + invoiceId, source.Header, source.Lines, ct);
        }
    }

    /// <summary>
    /// Builds the graph used by both carrier steps: every selected dispatch, then every distinct
    /// invoice those dispatches point to, each checked for authorization, the GibeGonderildi flag
    /// and the period of its Tarih.
    /// </summary>
    private async Task<DispatchCarrierGraph> DispatchCarriers(SqlConnection c, SqlTransaction t, string kind, int[]? ids, CancellationToken ct)
    {
        var access = await DispatchAuthorize(kind, "edit", ct);
        // DispatchAuthorize runs before this check. Only "sales" or "credit" pass, with 1 to 100
        // positive ids and no repeats; for example [5, 5] is rejected.
        if ((kind is not ("sales" or "credit")) || ids is null || ids.Length is < 1 or > 100 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
            throw new ArgumentException("1–100 farklı satış irsaliyesi seçin.");
        var dispatches = new List<DispatchBillingSnapshot>(); var invoices = new List<DispatchCarrierInvoice>();
        // Ids are processed in ascending order, so the order of graph.Dispatches does not depend
        // on the order the caller sent.
        foreach (var id in ids.Order())
        {
            var (row, details) = await DispatchRecord(c, t, kind, id, access, ct);
            if (Present(row.GetValueOrDefault("GibeGonderildi"))) throw new CardRuleException("GİB'e gönderilmiş irsaliye var; toplu taşıyıcı işlemi uygulanmadı: " + S(row, "No"));
            await DispatchPeriod(c, t, (DateTime)row["Tarih"]!, ct);
            dispatches.Add(new(row, details, "", false));
        }
        // Dispatches with FaturaId 7, 7 and 0 produce a single load of invoice 7; zero or negative
        // values mean no linked invoice.
        foreach (var invoiceId in dispatches.Select(s => (int)N(s.Header, "FaturaId")).Where(id => id > 0).Distinct().Order())
        {
            var invoices_ = await Rows(c, t, "SELECT * FROM dbo.Belgeler WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", invoiceId), ("@company", menu.SirketNo));
            // A missing invoice, or one that belongs to another company, is reported as access
            // denied rather than as not found.
            var row = invoices_.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            // Invoices linked to credit dispatches are authorized and scoped as "sales".
            var invoiceKind = kind == "credit" ? "sales" : kind;
            await Authorize(invoiceKind, true, ct);
            await ValidateInvoiceSnapshotScope(c, t, invoiceKind, row, ct);
            if (Present(row.GetValueOrDefault("GibeGonderildi"))) throw new CardRuleException("Bağlı fatura GİB'e gönderilmiş; toplu taşıyıcı işlemi uygulanmadı: " + S(row, "No"));
            await DispatchPeriod(c, t, (DateTime)row["Tarih"]!, ct);
            var details = await Rows(c, t, "SELECT * FROM dbo.BelgeDetaylari WITH(UPDLOCK,HOLDLOCK) WHERE BelgeId=@id AND Turu<10 AND SirketKodu=@company ORDER BY ID", ct, ("@id", invoiceId), ("@company", menu.SirketNo));
            invoices.Add(new(kind == "credit" ? "sales" : kind, row, details, await LinkedDispatches(c, t, invoiceId, ct)));
        }
        return new(dispatches, invoices);
    }

    /// <summary>
    /// First step of the carrier update. The returned scope, dispatch versions and invoice versions
    /// (keyed by BelgeId) must come back unchanged to DispatchCarrierSave.
    /// </summary>
    internal async Task<object> DispatchCarrierDraft(string kind, int[]? ids, CancellationToken ct)
    {
        if (Demo) throw new CardRuleException("Örnek ortamda taşıyıcı güncellenmez.");
        await DispatchAuthorize(kind, "edit", ct);
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var graph = await DispatchCarriers(c, t, kind, ids, ct);
        // Index 0 always exists, because DispatchCarriers requires at least one id and adds one
        // entry per id.
        var transport = await TransportOptions(c, graph.Dispatches[0].Header, ct, t);
        // With user Id 12 and company Id 3 the scope is "12:3"; the save step compares this exact
        // string.
        var result = new { scope = menu.AktifKullanici.Id + ":" + menu.AktifSirket.Id, dispatches = new DispatchBillingReference(kind, graph.Dispatches.Select(s => new DispatchBillingSource((int)N(s.Header, "Id"), Version(s.Header, s.Lines))).ToArray(), false), invoices = graph.Invoices.ToDictionary(s => (int)N(s.Header, "BelgeId"), s => Version(s.Header, s.Lines, s.Dispatches)), dispatchNumbers = graph.Dispatches.Select(s => S(s.Header, "No")).ToArray(), transport };
        await t.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Builds the column map that is written to both dispatch and invoice rows. Carrier columns are
    /// added only when CarrierId is positive and driver columns only when DriverId is positive, so
    /// a side left unselected keeps its stored values.
    /// </summary>
    private async Task<Dictionary<string, object?>> DispatchCarrierValues(SqlConnection c, SqlTransaction t, InvoiceTransport transport, CancellationToken ct)
    {
        if (transport.CarrierId <= 0 && transport.DriverId <= 0) throw new ArgumentException("Taşıyıcı firma veya personel seçin.");
        // Plate is cleared for the snapshot; the plate written comes from the driver row below.
        var carrier = await TransportSnapshot(c, t, transport with { Plate = "" }, ct);
        var values = new Dictionary<string, object?>();
        if (transport.CarrierId > 0) foreach (var f in new[] { "TasiyiciFirmaId", "TasiyiciAdi", "TasiyiciVkno" }) values[f] = carrier[f];
        if (transport.DriverId > 0)
        {
            // Single throws if the driver Id does not exist for this company.
            var p = (await Rows(c, t, "SELECT Plaka,Adi,Soyadi,DorsePlaka FROM dbo.TasiyiciPersoneller WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", transport.DriverId), ("@company", menu.SirketNo))).Single();
            // The name is trimmed, so an empty Soyadi leaves Adi with no trailing space.
            values["TasiciPersonelId"] = transport.DriverId; values["TasiyiciPlaka"] = S(p, "Plaka"); values["SoforAdi"] = (S(p, "Adi") + " " + S(p, "Soyadi")).Trim(); values["DorsePlaka"] = S(p, "DorsePlaka");
        }
        values["DuzeltenKullaniciId"] = menu.AktifKullanici.Id; values["DuzeltenKullaniciAdiSoyadi"] = menu.AktifKullanici.DisplayName + " · Web App"; values["DuzeltmeZamani"] = DateTime.Now;
        return values;
    }

    /// <summary>
    /// Second step of the carrier update. The input must be confirmed, carry the draft's scope and
    /// kind, and give every source a non-blank version. When rollbackOnly is set, all checks and
    /// writes run and are then rolled back, and the result reports validatedOnly.
    /// </summary>
    internal async Task<object> DispatchCarrierSave(string kind, DispatchCarrierInput? input, CancellationToken ct, bool rollbackOnly = false)
    {
        DispatchSourceRules.Verify();
        await DispatchAuthorize(kind, "edit", ct);
        if (Demo) throw new CardRuleException("Örnek ortamda taşıyıcı güncellenmez.");
        if (input is not { Confirmed: true, Scope: var scope, Dispatches.Kind: var expectedKind, Invoices: not null, Transport: not null, Dispatches.Sources: { } selected } || scope != menu.AktifKullanici.Id + ":" + menu.AktifSirket.Id || expectedKind != kind || selected.Any(s => s is null || string.IsNullOrWhiteSpace(s.Version))) throw new ArgumentException("Taşıyıcı işlem onayı, sürüm veya kapsam bilgisi geçersiz.");
        using var c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var graph = await DispatchCarriers(c, t, kind, selected.Select(s => s.Id).ToArray(), ct);
        // Each Single finds exactly one match, because DispatchCarriers rejects duplicate ids. The
        // count check catches an invoice that was linked or unlinked after the draft, even when
        // every remaining version still matches.
        if (graph.Dispatches.Any(s => Version(s.Header, s.Lines) != selected.Single(r => r.Id == N(s.Header, "Id")).Version) || graph.Invoices.Count != input.Invoices.Count || graph.Invoices.Any(s => !input.Invoices.TryGetValue((int)N(s.Header, "BelgeId"), out var v) || v != Version(s.Header, s.Lines, s.Dispatches))) throw new CardRuleException("Seçilen irsaliye veya bağlı fatura değişmiş. İşlemi yeniden açın.");
        var values = await DispatchCarrierValues(c, t, input.Transport, ct);
        foreach (var source in graph.Dispatches)
        {
            int id = (int)N(source.Header, "Id");
            // The same values map is used for every dispatch and invoice, so all rows get the same
            // DuzeltmeZamani.
            await Write(c, t, "MalzemeFisleri", "Id", id, values, ct);
            await DispatchLog(c, t, id, "taşıyıcı güncelledi", source.Header, source.Lines, ct);
        }
        foreach (var invoice in graph.Invoices)
        {
            int id = (int)N(invoice.Header, "BelgeId");
            await Write(c, t, "Belgeler", "BelgeId", id, values, ct);
            // OncekiHaliHtml is built from the header and lines that DispatchCarriers loaded for
            // this invoice.
            await Write(c, t, "Log", "ID", 0, new() { ["Tarih"] = DateTime.Now, ["Header"] = "Web App · İrsaliyeden fatura taşıyıcısını güncelledi", ["Details"] = "Web App · Fatura No: " + S(invoice.Header, "No"), ["KullaniciId"] = menu.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = menu.AktifKullanici.DisplayName + " · Web App", ["SirketKodu"] = menu.SirketNo, ["ModuleNo"] = 3, ["ProgramNo"] = 0, ["KayitId"] = id, ["Degistirme"] = true, ["OncekiHaliHtml"] = RecordAuditHtml.Create("Fatura önceki hali", invoice.Header, invoice.Lines, menu.SirketNo, menu.AktifKullanici.DisplayName + " · Web App") }, ct);
        }
        DispatchSourceRules.Verify();
        if (rollbackOnly) await t.RollbackAsync(ct); else await t.CommitAsync(ct);
        return new { dispatches = graph.Dispatches.Count, invoices = graph.Invoices.Count, validatedOnly = rollbackOnly };
    }

    /// <summary>
    /// Hashes the JSON of row, details and owners with SHA-256 and returns 64 hex characters. Any
    /// change to a column value, to row order or to row count yields a different string, which is
    /// why every query feeding it uses ORDER BY.
    /// </summary>
    private static string DispatchVersion(Dictionary<string, object?> row, List<Dictionary<string, object?>> details, List<Dictionary<string, object?>> owners)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new { row, details, owners })));

    /// <summary>
    /// Without a transaction, plain reads are used; with one, every table read takes
    /// UPDLOCK,HOLDLOCK. Owners are the invoice named in FaturaId plus every invoice that holds a
    /// detail row of this dispatch with Turu&lt;10.
    /// </summary>
    private async Task<(Dictionary<string, object?>, List<Dictionary<string, object?>>, List<Dictionary<string, object?>>)> DispatchSnapshot(SqlConnection c, SqlTransaction? t, int id, CancellationToken ct)
    {
        string hint = t is null ? "" : " WITH(UPDLOCK,HOLDLOCK)";
        var row = (await Rows(c, t, "SELECT * FROM dbo.MalzemeFisleri" + hint + " WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", menu.SirketNo))).SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var details = await Rows(c, t, "SELECT * FROM dbo.BelgeDetaylari" + hint + " WHERE IrsaliyeId=@id ORDER BY ID", ct, ("@id", id));
        var owners = await Rows(c, t, $"SELECT * FROM dbo.Belgeler{hint} WHERE BelgeId=@owner OR BelgeId IN(SELECT BelgeId FROM dbo.BelgeDetaylari{hint} WHERE IrsaliyeId=@id AND Turu<10) ORDER BY BelgeId", ct, ("@owner", (int)N(row, "FaturaId")), ("@id", id));
        // This runs before the return, so anything it sets on row or details becomes part of what
        // DispatchVersion hashes.
        await StampLotVersion(c, t, row, details, ct);
        return (row, details, owners);
    }

    /// <summary>
    /// Lists open dispatches (Durumu=0) of the invoice's customer whose Turu equals the invoice
    /// Turu plus 10; for example, invoice Turu 2 matches dispatch Turu 12. A dispatchId of 0 lists
    /// all of them; a positive id restricts the list to that dispatch and adds its details.
    /// </summary>
    internal async Task<object> DispatchCandidates(string kind, int invoiceId, CancellationToken ct, int dispatchId = 0)
    {
        await Authorize(kind, true, ct); await Scope(kind, invoiceId, ct);
        if (Demo) return Array.Empty<object>();
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        var invoice = (await Rows(c, null, "SELECT * FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", invoiceId), ("@company", menu.SirketNo))).Single();
        if (!InvoiceOtherInput.HasDispatchSection((int)N(invoice, "Turu"))) throw new ArgumentException("Bu belge türünde bağlı irsaliye bulunmaz.");
        var access = await identities.CustomersAsync(menu.AktifKullanici, menu.SirketNo, ct, Program(kind));
        var rows = await Rows(c, null, "SELECT * FROM dbo.MalzemeFisleri WHERE SirketKodu=@company AND CariId=@customer AND Turu=@type AND Durumu=0 AND (@dispatch=0 OR Id=@dispatch) ORDER BY Tarih DESC,Id DESC", ct, ("@company", menu.SirketNo), ("@customer", (int)N(invoice, "CariId")), ("@type", (int)N(invoice, "Turu") + 10), ("@dispatch", dispatchId));
        var result = new List<object>();
        foreach (var d in rows)
            if (access.Unrestricted || access.Departments.Contains(S(d, "BolumKodu")) && (string.IsNullOrEmpty(S(d, "YetkiKodu")) || access.Codes.Contains(S(d, "YetkiKodu")))) {
                // When one dispatch is requested and it is billed to another invoice, the caller
                // must also have scope on that invoice; if not, the dispatch is silently left out.
                if (N(d, "FaturaId") > 0 && N(d, "FaturaId") != invoiceId && dispatchId > 0) {
                    try { await Scope(kind, (int)N(d, "FaturaId"), ct); } catch (ErpAccessDeniedException) { continue; }
                }
                if (dispatchId == 0) result.Add(new { id = (int)N(d, "Id"), no = S(d, "No"), tarih = d.GetValueOrDefault("Tarih"), aciklama = S(d, "Aciklama"), faturaId = (int)N(d, "FaturaId") });
                else { var snapshot = await DispatchSnapshot(c, null, (int)N(d, "Id"), ct); result.Add(new { id = (int)N(d, "Id"), no = S(d, "No"), tarih = d.GetValueOrDefault("Tarih"), aciklama = S(d, "Aciklama"), faturaId = (int)N(d, "FaturaId"), lineCount = snapshot.Item2.Count(r => N(r, "Turu") > 10), version = DispatchVersion(snapshot.Item1, snapshot.Item2, snapshot.Item3) }); }
        } return result;
    }
}
