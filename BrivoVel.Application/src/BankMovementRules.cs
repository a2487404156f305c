
/*
 * Fills derived columns on movement rows stored as dictionaries, using BankRules for the
 * arithmetic. These columns are foreign debit and credit, amounts net of commission, and labels
 * for the type and module. In account mode it also keeps running local and foreign balances across
 * the list, so rows must come in the order the balance should follow.
 */
namespace BrivoVel.Application;

public static class BankMovementRules
{
    public static (decimal Amount, decimal ForeignAmount) NetAmounts(decimal debit, decimal credit, decimal amount,
        decimal commission, int type, int currency, decimal foreignAmount, decimal rate)
    {
        // A zero amount falls back to debit plus credit.
        if (amount == 0) amount = debit + credit;
        var foreign = currency > 1 ? foreignAmount : amount;
        // The amount is passed as the debit, so only commission changes it, and only for types
        // 1–4. For example, 100 with commission 2 gives 98; other types keep 100.
        return BankRules.Balance(amount, 0, commission, type, foreign, 0, rate);
    }

    public static void Populate(IList<Dictionary<string, object?>> rows, bool accountMode)
    {
        decimal account = 0, foreignAccount = 0;
        foreach (var row in rows)
        {
            // Missing or null keys read as zero, and Convert throws on values it cannot convert.
            decimal Decimal(string key) => Convert.ToDecimal(row.GetValueOrDefault(key) ?? 0);
            int Int(string key) => Convert.ToInt32(row.GetValueOrDefault(key) ?? 0);

            var foreign = BankRules.ForeignAmounts(Decimal("Borc"), Decimal("Alacak"), Int("DovizTuru"), Decimal("DovizTutar"));
            var balance = BankRules.Balance(Decimal("Borc"), Decimal("Alacak"), Decimal("Komisyon"), Int("Turu"),
                foreign.Foreign, foreign.ForeignCredit, Decimal("DovizKuru"));
            var net = NetAmounts(Decimal("Borc"), Decimal("Alacak"), Decimal("Tutar"), Decimal("Komisyon"),
                Int("Turu"), Int("DovizTuru"), Decimal("DovizTutar"), Decimal("DovizKuru"));

            row["DovizliBorc"] = foreign.Foreign;
            row["DovizliAlacak"] = foreign.ForeignCredit;
            row["KomisyonsuzTutar"] = net.Amount;
            row["DovizliKomisyonsuzTutar"] = net.ForeignAmount;
            row["TuruSozel"] = Int("Turu") == 90 ? "Devir Fişi" : BankRules.TypeName(Int("Turu"));
            row["HareketModulSozel"] = Int("HareketModul") switch
            {
                1 => "Malzemeler", 2 => "Cariler", 3 => "Faturalar", 4 => "Kasa", 5 => "Sipariş",
                6 => "Çek Senet", 7 => "Banka", 8 => "Kredi Kartı", 9 => "Üretim", 15 => "Mobil Satış",
                16 => "Web Satış", 18 => "Personel", 38 => "Dekont", _ => ""
            };

            // Totals build up only in account mode, and each row's Bakiye is the local balance
            // after that row. For example, debit 100 then credit 30 give 100 and 70.
            if (!accountMode) continue;
            account += balance.Local;
            foreignAccount += balance.Foreign;
            row["Bakiye"] = account;
            row["DovizliBakiye"] = foreignAccount;
        }
    }
}
