/*
 * Defines the request, note, settings and payment-line records for an ERP calendar, and static
 * rules that check them before use. The rules class also works out cheque eligibility, card
 * cut-off times, planned payment amounts and colour labels.
 */
using System;

namespace BrivoVel.Application;

public sealed record ErpCalendarRequest(DateTime From, DateTime To, ErpCalendarOptions Options);
public sealed record ErpCalendarNote(string Scope, DateTime Start, DateTime End, string Subject, string Description, bool Shared = false, int Id = 0, string? Version = null, string Action = "add");
public sealed record ErpCalendarSettings(string Scope, string? Version, ErpCalendarOptions Options);
public sealed record ErpCalendarOtherLine(DateTime Date, decimal Outgoing, decimal Incoming, string Group, string Description, int Currency = 1, decimal Rate = 1);
public sealed record ErpCalendarOtherCommand(string Scope, string Action, ErpCalendarOtherLine[]? Lines = null, int Id = 0, string? Version = null);
public static class ErpCalendarRules
{
    public static void Validate(ErpCalendarOtherCommand c)
    {
        if (string.IsNullOrWhiteSpace(c.Scope) || c.Action is not ("add" or "delete" or "delete-all")) throw new ArgumentException("Diğer ödeme/alacak işlemi geçersiz.");
        // Any action other than add only needs a non-empty Version, plus an Id above zero for
        // delete, and returns before the line checks.
        if (c.Action != "add") { if (string.IsNullOrEmpty(c.Version) || (c.Action == "delete" && c.Id <= 0)) throw new ArgumentException("Kayıtları yeniden yükleyin."); return; }
        if (c.Lines == null || c.Lines.Length is < 1 or > 1000) throw new ArgumentException("1–1000 kayıt seçin.");
        // A null Group or Description passes, because a null length never compares greater than
        // the limit.
        foreach (var r in c.Lines) if (r.Date.Year is < 1753 or > 9998 || r.Group?.Length > 500 || r.Description?.Length > 16000 || r.Currency < 1) throw new ArgumentException("Tarih, döviz, grup veya açıklama geçersiz.");
    }
    /// <summary>
    /// Dates are ordered by date only, but the span counts time too: any difference above 370 days
    /// fails.
    /// </summary>
    public static void Validate(ErpCalendarRequest r) { if (r.Options == null || r.From.Year is < 1753 or > 9998 || r.To.Year is < 1753 or > 9998 || r.To.Date < r.From.Date || (r.To - r.From).TotalDays > 370) throw new ArgumentException("Takvim tarih aralığı veya renklendirme geçersiz (en fazla 371 gün)."); }
    /// <summary>
    /// A new note must have Id 0, and End must be strictly after Start.
    /// </summary>
    public static void Validate(ErpCalendarNote n){ if (n.Action is not ("add" or "delete") || n.Id < 0 || string.IsNullOrWhiteSpace(n.Scope)) throw new ArgumentException("Ajanda işlemi geçersiz."); if (n.Action == "delete") { if (n.Id <= 0 || string.IsNullOrEmpty(n.Version)) throw new ArgumentException("Silinecek notu yeniden açın."); return; } if (n.Id != 0 || string.IsNullOrWhiteSpace(n.Subject) || n.Subject.Length > 500 || n.Description?.Length > 16000 || n.Start.Year < 1753 || n.End.Year > 9998 || n.End <= n.Start) throw new ArgumentException("Konu ve geçerli başlangıç/bitiş tarihlerini girin."); }
    /// <summary>
    /// Type 1 allows statuses below 8 except 1, type 2 allows statuses below 4, and any other type
    /// is never eligible.
    /// </summary>
    public static bool EligibleCheque(int type, int status) => type == 1 ? (status < 8 && status != 1) : type == 2 && status < 4;
    /// <summary>
    /// Counts day days from the previous month's last day, then sets 23:59:59. For March 2024 and
    /// day 15: Feb 29 plus 15 gives Mar 15 23:59:59. Day 31 in April rolls to May 1.
    /// </summary>
    public static DateTime CardCut(DateTime month, int? day) { if (day == null) return new DateTime(month.Year, month.Month, 1); var last = new DateTime(month.Year, month.Month, 1).AddDays(-1); return last.AddDays(day.Value).AddHours(23).AddMinutes(59).AddSeconds(59); }
    /// <summary>
    /// Uses the open amount when present. With a debit it is clamped between 0 and balance.
    /// Otherwise a negative balance caps it, for example amount 100 and balance -40 give 40.
    /// </summary>
    public static decimal PlannedAmount(decimal amount, decimal? open, decimal debit, decimal balance) { var total = open ?? amount; if (debit > 0) return Math.Max(0, Math.Min(total, balance)); if (balance < 0) total = Math.Min(total, -balance); return Math.Max(0, total); }
    /// <summary>
    /// Notes and appointments are always 2. Colour mode 0 uses only direction, and unknown kinds
    /// fall back to 9 or 10.
    /// </summary>
    public static int Label(string kind, bool incoming, ErpCalendarOptions o) => kind is "note" or "appointment" ? 2 : o.Color == 0 ? (incoming ? 3 : 1) : kind switch { "customer-cheque" => 3, "own-cheque" => 1, "customer-note" => 4, "own-note" => 5, "card" => 6, "pos" => 7, "loan" or "credit" => 8, _ => incoming ? 9 : 10 };
}
