/*
 * Builds trial-balance and ledger report rows as string-keyed dictionaries from in-memory accounts
 * and movements, after Validate checks the filter. Accounts form a hierarchy by code: Contains
 * decides which accounts fall under a code, and both reports total a selected account together
 * with every account under it. Movements pass through Valid and a date window ending at End, then
 * Amounts totals them per account. Trial fills in missing standard groups, assigns levels and
 * account types, filters by level or view and appends a grand total. Ledger writes, per account, a
 * carry-forward row, dated movement rows with a running balance, and summary rows.
 */
using System.Globalization;

namespace BrivoVel.Application;

public static class AccountingReportRules
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");
    /// <summary>
    /// The amount columns that Sum adds across rows; every other key in a row is ignored when
    /// totalling.
    /// </summary>
    private static readonly string[] AmountKeys = ["Borc", "Alacak", "BorcBakiyesi", "AlacakBakiyesi", "Bakiye", "DovizBorc", "DovizAlacak", "DovizBakiye"];
    /// <summary>
    /// Code, Turkish name and English name of each standard group; Trial adds a row for any of
    /// these codes that the result does not already contain.
    /// </summary>
    private static readonly (string Code, string Name, string English)[] StandardAccounts =
    [
        ("1", "Dönen Varlıklar", "Current Assets"), ("2", "Duran Varlıklar", "Non-Current Assets"), ("3", "Kısa Vadeli Yabancı Kaynaklar", "Short-Term Liabilities"), ("4", "Uzun Vadeli Yabancı Kaynaklar", "Long-Term Liabilities"), ("5", "Öz Kaynaklar", "Equity"),
        ("6", "Gelir Tablosu Hesapları", "Income Statement Accounts"), ("7", "Maliyet Hesapları", "Cost Accounts"), ("9", "Nazım Hesaplar", "Off-Balance Sheet Accounts"),
        ("10", "Hazır Değerler", "Cash and Cash Equivalents"), ("11", "Menkul Kıymetler", "Marketable Securities"), ("12", "Ticari Alacaklar", "Trade Receivables"), ("13", "Diğer Alacaklar", "Other Receivables"), ("14", "Stoklar", "Inventories"), ("15", "Yıllara Yaygın İnşaat ve Onarım Maliyetleri", "Long-Term Construction and Repair Costs"), ("17", "Yıllara Yaygın İnşaat ve Onarım Hak Edişleri", "Long-Term Construction and Repair Billings"), ("18", "Gelecek Aylara Ait Gider ve Gelir Tahakkukları", "Prepaid Expenses and Accrued Income"), ("19", "Diğer Dönen Varlıklar", "Other Current Assets"),
        ("20", "Maddi Duran Varlıklar", "Tangible Fixed Assets"), ("21", "Maddi Olmayan Duran Varlıklar", "Intangible Assets"), ("22", "Özel Tükeniyor Maddi Duran Varlıklar", "Special Depletable Tangible Assets"), ("23", "Uzun Vadeli Ticari Alacaklar", "Long-Term Trade Receivables"), ("24", "Mali Duran Varlıklar", "Financial Non-Current Assets"), ("25", "Uzun Vadeli Diğer Alacaklar", "Long-Term Other Receivables"), ("26", "Verilen Depozito ve Teminatlar", "Deposits and Guarantees Given"), ("27", "Diğer Uzun Vadeli Alacaklar", "Other Long-Term Receivables"), ("28", "Gelecek Yıllara Ait Gider ve Gelir Tahakkukları", "Prepaid Expenses and Accrued Income (Long-Term)"), ("29", "Diğer Duran Varlıklar", "Other Non-Current Assets"),
        ("30", "Mali Borçlar", "Financial Liabilities"), ("31", "Ticari Borçlar", "Trade Payables"), ("32", "Borç Senetleri", "Notes Payable"), ("33", "Diğer Borçlar", "Other Payables"), ("34", "Alınan Avanslar", "Advances Received"), ("35", "Yıllara Yaygın İnşaat ve Onarım Hak Edişleri", "Long-Term Construction and Repair Billings"), ("36", "Ödenecek Vergi ve Diğer Yükümlülükler", "Taxes and Other Obligations Payable"), ("37", "Borç ve Gider Karşılıkları", "Provisions for Liabilities and Expenses"), ("38", "Gelecek Aylara Ait Gelirler ve Gider Tahakkukları", "Deferred Income and Accrued Expenses"), ("39", "Diğer Kısa Vadeli Yabancı Kaynaklar", "Other Short-Term Liabilities"),
        ("40", "Uzun Vadeli Mali Borçlar", "Long-Term Financial Liabilities"), ("41", "Çıkarılmış Tahviller", "Bonds Issued"), ("42", "Uzun Vadeli Ticari Borçlar", "Long-Term Trade Payables"), ("43", "Uzun Vadeli Diğer Borçlar", "Long-Term Other Payables"), ("44", "Kıdem Tazminatı Karşılığı", "Severance Pay Provision"), ("45", "Diğer Uzun Vadeli Yükümlülükler", "Other Long-Term Obligations"), ("47", "Uzun Vadeli Borç ve Gider Karşılıkları", "Long-Term Provisions for Liabilities and Expenses"), ("48", "Gelecek Yıllara Ait Gelirler ve Gider Tahakkukları", "Deferred Income and Accrued Expenses (Long-Term)"), ("49", "Diğer Uzun Vadeli Yabancı Kaynaklar", "Other Long-Term Liabilities"),
        ("50", "Ödenmiş Sermaye", "Paid-In Capital"), ("51", "Sermaye Yedekleri", "Capital Reserves"), ("52", "Kâr Yedekleri", "Profit Reserves"), ("54", "Geçmiş Yıllar Kârları", "Prior Years' Profits"), ("57", "Geçmiş Yıllar Zararları", "Prior Years' Losses"), ("58", "Net Dönem Kârı (Zararı)", "Net Profit (Loss) for the Period"), ("59", "Net Dönem Zararı", "Net Loss for the Period"),
        ("60", "Brüt Satışlar", "Gross Sales"), ("61", "Satış İndirimleri", "Sales Deductions"), ("62", "Satışların Maliyeti", "Cost of Sales"), ("63", "Faaliyet Giderleri", "Operating Expenses"), ("64", "Diğer Faaliyetlerden Olağan Gelir ve Kârlar", "Other Ordinary Income and Profits"), ("65", "Diğer Faaliyetlerden Olağan Gider ve Zararlar", "Other Ordinary Expenses and Losses"), ("66", "Finansman Giderleri", "Financing Costs"), ("67", "Olağandışı Gelir ve Kârlar", "Extraordinary Income and Profits"), ("68", "Olağandışı Gider ve Zararlar", "Extraordinary Expenses and Losses"), ("69", "Dönem Net Kâr veya Zararı", "Net Profit or Loss for the Period"),
        ("70", "Maliyet Muhasebesi Bağlantı Hesapları", "Cost Accounting Liaison Accounts"), ("71", "Direkt İlk Madde ve Malzeme Giderleri", "Direct Raw Material and Supply Costs"), ("72", "Direkt İşçilik Giderleri", "Direct Labor Costs"), ("73", "Genel Üretim Giderleri", "General Manufacturing Costs"), ("74", "Hizmet Üretim Maliyeti", "Service Production Costs"), ("75", "Araştırma ve Geliştirme Giderleri", "Research and Development Costs"), ("76", "Pazarlama Satış ve Dağıtım Giderleri", "Marketing, Sales and Distribution Costs"), ("77", "Genel Yönetim Giderleri", "General Administrative Expenses"), ("78", "Finansman Giderleri", "Financing Expenses"), ("79", "Diğer Giderler", "Other Expenses"),
        ("90", "Nazım Hesaplar (Borçlu Taraf)", "Memorandum Accounts (Debit Side)"), ("91", "Nazım Hesaplar (Alacaklı Taraf)", "Memorandum Accounts (Credit Side)"), ("99", "Bilanço Dışı Hesaplar", "Off-Balance Sheet Accounts")
    ];

    /// <summary>
    /// Both Trial and Ledger call this first, so a bad filter throws ArgumentException before any
    /// movement is read. From must be on or after 1753-01-01, To must fall before 9999-12-31, and
    /// From may not be later than To; Level ranges 0 to 7, View 0 to 4, LetterCase 0 to 2.
    /// </summary>
    public static void Validate(AccountingReportFilter f)
    {
        if (f.Mode is not ("trial" or "ledger" or "analytic")) throw new ArgumentException("Muhasebe rapor modu geçersiz.");
        if (f.From.Date < new DateTime(1753, 1, 1) || f.To.Date >= new DateTime(9999, 12, 31) || f.From.Date > f.To.Date) throw new ArgumentException("Tarih aralığı geçersiz.");
        if (f.CodeFrom is null || f.CodeTo is null || f.Excluded is null || f.CodeFrom.Length > 100 || f.CodeTo.Length > 100 || f.Excluded.Length > 10000 || f.ProjectId < 0 || f.Level is < 0 or > 7 || f.View is < 0 or > 4 || f.LetterCase is < 0 or > 2 || f.Visibility is not ("all" or "normal" or "hidden") || f.Display is not ("excel" or "list")) throw new ArgumentException("Rapor filtresi geçersiz.");
    }

    /// <summary>
    /// True when child is parent itself or extends it right after one of the separator characters,
    /// ignoring case. For parent "120", "120.01" and "120 A" match, while "1201" does not because
    /// '1' is not a separator. Since every code contains itself, callers' child lists include the
    /// parent account.
    /// </summary>
    public static bool Contains(string parent, string child) =>
        child.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
        (child.Length > parent.Length && child.StartsWith(parent, StringComparison.OrdinalIgnoreCase) && ".,- ()*_".Contains(child[parent.Length]));

    /// <summary>
    /// Keeps only letters and digits, upper-cased, so "120.01" and "120-01" both become "12001";
    /// Trial compares codes in this form.
    /// </summary>
    private static string Normalize(string code) => new(code.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    /// <summary>
    /// Rounds to six decimals with halves away from zero, so 0.0000005 becomes 0.000001.
    /// </summary>
    private static decimal R(decimal n) => Math.Round(n, 6, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Last moment included in the report: for "analytic" the day after To minus 901 ms, giving
    /// 23:59:59.099 on To; otherwise 23:59:59 on To.
    /// </summary>
    public static DateTime End(AccountingReportFilter f) =>
        f.Mode == "analytic" ? f.To.Date.AddDays(1).AddMilliseconds(-901) : f.To.Date.AddDays(1).AddSeconds(-1);

    /// <summary>
    /// Balance columns are worked out per account and then added, so debit and credit balances of
    /// different accounts do not cancel. Example: account A debit 100, credit 30 and account B
    /// debit 10, credit 50 give Borc 110, Alacak 80, BorcBakiyesi 70, AlacakBakiyesi 40, Bakiye 30.
    /// </summary>
    private static Dictionary<string, object?> Amounts(IEnumerable<AccountingReportMovement> input)
    {
        // Each amount is rounded before summing; a movement's foreign amount counts as foreign
        // debit only when its Debit is positive and as foreign credit only when its Credit is
        // positive.
        var groups = input.GroupBy(x => x.AccountId).Select(g => new
        {
            Debit = g.Sum(x => R(x.Debit)),
            Credit = g.Sum(x => R(x.Credit)),
            FxDebit = g.Sum(x => x.Debit > 0 ? R(x.Foreign) : 0),
            FxCredit = g.Sum(x => x.Credit > 0 ? R(x.Foreign) : 0)
        }).ToArray();
        return new()
        {
            ["Borc"] = groups.Sum(x => x.Debit),
            ["Alacak"] = groups.Sum(x => x.Credit),
            ["BorcBakiyesi"] = groups.Sum(x => Math.Max(0m, R(x.Debit - x.Credit))),
            ["AlacakBakiyesi"] = groups.Sum(x => Math.Max(0m, R(x.Credit - x.Debit))),
            ["Bakiye"] = groups.Sum(x => R(x.Debit - x.Credit)),
            ["DovizBorc"] = groups.Sum(x => x.FxDebit),
            ["DovizAlacak"] = groups.Sum(x => x.FxCredit),
            ["DovizBakiye"] = groups.Sum(x => x.FxDebit - x.FxCredit)
        };
    }

    /// <summary>
    /// The cast requires the stored value to be a decimal, which holds for rows built by Amounts
    /// and Sum; a missing or null key reads as zero.
    /// </summary>
    private static decimal N(Dictionary<string, object?> r, string k) => (decimal)(r.GetValueOrDefault(k) ?? 0m);
    /// <summary>
    /// A missing or null key yields an empty string.
    /// </summary>
    private static string S(Dictionary<string, object?> r, string k) => Convert.ToString(r.GetValueOrDefault(k)) ?? "";
    /// <summary>
    /// Foreign amounts only count when foreign is set, so a row with only foreign movements is
    /// inactive for a local-currency report.
    /// </summary>
    private static bool HasAmount(Dictionary<string, object?> r, bool foreign) => N(r, "Borc") != 0 || N(r, "Alacak") != 0 || (foreign && (N(r, "DovizBorc") != 0 || N(r, "DovizAlacak") != 0));

    /// <summary>
    /// An empty input gives every amount column as zero.
    /// </summary>
    private static Dictionary<string, object?> Sum(IEnumerable<Dictionary<string, object?>> rows)
    {
        var output = new Dictionary<string, object?>();
        foreach (var key in AmountKeys) output[key] = rows.Sum(r => N(r, key));
        return output;
    }

    /// <summary>
    /// Keeps only movements with Status 0; when ExcludeClosing is set, only Type 1, 2, 3, 4 or 90
    /// remain.
    /// </summary>
    private static IEnumerable<AccountingReportMovement> Valid(IEnumerable<AccountingReportMovement> movements, AccountingReportFilter f) =>
        movements.Where(m => m.Status == 0 && (!f.ExcludeClosing || m.Type is 1 or 2 or 3 or 4 or 90));

    public static List<Dictionary<string, object?>> Trial(IReadOnlyList<AccountingReportAccount> accounts, IReadOnlyList<AccountingReportMovement> movements, AccountingReportFilter f)
    {
        Validate(f);
        var valid = Valid(movements, f);
        // Movements are grouped by account id so each account's period movements can be looked up
        // directly; a missing id yields an empty sequence.
        var period = valid.Where(m => m.Date >= f.From.Date && m.Date <= End(f) && (f.ProjectId == 0 || m.ProjectId == f.ProjectId)).ToLookup(m => m.AccountId);
        var result = new List<Dictionary<string, object?>>();
        foreach (var a in accounts.Where(a => a.Selected))
        {
            // Includes the account itself, so AltHesapSayisi below subtracts one, and a group's
            // amounts cover every account under its code.
            var children = accounts.Where(c => Contains(a.Code, c.Code)).ToArray();
            var account = Amounts(children.SelectMany(c => period[c.Id]));
            // With HideInactive set, accounts without amounts in the period are dropped, and so
            // are not counted in the standard groups built below.
            if (!f.HideInactive || HasAmount(account, f.Foreign))
            {
                account["Id"] = a.Id; account["HesapKodu"] = a.Code; account["HesapAdi"] = a.Name; account["HesapAdiEnglish"] = a.English; account["OzelKodu"] = a.Special;
                // DirektHareketAdedi counts only movements posted to this account's own id, not
                // those of its sub-accounts.
                account["AnaHesap"] = a.Main; account["AltHesapSayisi"] = children.Length - 1; account["DirektHareketAdedi"] = period[a.Id].Count();
                var currencies = children.SelectMany(c => period[c.Id]).Where(m => m.Foreign != 0).Select(m => m.CurrencyName).Distinct().ToArray();
                // Currencies are taken from movements with a nonzero foreign amount: several names
                // give "Karma", one gives that name, none gives an empty string.
                account["HesapDovizTuru"] = currencies.Length > 1 ? "Karma" : currencies.FirstOrDefault() ?? "";
                result.Add(account);
            }
        }
        if (!f.HideMissingStandard)
        {
            // Holds the normalized codes already in the result, so a standard group is only added
            // when no row has that code.
            var existing = result.Select(r => Normalize(S(r, "HesapKodu"))).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Longest codes go first, so two-digit groups are added before one-digit ones. Because
            // the groups are added to the list being searched, a one-digit code such as "1" then sums the
            // two-digit rows just added rather than the deeper accounts under them.
            foreach (var a in StandardAccounts.OrderByDescending(a => a.Code.Length))
            if (!existing.Contains(a.Code))
            {
                // Sums only the shallowest rows under the code, since deeper rows are already
                // included in them. For "12" with rows "120" and "120.01" (normalized "12001"),
                // the minimum length is 3, so only "120" is added.
                var children = result.Where(r => Normalize(S(r, "HesapKodu")).Length > a.Code.Length && Normalize(S(r, "HesapKodu")).StartsWith(a.Code, StringComparison.Ordinal)).ToArray();
                var descendantLength = children.Length == 0 ? 0 : children.Min(r => Normalize(S(r, "HesapKodu")).Length);
                var descendants = children.Where(r => Normalize(S(r, "HesapKodu")).Length == descendantLength).ToArray();
                var account = Sum(descendants);
                if (!f.HideInactive || HasAmount(account, f.Foreign))
                {
                    // Standard rows get an Id prefixed with "standard-", no direct movements, and
                    // a sub-account count equal to the number of rows summed.
                    account["Id"] = "standard-" + a.Code; account["HesapKodu"] = a.Code; account["HesapAdi"] = a.Name; account["HesapAdiEnglish"] = a.English; account["AltHesapSayisi"] = descendants.Length; account["DirektHareketAdedi"] = 0;
                    var currencies = descendants.Select(r=>S(r,"HesapDovizTuru")).Where(x=>x!="").Distinct().ToArray(); account["HesapDovizTuru"]=currencies.Length>1?"Karma":currencies.FirstOrDefault()??"";
                    result.Add(account);
                    existing.Add(a.Code);
                }
            }
        }
        // Rows are visited shortest code first, so every possible parent already has a level when
        // its children are reached.
        var levels = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in result.OrderBy(r => Normalize(S(r, "HesapKodu")).Length))
        {
            var code = Normalize(S(r, "HesapKodu"));
            var parent = levels.Keys.Where(k => k.Length < code.Length && code.StartsWith(k, StringComparison.Ordinal)).OrderByDescending(k=>k.Length).FirstOrDefault();
            // One-character codes get -2 and two- or three-character codes -1; longer codes take
            // the nearest shorter prefix's level plus one, or 0 without one. Example: "100" is -1,
            // "10001" under it gets 0, and "1000101" gets 1.
            var level = code.Length == 1 ? -2 : code.Length <= 3 ? -1 : parent == null ? 0 : levels[parent] + 1;
            // A longer code still at level 0 that no other row extends becomes 1, so "10001" with
            // no deeper rows ends at level 1.
            if (code.Length > 3 && level == 0 && !result.Any(r => Normalize(S(r, "HesapKodu")).Length > code.Length && Normalize(S(r, "HesapKodu")).StartsWith(code, StringComparison.Ordinal))) level = 1;
            levels[code] = level; r["Seviye"] = level; var sub = Convert.ToInt32(r["AltHesapSayisi"]); var direct = Convert.ToInt32(r["DirektHareketAdedi"]);
            r["HesapTuru"] = level == -2 ? "Ana" : level == -1 ? "Kebir" : sub > 0 ? "Grup" : "Alt Hesap";
            // Flags level -1 rows, and level 0 or deeper rows with sub-accounts, that carry
            // movements posted to their own id; the message includes that count.
            r["KontDenetim"] = ((level == -1 || (level >= 0 && sub > 0)) && direct > 0) ? $"Hata Grup Kebir  {direct} adet Hareket Görmüş!" : "";
            var title = S(r, f.English ? "HesapAdiEnglish" : "HesapAdi"); r["HesapAdiGosterim"] = f.LetterCase == 1 ? title.ToUpper(Turkish) : f.LetterCase == 2 ? title.ToLower(Turkish) : title;
        }
        // Only level 0 or deeper rows with no sub-accounts are added, so no amount is counted
        // twice; the total is taken before the level and view filters, so those filters do not
        // change it.
        var grand = Sum(result.Where(r => Convert.ToInt32(r["Seviye"]) >= 0 && Convert.ToInt32(r["AltHesapSayisi"]) == 0));
        grand["Id"] = "total";
        grand["HesapAdiGosterim"] = f.English ? "Grand Total" : "Genel Toplam";
        grand["ToplamSatiri"] = true;
        // With Level set, only rows with Seviye up to Level minus 3 stay: Level 3 keeps levels -2,
        // -1 and 0, Level 1 only one-character codes. View applies only when Level is 0, selecting
        // rows by normalized code length; rows are then sorted by raw code.
        result = result
            .Where(r => f.Level == 0 || !(Convert.ToInt32(r["Seviye"]) > f.Level - 3))
            .Where(r => f.Level != 0 || f.View switch
            {
                1 => Normalize(S(r, "HesapKodu")).Length >= 3 && Convert.ToInt32(r["AltHesapSayisi"]) > 0,
                2 => Normalize(S(r, "HesapKodu")).Length is 1 or 2,
                3 => Normalize(S(r, "HesapKodu")).Length is >= 1 and <= 3,
                4 => Normalize(S(r, "HesapKodu")).Length >= 3,
                _ => true
            })
            .OrderBy(r => S(r, "HesapKodu"), StringComparer.Ordinal)
            .ToList();
        // The grand total is appended after sorting, so it is always the last row.
        result.Add(grand);
        return result;
    }

    public static List<Dictionary<string, object?>> Ledger(IReadOnlyList<AccountingReportAccount> accounts, IReadOnlyList<AccountingReportMovement> movements, AccountingReportFilter f)
    {
        Validate(f);
        // Only the end date is applied here; carry and period rows split the movements at From
        // below.
        var valid = Valid(movements, f).Where(m => m.Date <= End(f)).ToLookup(m => m.AccountId);
        var result = new List<Dictionary<string, object?>>();
        // Inactive accounts come before active ones, each block ordered by code.
        foreach (var a in accounts.Where(a => a.Selected).OrderBy(a => a.Active).ThenBy(a => a.Code, StringComparer.Ordinal))
        {
            // Codes longer than two characters get as level the number of characters that are not
            // ASCII digits, so "120.01.001" is level 2. With Level 4, only accounts of level 1 or
            // less are kept.
            var level = a.Code.Length == 1 ? -2 : a.Code.Length == 2 ? -1 : a.Code.Count(c => !char.IsAsciiDigit(c));
            if (f.Level > 0 && level > Math.Max(0, f.Level - 3)) continue;
            var children = accounts.Where(c => Contains(a.Code, c.Code)).ToArray();
            // Id is the 1-based position of the row in the whole report. Foreign columns stay null
            // on rows without a movement, and a carry row gets "Devir" as its document type.
            void Add(string kind, string date, string number, string description, decimal? d, decimal? c, decimal? b, AccountingReportMovement? m = null) =>
                result.Add(new() { ["Id"] = result.Count + 1, ["Kind"] = kind, ["HesapKodu"] = a.Code, ["Tarih"] = date, ["FisNo"] = number, ["Aciklama"] = description,
                    ["Borc"] = d, ["Alacak"] = c, ["Bakiye"] = b, ["DovizBorc"] = m == null ? null : m.Debit > 0 ? R(m.Foreign) : 0,
                    ["DovizAlacak"] = m == null ? null : m.Credit > 0 ? R(m.Foreign) : 0,
                    ["DovizTutari"] = m?.Foreign, ["DovizTuru"] = m?.CurrencyName, ["ProjeKodu"] = m?.ProjectCode,
                    ["ProjeAdi"] = m?.ProjectName, ["BelgeTuru"] = m?.DocumentType ?? (kind == "carry" ? "Devir" : ""), ["FisId"] = m?.VoucherId, ["ToplamSatiri"] = kind is "total" or "general" or "balance" });
            // Movements before From, on the account or any account under it and within the project
            // filter, form the carry-forward balance.
            var carryMovements = children.SelectMany(c => valid[c.Id])
                .Where(m => m.Date < f.From.Date && (f.ProjectId == 0 || m.ProjectId == f.ProjectId));
            var account = Amounts(carryMovements);
            // With HideInactive set, an account is skipped only when both the carry-forward and
            // the in-period movements have no amount.
            if (f.HideInactive && !HasAmount(account, f.Foreign) && !HasAmount(Amounts(children.SelectMany(c => valid[c.Id]).Where(m => m.Date >= f.From.Date && (f.ProjectId == 0 || m.ProjectId == f.ProjectId))), f.Foreign)) continue;
            // The running balance starts at the carry-forward debit minus credit, and each
            // movement then adds its debit and subtracts its credit.
            var carryDebit = N(account, "Borc"); var carryCredit = N(account, "Alacak"); var running = carryDebit - carryCredit; Add("carry", a.Code, "Devir", a.Name, carryDebit, carryCredit, running);
            decimal totalDebit = 0, totalCredit = 0;
            // Movements are ordered by date, then voucher number, then id, so equal dates and
            // numbers still give a fixed order.
            foreach (var m in children.SelectMany(c => valid[c.Id]).Where(m => m.Date >= f.From.Date && (f.ProjectId == 0 || m.ProjectId == f.ProjectId)).OrderBy(m => m.Date).ThenBy(m => m.Number, StringComparer.Ordinal).ThenBy(m=>m.Id))
            { totalDebit += m.Debit; totalCredit += m.Credit; running += m.Debit - m.Credit; Add("movement", m.Date.ToString("dd.MM.yyyy", Turkish), m.Number, m.Description, m.Debit, m.Credit, running, m); }
            Add("total", "", "", "Toplam", totalDebit, totalCredit, null);
            // The general totals add the carry-forward amounts to the period totals.
            Add("general", "", "", "Genel Toplam", carryDebit + totalDebit, carryCredit + totalCredit, null);
            // The final running balance is placed in the Alacak column, with Borc set to 0.
            Add("balance", "", "", "Bakiye", 0m, running, null);
            // Two empty rows separate one account's block from the next.
            Add("space", "", "", "", null, null, null);
            Add("space", "", "", "", null, null, null);
            // Checked after each account's block, so once the limit is passed the whole report
            // fails instead of returning part of it.
            if (result.Count > 100000) throw new ArgumentException("Muavin 100.000 çıktı satırını aşıyor. Filtreyi daraltın; kısmi bakiye üretilmedi.");
        }
        return result;
    }
}
