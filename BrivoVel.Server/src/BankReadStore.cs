/*
 * Reads one company's bank data: account movements, account cards with computed balances, lookup
 * lists for editing cards, vouchers, and a single voucher with its lines. Each method builds a
 * BankCardStore from the shared connection, context and timeout. It runs SQL that takes the
 * company as the @company parameter, then narrows the rows in memory by the caller's access. Rows
 * are dictionaries keyed by column alias. Movements, Cards and Vouchers add computed keys to them,
 * and Movements strips authorization columns before returning.
 */
namespace BrivoVel.Server;

using Microsoft.Data.SqlClient;
using BrivoVel.Application;

internal sealed class BankReadStore(SqlConnection connection, BankContext context, int timeout)
{
    /// <summary>
    /// Each read of this property constructs a new BankCardStore. Methods that use it several times
    /// keep one instance in a local instead.
    /// </summary>
    private BankCardStore Store => new(connection, context, timeout);
    internal async Task<List<Dictionary<string, object?>>> Movements(int accountId, bool hideCancelled, CancellationToken ct)
    {
        // An accountId of 0 means all accounts, matching the @account=0 test in the SQL. Negative
        // ids are rejected here.
        if (accountId < 0) throw new ArgumentException("Banka hesabı geçersiz.");
        // Only a specific account is passed to Store.Open, and its result is not used.
        if (accountId > 0) await Store.Open(false, accountId, null, ct);
        // The inner join on Bolumler drops movements whose department has no row. The source
        // document type and the posted flag are chosen by HareketModul. For Turu 47, posted means
        // the newest payment plan row paying this movement has a nonzero accounting voucher id.
        // When no currency row matches, the currency text falls back to 'TRY'. With @hide=1, rows
        // whose GirisCikisKodu is 0 are excluded.
        var rows = await Store.Rows(
            """
            SELECT h.ID,h.BankaId,h.BankaFisId,h.Tarih,h.No,h.Turu,h.Borc,h.Alacak,h.Tutar,h.Komisyon,
              h.DovizTuru,h.DovizTutar,h.DovizKuru,h.GirisCikisKodu,h.HareketModul,h.HareketBelgeId,
              h.BolumKodu,h.Aciklama,h.GizliAciklama,h.GizliBelge,h.KayitTarihi,h.Muhasebelesti,
              k.HesapKodu BKodu,k.HesapAdi BAdi,k.YetkiKodu,c.YetkiKodu CariYetkiKodu,
              c.Kodu CKodu,c.Adi CAdi,p.Kodu PKodu,p.Adi PAdi,g.HesapKodu KHKodu,g.HesapAdi KHAdi,
              b.Adi Bolum,j.Kodu ProjeKodu,j.Adi ProjeAdi,COALESCE(d.[MerkezBankasıKodu],'TRY') DovizTuruYazi,
              CASE WHEN h.HareketModul=7 THEN f.BelgeNo ELSE '' END BelgeNo,
              CASE h.HareketModul WHEN 2 THEN ca.Turu WHEN 3 THEN be.Turu WHEN 6 THEN ce.Turu WHEN 7 THEN f.Turu WHEN 38 THEN de.Turu END SourceDocumentType,
              CASE WHEN h.Turu=44 THEN credit.Id WHEN h.Turu=47 THEN paidCredit.Id END SourceCreditId,
              CASE WHEN h.Turu=47 THEN CAST(CASE WHEN COALESCE(a.OdemeMuhasebeFisId,0)>0 THEN 1 ELSE 0 END AS bit)
                WHEN h.HareketModul=7 THEN f.Muhasebelesti WHEN h.HareketModul=38 THEN de.Muhasebelesti
                WHEN h.HareketModul=6 THEN ce.Muhasebelesti WHEN h.HareketModul=2 THEN ca.Muhasebelesti
                WHEN h.HareketModul=3 THEN be.Muhasebelesti WHEN h.HareketModul=4 THEN ka.Muhasebelesti
                WHEN h.HareketModul=8 THEN kk.Muhasebelesti ELSE CAST(0 AS bit) END MuhasebelestiFis
            FROM dbo.BankaHareketleri h
            LEFT JOIN dbo.BankaHesaplari k ON k.ID=h.BankaId AND k.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.BankaHesaplari g ON g.ID=h.GirisBankaId AND g.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.Plasiyer p ON p.PlasiyerId=h.PlasiyerId AND p.SirketKodu=h.SirketKodu
            JOIN dbo.Bolumler b ON b.BolumKodu=h.BolumKodu AND b.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.ProjeKodlari j ON j.Id=h.ProjeId AND j.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.Dovizturleri d ON d.DovizTuru=h.DovizTuru
            LEFT JOIN dbo.BankaFisleri f ON h.HareketModul=7 AND f.ID=h.HareketBelgeId AND f.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.DekontFisleri de ON h.HareketModul=38 AND de.Id=h.HareketBelgeId AND de.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.CekSenetBordrolari ce ON h.HareketModul=6 AND ce.ID=h.HareketBelgeId AND ce.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.CariHareketFisleri ca ON h.HareketModul=2 AND ca.ID=h.HareketBelgeId AND ca.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.Belgeler be ON h.HareketModul=3 AND be.BelgeId=h.HareketBelgeId AND be.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.KasaFisleri ka ON h.HareketModul=4 AND ka.ID=h.HareketBelgeId AND ka.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.KrediKartHarcama kk ON h.HareketModul=8 AND kk.HarcamaId=h.HareketBelgeId AND kk.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.Akreditifler credit ON h.HareketModul=7 AND h.Turu=44 AND credit.Id=h.HareketBelgeId AND credit.SirketKodu=h.SirketKodu
            LEFT JOIN dbo.AkreditifOdemePlani creditPlan ON h.HareketModul=7 AND h.Turu=47 AND creditPlan.Id=h.HareketBelgeId
            LEFT JOIN dbo.Akreditifler paidCredit ON paidCredit.Id=creditPlan.AkreditifId AND paidCredit.SirketKodu=h.SirketKodu
            OUTER APPLY (SELECT TOP(1) ap.OdemeMuhasebeFisId FROM dbo.AkreditifOdemePlani ap WHERE ap.OdemeBankaHareketId=h.ID ORDER BY ap.Id DESC) a
            WHERE h.SirketKodu=@company AND (@account=0 OR h.BankaId=@account) AND (@hide=0 OR h.GirisCikisKodu<>0)
            ORDER BY h.Tarih,h.ID
            """, null, ct, ("@company", context.Company), ("@account", accountId), ("@hide", hideCancelled));
        // A row survives only if three checks pass: Store.CanAccess, Code on the counterpart's
        // authorization code, and the caller's department set (unless access is unrestricted). A
        // missing or null CariYetkiKodu becomes an empty string, which Code accepts.
        rows = [.. rows.Where(r => Store.CanAccess(r) && Code(Convert.ToString(r.GetValueOrDefault("CariYetkiKodu"))) &&
            (context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(r["BolumKodu"]))))];
        // The second argument tells BankMovementRules.Populate whether a single account was
        // requested.
        BankMovementRules.Populate(rows, accountId > 0);
        // The authorization codes are removed only after the access filter has used them, so
        // callers never receive them.
        foreach (var row in rows) { row.Remove("YetkiKodu"); row.Remove("CariYetkiKodu"); }
        return rows;
    }
    /// <summary>
    /// A missing key or a null value reads as 0. For example, a row without "Komisyon" yields 0m.
    /// </summary>
    private static decimal N(Dictionary<string, object?> row, string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);
    /// <summary>
    /// With definitions true, the method returns the plain definition rows: no live-balance
    /// columns, no access filter and no computed totals.
    /// </summary>
    internal async Task<List<Dictionary<string, object?>>> Cards(bool definitions, CancellationToken ct)
    {
        var store = Store;
        var rows = await store.Rows($"SELECT {BankCardStore.Projection(definitions)}{(definitions ? "" : ",CanliBakiye,CanliBakiyeTarihi")} FROM dbo.{BankCardStore.Table(definitions)} WHERE SirketKodu=@company ORDER BY ID", null, ct, ("@company", context.Company));
        if (!definitions)
        {
            rows = [.. rows.Where(store.CanAccess)];
            // Movements are loaded for every account of the company, not only the visible ones,
            // and aggregated in memory below.
            var movements = await store.Rows("SELECT BankaId,Turu,Borc,Alacak,Komisyon,DovizTutar,DovizTuru,DovizKuru FROM dbo.BankaHareketleri WHERE SirketKodu=@company", null, ct, ("@company", context.Company));
            // Movements are grouped by BankaId, with null treated as 0. Each group yields six
            // sums: the local and foreign balances from BankRules.Balance, raw debit and credit,
            // and foreign debit and credit from ForeignAmounts. For example, rows (Borc 100,
            // Alacak 0) and (Borc 0, Alacak 40) give debit 100 and credit 40.
            var totals = movements.GroupBy(r => Convert.ToInt32(r["BankaId"] ?? 0)).ToDictionary(g => g.Key, g =>
            {
                decimal local = 0, balance = 0, debit = 0, credit = 0, fd = 0, fc = 0;
                foreach (var r in g)
                {
                    var b = N(r, "Borc"); var a = N(r, "Alacak");
                    var foreign = BankRules.ForeignAmounts(b, a, Convert.ToInt32(r["DovizTuru"] ?? 0), N(r, "DovizTutar"));
                    var calc = BankRules.Balance(b, a, N(r, "Komisyon"), Convert.ToInt32(r["Turu"] ?? 0), foreign.Foreign, foreign.ForeignCredit, N(r, "DovizKuru"));
                    local += calc.Local; balance += calc.Foreign; debit += b; credit += a; fd += foreign.Foreign; fc += foreign.ForeignCredit;
                }
                return (local, balance, debit, credit, fd, fc);
            });
            var banks = await store.Rows("SELECT ID,Adi FROM dbo.Bankalar WHERE SirketKodu=@company", null, ct, ("@company", context.Company));
            var currencies = await store.Rows("SELECT DovizTuru,[MerkezBankasıKodu] code,KurDovizTuru FROM dbo.Dovizturleri", null, ct);
            // Checks and notes count when their status is 2 or 3 and are keyed by the collection
            // bank account. Guarantees count when their status is 1 and are keyed by BankaId.
            var checks = await AccountAmounts("Cekler", "TahsileCikilanBankaHesapId", "x.Durumu IN (2,3)");
            var notes = await AccountAmounts("Senetler", "TahsileCikilanBankaHesapId", "x.Durumu IN (2,3)");
            var guarantees = await AccountAmounts("Teminatlar", "BankaId", "x.Durumu=1");
            var day = DateTime.Today;
            // Only quotes from the last five days are read, newest first, and handed to
            // BankRules.CurrentRate.
            var quotes = await store.Rows("SELECT DovizTuru,Tarih,AlisKuru,SatisKuru FROM dbo.DovizKurlari WHERE SirketKodu=@company AND Tarih>=@start ORDER BY Tarih DESC,ID", null, ct, ("@company", context.Company), ("@start", day.AddDays(-5)));
            var rateQuotes = quotes.Select(q => new BankRateQuote(Convert.ToInt32(q["DovizTuru"]), Convert.ToDateTime(q["Tarih"]), N(q, "AlisKuru"), N(q, "SatisKuru"))).ToList();
            // A rate is computed once per distinct currency among the visible accounts, so the
            // rate[currency] lookup below always finds its key. The flag tells CurrentRate whether
            // that currency's KurDovizTuru equals 1.
            var rate = rows.Select(r => Convert.ToInt32(r["DovizTuru"] ?? 0)).Distinct().ToDictionary(currency => currency, currency => BankRules.CurrentRate(day, currency, currencies.Any(c => Convert.ToInt32(c["DovizTuru"]) == currency && N(c, "KurDovizTuru") == 1), rateQuotes, false));
            foreach (var row in rows)
            {
                // An account with no movements gets a tuple of zeros from GetValueOrDefault.
                var id = Convert.ToInt32(row["ID"]); var t = totals.GetValueOrDefault(id); var currency = Convert.ToInt32(row["DovizTuru"] ?? 0);
                row["Bakiye"] = t.local; row["DovizliBakiye"] = t.balance; row["YerelBorcToplami"] = t.debit; row["YerelAlacakToplami"] = t.credit; row["DovizliBorcToplami"] = t.fd; row["DovizliAlacakToplami"] = t.fc;
                // For currency codes 0 or 1 the current balance in lira is the local balance.
                // Otherwise it is the foreign balance times the current rate, e.g. 250 × 32.5 =
                // 8125. Accounts missing from the check, note or guarantee sums get 0.
                row["GuncelKur"] = rate[currency]; row["GuncelTryBakiye"] = currency <= 1 ? t.local : t.balance * N(row, "GuncelKur"); row["CekBakiyesi"] = checks.GetValueOrDefault(id); row["SenetBakiyesi"] = notes.GetValueOrDefault(id); row["Teminatlar"] = guarantees.GetValueOrDefault(id);
                // CanliBakiye is normalized to a decimal (null becomes 0) before BalanceCheck
                // compares it with the foreign balance.
                row["CanliBakiye"] = N(row, "CanliBakiye"); row["BakiyeKontrol"] = BankRules.BalanceCheck(t.balance, N(row, "CanliBakiye"));
                // A null HesapTuru becomes -1. That value, like any index outside AccountTypes,
                // yields an empty type name.
                var type = Convert.ToInt32(row["HesapTuru"] ?? -1); row["TurAdi"] = type >= 0 && type < BankRules.AccountTypes.Length ? BankRules.AccountTypes[type] : "";
                // Bank and currency names are found by linear scan and are null when no row
                // matches.
                row["AnaBanka"] = banks.FirstOrDefault(b => Convert.ToInt32(b["ID"]) == Convert.ToInt32(row["BankaId"] ?? 0))?.GetValueOrDefault("Adi");
                row["DovizturuSozel"] = currencies.FirstOrDefault(d => Convert.ToInt32(d["DovizTuru"]) == currency)?.GetValueOrDefault("code");
            }
        }
        return rows;

        // The table, key column and predicate are spliced into the SQL text, and the three calls
        // above pass fixed literals. The join on BankaHesaplari keeps only amounts whose account
        // belongs to the company. GROUP BY guarantees unique AccountId keys for ToDictionary.
        async Task<Dictionary<int, decimal>> AccountAmounts(string table, string key, string predicate)
        {
            var amounts = await store.Rows($"SELECT x.[{key}] AccountId,SUM(COALESCE(x.Tutar,0)) Amount FROM dbo.[{table}] x JOIN dbo.BankaHesaplari b ON b.ID=x.[{key}] AND b.SirketKodu=@company WHERE x.SirketKodu=@company AND {predicate} GROUP BY x.[{key}]", null, ct, ("@company", context.Company));
            return amounts.ToDictionary(r => Convert.ToInt32(r["AccountId"]), r => N(r, "Amount"));
        }
    }
    /// <summary>
    /// Banks and currencies are returned unfiltered, while departments are narrowed to those the
    /// caller may use.
    /// </summary>
    internal async Task<BankCardCatalog> Catalog(CancellationToken ct)
    {
        var store = Store;
        var banks = await store.Rows("SELECT ID, Kodu, Adi FROM dbo.Bankalar WHERE SirketKodu=@company ORDER BY Kodu", null, ct, ("@company", context.Company));
        var currencies = await store.Rows("SELECT DovizTuru id,[MerkezBankasıKodu] name FROM dbo.Dovizturleri ORDER BY DovizTuru", null, ct);
        var departments = await store.Rows("SELECT BolumKodu code,Adi name FROM dbo.Bolumler WHERE SirketKodu=@company ORDER BY BolumKodu", null, ct, ("@company", context.Company));
        departments = [.. departments.Where(d => context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(d["code"])))];
        return new(banks, currencies, departments);
    }
    internal async Task<List<Dictionary<string, object?>>> Vouchers(CancellationToken ct)
    {
        var store = Store;
        // When FaturaModulu is 1, the posted flag comes from the linked invoice document. The bank
        // and customer come from the voucher's lowest-ID movement of the same Turu. The customer
        // is filled only for Turu up to 4, and the bank falls back to the voucher's own BankaId
        // when no such movement exists.
        var rows = await store.Rows(
            """
            SELECT f.ID,f.SirketKodu,f.BolumKodu,f.No,f.Tarih,f.Turu,f.BelgeNo,f.Ozelkod,f.Tutar,
              f.Aciklama,f.GizliAciklama,f.EkAciklama,f.Durumu,f.Durumu DurumKodu,f.GizliBelge,
              f.FaturaModulu,f.BagliBelgeFaturaId,CASE WHEN f.FaturaModulu=1 THEN invoice.Muhasebelesti ELSE f.Muhasebelesti END Muhasebelesti,
              f.EkleyenKullaniciAdiSoyadi,f.EklemeZamani,f.DuzeltenKullaniciAdiSoyadi,f.DuzeltmeZamani,b.Adi Bolum,
              CASE WHEN f.Turu<=4 THEN customer.Kodu ELSE '' END CariKodu,CASE WHEN f.Turu<=4 THEN customer.Adi ELSE '' END CariAdi,
              account.HesapKodu BankaKodu,account.HesapAdi BankaAdi
            FROM dbo.BankaFisleri f
            JOIN dbo.Bolumler b ON b.BolumKodu=f.BolumKodu AND b.SirketKodu=f.SirketKodu
            LEFT JOIN dbo.Belgeler invoice ON invoice.BelgeId=f.BagliBelgeFaturaId AND invoice.SirketKodu=f.SirketKodu
            OUTER APPLY(SELECT TOP(1) h.BankaId,h.CariId FROM dbo.BankaHareketleri h WHERE h.BankaFisId=f.ID AND h.Turu=f.Turu AND h.SirketKodu=f.SirketKodu ORDER BY h.ID) firstLine
            LEFT JOIN dbo.Cariler customer ON customer.CariId=firstLine.CariId AND customer.SirketKodu=f.SirketKodu
            LEFT JOIN dbo.BankaHesaplari account ON account.ID=COALESCE(firstLine.BankaId,f.BankaId) AND account.SirketKodu=f.SirketKodu
            WHERE f.SirketKodu=@company ORDER BY f.Tarih,f.ID
            """, null, ct, ("@company", context.Company));
        // Vouchers are filtered by department only. No per-account check is applied here.
        rows = [.. rows.Where(r => context.Access.Unrestricted || context.Access.Departments.Contains(Convert.ToString(r["BolumKodu"])))];
        foreach (var row in rows)
        {
            row["TurAdi"] = BankRules.TypeName(Convert.ToInt32(row["Turu"] ?? 0));
            // Durumu 0 and 1 get their status texts. A null value or any other number yields an
            // empty string.
            row["DurumuYazi"] = row["Durumu"] is null ? "" : Convert.ToInt32(row["Durumu"]) switch { 0 => "Geçerli", 1 => "İptal Edildi", _ => "" };
        }
        return rows;
    }
    internal async Task<object?> Voucher(int id, CancellationToken ct)
    {
        var store = Store;
        var rows = await store.Rows("SELECT ID,No,Turu,Tarih,BelgeNo,BolumKodu,Tutar,Aciklama,EkAciklama,Durumu,Muhasebelesti,GizliBelge,EkleyenKullaniciAdiSoyadi,EklemeZamani,DuzeltenKullaniciAdiSoyadi,DuzeltmeZamani FROM dbo.BankaFisleri WHERE ID=@id AND SirketKodu=@company", null, ct, ("@company", context.Company), ("@id", id));
        // A missing voucher and a forbidden department both raise ErpAccessDeniedException, so
        // callers cannot tell the two cases apart.
        var row = rows.SingleOrDefault() ?? throw new ErpAccessDeniedException();
        if (!context.Access.Unrestricted && !context.Access.Departments.Contains(Convert.ToString(row["BolumKodu"]))) throw new ErpAccessDeniedException();
        var lines = await store.Rows(
            """
            SELECT h.ID,h.BankaId,h.GirisBankaId,h.CariId,h.Tarih,h.No,h.Turu,h.Borc,h.Alacak,h.Tutar,h.Komisyon,h.DovizTuru,h.DovizTutar,h.DovizKuru,h.GirisBankaDovizTuru,h.GirisBankaDovizTutar,h.GirisBankaDovizKuru,h.VirmanSatirHareketi,h.Aciklama,h.ProjeId,h.PlasiyerId,k.HesapKodu,k.HesapAdi,k.YetkiKodu,c.Kodu CariKodu,c.Adi CariAdi FROM dbo.BankaHareketleri h LEFT JOIN dbo.BankaHesaplari k ON k.ID=h.BankaId AND k.SirketKodu=h.SirketKodu LEFT JOIN dbo.Cariler c ON c.CariId=h.CariId AND c.SirketKodu=h.SirketKodu WHERE h.BankaFisId=@id AND h.SirketKodu=@company ORDER BY h.ID
            """, null, ct, ("@company", context.Company), ("@id", id));
        // A single line the caller cannot access rejects the whole voucher instead of being
        // filtered out.
        if (lines.Any(r => !store.CanAccess(r))) throw new ErpAccessDeniedException();
        return new { voucher = row, movements = lines, typeName = BankRules.TypeName(Convert.ToInt32(row["Turu"] ?? 0)) };
    }
    /// <summary>
    /// A code passes when access is unrestricted, when the code is null or empty, or when it is in
    /// the caller's allowed code set.
    /// </summary>
    private bool Code(string code) => context.Access.Unrestricted || string.IsNullOrEmpty(code) || context.Access.Codes.Contains(code);
}
