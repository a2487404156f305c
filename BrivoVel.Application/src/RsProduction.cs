/*
 * Computes work, pause and total minutes for a production run from its start time and the current
 * time. Admins may replace either value.
 */
namespace BrivoVel.Application;

public sealed record RsProductionTimes(decimal WorkMinutes, decimal PauseMinutes, decimal TotalMinutes);

public static class RsProductionRules
{
    public static RsProductionTimes Complete(DateTime start, DateTime now, decimal pauseMinutes, bool admin, decimal? workOverride = null, decimal? pauseOverride = null)
    {
        var pause = admin && pauseOverride is not null ? pauseOverride.Value : pauseMinutes;
        var total = Convert.ToDecimal((now - start).TotalMinutes);
        // Start 9:00, now 10:30, pause 15 gives work 75. Total is returned as work plus pause, so
        // an admin override can move it away from the elapsed 90.
        var work = admin && workOverride is not null ? workOverride.Value : total - pause;
        if (pause < 0 || work < 0) throw new ArgumentException("Üretim ve duraklama süreleri negatif olamaz; başlangıç ve duraklama kayıtlarını kontrol edin.");
        return new(work, pause, work + pause);
    }
}
