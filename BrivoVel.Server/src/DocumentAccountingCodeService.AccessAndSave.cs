/*
 * Resolves and authorizes a document before any accounting-code work, and saves edited codes. Kind
 * turns the request string into a document kind. Access checks the environment, the company,
 * document ownership, program permissions and, for most kinds, a per-user flag, and returns the
 * resolved definition with a BankContext. Save runs Access in edit mode, then loads and saves the
 * codes inside one serializable transaction, turning store exceptions into 409 rule errors.
 * Rollback is shared across the service to undo a transaction without hiding the exception being
 * handled.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Application.AccountingCodes;

namespace BrivoVel.Server;

sealed partial class DocumentAccountingCodeService
{
    /// <summary>
    /// Best-effort rollback for use in catch blocks. It skips a transaction that no longer has a
    /// connection, as after a commit or an earlier rollback. It swallows SQL and invalid-operation
    /// errors, so the caller still sees the exception that was already in flight.
    /// </summary>
    private static async Task Rollback(SqlTransaction transaction)
    {
        try { if (transaction.Connection is not null) await transaction.RollbackAsync(); }
        catch (Exception e) when (e is SqlException or InvalidOperationException) { }
    }

    /// <summary>
    /// Parses case-insensitively and also requires a defined member. So "invoice" gives Invoice,
    /// while a numeric string such as "99", which parses but names no member, is rejected with
    /// ArgumentException.
    /// </summary>
    internal static DocumentAccountingKind Kind(string value) => Enum.TryParse(value, true, out DocumentAccountingKind kind) &&
        Enum.IsDefined(kind) ? kind : throw new ArgumentException("Muhasebe kodu belge türü geçersiz.");

    /// <summary>
    /// Every entry point calls this first. save adds the Duzenle permission on top of Oku. source
    /// and transaction let a caller reuse its own open connection and transaction; useCaseProgram
    /// replaces the definition's program for the permission checks.
    /// </summary>
    private async Task<(DocumentAccountingDefinition Mode, BankContext Context)> Access(DocumentAccountingKind kind,
        int id, bool save, CancellationToken ct, SqlConnection? source = null, SqlTransaction? transaction = null,
        string? useCaseProgram = null)
    {
        if (id <= 0) throw new ArgumentException("Belge seçin.");
        if (!settings.Configured || configuration.GetValue<bool>("Platform:ForceDemo"))
            throw new CardRuleException("Örnek ortamda belge muhasebe kodları kaydedilemez.", 409);
        await menu.YukleAsync(ct);
        var user = menu.AktifKullanici ?? throw new ErpAccessDeniedException();
        if (!await identities.CanUseCompanyAsync(user, menu.SirketNo, ct)) throw new ErpAccessDeniedException();
        // Type 0 is used only to learn the table and key column; the real definition is picked
        // after the document's own type has been read.
        DocumentAccountingDefinition mode = DocumentAccountingDefinition.Get(kind, 0);
        // A connection is created only when the caller passed none, and the finally block disposes
        // only that one; a caller's connection is neither opened nor disposed here.
        SqlConnection? owned = source is null ? menu.SirketBaglantisiOlustur() : null;
        try
        {
            SqlConnection c = source ?? owned!;
            if (owned is not null) await c.OpenAsync(ct);
            // For company-card documents the query returns a fixed type of 11 instead of reading
            // Turu from the table.
            string turu = kind == DocumentAccountingKind.CompanyCard ? "CAST(11 AS int) Turu" : "Turu";
            var rows = await SqlRowReader.Read(c, transaction,
                $"SELECT {turu} FROM dbo.[{mode.Table}] WHERE [{mode.Key}]=@id AND SirketKodu=@company",
                settings.CommandTimeoutSeconds, ct, ("@id", id), ("@company", menu.SirketNo));
            // A missing row, or a row with another company code, is reported as access denied
            // rather than as not found.
            var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
            mode = DocumentAccountingDefinition.Get(kind, Convert.ToInt32(row["Turu"]));
            string program = useCaseProgram ?? mode.Program;
            // Permissions are checked against the program of the document's actual type, or
            // against the override when one was given.
            if (!await identities.CustomerPermission(user, "Oku", ct, program) ||
                (save && !await identities.CustomerPermission(user, "Duzenle", ct, program)))
                throw new ErpAccessDeniedException();
            CustomerAccess access = await identities.CustomersAsync(user, menu.SirketNo, ct, program);
            await using SqlConnection system = menu.SistemBaglantisiOlustur();
            await system.OpenAsync(ct);
            // Non-admin users are refused for every kind except Cheque when their
            // DigerYetkiFiyatTutarsalAlanlarKapali flag is true, or when their user row is not
            // found exactly once.
            if (!user.Admin && kind != DocumentAccountingKind.Cheque)
            {
                var flags = await SqlRowReader.Read(system, null,
                    "SELECT DigerYetkiFiyatTutarsalAlanlarKapali FROM dbo.Kullanicilar WHERE ID=@id",
                    settings.CommandTimeoutSeconds, ct, ("@id", user.Id));
                if (flags.Count != 1 || flags[0].GetValueOrDefault("DigerYetkiFiyatTutarsalAlanlarKapali") is true)
                    throw new ErpAccessDeniedException();
            }
            return (mode, new(menu.SirketNo, menu.AktifSirket.Id, user.Id, user.DisplayName, access));
        }
        finally { owned?.Dispose(); }
    }

    internal async Task<object> Save(string kind, int id, DocumentAccountingSave input, CancellationToken ct)
    {
        var bound = await Access(Kind(kind), id, true, ct);
        DocumentAccountingDefinition mode = bound.Mode;
        BankContext context = bound.Context;
        await using SqlConnection c = menu.SirketBaglantisiOlustur();
        await c.OpenAsync(ct);
        // Serializable isolation keeps the rows read by Load locked against other writers until
        // the commit.
        await using SqlTransaction t = (SqlTransaction)await c.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        try
        {
            var store = new DocumentAccountingCodeStore(c, t, context, settings.CommandTimeoutSeconds);
            var state = await store.Load(mode, id, await Company(ct), ct);
            await store.Save(mode, id, state, input, ct);
            await t.CommitAsync(ct);
            return new { success = true, id };
        }
        catch (DocumentAccountingRedirectException)
        {
            // A document that redirects to a linked invoice cannot be coded on its own, so the
            // user is pointed to the invoice with a 409.
            await Rollback(t);
            throw new CardRuleException("Banka fişi faturaya bağlıdır. Kodları bağlı faturadan açıp kaydedin.", 409);
        }
        catch (DocumentAccountingPostedException e)
        {
            // Already-posted documents return the store's message as a 409; any other exception
            // rolls back and is rethrown unchanged.
            await Rollback(t);
            throw new CardRuleException(e.Message, 409);
        }
        catch { await Rollback(t); throw; }
    }
}
