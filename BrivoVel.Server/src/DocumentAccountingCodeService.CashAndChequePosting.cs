/*
 * Builds and confirms the automatic journal for cash receipts and cheque slips in two calls. The
 * first call has no input: it loads the persisted document in a serializable transaction, computes
 * the posting plan, checks hidden-document and department rights, and returns a preview with a
 * scope and a SHA-256 version. The second call repeats the same steps and writes the journal only
 * if the scope and version sent back still match. Cash posting can also run on behalf of an
 * origin, which supplies the permission program and its own check inside the transaction.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;

namespace BrivoVel.Server;

/// <summary>
/// Manual finance receipts are the durable source documents.
/// Their automatic journal is always created from the persisted receipt; the
/// screen only supplies an explicit trigger and its confirmation digest.
/// </summary>
sealed partial class DocumentAccountingCodeService
{
    /// <summary>
    /// origin is validated before anything else. When an origin is present, Access runs in read
    /// mode under the origin's program, and origin.Demand runs inside the same transaction before
    /// the receipt is loaded.
    /// </summary>
    internal async Task<object> PostCash(int id, CashPostingSave? input, CancellationToken ct,
        DocumentPostingOrigin? origin = null)
    {
        origin?.Validate();
        var (mode, context) = await Access(DocumentAccountingKind.Cash, id, origin is null, ct, useCaseProgram: origin?.Program);
        Sirketler company = await Company(ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            if (origin is not null) await origin.Demand(c, t, id, ct);
            var store = new DocumentAccountingCodeStore(c, t, context, settings.CommandTimeoutSeconds);
            var state = await store.Load(mode, id, company, ct, posting: true);
            var plan = await store.CashPosting(state, id, ct);
            await using SqlConnection system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // User settings live in the system database, so a second connection reads the active
            // department and the hidden-document right. Single throws when the user row is missing
            // or duplicated.
            var user = await SqlRowReader.Read(system, null,
                "SELECT AktifBolum,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", context.UserId));
            var row = user.Single();
            string department = Convert.ToString(row["AktifBolum"]) ?? "";
            // A hidden receipt needs either an admin or a user whose GizliBelgeKullanimi flag is
            // true.
            if (((KasaFisi)state.Header).GizliBelge is true && !menu.AktifKullanici!.Admin &&
                row.GetValueOrDefault("GizliBelgeKullanimi") is not true)
                throw new ErpAccessDeniedException();
            // The journal is booked to the user's active department, so posting rights for that
            // department are demanded. A null department becomes an empty string, which restricted
            // users must also be allowed.
            await DemandPostingDepartment(department, ct);
            string scope = store.Scope(mode, id);
            // The version hashes the document version, the department and the full plan. Any
            // change to the receipt, to the accounts behind the plan or to the user's department
            // between preview and confirmation gives a different digest. For example, changing
            // only the department makes the confirm call fail with 409.
            string version = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new { state.Version, department, plan })));
            if (input is null)
            {
                // The preview path ends the transaction with a commit and returns the plan.
                // Amounts use the invariant culture, so 1234.5 is sent as "1234.5". Each account
                // code is looked up in the snapshot, where Single requires exactly one matching
                // account.
                await t.CommitAsync(ct);
                return new
                {
                    scope, version, confirmation = $"{context.UserId}:{context.CompanyId}",
                    description = plan.Description,
                    lines = plan.Lines.Select(l => new
                    {
                        code = state.Snapshot.MuhasebeHesapPlani.Single(a => a.Id == l.HesapId).Kod,
                        debit = l.Borc.ToString(CultureInfo.InvariantCulture), credit = l.Alacak.ToString(CultureInfo.InvariantCulture),
                        currency = l.DovizTuru, currencyAmount = l.DovizTutari.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
                    }),
                    total = plan.Lines.Sum(l => l.Borc).ToString(CultureInfo.InvariantCulture)
                };
            }
            // A stale preview, or one made for another receipt, is rejected before anything is
            // written.
            if (input.Scope != scope || input.Version != version)
                throw new CardRuleException("Kasa fişi, hesap veya şirket ayarları değişti. Muhasebe önizlemesini yenileyin.", 409);
            // The writer receives the same state, plan and department that produced the digest, so
            // what is written is what was confirmed.
            int accountingId = await new DocumentPostingWriter(c, t, context, settings.CommandTimeoutSeconds)
                .Cash(id, state, plan, department, ct);
            await t.CommitAsync(ct);
            return new { id, accountingId };
        }
        catch
        {
            // Rollback ignores ct, so a cancelled request still undoes the transaction.
            if (t.Connection is not null) await t.RollbackAsync(CancellationToken.None);
            throw;
        }
    }

    /// <summary>
    /// Same flow as PostCash, for cheque slips. It always runs in edit mode and has no origin, and
    /// the header is cast to the cheque-slip type for the hidden-document check.
    /// </summary>
    internal async Task<object> PostCheque(int id, ChequePostingSave? input, CancellationToken ct)
    {
        var (mode, context) = await Access(DocumentAccountingKind.Cheque, id, true, ct);
        Sirketler company = await Company(ct);
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var store = new DocumentAccountingCodeStore(c, t, context, settings.CommandTimeoutSeconds);
            var state = await store.Load(mode, id, company, ct, posting: true);
            var plan = await store.ChequePosting(state, id, ct);
            await using SqlConnection system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            var user = await SqlRowReader.Read(system, null,
                "SELECT AktifBolum,GizliBelgeKullanimi FROM dbo.Kullanicilar WHERE ID=@id",
                settings.CommandTimeoutSeconds, ct, ("@id", context.UserId));
            var row = user.Single();
            string department = Convert.ToString(row["AktifBolum"]) ?? "";
            if (((CekSenetBordrolari)state.Header).GizliBelge is true && !menu.AktifKullanici!.Admin &&
                row.GetValueOrDefault("GizliBelgeKullanimi") is not true)
                throw new ErpAccessDeniedException();
            await DemandPostingDepartment(department, ct);
            string scope = store.Scope(mode, id);
            string version = Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(
                new { state.Version, department, plan })));
            if (input is null)
            {
                await t.CommitAsync(ct);
                return new
                {
                    scope, version, confirmation = $"{context.UserId}:{context.CompanyId}",
                    description = plan.Description,
                    lines = plan.Lines.Select(l => new
                    {
                        code = state.Snapshot.MuhasebeHesapPlani.Single(a => a.Id == l.HesapId).Kod,
                        debit = l.Borc.ToString(CultureInfo.InvariantCulture), credit = l.Alacak.ToString(CultureInfo.InvariantCulture),
                        currency = l.DovizTuru, currencyAmount = l.DovizTutari.GetValueOrDefault().ToString(CultureInfo.InvariantCulture)
                    }),
                    total = plan.Lines.Sum(l => l.Borc).ToString(CultureInfo.InvariantCulture)
                };
            }
            if (input.Scope != scope || input.Version != version)
                throw new CardRuleException("Bordro, hesap veya şirket ayarları değişti. Muhasebe önizlemesini yenileyin.", 409);
            int accountingId = await new DocumentPostingWriter(c, t, context, settings.CommandTimeoutSeconds)
                .Cheque(id, state, plan, department, ct);
            await t.CommitAsync(ct);
            return new { id, accountingId };
        }
        catch
        {
            if (t.Connection is not null) await t.RollbackAsync(CancellationToken.None);
            throw;
        }
    }
}
