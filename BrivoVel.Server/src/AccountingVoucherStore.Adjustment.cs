/*
 * Runs one inflation-adjustment or expense-reflection step on the company's chart of accounts,
 * either as a preview or as an execution, inside one serializable transaction. The requested
 * action picks a branch that reads the adjustment state, may propose missing accounts and builds
 * sets of voucher lines. Accounts, tracking rows and vouchers are written and the transaction
 * committed only in execute mode. A preview returns a version hash over the stored state and the
 * request, and execution demands that the same hash come back confirmed, so it stops if data or
 * inputs changed after the preview.
 */
using Microsoft.Data.SqlClient;
using BrivoVel.Application;
using System.Data;
using System.Data.Common;

namespace BrivoVel.Server;
internal sealed partial class AccountingVoucherStore {
    /// <summary>
    /// Inflation picks the allowed action set, execute turns the preview into writes, canCreate
    /// gates account creation and repair, and department is checked before vouchers are posted.
    /// </summary>
    public async Task<object> Adjustment(AdjustmentRequest input, bool inflation, bool execute, bool canCreate, string department, CancellationToken ct) {
        AccountingAdjustments.Dates(input.Start, input.End);
        // With inflation set, the nine adjustment actions are allowed; otherwise only reflection,
        // definition delete and the account listing are.
        string[] allowed = inflation ? ["list", "select", "calculate", "correct", "close", "result", "delete", "repair", "accounts"] : ["reflect", "definitions-delete", "accounts"];
        // The pattern binds before &&, so this rejects executing any of the four read-only
        // actions, while an unknown action fails in every mode.
        if (!allowed.Contains(input.Action) || execute && input.Action is "list" or "select" or "calculate" or "accounts") throw new ArgumentException("İşlem geçersiz.");
        using SqlTransaction tx = (SqlTransaction)await connection.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Nothing is committed before the end of the try block, so any exception leaves earlier
        // writes uncommitted, and disposing the transaction rolls them back.
        try {
            // The shared transaction field holds tx for the whole call and is reset to null in the
            // finally block, even when the call throws.
            transaction = tx;
            AdjustmentState state = await AdjustmentRead(ct);
            // Version and Confirmed are blanked so the hash a preview returns equals the one
            // computed when that request is resent with its version and confirmation.
            string version = Version(new { state.Version, Request = input with { Version = "", Confirmed = false } });
            if (execute && (!input.Confirmed || version != input.Version)) throw new CardRuleException("Kayıtlar veya işlem alanları değişti. Önizlemeyi yenileyin.", 409);
            // Until is the day after the end date, so movements at any time on the end day count;
            // an end of 31.12 gives a bound of 01.01 at midnight.
            DateTime start = input.Start.Date, until = input.End.Date.AddDays(1);
            Dictionary<string, int> created = [];
            List<object> proposed = [];
            int synthetic = -1;
            // Debit minus credit of the account's movements up to the end day; with period true only
            // those from the start day on count, e.g. the expenses a reflection moves.
            decimal Balance(int id, bool period) => state.Movements.Where(m => I(m, "HesapId") == id && m.GetValueOrDefault("Tarih") is DateTime date && date < until && (!period || date >= start)).Sum(m => N(m, "Borc") - N(m, "Alacak"));
            async Task<int> EnsureChild(string code, string name, string main) {
                // An account that already exists is reused and never proposed. A code asked for twice
                // in one call is proposed and written once. A preview hands out ids -1, -2, … and
                // never reaches the create right.
                AdjustmentAccount? existing = state.Accounts.FirstOrDefault(a => a.Code == code);
                if (existing != null) return existing.Id;
                if (created.TryGetValue(code, out int cached)) return cached;
                proposed.Add(new { Code = code, Name = name, Main = main });
                if (!execute) return created[code] = synthetic--;
                if (!canCreate) throw new ErpAccessDeniedException();
                // Id 0 makes the write create a row, stored as an active account of type 2 with
                // unit "AD" under the given main code.
                int id = await AdjustmentWrite("MuhasebeHesapPlani", 0, new() { ["SirketKodu"] = context.Company, ["Kod"] = code, ["Adi"] = name, ["AnaHesap"] = main, ["OzelKodu"] = "", ["Aciklama"] = "", ["Birimi"] = "AD", ["Aktif"] = true, ["Kategori"] = "", ["HesapTuru"] = 2, ["ParasalOlmayanHesap"] = false }, ct);
                await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 13, 1, id, "Enflasyon hesabı · " + code, true, ct);
                return created[code] = id;
            }
            List<(string Description, AdjustmentLine[] Lines, bool Mutates)> vouchers = [];
            object? read = null;
            string description = input.Description ?? "";
            if (input.Action == "accounts") read = state.Accounts.Select(a => new { a.Id, a.Code, a.Name });
            // The listed balance is the sum of recorded correction differences from tracking rows,
            // not the ledger balance.
            if (input.Action == "list") read = state.Accounts.Where(a => !a.Closed).Select(a => new { a.Id, a.Code, a.Name, a.Group, a.NonMonetary, a.Type, Reset = a.Original, a.DifferenceCode, a.LastCal, Balance = state.Tracking.Where(t => (int)t["HesapId"]! == a.Id).Sum(t => Convert.ToDecimal(t["Deger"])) }).ToArray();
            if (input.Action is "select" or "calculate" or "correct") {
                AdjustmentAccount account = state.Accounts.FirstOrDefault(a => a.Id == input.AccountId) ?? throw new ArgumentException("Seçili hesap bulunamadı.");
                if (!account.NonMonetary || account.Type != 2) throw new ArgumentException("Parasal olmayan alt hesap seçin.");
                // The main code is the first three characters, e.g. "153.01" gives "153"; a
                // shorter code is used whole.
                string main = account.Code[..Math.Min(3, account.Code.Length)];
                // An explicit difference code wins, then the one stored on the account, then one
                // derived from the account code.
                string differenceCode = input.DifferenceCode != "" ? input.DifferenceCode : account.DifferenceCode != "" ? account.DifferenceCode : AccountingAdjustments.DifferenceCode(account.Code);
                string correctionCode = input.CorrectionCode != "" ? input.CorrectionCode : "698." + main;
                decimal coefficient = input.Coefficient;
                if (input.Action == "calculate") {
                    if (input.Year <= 0 || input.Month is < 1 or > 12) throw new ArgumentException("Yıl ve ayı kontrol edin.");
                    // Rates are looked up for the given month and the same month of the previous
                    // year; a missing rate reaches the coefficient as 0.
                    Dictionary<string, object?> from = state.Rates.FirstOrDefault(r => (int)r["Yil"]! == input.Year && (int)r["Ay"]! == input.Month)!;
                    Dictionary<string, object?> to = state.Rates.FirstOrDefault(r => (int)r["Yil"]! == input.Year - 1 && (int)r["Ay"]! == input.Month)!;
                    coefficient = AccountingAdjustments.Coefficient(input.Method, from is null ? 0 : N(from, "YiUfe"), to is null ? 0 : N(to, "YiUfe"));
                }
                decimal balance = Balance(account.Id, false);
                // Select starts from the absolute ledger balance, while calculate and correct take
                // the original amount from the request.
                decimal original = input.Action == "select" ? Math.Abs(balance) : input.Original;
                // For example, an original of 1000 with a coefficient of 1.25 gives an adjusted
                // 1250, unless correct supplies its own adjusted amount.
                decimal adjusted = input.Action == "correct" ? input.Adjusted : original * coefficient;
                read = new { account, balance, original, coefficient, adjusted, differenceCode, correctionCode, method = input.Action == "select" ? AccountingAdjustments.DefaultMethod(account.Code) : input.Method };
                if (input.Action == "correct") {
                    if (input.Method is < 0 or > 3) throw new ArgumentException("Düzeltme yöntemi geçersiz.");
                    AdjustmentAccount main110 = state.Accounts.FirstOrDefault(a => a.Code == main) ?? throw new ArgumentException("Ana hesap bulunamadı: " + main);
                    // When no difference code is given or stored, a ".99" account under the main
                    // code is ensured before the derived difference account.
                    if (account.DifferenceCode == "" && input.DifferenceCode == "") await EnsureChild(main + ".99", main110.Name + " ENFLASYON DÜZELTME FARKI AnaHesap", main);
                    AdjustmentAccount? existingDifference = state.Accounts.FirstOrDefault(a => a.Code == differenceCode);
                    // A difference code that was given or stored must already exist; only the
                    // derived one may be created.
                    int difference = existingDifference?.Id ?? (input.DifferenceCode != "" || account.DifferenceCode != "" ? throw new ArgumentException("Enflasyon fark hesabı bulunamadı.") : await EnsureChild(differenceCode, main110.Name + " ENFLASYON DÜZELTME FARKI", main));
                    AdjustmentAccount? existingCorrection = state.Accounts.FirstOrDefault(a => a.Code == correctionCode);
                    // Likewise, an explicit correction code must exist, while the default "698."
                    // plus main code is created under 698.
                    int correction = existingCorrection?.Id ?? (input.CorrectionCode != "" ? throw new ArgumentException("Enflasyon düzeltme hesabı bulunamadı.") : await EnsureChild(correctionCode, "ENFLASYON DÜZELTME HESABI-" + main110.Name, "698"));
                    // In a preview, accounts still to be created appear in these lines with their
                    // negative placeholder ids.
                    vouchers.Add((input.End.ToString("dd.MM.yyyy") + " Tarihli Enflasyon Düzeltmesi " + description, AccountingAdjustments.Correction(difference, correction, balance, original, adjusted), false));
                }
            }
            if (input.Action == "reflect") {
                if (input.Type is < 0 or > 2) throw new ArgumentException("Yansıtma türü geçersiz.");
                List<AdjustmentLine> all = [], opposite = [];
                // Type 2 takes every definition whose type is not 0; other types match exactly,
                // and only group types 0 or 2 qualify.
                foreach (ReflectionDefinition item in state.Definitions.Where(d => (d.Type == input.Type || input.Type == 2 && d.Type != 0) && (d.GroupType == default || d.GroupType == 2))) {
                    AdjustmentAccount? target = state.Accounts.FirstOrDefault(a => a.Code == item.YansitmaHesapKodu1);
                    if (target is null) continue;
                    AdjustmentAccount? second = state.Accounts.FirstOrDefault(a => a.Code == item.YansitmaHesapKodu2);
                    // An empty start or end code leaves that side of the code range open.
                    List<Dictionary<string, object?>> rows = await Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND (@start=N'' OR Kod>=@start) AND (@end=N'' OR Kod<=@end)", ct, ("@company", context.Company), ("@start", item.GiderBaslangicKodu), ("@end", item.GiderBitisKodu));
                    HashSet<int> eligible = rows.Select(r => I(r, "Id")).ToHashSet();
                    foreach (AdjustmentAccount source in state.Accounts.Where(a => eligible.Contains(a.Id))) {
                        // Only movements from the start day on are moved, so earlier balances stay
                        // on the source accounts.
                        decimal value = Balance(source.Id, true);
                        all.AddRange(AccountingAdjustments.Transfer(source.Id, target.Id, value));
                        // When a second account is defined, the same amount is carried on from the
                        // target to it, and these lines are merged into a second voucher.
                        if (second != null) opposite.AddRange(AccountingAdjustments.Transfer(target.Id, second.Id, value));
                    }
                }
                if (all.Count > 0) vouchers.Add(("Yansıtma 1 Fişi", all.ToArray(), false));
                if (opposite.Count > 0) vouchers.Add(("Yansıtma 2 Fişi", AccountingAdjustments.Merge(opposite), true));
            }
            if (input.Action is "close" or "result") {
                List<AdjustmentLine> lines = [];
                // Accounts that are closed, flagged non-monetary or coded under 698 are skipped.
                foreach (AdjustmentAccount account in state.Accounts.Where(a => !a.Closed && !a.NonMonetary).Where(a => !a.Code.StartsWith("698", StringComparison.Ordinal))) {
                    decimal value = Balance(account.Id, false);
                    if (value == 0) continue;
                    // The result target is looked up only once an account with a nonzero balance
                    // is met, so a missing target code fails only then; close creates one 698
                    // account per main code.
                    int target = input.Action == "result" ? (state.Accounts.FirstOrDefault(a => a.Code == input.TargetCode) ?? throw new ArgumentException("Sonuç hesabı seçilmemiş!")).Id : await EnsureChild("698." + account.Main, "ENFLASYON DÜZELTME HESABI-" + account.Name, "698");
                    lines.AddRange(AccountingAdjustments.Transfer(account.Id, target, value));
                }
                // The total comes from the loaded state, so it does not include the lines built in
                // this call.
                read = new { Total = state.Accounts.Where(a => a.Code.StartsWith("698", StringComparison.Ordinal)).Sum(AccountingAdjustments.Net) };
                if (lines.Count > 0) vouchers.Add((input.End.ToString("dd.MM.yyyy") + " Tarihli Enflasyon Düzeltmesi" + (input.Action == "result" ? " Sonuç İşlemi" : ""), lines.ToArray(), false));
            }
            if (input.Action == "definitions-delete") {
                // For this action the account id field carries the reflection definition id.
                if (!state.Definitions.Any(d => d.Id == input.AccountId)) throw new ArgumentException("Yansıtma kaydı bulunamadı.");
                if (execute) {
                    await Execute("DELETE dbo.MuhasebeYansitmaTanimlari WHERE Id=@id AND SirketKodu=@company", ct, ("@id", input.AccountId), ("@company", context.Company));
                    await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 13, 6, input.AccountId, "Yansıtma tanımı sil", false, ct, true);
                }
            }
            if (input.Action == "repair") {
                // Non-monetary accounts with no type get a default type derived from their code;
                // the preview lists them.
                var repairs = state.Accounts.Where(a => a.NonMonetary && a.Type == null).Select(a => new { a.Id, a.Code, Type = AccountingAdjustments.DefaultType(a.Code) }).ToArray();
                read = repairs;
                if (execute) {
                    if (!canCreate) throw new ErpAccessDeniedException();
                    foreach (var repair in repairs) {
                        await AdjustmentWrite("MuhasebeHesapPlani", repair.Id, new() { ["HesapTuru"] = repair.Type }, ct);
                        await ErpBusinessLog.Write(connection, tx, timeout, context.Company, context.UserId, context.UserName, 13, 1, repair.Id, "Enflasyon hesap türü düzeltmesi", false, ct);
                    }
                }
            }
            if (input.Action == "delete") {
                var account = state.Accounts.FirstOrDefault(a => a.Id == input.AccountId) ?? throw new ArgumentException("Seçili hesap bulunamadı.");
                Dictionary<string, object?>[] affected = state.Tracking.Where(t => (int)t["HesapId"]! == input.AccountId).ToArray();
                // Each affected voucher is handled once, in ascending id order.
                int[] voucherIds = affected.Select(t => I(t, "IlgiliFisId")).Distinct().Order().ToArray();
                read = new { DeleteCount = voucherIds.Length };
                foreach (int id in voucherIds) {
                    Dictionary<string, object?> all = await Header(id, ct);
                    await GuardExisting(all, ct);
                    List<Dictionary<string, object?>> details = await Details(id, ct);
                    // This check runs in preview too, so a shared voucher fails before anything is
                    // deleted.
                    if (state.Tracking.Any(t => (int)t["IlgiliFisId"]! == id && (int)t["HesapId"]! != input.AccountId)) throw new CardRuleException("Fiş başka hesabın düzeltmesini de içeriyor.", 409);
                    // The tracking rows go first; if a guard then throws, their deletion is rolled
                    // back with the rest.
                    if (execute) await Execute("DELETE dbo.MuhasebeEnflasyonDuzeltmeTakibi WHERE IlgiliFisId=@id AND HesapId=@account AND SirketKodu=@company", ct, ("@id", id), ("@account", input.AccountId), ("@company", context.Company));
                    if (execute) {
                        Dictionary<string, List<Dictionary<string, object?>>> links = await Links(id, ct);
                        await GuardDelete(id, details, ct);
                        await DeleteCore(id, ct);
                    }
                }
            }
            List<object> results = [];
            if (execute) {
                // The department is checked only when executing, after the branch writes above,
                // which a denial leaves uncommitted.
                if (!context.Department(department)) throw new ErpAccessDeniedException();
                foreach (var item in vouchers) {
                    // The reflection type is passed only outside inflation mode; adjustment
                    // vouchers get null.
                    int number = await AdjustmentVoucher(input.End.Date, item.Description, item.Lines, department, inflation ? null : input.Type, ct);
                    results.Add(new { Id = number });
                    // Each correction voucher gets a tracking row whose value is adjusted minus
                    // original, e.g. 1250 − 1000 = 250, which the list action later sums.
                    if (input.Action == "correct") await AdjustmentWrite("MuhasebeEnflasyonDuzeltmeTakibi", 0, new() {
                        ["HesapKodu"] = (state.Accounts.FirstOrDefault(a => a.Id == input.AccountId) ?? throw new ArgumentException("Seçili hesap bulunamadı.")).Code, ["SirketKodu"] = context.Company, ["HesapId"] = input.AccountId, ["IlgiliFisId"] = number,
                        ["Katsayi"] = input.Coefficient, ["Deger"] = input.Adjusted - input.Original, ["Tarih"] = input.End.Date, ["Yontem"] = input.Method
                    }, ct);
                }
            }
            // A preview is never committed, so the disposed transaction discards whatever it
            // touched.
            if (execute) await tx.CommitAsync(ct);
            // The version is returned so the client can send it back with its confirmation; each
            // voucher is reported with its debit and credit totals, and a preview gets an empty
            // message.
            return new { Version = version, Read = read, Proposed = proposed, Results = results, Executed = execute, Vouchers = vouchers.Select(b => new { Description = b.Description, Lines = b.Lines.Select(l => new { Account = l.Account, Opposite = l.Opposite, Debit = l.Debit, Credit = l.Credit }), Debit = b.Lines.Sum(l => l.Debit), Credit = b.Lines.Sum(l => l.Credit) }), Message = execute ? vouchers.Count > 0 ? "Muhasebe fişleri kaydedildi." : "İşlem tamamlandı; oluşturulacak fiş bulunmuyor." : "" };
        } finally { transaction = null; }
    }
}
