/*
 * Adds fractional days, rounding to the nearest millisecond away from zero.
 */
namespace BrivoVel.Application;

public static class ErpDateArithmetic {
    public static DateTime AddDays(DateTime basis, double days) {
        return basis.AddMilliseconds(Math.Truncate(days * 86400000d + (days >= 0d ? 0.5d : -0.5d)));
    }
}
