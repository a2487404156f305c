/*
 * Checks reminder actions and decides when a reminder is due. Until returns no time for "hide",
 * "complete" and "restore". For "snooze" it accepts either one of the fixed minute steps or an
 * explicit time, which must lie in the future with an Unspecified kind. Key builds a per-day
 * identifier, and Due compares the stored snooze time or the due time with now.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Application;

public static class ReminderRules
{
    /// <summary>
    /// Snoozing 15 minutes at 10:00 gives 10:15. AddMinutes keeps now's Kind, so a minutes-based
    /// snooze passes only when now is Unspecified.
    /// </summary>
    public static DateTime? Until(string operation, DateTime? until, int? minutes, DateTime now) =>
        operation is "hide" or "complete" or "restore" ? null :
        operation != "snooze" ? throw new CardRuleException("Anımsatma işlemi geçersiz.", 400) :
        minutes is not null and not (5 or 10 or 15 or 30 or 60 or 180 or 1440) ? throw new CardRuleException("Erteleme süresi geçersiz.", 400) :
        (minutes is null ? until : now.AddMinutes(minutes.Value)) is { } value && value > now &&
        value <= new DateTime(9999, 12, 31, 23, 59, 59) && value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Unspecified)
            : throw new CardRuleException("İstanbul saatine göre gelecekte bir anımsatma zamanı seçin.", 400);

    /// <summary>
    /// The date is formatted without the time, so two due times on the same day give the same key.
    /// </summary>
    public static string Key(string source, int id, DateTime due) => $"{source}:{id}:{due:yyyyMMdd}";
    /// <summary>
    /// A closed reminder is never due. Otherwise Until, when set, replaces the due time in the
    /// comparison with now.
    /// </summary>
    public static bool Due(DateTime due, ReminderPreference? state, DateTime now) =>
        state?.Closed != true && (state?.Until ?? due) <= now;
}
