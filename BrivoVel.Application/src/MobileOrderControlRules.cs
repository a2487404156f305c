/*
 * Finds how old a customer's oldest unpaid debt is, then turns that age and the lock and risk
 * settings into customer warnings. It also checks an order line's price and six discount rates
 * against expected values, and computes the rate needed to bring a line down to a target price.
 * Debt applies the total credit to debits in date order, and Customer reads the resulting
 * MobileDebtAge. Every warning carries a code, a title and a detail text, with amounts formatted
 * through N.
 */
using System.Globalization;

namespace BrivoVel.Application;

/// <summary>Açık borç yaşı, müşteri uyarı ve sipariş satırı kararları.</summary>
public sealed record MobileDebtAge(
    decimal Balance,
    DateTime? Date,
    DateTime? Due,
    int TransactionDays,
    int DueDays);

/// <summary>
/// One ledger row; Debt treats negative Debit or Credit as zero.
/// </summary>
public sealed record MobileControlMovement(
    int Id,
    DateTime? Date,
    DateTime? Due,
    decimal Debit,
    decimal Credit);

public sealed record MobileOrderWarning(
    string Code,
    string Title,
    string Detail,
    int? Line = null);

public static class MobileOrderControlRules
{
    private static readonly CultureInfo Turkish = CultureInfo.GetCultureInfo("tr-TR");

    /// <summary>
    /// Formats with two decimals in tr-TR style, so 1234.5 becomes "1.234,50".
    /// </summary>
    public static string N(decimal number) => number.ToString("N2", Turkish);

    /// <summary>Hareket tablosu zaman sırasıyla işlenir; alacaklar en eski borçlardan başlayarak düşülür.</summary>
    public static MobileDebtAge Debt(
        IEnumerable<MobileControlMovement> source,
        DateTime today)
    {
        // Undated rows sort first, and Id breaks ties so rows with equal dates keep a fixed order.
        MobileControlMovement[] rows = source
        .OrderBy(r => r.Date ?? DateTime.MinValue).ThenBy(r => r.Id).ToArray();
        // The net balance decides whether anything is open; zero or less means credits cover every
        // debit, so no dates or ages are returned.
        decimal balance = rows.Sum(r => Math.Max(0m, r.Debit) - Math.Max(0m, r.Credit));
        decimal creditsToApply = rows.Sum(r => Math.Max(0m, r.Credit));

        if (balance <= 0m)
        {
            return new(0m, null, null, 0, 0);
        }

        // Credits pool is spent on debits oldest first; the first debit left partly open supplies
        // the dates, e.g. debits 100 then 50 with credits 120 cover the first fully, leave 20, and
        // the second stays 30 open.
        foreach (MobileControlMovement row in rows)
        {
            if (row.Debit <= 0m)
            {
                continue;
            }

            decimal debit = row.Debit;
            decimal covered = Math.Min(debit, creditsToApply);
            decimal open = debit - covered;
            creditsToApply -= covered;
            if (open <= 0m)
            {
                continue;
            }

            DateTime transaction = (row.Date ?? today).Date;
            // Due falls back to the transaction date, then today; both are truncated to the day
            // before ages are counted.
            DateTime due = (row.Due ?? row.Date ?? today).Date;
            return new(balance, transaction, due,
        (today.Date - transaction).Days,
        (today.Date - due).Days);
        }

        return new(balance, null, null, 0, 0);
    }

    public static MobileOrderWarning[] Customer(
        MobileDebtAge age,
        bool transactionLock,
        int transactionDays,
        bool dueLock,
        int dueDays,
        bool companyTransaction,
        bool companyDue,
        int companyDays,
        decimal riskLimit,
        decimal risk)
    {
        List<MobileOrderWarning> warnings = [];
        // A negative company day count becomes 0, so an enabled company lock then warns on any
        // debt older than today.
        companyDays = Math.Max(0, companyDays);

        // A disabled lock contributes int.MaxValue and the stricter enabled limit wins, e.g. own
        // lock 30 and company 45 gives 30, warning from age 31.
        int transactionLimit = Math.Min(transactionLock ? transactionDays : int.MaxValue, companyTransaction ? companyDays : int.MaxValue);
        if (transactionLimit != int.MaxValue && age.TransactionDays > transactionLimit)
        {
            warnings.Add(new(
            "ISLEM_TARIH",
            "İşlem tarihi kilidi",
            $"Açık borcun işlem tarihi {age.TransactionDays} gün geçmiş. Kilit gün sayısı {transactionLimit}. Açık bakiye {N(age.Balance)}. İşlem tarihi {age.Date?.ToString("dd.MM.yyyy") ?? "-"}."));
        }

        int dueLimit = Math.Min(dueLock ? dueDays : int.MaxValue, companyDue ? companyDays : int.MaxValue);
        if (dueLimit != int.MaxValue && age.DueDays > dueLimit)
        {
            warnings.Add(new(
            "VADE_TARIH",
            "Vade tarihi kilidi",
            $"Açık borcun vadesi {age.DueDays} gün geçmiş. Vade gün sayısı {dueLimit}. Açık bakiye {N(age.Balance)}. Vade tarihi {age.Due?.ToString("dd.MM.yyyy") ?? "-"}."));
        }

        // A risk limit of zero or less turns the risk check off.
        if (riskLimit > 0m && risk > riskLimit)
        {
            warnings.Add(new(
            "RISK_LIMIT",
            "Risk limiti",
            $"Risk limiti aşılmış. Limit {N(riskLimit)}, toplam risk {N(risk)}, aşan {N(risk - riskLimit)}."));
        }

        return [.. warnings];
    }

    public static MobileOrderWarning[] Line(
        int id,
        string material,
        decimal applied,
        decimal expected,
        string origin,
        decimal[] discounts,
        decimal[] condition,
        decimal[] general,
        int customer)
    {
        if (discounts.Length != 6 || condition.Length != 6 || general.Length != 6)
        {
            throw new ArgumentException("Altı iskonto alanı gerekli.");
        }

        List<MobileOrderWarning> warnings = [];
        // Only a non-positive expected price with origin "Tanımsız" counts as undefined; otherwise
        // a gap over one cent yields a low or high price warning.
        if (expected <= 0m && origin == "Tanımsız")
        {
            warnings.Add(new("FIYAT_TANIMSIZ",
            "Fiyat tanımsız",
            $"{material}: sistem satış fiyatı tanımsız. Uygulanan fiyat {N(applied)}.", id));
        }
        else if (Math.Abs(applied - expected) > .01m)
        {
            warnings.Add(new(applied < expected ? "FIYAT_DUSUK" : "FIYAT_YUKSEK",
            applied < expected ? "Fiyat düşük" : "Fiyat yüksek",
            $"{material}: uygulanan fiyat {N(applied)}, sistem fiyatı {N(expected)} ({origin}).", id));
        }

        bool high = false, low = false;
        for (int i = 0; i < 6; i++)
        {
            // Writes back into the caller's condition array, clamping negative rates to zero
            // before comparing.
            condition[i] = Math.Max(0m, condition[i]);
            if (Math.Abs(discounts[i] - condition[i]) <= .001m)
            {
                continue;
            }

            // Flags gather across all six slots, so mixed directions produce the UYUMSUZ code.
            high |= discounts[i] > condition[i];
            low |= discounts[i] < condition[i];
        }

        if (high || low)
        {
            string mode = high && low ? "uyumsuz" : high ? "yüksek" : "düşük";
            // A condition that differs from the general rates in any slot is labelled
            // customer-specific; without a customer the label is always general.
            bool hasPerson = customer > 0 &&
                    condition.Where((v, i) => Math.Abs(v - general[i]) > .001m).Any();
            string source = customer <= 0 ? "Genel" : hasPerson ? "Cariye Özel" : condition.Any(v => v > 0m) ? "Genel" : "Koşul Yok";
            warnings.Add(new($"ISKONTO_{(high && low ? "UYUMSUZ" : high ? "YUKSEK" : "DUSUK")}",
            $"İskonto {mode}",
            $"{material}: uygulanan iskonto {Rates(discounts)}, koşul {Rates(condition)} ({source}).", id));
        }

        return [.. warnings];
        // Rates shows up to two decimals, so 12.5 prints as "12,5".
        static string Rates(decimal[] values) => string.Join(" / ", values.Select(v => v.ToString("0.##", Turkish)));
    }

    /// <summary>Hedef fiyata inebilmek için seçilen boş satış iskonto alanına yazılacak oran.</summary>
    public static decimal Discount(
        decimal quantity,
        decimal net,
        decimal gross,
        decimal target,
        bool vatIncluded,
        decimal vat,
        decimal[] current,
        int slot)
    {
        if (quantity <= 0m)
        {
            throw new ArgumentException("Miktar girili değil.");
        }

        if (gross <= 0m)
        {
            throw new ArgumentException("İndirim için fiyat gerekli.");
        }

        // Net is the line total after existing discounts, so this is the current unit net price.
        decimal unitNet = net / quantity;
        if (unitNet <= 0m)
        {
            throw new ArgumentException("Mevcut indirimler %100'den küçük olmalıdır.");
        }

        if (slot is < 0 or > 5 || current.Length != 6)
        {
            throw new ArgumentException("İskonto alanı seçin.");
        }

        if (current[slot] != 0m)
        {
            throw new ArgumentException($"İsk {slot + 1} alanında zaten indirim oranı girili.");
        }

        if (vatIncluded)
        {
            // Strips VAT from the target, e.g. 120 at 20 becomes 100.
            target /= 1m + vat / 100m;
        }

        // Returns the share of unit net to remove, e.g. unit 200 and target 150 gives 25; a target
        // at or above unit net needs no discount.
        return target >= unitNet
        ? 0m
        : Math.Round((unitNet - target) / (unitNet / 100m), 6, MidpointRounding.ToEven);
    }
}
