/*
 * Validates cheque and note entry/exit slips and turns them into customer postings.
 * ChequeReceiptMode maps the four supported slip types to note-or-cheque and incoming-or-outgoing
 * flags, and derives table, key and column names and a card number from those flags. Demand checks
 * the header and then each line through DemandLine, throwing ArgumentException at the first broken
 * rule. Total and AverageDue summarise the lines. Postings builds the entries, treating currency 1
 * as TRY at rate 1 and using AverageDue whenever it collapses lines into one posting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrivoVel.Application;

public sealed record ChequeReceiptMode(int Type, bool Note, bool Incoming, int MovementType)
{
    public int CardType => Incoming ? 1 : 2;
    public string Cards => Note ? "Senetler" : "Cekler";
    public string SplitTable => Note ? "SenetParcalama" : "CekParcalama";
    public string SplitKey => Note ? "SenetId" : "CekId";
    public string SplitGuid => Note ? "SenetParcaGuid" : "CekParcaGuid";
    public string SplitFlag => Note ? "SenetCariParcalandi" : "CekCariParcalandi";

    /// <summary>
    /// An incoming cheque that is not hidden gives 1 + 20 = 21, and a hidden outgoing note gives 2
    /// + 26 = 28, so results run from 21 to 28.
    /// </summary>
    public int CardNumber(bool hidden) => CardType + (Note ? (hidden ? 26 : 22) : (hidden ? 24 : 20));

    public static bool Supported(int type) => type is 1 or 2 or 11 or 12;

    /// <summary>
    /// Types 1 and 2 are incoming and outgoing cheques, and 11 and 12 are the same for notes. Any
    /// other type throws, so callers can check Supported first.
    /// </summary>
    public static ChequeReceiptMode Get(int type) => type switch
    {
        1 => new ChequeReceiptMode(1, false, true, 61),
        2 => new ChequeReceiptMode(2, false, false, 62),
        11 => new ChequeReceiptMode(11, true, true, 65),
        12 => new ChequeReceiptMode(12, true, false, 66),
        _ => throw new ArgumentException("Başlangıç çek/senet bordrosu türü geçersiz.")
    };
}

public static class ChequeReceiptRules
{
    public static void Demand(ChequeReceiptInput input)
    {
        if (!ChequeReceiptMode.Supported(input.Type) ||
            input.Id < 0 ||
            input.CustomerId <= 0 ||
            input.Status is < 0 or > 1 ||
            string.IsNullOrWhiteSpace(input.Number) ||
            input.Number.Length > 50 ||
            string.IsNullOrWhiteSpace(input.Department) ||
            input.DocumentNumber is null ||
            input.Description is null ||
            input.PrivateDescription is null ||
            input.Lines is null ||
            input.Lines.Length is < 1 or > 1000)
            throw new ArgumentException("Çek/senet giriş/çıkış bordrosunun başlık veya kalem bilgileri geçersiz.");
        if (input.NumberMode is not ("manual" or "standard" or "dynamic"))
            throw new ArgumentException("Bordro numaralandırma biçimi geçersiz.");
        // Null lines are rejected before the duplicate check, because reading CardId on a null
        // line there would throw NullReferenceException.
        if (input.Lines.Any(l => l is null)) throw new ArgumentException("Boş çek kalemi kaydedilemez.");
        // Only positive card ids must be unique, so several lines with CardId 0 may share one
        // slip.
        if (input.Lines.Where(l => l.CardId > 0).GroupBy(l => l.CardId).Any(g => g.Count() > 1))
            throw new ArgumentException("Aynı çek bordroya birden fazla eklenemez.");
        foreach (var l in input.Lines) DemandLine(l);
    }

    public static void DemandLine(ChequeReceiptLine l)
    {
        // Due dates must fall between the start of 1753 and the year 9999, excluding 9999. Text
        // fields may be empty but not null.
        if (l is null || l.CardId < 0 || l.Amount <= 0 || l.CurrencyId < 1 || l.ForeignAmount < 0 ||
            l.ProjectId < 0 || l.DueDate < new DateTime(1753, 1, 1) || l.DueDate.Year >= 9999 ||
            new[] { l.Number, l.SerialNumber, l.Bank, l.BankBranchCode, l.BankBranchName, l.BankAccount,
                    l.Iban, l.Debtor, l.TaxNumber, l.PaymentPlace, l.SpecialCode, l.Description }.Any(s => s is null))
            throw new ArgumentException("Çek kaleminde tutar, vade, döviz veya metin alanı geçersiz.");
        var split = l.Splits;
        // A null or empty Splits skips this check. Otherwise the parts must sum exactly to Amount:
        // 1000 split as 600 + 400 passes, but 600 + 399.99 fails.
        if (split is { Length: > 0 } && (split.Length > 100 ||
            split.Any(s => s is null || s.CustomerId <= 0 || s.ProjectId < 0 || s.ForeignAmount <= 0) ||
            split.Sum(s => s.ForeignAmount) != l.Amount))
            throw new ArgumentException("Parçalı çekin cari dağılımı TRY tutarına eşit olmalıdır.");
    }

    /// <summary>
    /// Rounds half away from zero, so a sum of 10.005 becomes 10.01 at the default scale.
    /// </summary>
    public static decimal Total(ChequeReceiptInput input, int scale = 2) =>
        decimal.Round(input.Lines.Sum(l => l.Amount), scale, MidpointRounding.AwayFromZero);

    public static DateTime AverageDue(ChequeReceiptInput input) => AverageDueInstant(input).Date;

    public static DateTime AverageDueInstant(ChequeReceiptInput input)
    {
        // The sum is taken in double, and a zero total returns the slip date, which avoids
        // dividing by zero.
        var total = input.Lines.Sum(l => (double)l.Amount);
        if (total == 0) return input.Date.Date;
        // Each line's days from slip-date midnight are weighted by its amount. For example, 100
        // due in 10 days and 300 due in 30 days give (1000 + 9000) / 400 = 25 days, which is then
        // converted to milliseconds.
        var milliseconds = (long)Math.Round(
            input.Lines.Sum(l => (l.DueDate - input.Date.Date).TotalDays * (double)l.Amount) / total * 86400000d,
            MidpointRounding.AwayFromZero);
        return input.Date.Date.AddMilliseconds(milliseconds);
    }

    public static ChequeReceiptPosting[] Postings(
        ChequeReceiptInput input,
        bool detailed,
        IReadOnlyDictionary<int, decimal>? fallbackRates = null)
    {
        // Only status 0 produces postings; any other status returns an empty array.
        if (input.Status != 0) return Array.Empty<ChequeReceiptPosting>();
        if (ChequeReceiptMode.Get(input.Type).Note)
        {
            // The rate is Amount divided by ForeignAmount, or 0 when ForeignAmount is 0.
            if (detailed)
                return input.Lines.Select(l => new ChequeReceiptPosting(
                    input.CustomerId, l.ProjectId, l.CurrencyId, l.Amount, l.ForeignAmount,
                    l.ForeignAmount == 0 ? 0 : l.Amount / l.ForeignAmount, l.DueDate)).ToArray();
            // Makes one posting per currency, whose amount is the sum of Lc times RateOf: Lc
            // values of 100 and 50 at rate 30 give 4500 against 150. The project comes from the
            // slip's last line, the rate from the group's last line, and the due date from all
            // lines.
            return input.Lines.GroupBy(l => l.CurrencyId).Select(g => new ChequeReceiptPosting(
                input.CustomerId,
                input.Lines.Last().ProjectId,
                g.Key,
                g.Sum(l => l.Lc() * RateOf(l)),
                g.Sum(l => l.Lc()),
                RateOf(g.Last()),
                AverageDue(input))).ToArray();
        }

        // Any non-TRY or split cheque line forces one posting per line. A split line posts each part to its
        // own customer in TRY at rate 1, with the TRY share as both amounts.
        if (detailed || input.Lines.Any(l => l.CurrencyId != 1 || l.Splits is { Length: > 0 }))
            return input.Lines.SelectMany(l => l.Splits is { Length: > 0 }
                ? l.Splits.Select(s => new ChequeReceiptPosting(
                    s.CustomerId,
                    s.ProjectId,
                    1,
                    s.ForeignAmount,
                    s.ForeignAmount,
                    1,
                    l.DueDate))
                : new[] { new ChequeReceiptPosting(input.CustomerId, l.ProjectId, l.CurrencyId, l.Amount,
                    l.ForeignAmount, l.ForeignAmount == 0 ? 0 : l.Amount / l.ForeignAmount, l.DueDate) }).ToArray();
        // Reached only when all lines are TRY and unsplit, so the amount and the foreign amount
        // are both the plain sum.
        return new[]
        {
            new ChequeReceiptPosting(
                input.CustomerId,
                input.Lines.Last().ProjectId,
                1,
                input.Lines.Sum(l => l.Amount),
                input.Lines.Sum(l => l.Amount),
                1,
                AverageDue(input))
        };

        // Uses the line's own positive rate, then a positive entry in fallbackRates, and otherwise
        // 1.
        decimal RateOf(ChequeReceiptLine l) => l.CurrencyId == 1
            ? 1
            : l.Rate > 0
                ? l.Rate
                : fallbackRates is not null && fallbackRates.GetValueOrDefault(l.CurrencyId) > 0
                    ? fallbackRates[l.CurrencyId]
                    : 1;
    }

    /// <summary>
    /// Non-TRY lines use ForeignAmount when it is positive, and Amount otherwise.
    /// </summary>
    internal static decimal Lc(this ChequeReceiptLine l) => l.CurrencyId == 1
        ? l.Amount
        : l.ForeignAmount > 0 ? l.ForeignAmount : l.Amount;
}
