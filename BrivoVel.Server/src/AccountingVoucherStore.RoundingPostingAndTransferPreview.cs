/*
 * Builds previews and saves for closing rounding differences on accounting vouchers, checks and
 * removes vouchers created from source records, and snapshots vouchers for a transfer to another
 * company. Each public entry point points the shared transaction field at either its own
 * serializable transaction or the caller's, and clears it in a finally block. Rounding and
 * TransferPreview open and commit their own transaction. The source-posting methods work inside
 * the caller's transaction and never commit it. Confirmation works by computing a Version value
 * over everything read for a preview, which a later save or removal recomputes and must match
 * exactly, or it fails with 409.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using BrivoVel.Contracts;
using System.Data;
using System.Text.Json;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherStore
{
    /// <summary>
    /// Both previews and saves go through this method. With save false it only reads, commits the
    /// empty transaction and returns the plan. With save true the caller must send back the Version
    /// from an earlier preview.
    /// </summary>
    internal async Task<object> Rounding(
        AccountingRoundingRequest request,
        bool save,
        CancellationToken ct)
    {
        AccountingTransferRules.Validate(request.Filter);

        // Method is limited to 0 or 1. Both account codes must be non-null and at most 100
        // characters, but at this point either may be empty.
        if (request.Filter.Mode != "rounding" || request.Method is < 0 or > 1 ||
            request.DebitAccount == null || request.CreditAccount == null ||
            request.DebitAccount.Length > 100 || request.CreditAccount.Length > 100)
        {
            throw new ArgumentException("Yuvarlama seçenekleri geçersiz.");
        }

        // Method 1 posts the difference to an account, so it needs a debit account code. Method 0
        // never looks an account up and leaves the account id at 0.
        if (request.Method == 1 && string.IsNullOrWhiteSpace(request.DebitAccount))
        {
            throw new ArgumentException("Muhasebe yuvarlama hesabı kodu girilmemiş.");
        }

        // A save must be explicitly confirmed and must come from the same session scope that
        // produced the preview.
        if (save && (!request.Confirmed || request.Scope != context.Scope))
        {
            throw new ArgumentException("Yuvarlama önizlemesi, oturum kapsamı ve kayıt onayı gereklidir.");
        }

        // Serializable isolation keeps the rows read for the version from changing until commit,
        // so a matching version means the rows saved are the ones previewed.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,
            ct);

        try
        {
            transaction = tx;
            var rows = await RoundingRows(request.Filter, ct);
            var headers = rows.Headers;
            var details = rows.Lines;
            // The version covers the filter, every option and every row read. Changing the
            // tolerance or either account code between preview and save therefore also forces a
            // new preview.
            var version = Version(new
            {
                filter = request.Filter,
                request.Method,
                request.Tolerance,
                request.DebitAccount,
                request.CreditAccount,
                headers,
                details
            });

            // A mismatch aborts before any write, and the catch block rolls the transaction back.
            if (save && version != request.Version)
            {
                throw new CardRuleException(
                    "Fişler veya seçenekler değişti. Yuvarlama önizlemesini yeniden hazırlayın.",
                    409);
            }

            var results = new List<object>();
            foreach (var header in headers)
            {
                var id = I(header, "Id");
                // The lines are grouped by their FisId, so a header with no detail rows gives
                // AccountingRoundingRules.Calculate an empty sequence.
                var lines = details
                    .Where(d => I(d, "FisId") == id)
                    .ToArray();
                var plan = AccountingRoundingRules.Calculate(
                    lines.Select(d => new AccountingRoundingLine(
                        I(d, "Id"),
                        S(d, "HesapKodu"),
                        N(d, "Borc"),
                        N(d, "Alacak"))),
                    request.Method,
                    request.Tolerance);
                var account = 0;

                if (request.Method == 1)
                {
                    if (string.IsNullOrWhiteSpace(request.DebitAccount))
                    {
                        throw new ArgumentException("Muhasebe yuvarlama hesabı kodu girilmemiş.");
                    }

                    // When the plan adds a credit and a credit account code was given, the credit
                    // account is used. In every other case the debit account is used. If the
                    // chosen code has no account in this company, the debit code is tried before
                    // failing.
                    account = await AccountId(
                        !plan.AddDebit && request.CreditAccount != ""
                            ? request.CreditAccount
                            : request.DebitAccount,
                        ct);
                    if (account == 0) account = await AccountId(request.DebitAccount, ct);
                    if (account == 0)
                    {
                        throw new ArgumentException("Yuvarlama hesabı bu şirkette bulunamadı.");
                    }
                }

                // A plan line counts as changed only if its debit or credit differs from the
                // stored row. Single throws if a plan line id is missing from the voucher's lines
                // or appears more than once.
                var changed = plan.Lines
                    .Where(l =>
                    {
                        var row = lines.Single(d => I(d, "Id") == l.Id);
                        return N(row, "Borc") != l.Debit || N(row, "Alacak") != l.Credit;
                    })
                    .ToArray();

                // Vouchers where nothing changed and nothing is added are left untouched, even
                // when saving, and are not logged.
                if (save &&
                    (changed.Length > 0 || plan.Added != 0))
                {
                    await GuardExisting(header, ct);
                    foreach (var l in changed)
                    {
                        // Only the amount columns of an existing line are updated. The other
                        // columns of the line are not written.
                        await Write("MuhasebeFisDetaylari", l.Id, new()
                        {
                            ["Borc"] = l.Debit,
                            ["Alacak"] = l.Credit
                        }, ct);
                    }

                    if (plan.Added != 0)
                    {
                        // The new line copies date, status, type, section and secrecy from the
                        // header, and is written in currency type 1 at rate 1. The side depends on
                        // AddDebit. For example, with Added 0.02 and AddDebit true it gets Borc
                        // 0.02, Alacak 0 and GirisCikisKodu -1. With AddDebit false it gets Borc
                        // 0, Alacak 0.02 and GirisCikisKodu 1.
                        await Write("MuhasebeFisDetaylari", 0, new()
                        {
                            ["Tarih"] = header["Tarih"],
                            ["Durumu"] = header.GetValueOrDefault("Durumu"),
                            ["SirketKodu"] = context.Company,
                            ["Turu"] = header.GetValueOrDefault("Turu"),
                            ["BolumKodu"] = header.GetValueOrDefault("BolumKodu"),
                            ["GizliBelge"] = header.GetValueOrDefault("GizliBelge"),
                            ["DovizTuru"] = 1,
                            ["DovizKuru"] = 1m,
                            ["DovizTutari"] = plan.Added,
                            ["Aciklama"] = "Yuvarlama Farkı",
                            ["Aciklama2"] = "",
                            ["Aciklama3"] = "",
                            ["Aciklama4"] = "",
                            ["Aciklama5"] = "",
                            ["FisId"] = id,
                            ["HesapId"] = account,
                            ["KarsiHesap"] = 0,
                            ["KayitTarihi"] = DateTime.Now,
                            ["KayıtEden"] = context.UserName + " · Web App",
                            ["MasrafMerkeziId"] = 0,
                            ["ProjeKoduId"] = 0,
                            ["Borc"] = plan.AddDebit ? plan.Added : 0m,
                            ["Alacak"] = plan.AddDebit ? 0m : plan.Added,
                            ["Tutar"] = plan.Added,
                            ["GirisCikisKodu"] = plan.AddDebit ? -1 : 1
                        }, ct);
                    }

                    // One timestamp and one user label are shared by all of the header's audit
                    // columns, so they agree exactly.
                    var person = context.UserName + " · Web App";
                    var mutation = DateTime.Now;
                    var headerValues = new Dictionary<string, object?>
                    {
                        ["Degistiren"] = person,
                        ["DegistirmeTarihi"] = mutation,
                        ["DuzeltenKullaniciId"] = context.UserId,
                        ["DuzeltenKullaniciAdiSoyadi"] = person,
                        ["DuzeltmeZamani"] = mutation
                    };
                    // The header total only moves when a line was added. For example, a Tutar of
                    // 1000 with Added 0.02 becomes 1000.02. Edits to existing lines leave it as it
                    // is.
                    if (plan.Added != 0)
                    {
                        headerValues["Tutar"] = N(header, "Tutar") + plan.Added;
                    }

                    await Write("MuhasebeFisleri", id, headerValues, ct);
                    // The log entry is written with the same connection and transaction, so it is
                    // rolled back together with the voucher changes if a later voucher fails.
                    await ErpBusinessLog.Write(
                        connection,
                        tx,
                        timeout,
                        context.Company,
                        context.UserId,
                        context.UserName,
                        11,
                        1,
                        id,
                        "Muavin yuvarlama farkları kapatma",
                        false,
                        ct);
                }

                // The amounts are formatted with the invariant culture so the client gets a dot
                // decimal separator, whatever the server culture.
                results.Add(new
                {
                    id,
                    reportNo = S(header, "No"),
                    date = header["Tarih"],
                    before = plan.Before.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    after = plan.After.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    added = plan.Added.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    changedLines = changed.Length,
                    plan.Status
                });
            }

            // The commit comes only after every voucher succeeds. One failing voucher rolls back
            // the changes to all of them.
            await tx.CommitAsync(ct);
            return new
            {
                context.Scope,
                Version = version,
                Documents = results,
                Saved = save
            };
        }
        catch
        {
            // Rollback is not given ct, so a cancelled request still rolls back before the
            // exception is rethrown.
            await tx.RollbackAsync(CancellationToken.None);
            throw;
        }
        finally
        {
            transaction = null;
        }
    }

    /// <summary>
    /// The caller owns the transaction. This method only borrows it and neither commits nor rolls
    /// it back. The returned version must later be passed to RemoveSourcePosting within a
    /// transaction where the same rows can be read again.
    /// </summary>
    internal async Task<SourcePostingPreview> PreviewSourcePosting(
        int id,
        SqlTransaction callerTransaction,
        CancellationToken ct,
        int? customerOwner = null,
        int directPosting = 0,
        int? depreciationAsset = null,
        int? depreciationYear = null)
    {
        verifySource();
        transaction = callerTransaction;
        try
        {
            var header = await Header(id, ct);
            await GuardExisting(header, ct);
            var lines = await Details(id, ct);
            var graph = await Links(id, ct);
            // The delete guards run during the preview as well, so a voucher that could not be
            // removed fails here instead of at removal time.
            await GuardDelete(id, lines, ct);
            if (customerOwner is { } owner)
            {
                // Any link outside the customer-movement key counts as foreign, as does any
                // customer-movement link whose ID is not the owner. An empty link graph is never
                // foreign.
                var foreign = graph.Any(g => g.Value.Any(r =>
                    g.Key != "CariHareketFisleri.MuhasebeFisId" || I(r, "ID") != owner));
                // The voucher whose id equals directPosting is exempt from the foreign-link check.
                // With the default of 0 no voucher is exempt.
                if (id != directPosting && foreign)
                {
                    throw new CardRuleException(
                        "Eski kur farkı muhasebe bağlantısı başka kaynak kayda ait veya belirsiz. Bağlantıların eşleştirilmesi gerekiyor; hiçbir muhasebe kaydı kaldırılmadı.",
                        409);
                }
            }

            // For depreciation, the header and every line must have source type 12 and the lines
            // must carry source reference 0. There must be at least one depreciation link, and
            // every link in the graph must be that kind, for this asset and this year.
            if (depreciationAsset is { } asset &&
                (I(header, "KaynakTuru") != 12 ||
                lines.Any(l => I(l, "KaynakBelgeTuru") != 12 || I(l, "KaynakBelgeReferans") != 0) ||
                !graph.TryGetValue("DemirbasAmortisman.MuhasebeFisId", out var tx) || tx.Count == 0 ||
                graph.Any(g => g.Value.Any(r =>
                    g.Key != "DemirbasAmortisman.MuhasebeFisId" || I(r, "DemirBasId") != asset ||
                    I(r, "Yil") != depreciationYear))))
            {
                throw new CardRuleException(
                    "Amortisman muhasebe fişi başka kaynak kayıtlar içeriyor. Fiş ilişkileri doğrulanmadan dönem geri alınamaz.",
                    409);
            }

            // The version covers the header, lines and links, which are the same three values that
            // RemoveSourcePosting recomputes.
            return new SourcePostingPreview(id, S(header, "No"), Version(new { header, lines, graph }));
        }
        finally
        {
            transaction = null;
        }
    }

    internal async Task RemoveSourcePosting(
        int id,
        string version,
        SqlTransaction callerTransaction,
        CancellationToken ct)
    {
        verifySource();
        transaction = callerTransaction;
        try
        {
            var header = await Header(id, ct);
            await GuardExisting(header, ct);
            var lines = await Details(id, ct);
            var graph = await Links(id, ct);
            // The version is recomputed from freshly read rows. Any change since the preview,
            // including a new or removed link, fails with 409 before anything is deleted.
            if (version != Version(new { header, lines, graph }))
            {
                throw new CardRuleException("Muhasebe fişi veya bağlı kayıtlar değişti. Onayı yenileyin.", 409);
            }

            // The guards run again after the version check because the removal can happen in a
            // different call from the preview.
            await GuardDelete(id, lines, ct);
            await DeleteCore(id, ct);
            verifySource();
        }
        finally
        {
            transaction = null;
        }
    }

    // Removes the voucher only when its source references and links all belong to the given owner.
    internal async Task DeleteCustomerSource(
        int id,
        int owner,
        SqlTransaction callerTransaction,
        CancellationToken ct)
    {
        // Unlike PreviewSourcePosting, this path has no exemption for a direct posting. Every line
        // and every link must point back to the one owner.
        verifySource();
        transaction = callerTransaction;
        try
        {
            var header = await Header(id, ct);
            await GuardExisting(header, ct);
            var lines = await Details(id, ct);
            var graph = await Links(id, ct);
            // Source type 2 is required on the header and on every line, each line's source
            // reference must equal the owner, and only customer-movement links to that owner are
            // allowed.
            var mixed = I(header, "KaynakTuru") != 2 ||
                lines.Any(l => I(l, "KaynakBelgeReferans") != owner || I(l, "KaynakBelgeTuru") != 2) ||
                graph.Any(g => g.Value.Any(r =>
                    g.Key != "CariHareketFisleri.MuhasebeFisId" || I(r, "ID") != owner));
            if (mixed)
            {
                throw new CardRuleException(
                    "Muhasebe fişi farklı kaynak belgeler içeriyor; kaynak fişten otomatik silinemez.", 409);
            }

            await GuardDelete(id, lines, ct);
            await DeleteCore(id, ct);
            verifySource();
        }
        finally
        {
            transaction = null;
        }
    }

    /// <summary>
    /// The value is wrapped in square brackets with each closing bracket doubled, so a]b becomes
    /// [a]]b]. This is how database and table names are placed into SQL text.
    /// </summary>
    private static string Quote(string value) => "[" + value.Replace("]", "]]") + "]";
    private async Task UseDatabase(string name, CancellationToken ct) =>
        await Execute("USE " + Quote(name), ct);

    private async Task<(int Id, object Value)> TransferReference(
        string table,
        int id,
        string sourceDb,
        AccountingTransferTarget target,
        CancellationToken ct)
    {
        // An id of zero or less means the line has no reference. It maps to target id 0 with an
        // empty snapshot, and no query is run.
        if (id <= 0) return (0, new { });
        // The source row is looked up by id in the source database, limited to the current
        // company. HOLDLOCK keeps it stable until the transaction ends.
        var src = (await Rows(
            $"SELECT * FROM {Quote(sourceDb)}.dbo.{Quote(table)} WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company",
            ct,
            ("@id", id), ("@company", context.Company)))
            .ToArray();
        if (src.Length != 1)
            throw new CardRuleException(
                "Kaynak referans bulunamadı veya belirsiz: " + table,
                409);

        // The matching target row is found by code in the target database, under the target
        // company. Source and target rows are linked only through Kodu.
        var dst = (await Rows(
            $"SELECT * FROM {Quote(target.Database)}.dbo.{Quote(table)} WITH(HOLDLOCK) WHERE Kodu=@code AND SirketKodu=@company",
            ct,
            ("@code", src[0]["Kodu"]), ("@company", target.Context.Company)))
            .ToArray();
        // Zero target matches or several target matches are both rejected, so every mapped
        // reference resolves to exactly one target id.
        if (dst.Length != 1)
            throw new CardRuleException(
                "Hedef kod eşlemesi bulunamadı veya belirsiz: " + table + " · " + S(src[0], "Kodu"),
                409);

        // The snapshot keeps both rows so the state version changes if either side is edited.
        return (I(dst[0], "Id"), new { table, source = src[0], target = dst[0] });
    }

    /// <summary>
    /// Id of the company's account with this code, or 0 when there is none.
    /// </summary>
    private async Task<int> AccountId(string code, CancellationToken ct) =>
        I((await Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code", ct, ("@company", context.Company), ("@code", code))).FirstOrDefault() ?? [], "Id");

    /// <summary>
    /// Everything a transfer of these vouchers reads, in ascending id order: each header and its
    /// lines, the source accounts the lines use with the target rows of the same code, and the
    /// project and cost-centre mappings. TransferPreview hashes it and Transfer checks the hash
    /// again inside its own transaction.
    /// </summary>
    private async Task<object> TransferState(int[] ids, AccountingTransferTarget target, CancellationToken ct)
    {
        // Rejects an empty list, more than 100 ids, non-positive ids and repeats.
        if (ids == null || ids.Length < 1 || ids.Length > 100 || ids.Any(id => id <= 0) || ids.Distinct().Count() != ids.Length)
            throw new ArgumentException("1–100 farklı fiş seçin.");
        // Only the same database with the same company is rejected. Another company in the same
        // database, or the same company code in another database, is accepted.
        if (target.Database == connection.Database && target.Context.Company == context.Company)
            throw new ArgumentException("Kaynak ve hedef şirket aynı olamaz.");
        var sourceDb = connection.Database;
        var vouchers = new List<object>();
        // The ids are processed in ascending order, so the same selection in any order gives the
        // same state and the same version.
        foreach (var id in ids.Order())
        {
            var header = await Header(id, ct);
            // Only a boolean true in SirketAktarildi blocks a voucher. A missing or null value
            // lets it through.
            if (header.GetValueOrDefault("SirketAktarildi") is bool transferred && transferred) throw new CardRuleException($"Seçilen fiş daha önce aktarılmış: {S(header, "No")}", 409);
            var lines = await Details(id, ct);
            var accounts = new List<object>();
            // Both the main account and the counter account of every line are collected. Zero or
            // negative ids are skipped, and an account shared by several lines is checked once.
            foreach (var accountId in lines.SelectMany(l => new[] { I(l, "HesapId"), I(l, "KarsiHesap") }).Where(i => i > 0).Distinct())
            {
                // Single throws if the account id does not belong to the current company.
                var source = (await Rows("SELECT * FROM dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE Id=@id AND SirketKodu=@company", ct, ("@id", accountId), ("@company", context.Company))).Single();
                var found = await Rows($"SELECT * FROM {Quote(target.Database)}.dbo.MuhasebeHesapPlani WITH(HOLDLOCK) WHERE SirketKodu=@company AND Kod=@code", ct, ("@company", target.Context.Company), ("@code", source["Kod"]));
                // More than one target account with the code is always an error. Finding none is
                // allowed only when the target creates missing accounts, and then an empty match
                // list is recorded.
                if (found.Count > 1 || found.Count == 0 && !target.CreateAccounts) throw new CardRuleException($"Hedef hesap bulunamadı veya birden fazla: {S(source, "Kod")}", 409);
                // The raw match list is kept in the state, so an account created or removed in the
                // target after the preview changes the version.
                accounts.Add(new { source, target = found });
            }
            var references = new List<object>();
            // Project and cost-centre references are checked line by line. One unmapped code in
            // any line fails the whole state.
            foreach (var line in lines)
            {
                references.Add((await TransferReference("ProjeKodlari", I(line, "ProjeKoduId"), sourceDb, target, ct)).Value);
                references.Add((await TransferReference("MasrafMerkezleri", I(line, "MasrafMerkeziId"), sourceDb, target, ct)).Value);
            }
            vouchers.Add(new { header, lines, accounts, references });
        }
        // The target id, database, scope and account-creation setting are part of the state.
        // Changing any of them invalidates a previous version.
        return new { target.Id, target.Database, target.Context.Scope, target.CreateAccounts, vouchers };
    }

    internal async Task<object> TransferPreview(
        AccountingVoucherTransfer input,
        AccountingTransferTarget target,
        CancellationToken ct)
    {
        // The target the caller resolved must be the one the input was prepared for.
        if (input.TargetId != target.Id)
        {
            throw new ArgumentException("Hedef şirket değişti.");
        }

        verifySource();
        // The reads run under serializable isolation with HOLDLOCK. No writes happen here, and if
        // TransferState throws, disposing the uncommitted transaction rolls it back.
        using var tx = (SqlTransaction)await connection.BeginTransactionAsync(
            IsolationLevel.Serializable,
            ct);

        try
        {
            transaction = tx;
            var state = await TransferState(input.Ids, target, ct);
            var version = Version(state);
            await tx.CommitAsync(ct);
            // The response gives back the ids, the target, the scope and the version that a later
            // transfer must present. The notice gets an extra sentence only when missing accounts
            // will be created in the target.
            return new
            {
                input.Ids,
                TargetId = target.Id,
                TargetName = target.Name,
                context.Scope,
                Version = version,
                Notice = "Kaynak fiş silinmez. Hedefte kaynak belge sayısal bağları sıfırlanır; kaynak aktarıldı işaretlenir." +
                    (target.CreateAccounts ? " Eksik muhasebe hesapları hedef şirket ayarına göre açılır." : "")
            };
        }
        finally
        {
            transaction = null;
        }
    }
}
