/*
 * Checks an open amount against its original, allocates the smaller of debit and credit, and
 * converts by rate, returning null for a null or zero rate.
 */
namespace BrivoVel.Application;

public static class SpecialAccountClosingRules
{
    public static decimal Open(decimal? stored, decimal original)
    {
        var open = stored ?? original;
        if (original < 0 || open < 0 || open > original)
            throw new ArgumentException("Özel hesap açık tutarı hareket tutarıyla uyuşmuyor.");
        return open;
    }

    public static decimal Allocate(decimal debit, decimal credit) => Math.Min(debit, credit);

    public static decimal? ForeignAmount(decimal local, decimal? rate) =>
        rate is null or 0 ? null : local / rate.Value;
}
