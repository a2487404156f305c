/*
 * Reports whether an edition number is one of nine fixed professional codes.
 */
namespace BrivoVel.Application;

public static class ErpEditionRules {
    public static bool Professional(int edition) {
        return edition switch {
            2 or 5 or 11 or 12 or 13 or 16 or 17 or 19 or 20 => true,
            _ => false
        };
    }
}
