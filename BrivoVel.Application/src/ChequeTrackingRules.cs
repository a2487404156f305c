/*
 * Validates cheque and note report filters, maps each report mode to its program code, and
 * computes rediscount interest plus per-row inclusion and visibility decisions. Program throws on
 * an unknown mode, and Validate calls it first so a bad mode fails before any filter check. The
 * remaining methods are pure functions evaluated for each report row.
 */
namespace BrivoVel.Application;

/// <summary>Çek/senet rapor, tutar ve filtre kuralları.</summary>
public static class ChequeTrackingRules
{
    public static bool IsMode(string mode) => mode is "partial-notes" or "rediscount" or "status-report";

    public static string Program(string mode) => mode switch
    {
        "partial-notes" => "4-2-29",
        "rediscount" => "4-3-29",
        "status-report" => "4-3-39",
        _ => throw new ArgumentException("Çek/senet rapor modu geçersiz.")
    };

    public static void Validate(string mode, ChequeTrackingFilter f)
    {
        // Called only for its throw on an unknown mode.
        Program(mode);
        // Types must be distinct values from 1, 2, 11 and 12, and statuses distinct values from 0
        // to 10, which caps the lengths at 4 and 11. Null arrays are caught before they are used.
        if (f.Date.Year < 1753 || f.Date == DateOnly.MaxValue || f.Types == null || f.Statuses == null || f.Types.Length > 4
            || f.Types.Any(t => t is not (1 or 2 or 11 or 12)) || f.Types.Distinct().Count() != f.Types.Length
            || f.Statuses.Length > 11 || f.Statuses.Any(s => s is < 0 or > 10)
            || f.Statuses.Distinct().Count() != f.Statuses.Length || f.ProjectId < 0 || f.PersonId < 0
            || f.InterestType is < 0 or > 3 || f.Visibility is not ("all" or "normal" or "hidden"))
            throw new ArgumentException("Rapor filtreleri geçersiz.");
        // Only status-report rejects empty type or status lists; other modes accept them.
        if (mode == "status-report" && (f.Types.Length == 0 || f.Statuses.Length == 0))
            throw new ArgumentException("En az bir belge türü ve durum seçiniz.");
    }

    public static (decimal Interest, decimal Net) Rediscount(decimal amount, decimal rate, DateOnly? due, DateOnly date)
    {
        // A missing or past due date gives zero days and so zero interest.
        int days = due.HasValue ? Math.Max(0, due.Value.DayNumber - date.DayNumber) : 0;
        decimal deduction = 36000m + rate * days;
        // Interest is amount·rate·days / (36000 + rate·days); for amount 1000, rate 36 and 100
        // days, that is 3600000 / 39600 ≈ 90.91, leaving a net of ≈ 909.09.
        decimal interest = days > 0 && deduction != 0m ? amount * rate * days / deduction : 0m;
        return (interest, amount - interest);
    }

    public static bool RediscountIncluded(int type, int? status, ChequeTrackingFilter f)
    {
        // && binds tighter than ||, so the debt clause needs type 2 or 12 and a status outside
        // 8–10; a null status passes that test.
        bool result = (f.Portfolio && status == 0) || (f.Endorsed && status == 1)
            || (f.Bank && status is 2 or 3) || (f.Debt && type is 2 or 12 && status is not (8 or 9 or 10));
        return result;
    }

    public static bool Visibility(bool? hidden, string selection, bool canHidden, bool actual, bool statusReport)
    {
        // A hidden row is dropped without permission even when "all" is selected.
        if (hidden == true && !canHidden) return false;
        if (selection == "all") return true;
        // For status reports, a null flag counts as normal only when actual is false; otherwise,
        // it counts as hidden when actual is true. Any selection other than "hidden" behaves as
        // "normal".
        return statusReport
            ? selection == "hidden" ? hidden == true : hidden == false || hidden is null && !actual
            : selection == "hidden" ? hidden == true || hidden is null && actual : hidden != true;
    }
}
