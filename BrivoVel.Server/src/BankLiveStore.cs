/*
 * Reads, reconciles and updates live bank data for the current company and user: account rows with
 * their stored live balance, bank movements staged in a temporary table, and links between staged
 * movements and ERP bank movements. Accounts builds an access-filtered account list carrying a
 * version hash and mapping-copy counts, and the static Match pairs that list with provider
 * accounts to give each one a status. Refresh, Stage and the link methods open a serializable
 * transaction, re-read rows under locks, and compare the caller's scope string and versions with
 * freshly computed ones, throwing CardRuleException with 409 on any mismatch. Each write is
 * schema-validated, logged through ErpBusinessLog.Write, and followed by the optional verifySource
 * callback just before commit.
 */
namespace BrivoVel.Server;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;

/// <summary>
/// Holds one connection that every method uses. BeginTransaction needs it open, so only one of the
/// transactional methods can run on it at a time.
/// </summary>
internal sealed class BankLiveStore
{
    SqlConnection cn;
    BankContext ctx;
    /// <summary>
    /// Applied as the command timeout to every query and write.
    /// </summary>
    int timeout;
    public BankLiveStore(SqlConnection connection, BankContext context, int timeout)
    { cn = connection; ctx = context; this.timeout = timeout; }

    /// <summary>
    /// When a transaction is passed, the account rows are read WITH(UPDLOCK,HOLDLOCK), so they stay
    /// locked until that transaction ends. With null, they are read without hints.
    /// </summary>
    internal async Task<List<BankLiveBalanceRow>> Accounts(SqlTransaction? transaction, CancellationToken ct)
    {
        var store = new BankCardStore(cn, ctx, timeout);
        var rows = await store.Rows($"SELECT {BankCardStore.Projection(false)},CanliBakiye,CanliBakiyeTarihi FROM dbo.BankaHesaplari {(transaction != null ? "WITH(UPDLOCK,HOLDLOCK)" : "")} WHERE SirketKodu=@company AND Aktif=1", transaction, ct, ("@company", ctx.Company));
        var banks = await store.Rows("SELECT ID,EntegrasyonId FROM dbo.Bankalar WHERE SirketKodu=@company", transaction, ct, ("@company", ctx.Company));
        var currencies = await store.Rows("SELECT DovizTuru,[MerkezBankasıKodu] Code FROM dbo.Dovizturleri", transaction, ct);
        // Finds the bank row whose ID equals the account's BankaId. It returns "" when there is no
        // such bank or no integration id, and SingleOrDefault throws if two bank rows share the
        // ID.
        string BankIntegrationId(Dictionary<string, object?> r) => Convert.ToString(banks.SingleOrDefault(b => Convert.ToInt32(b["ID"]) == Convert.ToInt32(r["BankaId"]))?.GetValueOrDefault("EntegrasyonId")) ?? "";
        // Copy counts use the unfiltered rows, so accounts the user cannot see still count as
        // duplicates. Example: two accounts share integration "X" but sit under banks with
        // integration ids "A" and "B". MappingCopies is 2 for both, while BankMappingCopies is 1
        // for each.
        return rows.Where(r => store.CanAccess(r) && (ctx.Access.Unrestricted || ctx.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])))).Select(r =>
        {
            var integration = Convert.ToString(r["EntegrasyonId"]) ?? "";
            var bankId = BankIntegrationId(r);
            var currencyId = Convert.ToInt32(r["DovizTuru"]);
            // The bank's integration id is added before hashing, so changing the bank-level
            // mapping changes the account Version even when the account row itself is unchanged.
            var bankValues = new Dictionary<string, object?>(r) { ["WebBankIntegrationId"] = bankId };
            // The currency code comes from the matching Dovizturleri row and is "" when none
            // matches. CurrencyId keeps the raw DovizTuru number, which CanMatch relies on.
            return new BankLiveBalanceRow(Convert.ToInt32(r["ID"]), Convert.ToString(r["HesapKodu"])!, Convert.ToString(r["HesapAdi"])!, CashCardStore.Version(bankValues), integration, bankId, Convert.ToString(currencies.SingleOrDefault(d => Convert.ToInt32(d["DovizTuru"]) == currencyId)?.GetValueOrDefault("Code")) ?? "", Convert.ToDecimal(r["CanliBakiye"] ?? 0), r["CanliBakiyeTarihi"] as DateTime?, rows.Count(x => Convert.ToString(x["EntegrasyonId"]) == integration), rows.Count(x => Convert.ToString(x["EntegrasyonId"]) == integration && BankIntegrationId(x) == bankId), currencyId);
        }).ToList();
    }
    /// <summary>
    /// For "vomsis", accounts are matched on IntegrationId alone. For any other provider, BankId
    /// must also be non-blank and equal. Status checks run in a fixed order: unmapped, duplicate,
    /// not found, currency mismatch, stale bank date, then "Hazır". Only "Hazır" carries a balance
    /// and bank date.
    /// </summary>
    internal static List<BankLiveMatch> Match(IReadOnlyList<BankLiveBalanceRow> local, IReadOnlyList<BankLiveAccount> remote, string provider) => local.Select(l =>
    {
        var matches = remote.Where(r => l.IntegrationId == r.Id && (provider == "vomsis" || (!string.IsNullOrWhiteSpace(l.BankId) && l.BankId == r.BankId))).ToArray();
        var copies = provider == "vomsis" ? l.MappingCopies : l.BankMappingCopies;
        // An account counts as a duplicate if its own copy count exceeds 1, or if more than one
        // row in the passed list shares its key. Passing a filtered list therefore weakens the
        // second check.
        bool duplicate = copies > 1 || local.Count(x => x.IntegrationId == l.IntegrationId && (provider == "vomsis" || x.BankId == l.BankId)) > 1;
        // A blank IntegrationId wins over everything, even when remote accounts would match. The
        // stale check applies only when both dates are known. For example, a bank date one day
        // before the stored date gives "Banka veri tarihi eski".
        var status = string.IsNullOrWhiteSpace(l.IntegrationId) ? "Hesap eşleştirilmemiş" : duplicate || matches.Length > 1 ? "Birden fazla hesap eşleşiyor" : matches.Length == 0 ? "Serviste hesap bulunamadı" : string.IsNullOrWhiteSpace(l.Currency) || Norm(l.Currency) != Norm(matches[0].Currency) ? "Döviz türü uyuşmuyor" : matches[0].BankDate is DateTime d && l.StoredDate is DateTime s && d < s ? "Banka veri tarihi eski" : "Hazır";
        return new BankLiveMatch(l, status == "Hazır" ? matches[0].Balance : null, status == "Hazır" ? matches[0].BankDate : null, status);
    }).ToList();
    internal async Task<int> Refresh(BankLiveRefresh input, IReadOnlyList<BankLiveBalanceRow> snapshot, IReadOnlyList<BankLiveAccount> remote, string provider, DateTime queried, CancellationToken ct, Action? verifySource = null)
    {
        // The scope string must equal "userId:company:companyId", which the previews build the
        // same way. A session switched between preview and submit is rejected.
        if (input.Scope != $"{ctx.UserId}:{ctx.Company}:{ctx.CompanyId}") throw new CardRuleException("Şirket veya kullanıcı oturumu değişti. Ekranı yeniden açın.", 409);
        // Between 1 and 2000 account ids may be refreshed in one call.
        if (input.Versions == null || input.Versions.Count == 0 || input.Versions.Count > 2000) throw new ArgumentException("Yenilenecek hesapları seçin.");
        using var t = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        // Accounts are re-read under update locks inside the transaction. The checks and the
        // UPDATEs below therefore see the same rows.
        var current = await Accounts(t, ct);
        foreach (var pair in input.Versions)
        {
            var now = current.SingleOrDefault(r => r.Id == pair.Key);
            var before = snapshot.SingleOrDefault(r => r.Id == pair.Key);
            // Each requested id must exist both now and in the caller's snapshot, and all three
            // versions must agree: the caller's, the snapshot's and the current one. Any
            // difference aborts the whole refresh.
            if (now == null || before == null || now.Version != pair.Value || now.Version != before.Version)
                throw new CardRuleException("Banka hesabı değişti veya erişim kapsamı dışında. Listeyi yenileyin.", 409);
        }
        // Matching runs over all current accounts, not just the requested ones, so duplicate
        // detection still sees unrequested siblings. The result is filtered afterwards.
        var matches = Match(current, remote, provider).Where(m => input.Versions.ContainsKey(m.Account.Id)).ToArray();
        // The refresh is all-or-nothing: one requested account that is not "Hazır" blocks every
        // update.
        if (matches.Any(m => m.Balance == null)) throw new CardRuleException("Eşleştirmesi veya döviz türü doğrulanmayan hesap yenilenemez.", 409);
        var schema = await SqlRecordSchema.Read(cn, t, "BankaHesaplari", timeout, ct);
        foreach (var match in matches)
        {
            // When the provider gives no bank date, the query time is stored as the balance date.
            var date = match.BankDate ?? queried;
            // A reported bank date earlier than the stored one stops the whole refresh, so the
            // stored date never moves backward.
            if (match.BankDate != null && match.Account.StoredDate != null && date < match.Account.StoredDate)
                throw new CardRuleException("Servisteki bakiye tarihi kayıtlı tarihten eski. Bakiye korunmuştur.", 409);
            // The values are checked against the live column schema before the UPDATE. The false
            // flag is the non-insert mode, as opposed to Stage's true.
            SqlRecordSchema.Validate(schema, new Dictionary<string, object?> { ["CanliBakiye"] = match.Balance!.Value, ["CanliBakiyeTarihi"] = date, ["DuzeltenKullaniciAdiSoyadi"] = $"{ctx.UserName} · Web App" }, false);
            using var c = new SqlCommand("UPDATE dbo.BankaHesaplari SET CanliBakiye=@balance,CanliBakiyeTarihi=@date,DuzeltenKullaniciId=@user,DuzeltenKullaniciAdiSoyadi=@name,DuzeltmeZamani=@now WHERE ID=@id AND SirketKodu=@company", cn, t) { CommandTimeout = timeout };
            c.Parameters.AddWithValue("@balance", match.Balance.Value); c.Parameters.AddWithValue("@date", date); c.Parameters.AddWithValue("@user", ctx.UserId); c.Parameters.AddWithValue("@name", $"{ctx.UserName} · Web App"); c.Parameters.AddWithValue("@now", DateTime.Now); c.Parameters.AddWithValue("@id", match.Account.Id); c.Parameters.AddWithValue("@company", ctx.Company);
            // One business-log entry per account is written in the same transaction, so a rollback
            // drops it together with the update.
            await c.ExecuteNonQueryAsync(ct); await ErpBusinessLog.Write(cn, t, timeout, ctx.Company, ctx.UserId, ctx.UserName, 7, 0, match.Account.Id, "Canlı banka bakiyesi yenileme", false, ct);
        }
        // verifySource runs after every write but before commit. If it throws, the using-disposed
        // transaction is rolled back, and the return value is the number of accounts updated.
        verifySource?.Invoke(); await t.CommitAsync(ct); return matches.Length;
    }
    /// <summary>
    /// A missing key or null value reads as 0. N does the same for decimals.
    /// </summary>
    static int I(Dictionary<string, object?> r, string key) => Convert.ToInt32(r.GetValueOrDefault(key) ?? 0);
    static decimal N(Dictionary<string, object?> r, string key) => Convert.ToDecimal(r.GetValueOrDefault(key) ?? 0);
    Task<List<Dictionary<string, object?>>> Rows(SqlTransaction? t, string sql, CancellationToken ct, params (string Name, object? Value)[] args) => SqlRowReader.Read(cn, t, sql, timeout, ct, args);
    /// <summary>
    /// Loads one staged movement and its account. A movement that is missing, belongs to another
    /// company, or sits under an account the user cannot access is reported as access denied.
    /// </summary>
    async Task<(Dictionary<string, object?> live, BankLiveBalanceRow account)> LiveRow(int id, SqlTransaction? t, CancellationToken ct)
    {
        var rows = await Rows(t, $"SELECT * FROM dbo.BankaHareketCanliTempOb {(t != null ? "WITH(UPDLOCK,HOLDLOCK)" : "")} WHERE Id=@id AND SirketKodu=@company", ct, ("@id", id), ("@company", ctx.Company));
        var live = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        var account = (await Accounts(t, ct)).SingleOrDefault(a => a.Id == I(live, "BankaHesapErpId")) ?? throw new ErpAccessDeniedException();
        // Cancelled or split transfers are refused, whether flagged by ParcaliEftHavale or by a
        // non-blank ParcaliEftGuid.
        if (live.GetValueOrDefault("IptalEdildi") is true || live.GetValueOrDefault("ParcaliEftHavale") is true || !string.IsNullOrWhiteSpace(Convert.ToString(live.GetValueOrDefault("ParcaliEftGuid")))) throw new CardRuleException("İptal veya parçalı canlı hareket bu akışta işlenemez.", 409);
        // The external HareketId must be positive and appear exactly once among staged rows of
        // this account. Zero, or a second staged copy, counts as a duplicate.
        bool duplicate = I(live, "HareketId") <= 0 || (await Rows(t, $"SELECT Id FROM dbo.BankaHareketCanliTempOb {(t != null ? "WITH(HOLDLOCK)" : "")} WHERE SirketKodu=@company AND BankaHesapErpId=@account AND HareketId=@external", ct, ("@company", ctx.Company), ("@account", account.Id), ("@external", I(live, "HareketId")))).Count != 1;
        if (duplicate) throw new CardRuleException("Canlı hareketin servis kimliği eksik veya mükerrer. Önce kayıtları inceleyin.", 409);
        // Norm makes "TL" and "TRY" equal, so only real currency differences are rejected here.
        if (Norm(Convert.ToString(live.GetValueOrDefault("ParaBirimi"))) != Norm(account.Currency)) throw new CardRuleException("Canlı hareketin dövizi banka hesabıyla uyuşmuyor.", 409);
        return (live, account);
    }
    /// <summary>
    /// Returns ERP bank movements that could be linked to a staged movement: same account, same
    /// calendar day, non-zero GirisCikisKodu and not hidden. Example: a staged time of 14:30 covers
    /// everything from that midnight up to the next one.
    /// </summary>
    async Task<List<Dictionary<string, object?>>> Targets(Dictionary<string, object?> live, SqlTransaction? t, CancellationToken ct)
    {
        DateTime date = live.GetValueOrDefault("IslemZamaniDT") as DateTime? ?? throw new CardRuleException("Canlı hareket tarihi eksik.", 409);
        var rows = await Rows(t, $"SELECT h.*,c.YetkiKodu WebCustomerCode,c.CariId WebCustomerId,c.BolumKodu WebCustomerDepartment,c.Turu WebCustomerType FROM dbo.BankaHareketleri h {(t != null ? "WITH(UPDLOCK,HOLDLOCK)" : "")}\r\nLEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu\r\nWHERE h.SirketKodu=@company AND h.BankaId=@account AND h.Tarih>=@start AND h.Tarih<@end AND h.GirisCikisKodu<>0 AND ISNULL(h.GizliBelge,0)=0\r\nORDER BY h.Tarih,h.ID", ct, ("@company", ctx.Company), ("@account", I(live, "BankaHesapErpId")), ("@start", date.Date), ("@end", date.Date.AddDays(1)));
        // A movement with a CariId must have a joined customer. Restricted users also need
        // department access, code and department access to that customer where set, and a customer
        // type that is not hidden.
        return rows.Where(r => (I(r, "CariId") == 0 || I(r, "WebCustomerId") > 0) && (ctx.Access.Unrestricted || (ctx.Access.Departments.Contains(Convert.ToString(r.GetValueOrDefault("BolumKodu"))) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("WebCustomerCode"))) || ctx.Access.Codes.Contains(Convert.ToString(r["WebCustomerCode"]))) && (string.IsNullOrEmpty(Convert.ToString(r.GetValueOrDefault("WebCustomerDepartment"))) || ctx.Access.Departments.Contains(Convert.ToString(r["WebCustomerDepartment"]))) && !ctx.Access.HiddenTypes.Contains(Convert.ToInt16(r.GetValueOrDefault("WebCustomerType") ?? 0))))).ToList();
    }
    static bool CanMatch(Dictionary<string, object?> live, Dictionary<string, object?> target, BankLiveBalanceRow account)
    {
        // Accounts with CurrencyId 0 or 1 accept targets with DovizTuru 0 or 1; other accounts
        // need an exact match. The amount comparison uses the foreign-currency mode when
        // CurrencyId is above 1.
        return (account.CurrencyId <= 1 ? I(target, "DovizTuru") <= 1 : I(target, "DovizTuru") == account.CurrencyId) && BankLiveMatchingRules.SameAmount(N(live, "TutarEksiArti"), N(target, "Borc"), N(target, "Alacak"), N(target, "DovizTutar"), account.CurrencyId > 1, N(target, "Komisyon"));
    }
    static string MatchVersion(Dictionary<string, object?> live, Dictionary<string, object?> target, BankLiveBalanceRow account)
    {
        // Hashes the three individual versions together, so a change to the staged row, the ERP
        // row or the account invalidates a preview.
        return CashCardStore.Version(new Dictionary<string, object?> { ["live"] = CashCardStore.Version(live), ["target"] = CashCardStore.Version(target), ["account"] = account.Version });
    }
    internal static string PostingVersion(Dictionary<string, object?> live, BankLiveBalanceRow account)
    {
        // Same as MatchVersion without a target. Prepare issues it and LinkCreated checks it.
        return CashCardStore.Version(new Dictionary<string, object?> { ["live"] = CashCardStore.Version(live), ["account"] = account.Version });
    }
    /// <summary>
    /// The serializable transaction only gives the preview a consistent, locked read. Nothing is
    /// written before the commit.
    /// </summary>
    internal async Task<object> MatchPreview(int id, CancellationToken ct)
    {
        using var t = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var (live, account) = await LiveRow(id, t, ct);
        var targets = await Targets(live, t, ct);
        // Collects ERP movement ids already claimed by any matched staged row of the company, so
        // they are not offered again.
        var occupied = (await Rows(t, "SELECT EslenenBankaHareketId FROM dbo.BankaHareketCanliTempOb WITH(HOLDLOCK) WHERE SirketKodu=@company AND Eslendi=1 AND EslenenBankaHareketId>0", ct, ("@company", ctx.Company))).Select(r => I(r, "EslenenBankaHareketId")).ToHashSet();
        int targetId = I(live, "EslenenBankaHareketId"); bool matched = live.GetValueOrDefault("Eslendi") is true;
        var result = new { acctId = id, scope = $"{ctx.UserId}:{ctx.Company}:{ctx.CompanyId}", matched, liveVersion = CashCardStore.Version(live), targetId,
            candidates = targets.Where(r => CanMatch(live, r, account) && (matched ? I(r, "ID") == targetId : I(r, "CanliHareketId") == 0 && !occupied.Contains(I(r, "ID"))))
            .Select(r => new { id = I(r, "ID"), date = r.GetValueOrDefault("Tarih"), no = r.GetValueOrDefault("No"), type = I(r, "Turu"), description = r.GetValueOrDefault("Aciklama"), debit = N(r, "Borc"), credit = N(r, "Alacak"), fxAmount = N(r, "DovizTutar"), version = MatchVersion(live, r, account) }).ToArray() };
        await t.CommitAsync(ct); return result;
    }
    internal async Task Match(BankLiveMatchCommand input, bool undo, CancellationToken ct, Action verifySource)
    {
        if (input.Scope != $"{ctx.UserId}:{ctx.Company}:{ctx.CompanyId}") throw new CardRuleException("Şirket veya kullanıcı oturumu değişti.", 409);
        using var t = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var (live, account) = await LiveRow(input.Id, t, ct);
        // The chosen target must still pass the Targets filters. A target outside the account, day
        // or access scope is reported as access denied.
        var target = (await Targets(live, t, ct)).SingleOrDefault(r => I(r, "ID") == input.TargetId) ?? throw new ErpAccessDeniedException();
        // This version check runs before both link and undo, so either one acts only on the rows
        // the preview showed.
        if (MatchVersion(live, target, account) != input.Version) throw new CardRuleException("Canlı hareket veya ERP kaydı değişti. Önizlemeyi yenileyin.", 409);
        if (undo)
        {
            // Undo requires the link to be mutual: the staged row is matched and points at this
            // target, and the target's CanliHareketId points back.
            var wasMatched = live.GetValueOrDefault("Eslendi") is true; if (!wasMatched || I(live, "EslenenBankaHareketId") != input.TargetId || I(target, "CanliHareketId") != input.Id) throw new CardRuleException("Karşılıklı eşleştirme ilişkisi doğrulanamadı.", 409);
            await WriteLink(t, live, target, true, ct);
        }
        else await Link(t, live, target, account, ct);
        // Unlike Refresh and Stage, this method always requires a verifySource callback and runs
        // it before commit.
        verifySource(); await t.CommitAsync(ct);
    }
    async Task Link(SqlTransaction t, Dictionary<string, object?> live, Dictionary<string, object?> target, BankLiveBalanceRow account, CancellationToken ct)
    {
        // Both sides must still be unlinked, and currency and amount must agree. These repeat the
        // preview's conditions against the locked rows.
        if (live.GetValueOrDefault("Eslendi") is true || I(live, "EslenenBankaHareketId") > 0 || I(target, "CanliHareketId") > 0 || !CanMatch(live, target, account)) throw new CardRuleException("Hareket eşlenmiş veya tutar/yön uyuşmuyor.", 409);
        // A locked re-check that no other staged row claims this ERP movement closes the gap
        // between preview and submit.
        var used = await Rows(t, "SELECT Id FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND Eslendi=1 AND EslenenBankaHareketId=@target", ct, ("@company", ctx.Company), ("@target", I(target, "ID"))); if (used.Count > 0) throw new CardRuleException("ERP hareketi başka bir kayıtla eşlenmiş.", 409);
        await WriteLink(t, live, target, false, ct);
    }
    async Task WriteLink(SqlTransaction t, Dictionary<string, object?> live, Dictionary<string, object?> target, bool undo, CancellationToken ct)
    {
        // The link is refused when a ModulKitleme period for module -1 or 7 covers the staged
        // movement's date, including both end dates.
        var date = (DateTime)live["IslemZamaniDT"]!; var locked = await Rows(t, "SELECT TOP(1) KitlenenModul FROM dbo.ModulKitleme WITH(HOLDLOCK) WHERE SirketKodu=@company AND KitlenenModul IN(-1,7) AND Baslangic<=@date AND Bitis>=@date", ct, ("@company", ctx.Company), ("@date", date)); if (locked.Count > 0) throw new CardRuleException("Banka tarihi kilitli dönemdedir.", 409);
        // Undo resets the ids and type to 0 and clears Eslendi. The linked document id prefers
        // BankaFisId when it is positive, and otherwise falls back to HareketBelgeId.
        var values = new Dictionary<string, object?> { ["Eslendi"] = !undo, ["EslenenBankaHareketId"] = undo ? 0 : I(target, "ID"), ["EslenenBankaFisId"] = undo ? 0 : I(target, "BankaFisId") > 0 ? I(target, "BankaFisId") : I(target, "HareketBelgeId"), ["EslemeTuru"] = undo ? 0 : I(target, "Turu"), ["EsleyenKullanici"] = $"{ctx.UserName} · Web App", ["EslemeTarihi"] = DateTime.Now };
        SqlRecordSchema.Validate(await SqlRecordSchema.Read(cn, t, "BankaHareketCanliTempOb", timeout, ct), values, false);
        await SqlRecordWriter.Write(cn, t, "BankaHareketCanliTempOb", "Id", I(live, "Id"), values, timeout, ct);
        // The back-reference on the ERP movement is set to the staged Id, or to null on undo,
        // keeping the two sides mutual.
        await SqlRecordWriter.Write(cn, t, "BankaHareketleri", "ID", I(target, "ID"), new Dictionary<string, object?> { ["CanliHareketId"] = undo ? null : I(live, "Id") }, timeout, ct);
        await ErpBusinessLog.Write(cn, t, timeout, ctx.Company, ctx.UserId, ctx.UserName, 7, 0, I(live, "Id"), undo ? "Canlı banka eşleştirmesi geri alındı" : "Canlı banka hareketi eşleştirildi", false, ct);
    }
    /// <summary>
    /// Runs inside the caller's transaction and leaves commit to the caller. It links a staged
    /// movement to an ERP movement just created from Prepare's data.
    /// </summary>
    internal async Task LinkCreated(SqlTransaction t, BankLivePosting posting, int targetId, CancellationToken ct)
    {
        var (live, account) = await LiveRow(posting.MovementId, t, ct);
        if (PostingVersion(live, account) != posting.Version) throw new CardRuleException("Canlı hareket veya banka hesabı değişti. Ekranı yenileyin.", 409);
        // The new ERP movement must fall on the staged movement's account and day and be visible;
        // otherwise it cannot be linked.
        var target = (await Targets(live, t, ct)).SingleOrDefault(r => I(r, "ID") == targetId) ?? throw new CardRuleException("Oluşturulan banka hareketi canlı kayıtla aynı hesap/tarihte değil.", 409);
        await Link(t, live, target, account, ct);
    }
    internal async Task<List<Dictionary<string, object?>>> StoredMovements(int accountId, CancellationToken ct)
    {
        // Checks the account is among the user's accessible accounts before exposing its staged
        // rows.
        if ((await Accounts(null, ct)).All(a => a.Id != accountId)) throw new ErpAccessDeniedException();
        var rows = await SqlRowReader.Read(cn, null, "SELECT * FROM dbo.BankaHareketCanliTempOb WHERE SirketKodu=@company AND BankaHesapErpId=@account ORDER BY IslemZamaniDT DESC,Id DESC", timeout, ct, ("@company", ctx.Company), ("@account", accountId));
        // WebVersion is hashed before either added key exists, so it covers only the database
        // columns. The signed amount uses the invariant culture, so -1250.5 becomes "-1250.5".
        foreach (var row in rows) { row["WebVersion"] = CashCardStore.Version(row); row["WebSignedAmount"] = Convert.ToDecimal(row.GetValueOrDefault("TutarEksiArti") ?? 0).ToString(System.Globalization.CultureInfo.InvariantCulture); }
        return rows;
    }
    internal async Task<(int added, int existing)> Stage(BankLiveImport input, IReadOnlyList<Dictionary<string, object?>> movements, CancellationToken ct, Action? verifySource = null)
    {
        if (input.Scope != $"{ctx.UserId}:{ctx.Company}:{ctx.CompanyId}") throw new CardRuleException("Şirket veya kullanıcı oturumu değişti.", 409);
        // These checks run before any transaction opens. More than 10000 movements, or two with
        // the same HareketId, reject the whole response.
        if (movements.Count > 10000 || movements.GroupBy(m => Convert.ToInt32(m["HareketId"])).Any(g => g.Count() > 1)) throw new CardRuleException("Banka hareket yanıtı fazla veya mükerrer kayıt içeriyor.", 409);
        using var t = cn.BeginTransaction(System.Data.IsolationLevel.Serializable);
        var account = (await Accounts(t, ct)).SingleOrDefault(a => a.Id == input.AccountId) ?? throw new ErpAccessDeniedException();
        if (account.Version != input.Version) throw new CardRuleException("Banka hesabı değişti. Listeyi yenileyin.", 409);
        // Staging needs exactly one account mapped to this integration and bank pair, and both ids
        // non-blank.
        if (account.BankMappingCopies != 1 || string.IsNullOrWhiteSpace(account.IntegrationId) || string.IsNullOrWhiteSpace(account.BankId)) throw new CardRuleException("Hesap eşleştirmesi eksik veya mükerrer.", 409);
        var schema = await SqlRecordSchema.Read(cn, t, "BankaHareketCanliTempOb", timeout, ct); int added = 0, existing = 0;
        foreach (var movement in movements)
        {
            // Values must already be typed: HareketId a positive int, IslemZamaniDT a DateTime,
            // TutarEksiArti a decimal. Strings or longs are rejected.
            if (movement.GetValueOrDefault("HareketId") is not int external || external <= 0 || movement.GetValueOrDefault("IslemZamaniDT") is not DateTime || movement.GetValueOrDefault("TutarEksiArti") is not decimal) throw new CardRuleException("Hareket kimliği, tarihi veya tutarı eksik.", 409);
            var accountIntegration = Convert.ToString(movement.GetValueOrDefault("HesapNo")); var responseIntegration = Convert.ToString(movement.GetValueOrDefault("ResponseHesapNo"));
            // Account numbers in the response may be blank. When present, they must equal the
            // account's IntegrationId.
            if ((!string.IsNullOrWhiteSpace(accountIntegration) && accountIntegration != account.IntegrationId) || (!string.IsNullOrWhiteSpace(responseIntegration) && responseIntegration != account.IntegrationId)) throw new CardRuleException("Servis yanıtındaki hesap, seçilen banka hesabıyla uyuşmuyor.", 409);
            if (Norm(Convert.ToString(movement.GetValueOrDefault("ParaBirimi"))) != Norm(account.Currency)) throw new CardRuleException("Hareket döviz türü banka hesabıyla uyuşmuyor.", 409);
            var found = await Rows(t, "SELECT * FROM dbo.BankaHareketCanliTempOb WITH(UPDLOCK,HOLDLOCK) WHERE SirketKodu=@company AND BankaHesapErpId=@account AND HareketId=@movement", ct, ("@company", ctx.Company), ("@account", account.Id), ("@movement", external));
            if (found.Count > 1) throw new CardRuleException("ERP geçici hareketlerinde mükerrer kayıt var. İşlem durduruldu.", 409);
            if (found.Count == 1)
            {
                // An already staged movement must equal the new response field by field. Any
                // difference aborts the import without overwriting, while an identical one is only
                // counted.
                if (movement.Any(p => !Equal(p.Value, found[0].GetValueOrDefault(p.Key)))) throw new CardRuleException("Daha önce alınan banka hareketi serviste değişmiş. Ayrı inceleme gerekir; kayıtların üzerine yazılmadı.", 409);
                existing++; continue;
            }
            // Company, account and Eslendi=false are forced over whatever the response supplied.
            var values = new Dictionary<string, object?>(movement) { ["SirketKodu"] = ctx.Company, ["BankaHesapErpId"] = account.Id, ["Eslendi"] = false };
            SqlRecordSchema.Validate(schema, values, true);
            // Writing with key 0 inserts, and the returned Id is used for the business log.
            int id = await SqlRecordWriter.Write(cn, t, "BankaHareketCanliTempOb", "Id", 0, values, timeout, ct);
            await ErpBusinessLog.Write(cn, t, timeout, ctx.Company, ctx.UserId, ctx.UserName, 7, 0, id, "Canlı banka hareketi alındı", true, ct);
            added++;
        }
        // The counts are returned only after a successful commit.
        verifySource?.Invoke(); await t.CommitAsync(ct); return (added, existing);
    }
    static bool Equal(object? a, object? b)
    {
        // A null response value matches a stored null or DBNull.
        if (a == null) return b == null || b is DBNull;
        // Times within 4 ms count as equal. For example, 10:00:00.001 and 10:00:00.003 are treated
        // as the same.
        if (a is DateTime first && b is DateTime second) return Math.Abs((first - second).TotalMilliseconds) < 4;
        // object.Equals compares boxed types as well, so int 5 does not equal long 5.
        return object.Equals(a, b);
    }
    /// <summary>
    /// Builds a read-only draft for creating a new ERP bank movement from an unmatched staged
    /// movement. No transaction is used.
    /// </summary>
    internal async Task<object> Prepare(int id, CustomerAccess customerAccess, IReadOnlyList<string> ownTaxes, CancellationToken ct)
    {
        var (live, account) = await LiveRow(id, null, ct);
        if (live.GetValueOrDefault("Eslendi") is true || I(live, "EslenenBankaHareketId") > 0 || N(live, "TutarEksiArti") == 0) throw new CardRuleException("Eşlenmiş veya sıfır tutarlı hareketten yeni belge oluşturulamaz.", 409);
        var rows = await Rows(null, "SELECT c.CariId,c.Kodu,c.Adi,c.PlasiyerId,c.YetkiKodu,c.BolumKodu,c.Turu,c.VergiNo,c.TckNo,b.BankaIban FROM dbo.Cariler c LEFT JOIN dbo.CariBankaHesaplari b ON b.CariId=c.CariId WHERE c.SirketKodu=@company AND c.Aktif=1", ct, ("@company", ctx.Company));
        // The company's own IBANs are collected so a transfer between its own accounts does not
        // suggest a customer.
        var ownIbans = (await Rows(null, "SELECT Iban FROM dbo.BankaHesaplari WHERE SirketKodu=@company", ct, ("@company", ctx.Company))).Select(r => BankLiveMatchingRules.NormalizeIban(Convert.ToString(r["Iban"]))).ToHashSet();
        var iban = BankLiveMatchingRules.NormalizeIban(Convert.ToString(live.GetValueOrDefault("KarsiHesapIBAN")));
        // Tax ids from the message are normalized and must have at least 10 characters. The
        // company's own tax ids are dropped.
        var taxesInMessage = new[] { "AlacakliVKN", "BorcluVKN", "LehdarTCKN", "VKN", "AmirVKN" }.Select(k => BankLiveMatchingRules.NormalizeTax(Convert.ToString(live.GetValueOrDefault(k)))).Where(v => v.Length >= 10 && !ownTaxes.Select(BankLiveMatchingRules.NormalizeTax).Contains(v)).ToHashSet();
        // An IBAN shorter than 15 characters after normalizing, or one belonging to the company,
        // yields no IBAN candidates.
        var ibanCustomers = iban.Length < 15 || ownIbans.Contains(iban) ? Array.Empty<int>() : rows.Where(r => BankLiveMatchingRules.NormalizeIban(Convert.ToString(r["BankaIban"])) == iban).Select(r => I(r, "CariId"));
        var taxCustomers = rows.Where(r => taxesInMessage.Contains(BankLiveMatchingRules.NormalizeTax(Convert.ToString(r["VergiNo"]))) || taxesInMessage.Contains(BankLiveMatchingRules.NormalizeTax(Convert.ToString(r["TckNo"])))).Select(r => I(r, "CariId"));
        int? customerId = BankLiveMatchingRules.SuggestCustomer(ibanCustomers, taxCustomers);
        // The suggestion is dropped when customerAccess would hide that customer, so a restricted
        // user sees no name they cannot open.
        var c = rows.FirstOrDefault(r => I(r, "CariId") == customerId && (customerAccess.Unrestricted || (!customerAccess.HiddenTypes.Contains(Convert.ToInt16(r.GetValueOrDefault("Turu") ?? 0)) && (string.IsNullOrEmpty(Convert.ToString(r["YetkiKodu"])) || customerAccess.Codes.Contains(Convert.ToString(r["YetkiKodu"]))) && (string.IsNullOrEmpty(Convert.ToString(r["BolumKodu"])) || customerAccess.Departments.Contains(Convert.ToString(r["BolumKodu"]))))));
        decimal amount = N(live, "TutarEksiArti");
        // Tutar is the absolute amount as an invariant string, and girisCikis is true for outgoing
        // (negative) amounts. The operation types offered depend on the sign: 3, 4 and 54 when
        // negative, 1, 2 and 59 otherwise.
        return new { acctId = id, liveVersion = PostingVersion(live, account), bankAccountId = account.Id, currencyId = account.CurrencyId, tarih = live["IslemZamaniDT"], tutar = Math.Abs(amount).ToString(System.Globalization.CultureInfo.InvariantCulture), girisCikis = amount < 0, aciklama = live.GetValueOrDefault("Aciklama") ?? live.GetValueOrDefault("IslemAciklama"), hareketNo = live.GetValueOrDefault("DekontNo") ?? live.GetValueOrDefault("IslemNo"), suggestedCustomer = c == null ? null : new { id = I(c, "CariId"), kodu = c["Kodu"], adi = c["Adi"], plasiyerId = I(c, "PlasiyerId") }, hesapIslemTurleri = amount < 0 ? new[] { 3, 4, 54 } : new[] { 1, 2, 59 } };
    }
    /// <summary>
    /// Trims and upper-cases a currency code and maps "TL" and "TRL" to "TRY", so " tl " becomes
    /// "TRY". Null becomes "".
    /// </summary>
    internal static string Norm(string? value)
    {
        var code = value?.Trim().ToUpperInvariant();
        return code == "TL" || code == "TRL" ? "TRY" : code ?? "";
    }
}
