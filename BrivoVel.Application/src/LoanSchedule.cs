/*
 * Builds a monthly loan repayment plan of equal installments whose interest, tax and KKDF shares
 * shrink as the principal is paid down. The attribute lets schedule lines deserialize numbers that
 * arrive as JSON strings.
 */
using System.Text.Json.Serialization;

namespace BrivoVel.Application;

[JsonNumberHandling(JsonNumberHandling.AllowReadingFromString)]
public sealed record LoanScheduleLine(int Id, int TaksitNo, DateTime Vade, decimal TaksitTutari, decimal AnaParaTutar, decimal FaizTutari, decimal VergiTutari, string Aciklama);

public static class LoanScheduleRules
{
    public static LoanScheduleLine[] Calculate(DateTime date, decimal amount, decimal interest, decimal tax, decimal kkdf, int count)
    {
        if (count < 1 || count > 1200 || amount <= 0 || interest < 0 || tax < 0 || kkdf < 0)
            throw new ArgumentException("Kredi tutarı, oranları veya taksit sayısı geçersiz.");

        static decimal Round(decimal n) => decimal.Parse(n.ToString("N2", System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture);

        // This is the combined monthly rate: interest 2, tax 5 and kkdf 15 give 2 + 0.1 + 0.3 =
        // 2.4 percent, which is 0.024.
        var rate = (double)((interest + interest * tax / 100m + interest * kkdf / 100m) / 100m);
        var installment = amount / count;
        // With a zero rate the formula yields NaN, and casting NaN to decimal throws
        // OverflowException, which leaves the equal split amount / count.
        try { installment = (decimal)(Math.Pow(1 + rate, count) * rate / (Math.Pow(1 + rate, count) - 1)) * amount; }
        catch (OverflowException) { }

        decimal balance = 0;
        decimal principal = 0;
        var lines = new List<LoanScheduleLine>();
        for (var i = 1; i <= count; i++)
        {
            balance += principal;
            var interestAmount = (amount - balance) * interest / 100m;
            var taxAmount = interestAmount * tax / 100m;
            principal = installment - interestAmount - taxAmount - interestAmount * kkdf / 100m;
            // AddMonths moves to the month's last day when the day does not exist, and rebuilding
            // the DateTime drops the time of day.
            var when = date.AddMonths(i);
            lines.Add(new LoanScheduleLine(0, i, new DateTime(when.Year, when.Month, when.Day), Round(installment), Round(principal), Round(interestAmount), Round(taxAmount), $"{i}/{count} Numaralı  Taksit"));
        }
        return lines.ToArray();
    }
}
