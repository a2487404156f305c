/*
 * Date and amount rules for company credit card expenses: closing dates, statement periods,
 * payment dates, installment plans, currency voucher amounts, and guards that reject edits or
 * reschedules. Closing builds a day-end timestamp, Period derives the surrounding closings from
 * it, and FinalizationDue reuses Period for today's statement.
 */
using System.Globalization;

namespace BrivoVel.Application;

public sealed record CompanyCardInstallment(int Number, DateTime DueDate, decimal Amount);

public sealed record CompanyCardPeriod(
    DateTime PreviousClosing,
    DateTime Closing,
    DateTime PaymentDate)
{
    /// <summary>
    /// The label follows Closing in Turkish culture plus a fixed suffix, while Description spans
    /// from the previous closing to this one.
    /// </summary>
    public string Month => Closing.ToString("MMMM yyyy", CultureInfo.GetCultureInfo("tr-TR")) + " Extresi";
    public string Description =>
        PreviousClosing.ToString("d MMMM", CultureInfo.GetCultureInfo("tr-TR")) +
        " - " +
        Closing.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("tr-TR"));
}

public static class CompanyCreditCardRules
{
    public static DateTime VoucherPaymentDate(DateTime statementDate, int closingDay, int paymentDays)
    {
        // Subtracting the day lands on the previous month's last day, so adding closingDay gives
        // that day of the statement's month, keeping the time of day. Example: statement 20 March,
        // closingDay 15, paymentDays 10 gives closing 15 March and payment 25 March, moved to 25
        // April because 20 March is after closing.
        var closing = statementDate.AddDays((double)-statementDate.Day).AddDays(closingDay);
        var payment = closing.AddDays(paymentDays);
        return statementDate > closing ? payment.AddMonths(1) : payment;
    }

    public static bool FinalizationDue(DateTime? due, DateTime today, int closingDay)
    {
        if (!due.HasValue) return false;
        // The due date counts only when it is after the previous closing and at or before the
        // current one.
        var period = CompanyCreditCardRules.Period(today.Date, closingDay, 0);
        return due > period.PreviousClosing && due <= period.Closing;
    }

    /// <summary>
    /// Only when enabled and method is 1 is the amount rounded with banker's rounding (2.345 to
    /// 2.34), and an empty difference code then throws instead.
    /// </summary>
    public static decimal BalancedAccountingAmount(
        decimal amount,
        bool enabled,
        int? method,
        string debitDifferenceCode) =>
        enabled && method == 1
            ? debitDifferenceCode == ""
                ? throw new ArgumentException("Şirketin muhasebe yuvarlama fark hesabı tanımlanmamış.")
                : Math.Round(amount, 2, MidpointRounding.ToEven)
            : amount;

    /// <summary>
    /// Multiplies in double, converts back and rounds half away from zero to two places.
    /// </summary>
    public static decimal VoucherAmount(decimal foreignAmount, decimal rate) =>
        Math.Round(Convert.ToDecimal((double)foreignAmount * (double)rate), 2, MidpointRounding.AwayFromZero);

    public static decimal InitialInstallment(decimal total, int count)
    {
        if (count is < 1 or > 120) throw new ArgumentException("Taksit sayısı 1 ile 120 arasında olmalıdır.");
        // Unlike Reschedule this does not round, so 100 over 3 gives about 33.3333333333333.
        return Convert.ToDecimal((double)total / count);
    }

    public static DateTime Closing(DateTime reference, int closingDay)
    {
        // Days below 1 become 1 and February caps at 28; other months don't cap, so 31 in April
        // rolls to 1 May. The result is the day's last second.
        var day = Math.Max(1, closingDay);
        if (reference.Month == 2 && day > 28) day = 28;
        return new DateTime(reference.Year, reference.Month, 1)
            .AddDays(day - 1).AddHours(23).AddMinutes(59).AddSeconds(59);
    }

    public static CompanyCardPeriod Period(DateTime dueDate, int closingDay, int paymentDays)
    {
        var closing = Closing(dueDate, closingDay);
        // A due date on or before this month's closing ends the period there, otherwise the period
        // ends at next month's closing. Example: due 20 March, closingDay 15, paymentDays 10 gives
        // 15 March to 15 April, paying 25 April.
        var previous = dueDate <= closing ? Closing(dueDate.AddMonths(-1), closingDay) : closing;
        if (dueDate > closing) closing = Closing(dueDate.AddMonths(1), closingDay);
        return new CompanyCardPeriod(previous, closing, closing.Date.AddDays(paymentDays));
    }

    /// <summary>
    /// No clamping and midnight time: closingDay 0 gives the previous month's last day.
    /// </summary>
    public static DateTime DirectoryClosing(DateTime today, int closingDay) =>
        new DateTime(today.Year, today.Month, 1).AddDays(closingDay - 1);

    public static IReadOnlyList<CompanyCardInstallment> Reschedule(
        DateTime dueDate,
        decimal total,
        int count,
        int deferredMonths)
    {
        if (count is < 1 or > 120) throw new ArgumentException("Taksit sayısı 1 ile 120 arasında olmalıdır.");
        if (deferredMonths < 0 || deferredMonths > 120) throw new ArgumentException("Erteleme 0 ile 120 ay arasında olmalıdır.");
        if (total <= decimal.Zero) throw new ArgumentException("Harcama tutarı sıfırdan büyük olmalıdır.");

        // Every installment but the last gets the rounded share and the last takes the remainder,
        // so 100 over 3 gives 33.33, 33.33, 33.34.
        var baseAmount = Math.Round(total / count, 2, MidpointRounding.AwayFromZero);
        var installments = new List<CompanyCardInstallment>(count);
        var planned = decimal.Zero;

        for (var i = 0; i < count; i++)
        {
            var amount = i == count - 1 ? total - planned : baseAmount;
            // A non-positive remainder means rounding overshot, e.g. 1.00 over 120 rounds shares
            // to 0.01 and leaves -0.19.
            if (amount <= decimal.Zero) throw new ArgumentException("Harcama tutarı bu taksit sayısına bölünemiyor.");
            // Due dates keep the due date's day, shifted by deferral plus index months.
            installments.Add(new CompanyCardInstallment(
                i + 1,
                dueDate.Date.AddMonths(deferredMonths + i),
                amount));
            planned += amount;
        }

        return installments;
    }

    public static void EnsureReschedulable(
        bool approved,
        bool paid,
        decimal paidAmount,
        int finalizedPaymentId,
        int bankPaymentId,
        int cashPaymentId)
    {
        // Checks run in order, so approval is reported before payment; any positive payment id
        // blocks.
        if (approved) throw new ArgumentException("Onaylanmış kayıtlar taksitlendirilemez.");
        if (paid || paidAmount > decimal.Zero) throw new ArgumentException("Ödenmiş harcama taksitlendirilemez.");
        if (finalizedPaymentId > 0 || bankPaymentId > 0 || cashPaymentId > 0)
            throw new ArgumentException("Ödemesi oluşmuş harcama taksitlendirilemez.");
    }

    public static void ValidateDetail(bool approved, DateTime date, DateTime dueDate, decimal amount, decimal paidAmount)
    {
        if (approved) throw new ArgumentException("Onaylanmış kayıtlar düzeltilemez!");
        if (date == default || dueDate == default) throw new ArgumentException("Tarih ve vade boş olamaz.");
        if (amount <= decimal.Zero) throw new ArgumentException("Tutar sıfırdan büyük olmalıdır.");
        if (paidAmount < decimal.Zero || paidAmount > amount) throw new ArgumentException("Ödenen tutar sıfır ile tutar arasında olmalıdır.");
    }
}
