/*
 * Pure predicates that gate post-save steps by a record's flags and type; each is false whenever
 * enabled is false.
 */
namespace BrivoVel.Application;

public static class FinancialPostSaveRules
{
    public static bool Accounting(bool enabled, int? status, bool? hidden, int? accountingVoucher, bool cash, int type)
        => enabled && status == 0 && hidden != true && (accountingVoucher ?? 0) == 0 && !(cash && type == 90);

    /// <summary>
    /// Cash type sets depend on quick; non-cash matches types 1 to 4.
    /// </summary>
    public static bool Closing(bool enabled, bool cash, int type, bool quick = false)
        => enabled && (cash ? (quick ? type is 1 or 2 : type is 1 or 10) : type is >= 1 and <= 4);
}
