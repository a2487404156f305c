/*
 * Builds a summary of the company's accounts for an adjustment request from one loaded adjustment
 * state: balances, each account's last tracked date and year-to-date tracked total, a hierarchy
 * level per account, and tracking rows for leaf accounts. When execute is true the work runs
 * inside a database transaction that is committed only after the summary is built. A lookup of an
 * account id by code and a currency filter for rows are also provided.
 */
using BrivoVel.Application;

namespace BrivoVel.Server;

internal sealed partial class AccountingVoucherStore
{
    public async Task<object> MutateAsync(bool execute, bool canCreate, AdjustmentRequest input, bool inflation, string department, CancellationToken ct)
    {
        // Without execute no transaction is opened; await using accepts the null and the commit
        // below is skipped.
        await using var tx = execute ? await Database.BeginTransactionAsync(ct) : null;
        var state = await LoadAdjustmentStateAsync(ct);
        // Exclusive upper bound: an End at any time on day D gives midnight starting D+1, so all
        // of day D is included.
        var until = input.End.Date.AddDays(1);
        var proposed = new List<object>();
        var created = new Dictionary<string, int>();
        var synthetic = -1;
        AdjustmentAccount Account(int id) => state.Accounts.SingleOrDefault(a => a.Id == id) ?? throw new ArgumentException("Hesap bulunamadı.");
        AdjustmentAccount? FindAccount(string code) => state.Accounts.SingleOrDefault(a => a.Code == code);
        async Task<int> Create(string code, string name, string main)
        {
            var existing = FindAccount(code); if (existing is not null) return existing.Id;
            if (created.TryGetValue(code, out var cached)) return cached;
            proposed.Add(new { Code = code, Name = name, Main = main });
            if (!execute) { created[code] = synthetic--; return created[code]; }
            if (!canCreate) throw new ErpAccessDeniedException();
            var id = await AdjustmentWrite("MuhasebeHesapPlani", 0, new()
            {
                ["SirketKodu"] = Current.Company,
                ["Kod"] = code, ["Adi"] = name, ["AnaHesap"] = main, ["OzelKodu"] = "", ["Aciklama"] = "", ["Birimi"] = "AD", ["Aktif"] = true, ["Kategori"] = "",
                ["HesapTuru"] = 2, ["ParasalOlmayanHesap"] = false
            }, ct);
            await ErpBusinessLog.Write(Database, tx, Paths, Current.Company, Current.UserId, Current.UserName, 13, 1, id, "Enflasyon hesabı · " + code, true, ct);
            created[code] = id; return id;
        }
        // Only tracking rows whose IlgiliFisId matches a FisId among the movements count;
        // YearTotal spans from 1 January of End's year up to until, and LastDate is null when no
        // row qualifies.
        var accounts = state.Accounts.Select(a => new
        {
            a.Id, a.Code, a.Name, a.Main, a.Active, Kind = "Alt Hesap", Balance = Balance(a.Id, false), a.Description,
            LastDate = state.Tracking.Where(t => I(t, "HesapId") == a.Id && state.Movements.Any(m => I(m, "FisId") == I(t, "IlgiliFisId"))).Max(t => t.GetValueOrDefault("Tarih") as DateTime?),
            YearTotal = state.Tracking.Where(t => I(t, "HesapId") == a.Id && state.Movements.Any(m => I(m, "FisId") == I(t, "IlgiliFisId")) && t.GetValueOrDefault("Tarih") is DateTime date && date >= new DateTime(input.End.Year, 1, 1) && date < until).Sum(t => N(t, "Deger"))
        }).ToList();
        var balances = state.Accounts.Select(a => Balance(a.Id, false)).ToList();
        // Codes of three characters or fewer get level 0, codes for which Descendant holds with
        // some other account's code get 1, and all others get 2.
        var levels = state.Accounts.Select(a => new
        {
            a.Id, a.Code,
            Level = a.Code.Length <= 3 ? 0 : state.Accounts.Any(b => b.Id != a.Id && AccountingPeriodBalance.Descendant(b.Code, a.Code)) ? 1 : 2
        }).ToArray();
        // Only level-2 accounts get an entry in related.
        var eligible = levels.Where(l => l.Level == 2).Select(l => l.Id).ToHashSet();
        var related = new Dictionary<int, List<Dictionary<string, object>>>();
        foreach (var account in state.Accounts.Where(a => eligible.Contains(a.Id)))
        {
            var id = account.Id;
            // Rows for input.AccountId are dropped, so that account gets an empty list if it is
            // eligible.
            related[id] = state.Tracking.Where(t => I(t, "HesapId") == id && !(I(t, "HesapId") == input.AccountId)).ToList();
        }
        var value = new { ok = true, proposed, accounts, balances, levels, related };
        // Commits only after every step has succeeded; an exception thrown earlier leaves the
        // transaction uncommitted when it is disposed.
        if (tx is not null) await tx.CommitAsync(ct);
        return value;
    }

    private async Task<int> AccountIdAsync(string code, CancellationToken ct)
    {
        var rows = await Rows("SELECT Id FROM dbo.MuhasebeHesapPlani WHERE SirketKodu=@company AND Kod=@code", ct, ("@company", (object)Current.Company), ("@code", (object)code));
        return I(rows.FirstOrDefault() ?? new Dictionary<string, object>(), "Id");
    }

    /// <summary>
    /// Filters rows whose DovizTuru equals the given currency id.
    /// </summary>
    private static Func<Dictionary<string, object>, bool> InCurrency(int currencyId) => r => I(r, "DovizTuru") == currencyId;
}
