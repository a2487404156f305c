/*
 * Computes exchange-difference lines for customers by revaluing each foreign-currency balance at a
 * supplied rate and comparing it with its local-currency balance. Calculate validates the filter,
 * groups movements by customer and then by currency and ledger bucket (chosen by Ledgers), and
 * builds one line per group whose difference is nonzero. Rates and currency codes come from caller
 * delegates, and Total nets the resulting lines.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record CustomerExchangeFilter(DateTime Date, string From = "", string To = "", bool Buying = false, bool Separate = false, bool GroupCommon = false, bool SkipZeroTry = false);
public sealed record CustomerExchangeMovement(int CustomerId, int CurrencyId, decimal Debit, decimal Credit, decimal Foreign, bool? Hidden);
public sealed record CustomerExchangeLine(int CustomerId, int CurrencyId, bool? Hidden, decimal Debit, decimal Credit, string Description);

public static class CustomerExchangeDifferenceRules
{
    public static void Validate(CustomerExchangeFilter f)
    {
        if (f.Date < DateTime.Parse("1753-01-03", CultureInfo.InvariantCulture) || f.Date > new DateTime(9999, 12, 30) || f.From == null || f.To == null || f.From.Length > 100 || f.To.Length > 100) throw new ArgumentException("Kur farkı tarihi veya cari kod aralığı geçersiz.");
        // An empty From or To leaves that end of the range open, so ordering is checked only when
        // both are set.
        if (f.From.Length > 0 && f.To.Length > 0 && string.CompareOrdinal(f.From, f.To) > 0) throw new ArgumentException("Cari başlangıç kodu bitiş kodundan sonra olamaz.");
    }

    public static bool?[] Ledgers(bool? hidden, CustomerExchangeFilter f)
    {
        // Without Separate there is one bucket: true when GroupCommon is set and the movement is
        // hidden, otherwise null; with Separate, a null Hidden movement counts in both the false
        // and true buckets.
        if (!f.Separate) return [f.GroupCommon && hidden == true ? true : null];
        if (hidden.HasValue) return [hidden];
        return [false, true];
    }

    public static CustomerExchangeLine[] Calculate(CustomerExchangeFilter f, IEnumerable<CustomerExchangeMovement> movements, Func<int, decimal> rate, Func<int, string> code)
    {
        Validate(f);
        var lines = new List<CustomerExchangeLine>();
        var tr = CultureInfo.GetCultureInfo("tr-TR");
        foreach (var customer in movements.GroupBy(m => m.CustomerId))
        {
            // The customer's net local balance across all currencies is rounded to 2 decimals;
            // e.g. 0.995 becomes 1.00 and the customer is skipped.
            if (f.SkipZeroTry && Math.Abs(Math.Round(customer.Sum(m => m.Debit - m.Credit), 2, MidpointRounding.AwayFromZero)) <= 1m) continue;
            foreach (var g in customer.Where(m => m.CurrencyId > 1).SelectMany(m => Ledgers(m.Hidden, f).Select(h => new { Movement = m, Hidden = h })).GroupBy(x => new { x.Movement.CurrencyId, x.Hidden }))
            {
                // Foreign counts positive when Debit is set and negative when Credit is set, so a
                // movement with both adds zero.
                var bakiye = g.Sum(x => (x.Movement.Debit > 0 ? x.Movement.Foreign : 0m) - (x.Movement.Credit > 0 ? x.Movement.Foreign : 0m));
                var fark = g.Sum(x => x.Movement.Debit - x.Movement.Credit);
                var kur = rate(g.Key.CurrencyId);
                if (kur <= 0) throw new ArgumentException(code(g.Key.CurrencyId) + " için geçerli kur bulunamadı. Döviz kurlarını güncelleyin.");
                // Example: foreign balance 100 at rate 35 against local balance 3400 gives 100,
                // placed in Debit; a negative result goes to Credit.
                var kurfark = (bakiye * kur) - fark;
                if (kurfark == 0) continue;
                var aciklama = "Kur : " + kur.ToString("N2", tr) + " Dövizli " + (bakiye > 0 ? "Borç" : bakiye < 0 ? "Alacak" : "") + " Bakiyesi : " + Math.Abs(bakiye).ToString("N2", tr) + " " + code(g.Key.CurrencyId) + " Kur Farkı " + (kurfark > 0 ? "Gelirleri " : "Giderleri ") + Math.Abs(kurfark).ToString("N2", tr);
                lines.Add(new(customer.Key, g.Key.CurrencyId, g.Key.Hidden, Math.Max(kurfark, 0m), Math.Max(-kurfark, 0m), aciklama));
            }
        }
        return lines.ToArray();
    }

    public static decimal Total(IEnumerable<CustomerExchangeLine> lines) => Math.Abs(lines.Sum(l => l.Debit - l.Credit));
}
