/*
 * Previews and performs invoice cancellation and restore, each inside one serializable SQL
 * transaction. Both paths authorize the kind, scope the invoice, read its cancellation state and
 * version, and validate it. The preview collects rule violations and commits without writing. The
 * real operation checks the client's version, then either removes or re-posts the linked party,
 * settlement, payment-plan and customer-movement rows, rewrites the header, lines and serials, and
 * adds a Log row. It re-checks authority and unchanged legacy state before committing, so a late
 * failure leaves the transaction uncommitted and nothing is saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;

namespace BrivoVel.Server;

sealed partial class InvoiceEditorService
{
    /// <summary>
    /// Returns a summary the client can show before it calls CancelInvoice; its version must be
    /// sent back unchanged for the real operation to proceed.
    /// </summary>
    internal async Task<object> CancellationPreview(string kind, int id, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Fatura seçin.");
        await AuthorizeCancellation(kind, ct);
        await Scope(kind, id, ct);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps every row read here locked until commit, so the validated
        // snapshot cannot shift underneath.
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await ReadCancellation(c, t, id, ct, true);
        await PartyCancellationAuthority(c, t, kind, state, ct);
        var issues = new List<string>();
        await ValidateInvoiceSnapshotScope(c, t, kind, state.Header, ct);
        try
        {
            // The action is inferred from the stored status: Durumu 1 validates a restore, any
            // other value validates a cancel. Both boolean flags are passed as true.
            await ValidateCancellation(c, t, state, new InvoiceCancellationInput(N(state.Header, "Durumu") == 1 ? "restore" : "cancel", state.Version, "Önizleme", true, true, state.LegacyParty?.Selected, state.LegacyRetail?.Selected), ct);
        }
        catch (CardRuleException ex)
        {
            // Only rule exceptions become blocking messages; any other exception propagates and
            // fails the preview.
            issues.Add(ex.Message);
        }
        // Nothing was written, so committing here just ends the transaction and releases its
        // locks.
        await t.CommitAsync(ct);
        var invoiceStatus = N(state.Header, "Durumu");
        // canCancel needs Durumu 0 and canRestore needs Durumu 1, each with no blocking rules; any
        // other status leaves both false.
        return new { version = state.Version, number = S(state.Header, "No"), status = (int)invoiceStatus,
            hasElectronic = Present(state.Header.GetValueOrDefault("Efatura")) || Present(state.Header.GetValueOrDefault("Earsivfatura")),
            gib = Present(state.Header.GetValueOrDefault("GibeGonderildi")), partyKind = state.Party?.Kind,
            legacyRetail = state.LegacyRetail == null ? null : new { required = state.LegacyRetail.Required, selected = state.LegacyRetail.Selected },
            retailSettlement = state.Settlement?.Retail?.Headers is { Count: > 0 },
            consignment = Present(state.Header.GetValueOrDefault("Emanet")), salesStock = (int)N(state.Header, "EmanetStokEtkisi"),
            consignmentReleases = state.ConsignmentHeaders.Count,
            legacyParty = state.LegacyParty == null ? null : new { required = state.LegacyParty.Required, supportsProject = state.LegacyParty.SupportsProject, selected = state.LegacyParty.Selected, options = state.LegacyParty.Options },
            canCancel = issues.Count == 0 && N(state.Header, "Durumu") == 0, canRestore = issues.Count == 0 && N(state.Header, "Durumu") == 1, blockingRules = issues };
    }

    /// <summary>
    /// SQL Server errors 1205 (deadlock victim) and 1222 (lock timeout) are reported as a 409
    /// conflict. The transaction is disposed uncommitted, so its writes roll back.
    /// </summary>
    internal async Task<object> CancelInvoice(string kind, int id, InvoiceCancellationInput input, CancellationToken ct)
    {
        try { return await CancelInvoiceCore(kind, id, input, ct); }
        catch (SqlException ex) when (ex.Number is 1205 or 1222)
        {
            throw new CardRuleException("Fatura başka bir işlem tarafından değiştiriliyor. İşlem geri alındı; listeyi yenileyip tekrar deneyin.", 409);
        }
    }

    async Task<object> CancelInvoiceCore(string kind, int id, InvoiceCancellationInput input, CancellationToken ct)
    {
        if (id <= 0) throw new ArgumentException("Fatura seçin.");
        // target is the new Durumu value: 1 marks the invoice cancelled, 0 restores it, matching
        // the log text chosen below.
        var target = InvoiceCancellationRules.Target(input.Action);
        await AuthorizeCancellation(kind, ct);
        await Scope(kind, id, ct);
        await using var c = _menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using var t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var state = await ReadCancellation(c, t, id, ct, true);
        var partyAuthority = await PartyCancellationAuthority(c, t, kind, state, ct);
        await ValidateInvoiceSnapshotScope(c, t, kind, state.Header, ct);
        // Optimistic check: the version returned by the preview must still match, otherwise the
        // user acted on stale data.
        if (state.Version != input.Version) throw new CardRuleException("Fatura, kalem veya cari/ödeme hareketi değişti. Listeyi yenileyip tekrar deneyin.", 409);
        await ValidateCancellation(c, t, state, input, ct);
        await ApplyContractInvoiceLifecycle(c, t, state, input.Action, ct);
        var header = state.Header;
        // One timestamp is shared by every row written, so header, lines, serials and log all
        // carry the same time.
        var now = DateTime.Now;
        var username = _menu.AktifKullanici.DisplayName + " · Web App";
        if (target == 1)
        {
            if (state.Party is { } party)
            {
                var store = await PartyStore(c, t, kind, ct);
                await store.Remove(header, party, _menu.AktifKullanici.Id, _menu.AktifKullanici.DisplayName, ct, "iptalinde");
            }
            await RemoveCancellationSettlement(c, t, kind, state, ct);
            foreach (var pl in state.Plans) await DeleteCancellationRow(c, t, "OdemeHareketleri", (int)N(pl, "ID"), ct);
            foreach (var mv in state.Movements) await DeleteCancellationRow(c, t, "CariHareketleri", (int)N(mv, "ID"), ct);
        }
        else
        {
            // Restore path: if a stored posting is found it is replayed. Otherwise a new customer
            // movement and payment plan are built from the header totals.
            var posting = await ReadCancellationPosting(c, t, state, ct, input.LegacyPartyProjectId);
            if (posting != null)
            {
                await RestoreCancellationPosting(c, t, state, posting, now, username, ct);
                if (state.Party is { } party)
                {
                    var store = await PartyStore(c, t, kind, ct);
                    await store.Restore(header, party, posting.Party, _menu.AktifKullanici.Id, username, ct);
                }
                await RestoreCancellationSettlement(c, t, kind, state, posting, ct);
            }
            else
            {
                var movement = CustomerMovement(header, id, now, username);
                if (state.LegacyRestore != null) movement["DovizTutar"] = N(header, "DovizGenelToplam");
                // The movement keeps the invoice's original insertion time when the header has
                // one, falling back to now.
                movement["KayitTarihi"] = header.GetValueOrDefault("EklemeZamani") ?? now;
                var saver = S(header, "EkleyenKullaniciAdiSoyadi"); if (saver.Length == 0) saver = _menu.AktifKullanici.DisplayName;
                // The suffix is appended only once: "X" becomes "X · Web App", while "X · Web App"
                // stays unchanged.
                movement["KaydedenKullanici"] = saver.EndsWith(" · Web App", StringComparison.Ordinal) ? saver : saver + " · Web App";
                movement["ProjeId"] = 0;
                var movementId = await Write(c, t, "CariHareketleri", "ID", 0, movement, ct);
                // A retained plan row (id above 0) is re-linked to the new movement instead of
                // inserting a second plan for GenelToplam.
                if (state.LegacyRestore is { RetainedPlan: > 0 } retained) await Write(c, t, "OdemeHareketleri", "ID", retained.RetainedPlan, new Dictionary<string, object?> { ["CariHareketId"] = movementId }, ct);
                else await Write(c, t, "OdemeHareketleri", "ID", 0, CustomerPaymentPlan(header, id, movementId, N(header, "GenelToplam")), ct);
            }
        }
        var fields = new Dictionary<string, object?> { ["Durumu"] = target, ["DuzeltmeZamani"] = now, ["DuzeltenKullaniciId"] = _menu.AktifKullanici.Id, ["DuzeltenKullaniciAdiSoyadi"] = username };
        // A legacy retail status is chosen only on restore (target 0); on cancel it stays null and
        // PerakendeDurumu is left untouched.
        var retailStatus = target != 0 ? (int?)null : LegacyRetailSelection(state, input);
        if (retailStatus is not null) fields["PerakendeDurumu"] = retailStatus.Value;
        // Reason, date and canceller are recorded only on cancel; restore leaves the earlier
        // values in place.
        if (target == 1) { fields["IptalNedeni"] = input.Reason.Trim(); fields["IptalTarihi"] = now; fields["IptalEden"] = username; }
        await Write(c, t, "Belgeler", "BelgeId", id, fields, ct);
        // On restore each line's consignment flags are rebuilt from the header: stock is deducted
        // when the invoice is not consignment or EmanetStokEtkisi equals 1.
        foreach (var detail in state.Lines) { var d = new Dictionary<string, object?> { ["GirisCikisKodu"] = CancellationStockDirection(header, target), ["DuzeltmeZamani"] = now, ["DuzeltenKullaniciId"] = _menu.AktifKullanici.Id, ["DuzeltenKullaniciAdiSoyadi"] = username }; if (target == 0) { d["Emanet"] = Present(header.GetValueOrDefault("Emanet")); d["EmanetStoktanDusulsun"] = !Present(header.GetValueOrDefault("Emanet")) || N(header, "EmanetStokEtkisi") == 1; } await Write(c, t, "BelgeDetaylari", "ID", (int)N(detail, "ID"), d, ct); }
        foreach (var serial in state.Serials) await Write(c, t, "BelgeDetaySeriler", "Id", (int)N(serial, "Id"), new Dictionary<string, object?> { ["GirisCikisKodu"] = CancellationStockDirection(header, target) }, ct);
        var status = target == 1 ? "Fatura iptal etti" : "Faturayı iptalden geri aldı";
        var postingMarker = target == 1 ? CancellationPostingAudit(state) + CancellationHeaderGraphMarker(state, true, true, state.Party is not null) : "";
        // The log records the old and new status, the confirmations given and the legacy totals
        // note. Its HTML snapshot is built from the header and lines read at the start.
        await Write(c, t, "Log", "ID", 0, new Dictionary<string, object?> { ["Tarih"] = now, ["Header"] = "Web App · " + status, ["Details"] = $"Web App · Fatura No: {S(header, "No")} · Durumu: {N(header, "Durumu")} -> {target}" + (target == 1 ? " · İptal nedeni: " + input.Reason.Trim() : "") + (input.StockWarningConfirmed ? " · Stok uyarısı onaylandı" : "") + (input.RiskLimitConfirmed ? " · Risk uyarısı onaylandı" : "") + (retailStatus is not null ? " · Eski perakende durumu: 2 -> " + retailStatus + " · Başlıktaki kayıtlı toplam/döviz esas alındı" : "") + (target == 0 && state.LegacyRestore != null && retailStatus is null ? " · Başlıktaki kayıtlı toplam/döviz esas alındı" : "") + ContractInvoiceAudit(state) + postingMarker, ["KullaniciId"] = _menu.AktifKullanici.Id, ["KullaniciAdiSoyadi"] = username, ["ModuleNo"] = 3, ["ProgramNo"] = 0, ["KayitId"] = id, ["SirketKodu"] = _menu.SirketNo, ["Silme"] = false, ["Ekleme"] = false, ["Degistirme"] = true, ["OncekiHaliHtml"] = RecordAuditHtml.Create(status + " · " + S(header, "No"), header, state.Lines, _menu.SirketNo, username) }, ct);
        // Authority, scope and contract checks are repeated after the writes so that any change
        // made meanwhile aborts the transaction before commit.
        await AuthorizeCancellation(kind, ct);
        await ValidateInvoiceSnapshotScope(c, t, kind, state.Header, ct);
        await ReauthorizeContractInvoiceLifecycle(c, t, state, input.Action, ct);
        if (partyAuthority is not null) await ReauthorizeWrite(partyAuthority, kind, true, ct);
        await DemandRetailCancellationUnchanged(c, t, state, ct);
        // retailStatus is passed so the legacy check can account for the retail status just
        // written.
        await DemandLegacyRestoreUnchanged(c, t, state, ct, retailStatus);
        await t.CommitAsync(ct);
        return new { id, status = target, secure = true };
    }

    /// <summary>
    /// Builds the party store with the customer access list for this kind's program; an unknown
    /// user or one without access to the company is denied.
    /// </summary>
    async Task<InvoiceCancellationPartyStore> PartyStore(SqlConnection c, SqlTransaction t, string kind, CancellationToken ct)
    {
        var user = await _identity.FindAsync(_menu.AktifKullanici.Id, ct) ?? throw new ErpAccessDeniedException();
        if (!await _identity.CanUseCompanyAsync(user, _menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        return new InvoiceCancellationPartyStore(c, t, _menu.SirketNo, await _identity.CustomersAsync(user, _menu.SirketNo, ct, Program(kind)), _settings.CommandTimeoutSeconds);
    }

    /// <summary>
    /// Returns null when the invoice has no party, which skips the later re-authorization.
    /// Otherwise it requires admin rights or the FaturaIptalYetkisiVar option, plus access to the
    /// invoice's party.
    /// </summary>
    async Task<InvoiceWriteAuthority?> PartyCancellationAuthority(SqlConnection c, SqlTransaction t, string kind, InvoiceCancellationState state, CancellationToken ct)
    {
        if (state.Party is null) return null;
        var authority = await CaptureWriteAuthority(kind, true, ct);
        if (!authority.User.Admin && !Present(authority.UserOptions.GetValueOrDefault("FaturaIptalYetkisiVar"))) throw new ErpAccessDeniedException();
        new InvoiceCancellationPartyStore(c, t, authority.Company, authority.Access, _settings.CommandTimeoutSeconds).DemandAccess(state.Header, state.Party);
        return authority;
    }

    /// <summary>
    /// The delete is restricted to the current company, and exactly one affected row is required;
    /// zero rows means the linked row changed, raised as a 409.
    /// </summary>
    async Task DeleteCancellationRow(SqlConnection c, SqlTransaction t, string table, int id, CancellationToken ct)
    {
        await using var cmd = Command(c, t, "DELETE dbo.[" + table + "] WHERE ID=@id AND SirketKodu=@company");
        cmd.Parameters.AddWithValue("@id", id); cmd.Parameters.AddWithValue("@company", _menu.SirketNo);
        if (await cmd.ExecuteNonQueryAsync(ct) != 1) throw new CardRuleException("Bağlı hareket değişti. İşlem geri alındı.", 409);
    }
}
