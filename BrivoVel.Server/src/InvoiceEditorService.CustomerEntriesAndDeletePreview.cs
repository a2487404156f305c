/*
 * Writes the customer ledger movements and payment-plan rows for a saved invoice, reuses existing
 * rows by ID and deletes any left over, builds the context for creating or removing an invoice's
 * DBS record, and checks and previews invoice deletion. All database work runs on a connection and
 * transaction that are either passed in or opened here with Serializable isolation, and the rows
 * it reads take HOLDLOCK or UPDLOCK hints. The company number in menu.SirketNo scopes each lookup.
 * DeletePreview calls AuthorizeInvoiceDeletion before it opens its own transaction.
 */
using System.Text;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Runs inside the caller's transaction. It groups the invoice lines into ledger totals, writes
    /// one CariHareketleri row per group and then the OdemeHareketleri plan rows, and finally
    /// deletes old movements and plans that were not reused.
    /// </summary>
    async Task WriteCustomerEntries(SqlConnection c, SqlTransaction t, InvoiceEditInput input,
        InvoiceAmounts amounts, Dictionary<string, object?> company, Dictionary<string, object?> header,
        List<Dictionary<string, object?>> movements, List<Dictionary<string, object?>> plans, InvoicePaymentTermState term,
        int id, DateTime now, string username, CancellationToken ct)
    {
        // Only lines with Turu below 10 are posted. Ordering by SiraNo then ID keeps the grouping
        // input the same on every save.
        var lines = await Rows(c, t, "SELECT ID,OdemeId,Net,Kdv,ProjeId,DovizTuru,DovizKuru,GenelTutar,DovizGenelTutar FROM dbo.BelgeDetaylari WITH(HOLDLOCK) WHERE BelgeId=@id AND Turu<10 ORDER BY SiraNo,ID", ct, ("@id", id));
        // These two company flags decide whether ledger totals are split per project and per
        // foreign currency.
        bool byProject = Present(company.GetValueOrDefault("ProjeKodlariCariHareketlereDetayliAktarilsin"));
        bool byCurrency = Present(company.GetValueOrDefault("BelgelerdeDovizliIslemlerCariHareketDetayliAktarilsin"));
        var groups = InvoiceCustomerPostingRules.Calculate(lines.Select(l => new InvoicePostingLine((int)N(l, "ProjeId"),
            CurrencyOf(l), N(l, "GenelTutar"), N(l, "DovizGenelTutar"))).ToArray(), CurrencyOf(header),
            N(header, "GenelToplam"), byProject, byCurrency);
        // An existing invoice is about to have its movements and plans rewritten, so the same
        // reference checks used for deletion must pass first. The header is copied so that adding
        // BelgeId does not change the caller's dictionary.
        if (input.Id > 0) await ValidateInvoiceDeletionReferences(c, t, new InvoiceCancellationState(new Dictionary<string, object?>(header) { ["BelgeId"] = id }, [], movements, plans, []), ct, true);
        // Splitting by payment term happens only when the company enables it and the header has
        // not been planned by hand.
        bool split = Present(company.GetValueOrDefault("WebInvoiceSplitPayments")) && !Present(header.GetValueOrDefault("OdemePlanlandi"));
        int[] activeCodes = lines.Select(l => (int)N(l, "OdemeId")).Distinct().ToArray();
        // Only the preloaded terms whose code occurs on a line are kept. A null term state gives
        // an empty dictionary.
        Dictionary<int, InvoicePaymentTerm> definitions = term?.Terms?.Where(p => activeCodes.Contains(p.Key)).ToDictionary(p => p.Key, p => p.Value) ?? [];
        // Loads each nonzero payment code that is still missing a definition. Code 0 means no term
        // and is skipped.
        foreach (int payment in lines.Select(l => (int)N(l, "OdemeId")).Where(i => i > 0).Distinct().Where(i => !definitions.ContainsKey(i)))
        {
            var rows = await Rows(c, t, "SELECT * FROM dbo.OdemeTipleri WITH(UPDLOCK,HOLDLOCK) WHERE ID=@id AND SirketKodu=@company", ct, ("@id", payment), ("@company", menu.SirketNo));
            // A payment type that is missing or belongs to another company is reported as access
            // denied.
            var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            var definition = new InvoicePaymentTerm(payment, row.GetValueOrDefault("Gun") is null ? null : (int)N(row, "Gun"),
                row.GetValueOrDefault("SabitGun") as DateTime?);
            definition.Due(input.Date);
            definitions.Add(payment, definition);
        }
        // Each line's plan amount includes VAT. For example, Net 100 and Kdv 20 give 120.
        var paymentLines = lines.Select(l => new InvoicePaymentPlanLine((int)N(l, "OdemeId"), N(l, "Net") + N(l, "Kdv"))).ToArray();
        // When this is true, only one plan is written, after the last movement group, instead of
        // one plan per group.
        bool finalPlanOnly = split || definitions.Count > 0 || (byCurrency && !byProject);
        // Old movements are reused in ID order, so an unchanged invoice keeps its original
        // movement IDs.
        var unused = movements.OrderBy(m => N(m, "ID")).ToList();
        var usedPlans = new HashSet<int>();
        // Sales documents post to Borc and all other types post to Alacak.
        bool debit = InvoiceDocumentTypes.Sales(input.Type);
        foreach (var group in groups)
        {
            // An old movement with the same project and currency is preferred. Otherwise any
            // unused one is taken, so a changed project still reuses a row instead of inserting
            // one.
            var old = unused.FirstOrDefault(m => N(m, "ProjeId") == group.ProjectId && N(m, "DovizTuru") == group.CurrencyId) ?? unused.FirstOrDefault();
            if (old is not null) unused.Remove(old);
            var w = CustomerMovement(header, id, now, username);
            // Creation stamps are set only on inserted rows, so a rewrite keeps the first
            // recorder.
            if (old == null) { w["KayitTarihi"] = now; w["KaydedenKullanici"] = username; }
            w["ProjeId"] = group.ProjectId; w["Tutar"] = group.Total; w["DovizTuru"] = group.CurrencyId; w["DovizKuru"] = group.Rate;
            w["DovizTutar"] = group.ForeignTotal; w["AcikTutar"] = group.Total; w["Borc"] = debit ? group.Total : 0m; w["Alacak"] = debit ? 0m : group.Total;
            // Passing ID 0 inserts a row. Either way the written row's ID comes back for the plan
            // link.
            int movementId = await Write(c, t, "CariHareketleri", "ID", old == null ? 0 : (int)N(old, "ID"), w, ct);
            // Skips every group except the last one, so the single plan points at the final
            // movement.
            if (finalPlanOnly && group != groups[^1]) continue;
            if (split)
                foreach (var entry in InvoicePaymentPlanning.Split(input.Date, paymentLines, definitions))
                {
                    // Split plans are matched to existing rows by payment code.
                    var existing = plans.FirstOrDefault(p => N(p, "OdemeId") == entry.PaymentId);
                    var b = CustomerPaymentPlan(header, id, movementId, entry.Total);
                    b["OdemeId"] = entry.PaymentId; b["Vade"] = entry.Due; b["DovizTutari"] = entry.ForeignTotal;
                    usedPlans.Add(await Write(c, t, "OdemeHareketleri", "ID", existing == null ? 0 : (int)N(existing, "ID"), b, ct));
                }
            else
            {
                // With a single final plan and exactly one old plan, that old plan is reused
                // whatever movement it pointed to.
                var existing = finalPlanOnly && plans.Count == 1 ? plans[0] : plans.FirstOrDefault(p => N(p, "CariHareketId") == movementId);
                // A single final plan carries the header GenelToplam. Per-group plans carry their
                // own group's total.
                var b = CustomerPaymentPlan(header, id, movementId, finalPlanOnly ? N(header, "GenelToplam") : group.Total);
                // The payment code is set on the plan only when every line uses the same nonzero
                // code and the header is not planned by hand.
                if (activeCodes.Length == 1 && activeCodes[0] > 0 && !Present(header.GetValueOrDefault("OdemePlanlandi"))) b["OdemeId"] = activeCodes[0];
                int planId = await Write(c, t, "OdemeHareketleri", "ID", existing == null ? 0 : (int)N(existing, "ID"), b, ct);
                usedPlans.Add(planId);
            }
        }
        // Any old plan whose ID was not written this time is now orphaned.
        var extras = plans.Where(p => !usedPlans.Contains((int)N(p, "ID"))).ToList();
        if (unused.Count > 0 || extras.Count > 0)
        {
            foreach (var p in extras) await DeleteCancellationRow(c, t, "OdemeHareketleri", (int)N(p, "ID"), ct);
            foreach (var m in unused) await DeleteCancellationRow(c, t, "CariHareketleri", (int)N(m, "ID"), ct);
        }
    }
    /// <summary>
    /// Delegates to SaveIntegrationInvoice with a fixed program code and the given warehouses.
    /// </summary>
    internal async Task<InvoiceSaveReceipt> SaveDalbera(InvoiceEditInput input,
        SqlConnection db, SqlTransaction? tx, int[] warehouses, CancellationToken ct) =>
        await SaveIntegrationInvoice(input, db, tx, "98-014-12", ct, warehouses);
    /// <summary>
    /// Validates that the invoice can get a DBS record, or can have its record removed, and returns
    /// the payload the DBS step needs. The transaction only holds locks while reading and writes
    /// nothing.
    /// </summary>
    internal async Task<object> DbsContext(string kind, int id, bool deleting, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Fatura seçin.");
        await Authorize(kind, true, ct);
        if (Demo) throw new CardRuleException("Örnek ortamda DBS işlemi yapılmaz.", status: 409);
        await Scope(kind, id, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var t = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var rows = await Rows(c, t, "SELECT * FROM dbo.Belgeler WITH(HOLDLOCK) WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", menu.SirketNo));
        var b = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        await ValidateInvoiceSnapshotScope(c, t, kind, b, ct);
        var existing = await Rows(c, t, "SELECT Id,Kapandi,SirketKodu FROM dbo.BankaDbsKayitlari WITH(HOLDLOCK) WHERE BelgeId=@id", ct, ("@id", id));
        // If any DBS row for this invoice belongs to another company, the whole request is denied.
        if (existing.Any(r => S(r, "SirketKodu") != menu.SirketNo)) throw new ErpAccessDeniedException();
        if (deleting)
        {
            // Deleting needs exactly one DBS row, because its Id becomes the result's sonuc.
            if (existing.Count != 1) throw new CardRuleException(existing.Count == 0 ? "Faturanın DBS kaydı bulunamadı." : "Faturaya birden fazla DBS kaydı bağlı. Banka DBS rehberinden kontrol edin.", status: 409);
            if (Present(existing[0].GetValueOrDefault("Kapandi"))) throw new CardRuleException("Ödenmiş/kapanmış DBS kaydı silinemez.", status: 409);
        }
        else
        {
            if (existing.Count > 0) throw new CardRuleException("Belgenin zaten DBS kaydı yapılmış.", status: 409);
            // The due date must exist and be no more than 90 days in the past. If today is March
            // 31, a due date of January 1 is still accepted, but an earlier one is not.
            if (b.GetValueOrDefault("Vade") is not DateTime vade || vade.Date < DateTime.Today.AddDays(-90)) throw new CardRuleException("Belgenin DBS için vadesi uygun değil.", status: 409);
        }
        // fatTurId is 2 for Turu values up to 5 and 1 otherwise. When DovizTuru is above 1 the
        // foreign total is sent, otherwise the local total.
        var result = new { sonuc = deleting ? (int)N(existing[0], "Id") : 0, fatId = id, degisimNo = CashCardStore.Version(b),
            fatTurId = N(b, "Turu") <= 5 ? 2 : 1, dovizKuru = BankTrackingStore.Exact(new Dictionary<string, object?> { ["BelgeId"] = id,
            ["BelgeNo"] = S(b, "No"), ["Tarih"] = b.GetValueOrDefault("Tarih"), ["VadeTarihi"] = b.GetValueOrDefault("Vade"), ["DovizTuru"] = N(b, "DovizTuru"),
            ["DovizTutar"] = N(b, "DovizTuru") > 1 ? N(b, "DovizGenelToplam") : N(b, "GenelToplam"), ["BolumKodu"] = S(b, "BolumKodu") })! };
        await t.CommitAsync(ct); return result;
    }
    /// <summary>
    /// Ties the preview token to the current user, the current company and the state version as a
    /// SHA-256 hex string. A token from another user or from a changed invoice will not match.
    /// </summary>
    string InvoiceDeleteVersion(InvoiceCancellationState state)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes($"{menu.AktifKullanici.Id}:{menu.AktifSirket.Id}:{state.Version}")));
    /// <summary>
    /// Checks the generic remove permission, the demo mode, the record scope and the per-type Cikar
    /// permission. It reuses a caller's transaction when one is given and opens its own connection
    /// otherwise.
    /// </summary>
    async Task AuthorizeInvoiceDeletion(string kind, int id, CancellationToken ct, SqlConnection? transactionConnection = null, SqlTransaction? transaction = null, int? lockedType = null)
    {
        if (id <= 0) throw new ArgumentException("Fatura seçin.");
        // Permissions are serialized and parsed again so that the remove flag can be read by name.
        // If that property is missing, GetProperty throws.
        using var permissions = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(await Permissions(kind, ct)));
        if (!permissions.RootElement.GetProperty("remove").GetBoolean()) throw new ErpAccessDeniedException();
        if (Demo) throw new CardRuleException("Örnek ortamda fatura silinmez.", status: 409);
        // An already-read type is accepted only together with the transaction that locked it.
        if (lockedType is not null && (transactionConnection is null || transaction is null)) throw new InvalidOperationException("Silme yetkisi için kilitli kayıt bağlamı gerekir.");
        // The scope check runs only for standalone calls. Callers that pass a transaction have
        // already verified scope on their locked rows.
        if (transactionConnection is null) await Scope(kind, id, ct);
        InvoiceLifecycleSourceRules.Verify();
        int type;
        if (lockedType is not null) type = lockedType.Value;
        else
        {
            // The connection is created and disposed here only when the caller passed none.
            using var ownedConnection = transactionConnection is null ? menu.SirketBaglantisiOlustur() : null;
            var connection = transactionConnection ?? ownedConnection!;
            if (ownedConnection is not null) await connection.OpenAsync(ct);
            var permissionRows = await Rows(connection, transaction, "SELECT Turu FROM dbo.Belgeler WHERE BelgeId=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", menu.SirketNo));
            var header = permissionRows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            type = (int)N(header, "Turu");
        }
        // Types 3, 7, 8 and 9 are checked against one program code and every other type against
        // the other.
        var nativeProgram = type is 3 or >= 7 and <= 9 ? "2-2-1" : "3-2-1";
        var modern = await identities.FindAsync(menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await identities.CustomerPermission(modern, "Cikar", ct, nativeProgram)) throw new ErpAccessDeniedException();
    }

    /// <summary>
    /// Runs every deletion check but collects rule failures as reasons instead of throwing, so the
    /// client can show why deletion is blocked. Authorization and scope failures still throw.
    /// </summary>
    internal async Task<object> DeletePreview(string kind, int id, CancellationToken ct)
    {
        await AuthorizeInvoiceDeletion(kind, id, ct);
        using var c = menu.SirketBaglantisiOlustur(); await c.OpenAsync(ct);
        using var t = c.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var state = await ReadCancellation(c, t, id, ct, true);
        var issues = new List<string>();
        await ValidateInvoiceSnapshotScope(c, t, kind, state.Header, ct);
        try { await ValidateInvoiceDeletion(c, t, state, true, ct); }
        catch (CardRuleException ex) { issues.Add(ex.Message); }
        // Counts only the linked dispatches whose FaturaId points back to this invoice.
        var linkedDispatchCount = state.Linked.Count(d => N(d, "FaturaId") == id);
        var deleteDispatchIssues = new List<string>();
        try { await ValidateOwnedDispatchDeletion(c, t, state, ct); }
        catch (CardRuleException ex) { deleteDispatchIssues.Add(ex.Message); }
        var warnings = new List<string>();
        if (Present(state.Header.GetValueOrDefault("Arsivlendi"))) warnings.Add("Fatura arşivlenmiş.");
        if (Present(state.Header.GetValueOrDefault("KontrolEdildi"))) warnings.Add("Fatura kontrol edilmiş.");
        var finalParty = state.Party;
        // Throws if the user may not access the invoice's party.
        if (finalParty is not null) (await PartyStore(c, t, kind, ct)).DemandAccess(state.Header, finalParty);
        InvoiceLifecycleSourceRules.Verify();
        // Nothing was written. Committing ends the serializable read and releases its locks.
        await t.CommitAsync(ct);
        return new
        {
            version = InvoiceDeleteVersion(state), displayVersion = S(state.Header, "No"), type = (int)N(state.Header, "Turu"),
            canDelete = issues.Count == 0, reasons = issues, warnings,
            linkedDispatchCount,
            canDeleteLinkedDispatch = linkedDispatchCount > 0 && deleteDispatchIssues.Count == 0,
            deleteDispatchReasons = deleteDispatchIssues
        };
    }
    /// <summary>
    /// Checks consignment dispatches, then the cancellation rules, serials, serial removal, owned
    /// dispatch links and outside references. The first failure throws a CardRuleException.
    /// </summary>
    async Task ValidateInvoiceDeletion(SqlConnection c, SqlTransaction t, InvoiceCancellationState state, bool stockConfirmed, CancellationToken ct)
    {
        if (state.ConsignmentDispatches.Count > 0) throw new CardRuleException("Faturaya bağlı emanet sevkiyatı var. Sevkiyat bağlantısı çözülmeden fatura silinemez.", status: 409);
        await ValidateCancellation(c, t, state, new InvoiceCancellationInput("cancel", state.Version, "Fatura silme", stockConfirmed, false), ct, true);
        ValidateCancellationSerials(state);
        var serialStore = new DocumentSerialStore(c, t, settings.CommandTimeoutSeconds, menu.SirketNo);
        // Lines that came from a dispatch are skipped here, because their serials belong to that
        // dispatch.
        foreach (var l in state.Lines.Where(l => N(l, "IrsaliyeId") <= 0)) await serialStore.ValidateRemoval(l, ct);
        await ValidateOwnedDispatchLinks(c, t, state, ct);
        await ValidateInvoiceDeletionReferences(c, t, state, ct, false);
    }
    /// <summary>
    /// Quotes a SQL identifier by doubling closing brackets. For example, a]b becomes [a]]b].
    /// </summary>
    static string InvoiceSqlName(string value) => "[" + value.Replace("]", "]]") + "]";
}
