/*
 * Guards and replays the customer postings and payment settlement behind cancelling an invoice and
 * undoing that cancellation, all inside the caller's connection and transaction.
 * ValidateCancellationStock locks warehouse, material and material/warehouse policy rows and turns
 * stock shortfalls into blocking errors or a demand for confirmation. CaptureCancellationPosting
 * snapshots movements, payment plans, the chosen settlement and any bank/personnel mapping.
 * CancellationPostingAudit stores that snapshot as base64 JSON behind CancellationPostingTag,
 * ReadCancellationPosting recovers it from the newest cancel log entry, and
 * RestoreCancellationPosting and RestoreCancellationSettlement rebuild rows from it. The
 * settlement methods reach ApplySettlement through a minimal edit input built from the stored
 * header.
 */
using System.Collections.Concurrent;
using System.Data;
using BrivoVel.Contracts;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Groups lines by material id in ascending order, so material rows are locked in the same
    /// order on every call. A group with a positive stock decrease is checked against its single
    /// policy row and its balance at the invoice date. Blocking issues always stop the operation,
    /// while non-blocking issues stop it only when confirmed is false.
    /// </summary>
    private async Task ValidateCancellationStock(
        SqlConnection c,
        SqlTransaction t,
        InvoiceCancellationState state,
        int target,
        bool confirmed,
        CancellationToken ct)
    {
        var header = state.Header;
        var warehouses = await Rows(c, t,
            "SELECT * FROM dbo.MalzemeAmbarlari WITH(HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct,
            ("@id", (int)N(header, "AmbarId")), ("@company", menu.SirketNo));
        var warehouse = warehouses.SingleOrDefault()
            ?? throw new CardRuleException("Faturanın ambarı bulunamadı.");
        var issues = new List<InvoiceStockIssue>();
        foreach (var group in state.Lines.GroupBy(l => (int)N(l, "MalzemeId")).OrderBy(g => g.Key))
        {
            var materials = await Rows(c, t,
                "SELECT * FROM dbo.Malzemeler WITH(UPDLOCK,HOLDLOCK) WHERE MalzemeId=@id AND SirketKodu=@company", ct,
                ("@id", group.Key), ("@company", menu.SirketNo));
            var material = materials.SingleOrDefault()
                ?? throw new CardRuleException("Faturanın malzemesi bulunamadı.");
            // Only when target is 0, and only when Aktif is stored as a boolean false; a null or
            // non-boolean value passes.
            if (target == 0 && material.GetValueOrDefault("Aktif") is bool active && !active)
                throw new CardRuleException("Pasif malzemenin faturası geri alınamaz.");
            // Every line of the group must carry the header warehouse's code, compared as strings.
            if (group.Any(l => S(l, "AmbarKodu") != S(warehouse, "AmbarKodu")))
                throw new CardRuleException("Fatura kaleminin ambarı başlıkla uyuşmuyor.");
            // Each line adds AnaMiktari times (GirisCikisKodu minus the cancellation direction).
            // Example: 5 units with code 1 and direction 0 give a decrease of 5, while a line
            // whose code equals the direction adds nothing.
            var decrease = group.Sum(l => N(l, "AnaMiktari") *
                (N(l, "GirisCikisKodu") - CancellationStockDirection(header, target)));
            // A zero or negative decrease, or a material that has SeriNegatifSeviyeIzinli set,
            // needs no level check.
            if (decrease <= 0 || Present(material.GetValueOrDefault("SeriNegatifSeviyeIzinli"))) continue;
            var policies = await Rows(c, t,
                "SELECT NegatifSeviyeDurumu,GuvenliStokDurum,GuvenliStok FROM dbo.MalzemeAmbarParametreleri WITH(UPDLOCK,HOLDLOCK) " +
                "WHERE MalzemeId=@material AND AmbarId=@warehouse", ct,
                ("@material", group.Key), ("@warehouse", (int)N(header, "AmbarId")));
            // Two or more policy rows for the same material and warehouse are rejected; with no
            // row, no rule applies and the material is skipped.
            if (policies.Count > 1) throw new CardRuleException("Malzeme/ambar stok kuralı birden fazla.");
            if (policies.Count == 0) continue;
            var balance = await StockBalance(c, t, group.Key, S(warehouse, "AmbarKodu"), (DateTime)header["Tarih"], 0, ct);
            var policy = policies.Single();
            issues.AddRange(InvoiceStockRules.Check(
                    N(balance, "Available"), decrease, N(balance, "Reserved"),
                    (int)N(policy, "NegatifSeviyeDurumu"), (int)N(policy, "GuvenliStokDurum"),
                    N(policy, "GuvenliStok"))
                .Select(i => InvoiceStockRules.Describe(
                    i, S(material, "Kodu"), S(material, "Adi"), N(balance, "Available"), decrease,
                    N(balance, "Reserved"), N(policy, "GuvenliStok"))));
        }
        if (issues.Any(i => i.Blocking))
            throw new CardRuleException("İptal/geri alma stok seviyesi nedeniyle durduruldu.\n" +
                string.Join("\n", issues.Select(i => i.Message)));
        if (issues.Count > 0 && !confirmed)
            throw new CardRuleException("Stok seviyesi için onay gerekiyor.\n" +
                string.Join("\n", issues.Select(i => i.Message)));
    }

    /// <summary>
    /// Movements are sorted by ID, and each plan records its movement as an index into that sorted
    /// array (-1 when FindIndex finds no match), so the snapshot holds no database IDs. For a
    /// bank/personnel party, project and salesperson come from the single BankaHareketleri (kind
    /// "bank") or PersonelHareketleri row. The BankaFisleri values are read from that row when
    /// present, otherwise from an empty dictionary. Single throws when zero or several matching
    /// rows exist.
    /// </summary>
    private static CancellationPosting CaptureCancellationPosting(InvoiceCancellationState state)
    {
        var movements = state.Movements.OrderBy(m => N(m, "ID")).ToArray();
        var lines = movements.Select(m => new CancellationMovement(
            (int)N(m, "ProjeId"), (int)N(m, "DovizTuru"), N(m, "DovizKuru"), N(m, "Tutar"),
            N(m, "DovizTutar"))).ToArray();
        var plans = state.Plans.Select(p => new CancellationPlan(
            Array.FindIndex(movements, m => N(m, "ID") == N(p, "CariHareketId")), (int)N(p, "OdemeId"),
            (DateTime)p["Vade"], (int)N(p, "DovizTuru"), N(p, "Tutar"), N(p, "DovizTutari"))).ToArray();
        var settlement = state.Settlement;
        return new CancellationPosting(
            lines, plans, settlement?.Input,
            state.Party is { } stored
                ? new CancellationPartyPosting(
                    stored.Kind, (int)N(stored.Rows.Single(r => r.Table == (stored.Kind == "bank"
                        ? "BankaHareketleri"
                        : "PersonelHareketleri")).Data, "ProjeId"),
                    (int)N(stored.Rows.SingleOrDefault(r => r.Table == "BankaFisleri")?.Data
                        ?? new Dictionary<string, object?>(), "ProjeId"),
                    (int)N(stored.Rows.Single(r => r.Table == (stored.Kind == "bank"
                        ? "BankaHareketleri"
                        : "PersonelHareketleri")).Data, "PlasiyerId"),
                    (int)N(stored.Rows.SingleOrDefault(r => r.Table == "BankaFisleri")?.Data
                        ?? new Dictionary<string, object?>(), "PlasiyerId"))
                : null);
    }

    /// <summary>
    /// Tag followed by the base64 of the UTF-8 JSON snapshot; ReadCancellationPosting reverses both
    /// steps.
    /// </summary>
    private static string CancellationPostingAudit(InvoiceCancellationState state) =>
        CancellationPostingTag +
        Convert.ToBase64String(System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(CaptureCancellationPosting(state)));

    /// <summary>
    /// Writes one CariHareketleri row per captured movement, in snapshot order, and keeps the new
    /// IDs in that same order. Each plan's Movement index then picks its parent ID from that list.
    /// A positive project id must exist exactly once in the current company, or access is denied.
    /// </summary>
    private async Task RestoreCancellationPosting(
        SqlConnection c, SqlTransaction t, InvoiceCancellationState state,
        CancellationPosting graph, DateTime now, string username, CancellationToken ct)
    {
        var header = state.Header;
        var id = (int)N(header, "BelgeId");
        var debit = InvoiceDocumentTypes.Sales((int)N(header, "Turu"));
        var ids = new List<int>();
        foreach (var group in graph.Movements)
        {
            if (group.Project > 0 && (await Rows(c, t, "SELECT Id FROM dbo.ProjeKodlari WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
                    ct, ("@id", group.Project), ("@company", menu.SirketNo))).Count != 1)
                throw new ErpAccessDeniedException();
            // The template row from CustomerMovement is overwritten with the captured project,
            // currency, rate and amounts.
            var movement = CustomerMovement(header, id, now, username);
            movement["ProjeId"] = group.Project;
            movement["DovizTuru"] = group.Currency;
            movement["DovizKuru"] = group.Rate;
            movement["Tutar"] = group.Total;
            movement["DovizTutar"] = group.Foreign;
            // The full total is open again, and it goes to Borc for sales document types and to
            // Alacak otherwise.
            movement["AcikTutar"] = group.Total;
            movement["Borc"] = debit ? group.Total : 0m;
            movement["Alacak"] = debit ? 0m : group.Total;
            // Keeps the invoice's original insert time when the header has one, so restored rows
            // do not look newly recorded.
            movement["KayitTarihi"] = header.GetValueOrDefault("EklemeZamani") ?? now;
            var editor = S(header, "EkleyenKullaniciAdiSoyadi");
            if (editor.Length == 0) editor = menu.AktifKullanici.DisplayName;
            // The suffix is added only once: "X" becomes "X · Web App", and "X · Web App" stays
            // unchanged.
            movement["KaydedenKullanici"] = editor.EndsWith(" · Web App", StringComparison.Ordinal)
                ? editor : editor + " · Web App";
            ids.Add(await Write(c, t, "CariHareketleri", "ID", 0, movement, ct));
        }
        foreach (var plan in graph.Plans)
        {
            var row = CustomerPaymentPlan(header, id, ids[plan.Movement], plan.Total);
            row["OdemeId"] = plan.Payment;
            row["Vade"] = plan.Due;
            row["DovizTuru"] = plan.Currency;
            row["DovizTutari"] = plan.Foreign;
            await Write(c, t, "OdemeHareketleri", "ID", 0, row, ct);
        }
    }

    /// <summary>
    /// Reads the payment term into a fresh open settlement state, whose collected issues are raised
    /// before the entries are checked. The invoice needs at least one plan. Each movement is
    /// compared with a CustomerMovement template: the five key fields must match, and any column
    /// outside the template keys plus ID, KayitTarihi, KaydedenKullanici and ProjeId must be empty.
    /// The currency must be valid, the project must not be negative, and Borc/Alacak must equal
    /// Tutar on the side given by the sales flag. Plans from another company are refused as access
    /// denied.
    /// </summary>
    private async Task ValidateGroupedCancellationEntries(
        SqlConnection c, SqlTransaction t, InvoiceCancellationState state, CancellationToken ct)
    {
        var header = state.Header;
        var settlement = new InvoiceSettlementState(new("open", 0), [], []);
        var terms = await ReadPaymentTerm(c, t, header, settlement, ct);
        if (settlement.Issues.Count > 0) throw new CardRuleException(string.Join("; ", settlement.Issues));
        ValidateCustomerEntries(header, state.Movements, state.Plans, terms);
        if (state.Plans.Count == 0)
            throw new CardRuleException("Faturanın ödeme planı bulunamadı. Cari/ödeme bağlantılarını kontrol edin.");
        var expected = CustomerMovement(header, (int)N(header, "BelgeId"), DateTime.Now, "");
        var owned = new HashSet<string>(expected.Keys.Concat(new[] { "ID", "KayitTarihi", "KaydedenKullanici", "ProjeId" }), StringComparer.OrdinalIgnoreCase);
        foreach (var row in state.Movements)
        {
            if (new[] { "Turu", "CariId", "GirisCikisKodu", "HareketModul", "HareketBelgeId" }.Any(k => N(row, k) != N(expected, k)) ||
                row.Any(p => !owned.Contains(p.Key) && Present(p.Value)) ||
                !InvoiceCurrencyRules.Valid(CurrencyOf(row)) || N(row, "ProjeId") < 0 ||
                N(row, "Borc") != (InvoiceDocumentTypes.Sales((int)N(header, "Turu")) ? N(row, "Tutar") : 0) ||
                N(row, "Alacak") != (InvoiceDocumentTypes.Sales((int)N(header, "Turu")) ? 0 : N(row, "Tutar")))
                throw new CardRuleException("Cari hareketin proje/döviz/tür veya özel bağlantıları fatura ile uyuşmuyor.");
        }
        if (state.Plans.Any(p => S(p, "SirketKodu") != menu.SirketNo))
            throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Builds an edit input from header values and only the first line, carrying the given
    /// settlement choice and the header currency. An invoice with no lines is rejected here. Remove
    /// and Restore pass this input to ApplySettlement.
    /// </summary>
    private InvoiceEditInput CancellationSettlementInput(
        string kind, InvoiceCancellationState state, InvoiceSettlementInput chosen)
    {
        var header = state.Header;
        var line = state.Lines.FirstOrDefault()
            ?? throw new CardRuleException("Fatura kalemi bulunamadı.");
        return new InvoiceEditInput(
            kind, (int)N(header, "BelgeId"), "", (int)N(header, "Turu"), S(header, "No"),
            (DateTime)header["Tarih"], (int)N(header, "CariId"), S(header, "BolumKodu"),
            (int)N(header, "AmbarId"), (int)N(header, "PlasiyerId"), (DateTime)header["Vade"],
            S(header, "Aciklama"), S(header, "GizliAciklama"), S(header, "BelgeNo"),
            S(header, "Ozelkod"), S(header, "YetkiKodu"), N(header, "GenelIsk1"), false, [
                new(0, (int)N(line, "MalzemeId"), S(line, "Brm"), N(line, "Miktar"),
                    N(line, "BrmFiyati"), N(line, "KdvOran"), new decimal[6], "", 0, null,
                    new((int)N(line, "ProjeId"), 0, 0, "", 0m, 0m, "", "", "", "", "", "", "", "", 0,
                        null, false, null),
                    null, null, 0, null, null, null, null, null, null, null, null)
            ], null, "manual", 0, false, false, false, null, false, null, false, false, null, null, null,
            chosen, null, null, CurrencyOf(header),
            default, true, null, null, null, null, null);
    }

    /// <summary>
    /// Uses the totals stored on the header as they stand; nothing is recomputed from lines.
    /// </summary>
    private static InvoiceAmounts CancellationStoredAmounts(Dictionary<string, object?> h) =>
        new([], N(h, "Brut"), N(h, "Isk"), N(h, "GenelIskTutar1"), N(h, "Net"), N(h, "Kdv"),
            N(h, "GenelToplam"), [], N(h, "TevfikatTutar"), N(h, "EkVergiTutari"), null, null,
            0, null);

    /// <summary>
    /// No settlement means nothing to check, and collected settlement issues fail at once. A
    /// bank/personnel invoice may only carry an open settlement with no rows. For a header with
    /// Durumu 1, a non-open settlement is refused unless the legacy restore reports an existing
    /// payment. The choice to verify then comes from the logged posting, falling back to the
    /// current input. A non-open choice has its account and dates checked against the invoice date.
    /// </summary>
    private async Task ValidateCancellationSettlement(
        SqlConnection c, SqlTransaction t, InvoiceCancellationState state, CancellationToken ct,
        bool deleting = false)
    {
        if (state.Settlement is null) return;
        if (state.Settlement.Issues.Count > 0)
            throw new CardRuleException(string.Join(" · ", state.Settlement.Issues));
        if (state.Party is not null)
        {
            if (state.Settlement.Input.Mode != "open" || state.Settlement.Rows.Count > 0)
                throw new CardRuleException("Banka/personel faturasına ayrıca kapalı ödeme bağlı.");
            return;
        }
        if (N(state.Header, "Durumu") == 1 && state.Settlement.Input.Mode != "open" &&
            state.LegacyRestore is not { ExistingPayment: true })
            throw new CardRuleException("İptal faturaya sonradan ödeme bağlantısı eklenmiş. İptalden geri alma öncesinde bağlantıyı kontrol edin.");
        var chosen = N(state.Header, "Durumu") == 1
            ? (await ReadCancellationPosting(c, t, state, ct))?.Settlement ?? state.Settlement.Input
            : state.Settlement.Input;
        if (chosen.Mode == "open") return;
        var kind = await InvoiceKind((int)N(state.Header, "Turu"), ct);
        var account = await SettlementAccount(c, t, chosen, kind, ct);
        await CheckSettlementDates(c, t, chosen, account, [(DateTime)state.Header["Tarih"]], ct);
        // When a non-open settlement is stored and the call is deleting, or no legacy existing
        // payment is reported, its rows must be removable; references from this invoice's Belgeler
        // row are allowed.
        if (state.Settlement.Input.Mode != "open" && (deleting || state.LegacyRestore is not { ExistingPayment: true }))
            await SqlOwnedRecordGraph.DemandRemovable(c, t, state.Settlement.Rows
                    .Select(r => new OwnedSqlRecord(r.Table, r.Key, (int)N(r.Data, r.Key))).ToArray(),
                [new OwnedSqlRecord("Belgeler", "BelgeId", (int)N(state.Header, "BelgeId"))], settings.CommandTimeoutSeconds, ct);
    }

    private async Task RemoveCancellationSettlement(
        SqlConnection c, SqlTransaction t, string kind, InvoiceCancellationState state,
        CancellationToken ct)
    {
        // Nothing to undo when there is no settlement or it is already open; otherwise
        // ApplySettlement gets an "open" choice against the stored settlement state.
        if (state.Settlement?.Input?.Mode is null or "open") return;
        await ApplySettlement(c, t,
            CancellationSettlementInput(kind, state, new("open", 0)),
            CancellationStoredAmounts(state.Header), state.Settlement,
            (int)N(state.Header, "BelgeId"), ct);
    }

    private async Task RestoreCancellationSettlement(
        SqlConnection c, SqlTransaction t, string kind, InvoiceCancellationState state,
        CancellationPosting posting, CancellationToken ct)
    {
        // Reapplies the logged settlement choice; when no stored state exists, an empty open state
        // stands in as the existing one.
        if (posting.Settlement is null || posting.Settlement.Mode == "open") return;
        await ApplySettlement(c, t, CancellationSettlementInput(kind, state, posting.Settlement),
            CancellationStoredAmounts(state.Header), state.Settlement ?? new(new("open", 0), [], []),
            (int)N(state.Header, "BelgeId"), ct);
    }
    /// <summary>
    /// The posting captured when the web app cancelled the invoice: the CancellationPosting tag of
    /// the newest "Fatura iptal etti" log entry, decoded from base64 JSON. A bank/personnel invoice
    /// cancelled outside the web app gets its legacy project mapping instead; anything else gives
    /// null.
    /// </summary>
    private async Task<CancellationPosting?> ReadCancellationPosting(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, CancellationToken ct, int? legacyPartyProjectId = null)
    {
        // A legacy bank/personnel invoice takes its mapping from LegacyPartyPosting and never
        // reads the log.
        if (state.LegacyParty is not null) return LegacyPartyPosting(state, legacyPartyProjectId);
        // Takes the newest matching cancel entry for this company and document, chosen by highest
        // log ID.
        var log = await Rows(c, t, "SELECT TOP(1) Details FROM dbo.Log WITH(HOLDLOCK) WHERE SirketKodu=@company AND ModuleNo=3 AND ProgramNo=0 AND KayitId=@id AND Header=N'Web App · Fatura iptal etti' ORDER BY ID DESC", ct, ("@company", menu.SirketNo), ("@id", (int)N(state.Header, "BelgeId")));
        var details = log.Count == 1 ? S(log[0], "Details") : "";
        // Uses the last tag in the details text; an entry without the tag, or no entry at all,
        // gives null.
        var start = details.LastIndexOf(CancellationPostingTag, StringComparison.Ordinal);
        if (start < 0) return null;
        // The base64 text runs up to the next separator (the header graph marker follows it).
        var payload = details[(start + CancellationPostingTag.Length)..];
        var end = payload.IndexOf(' ');
        if (end >= 0) payload = payload[..end];
        // Malformed base64 or JSON becomes a rule error with status 409; any other exception
        // propagates unchanged.
        try { return System.Text.Json.JsonSerializer.Deserialize<CancellationPosting>(Convert.FromBase64String(payload)); }
        catch (Exception e) when (e is FormatException or System.Text.Json.JsonException) { throw new CardRuleException("İptal kaydındaki özgün hareket kanıtı okunamadı. Kayıt ilişkileri doğrulanmadan işlem yapılamaz.", 409); }
    }
}
