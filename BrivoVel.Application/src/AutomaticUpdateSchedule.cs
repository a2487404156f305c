/*
 * Turns a business-hours calendar into intervals with UTC offsets and decides whether an automatic
 * update may start now. Expand walks each day, takes that day's exception slots or weekday slots,
 * collapses them into one span in the given zone, and passes the spans to Merge. Merge sorts the
 * spans and joins any that overlap or touch. Evaluate merges its input again and refuses the
 * update while a span is running. Otherwise it requires a known last closing plus the waiting
 * period, and enough time left before the next opening.
 */
namespace BrivoVel.Application;
/// <summary>
/// Aktif, geçerlilik tarihli çalışma saatini, istisnalarla, UTC ofsetli aralıklara çevirir. Tam gün
/// "kapali" istisnaları kapalı sayılır; update ancak son kapanıştan sonraki bekleme süresi dolduktan
/// sonra ve bir sonraki açılışa kadar yeterli bakım aralığı kalmışsa yapılır.
/// </summary>
public static class AutomaticUpdateSchedule
{
    public static bool HasHours(BusinessHoursCalendar calendar, DateOnly today)
    {
        // The calendar must be active and in force today. It must also have a weekly slot or an
        // open exception with slots; closed exceptions never count.
        return (calendar.Active && calendar.ValidFrom <= today && (calendar.ValidTo is null || calendar.ValidTo >= today)) &&
               (calendar.Slots.Length > 0 || calendar.Exceptions.Any(exception => !exception.Closed && exception.Slots.Length > 0));
    }

    /// <summary>
    /// Belirlenen aralıktaki günlük çalışma aralıklarını saat dilimi ofsetiyle çıkarır ve
    /// çakışanları birleştirir.
    /// </summary>
    public static UpdateWorkInterval[] Expand(BusinessHoursCalendar calendar, DateOnly from, DateOnly through, TimeZoneInfo zone)
    {
        BusinessHoursRules.Validate(calendar);
        if (!calendar.Active) { throw new ArgumentException("Güncelleme için etkin bir çalışma takvimi seçilmelidir."); }
        // from equal to through is allowed and covers a single day, and the range is capped at 370
        // days.
        if (through < from || through.DayNumber - from.DayNumber > 370)
        {
            throw new ArgumentException("Takvim değerlendirme aralığı geçersiz.");
        }
        var result = new List<UpdateWorkInterval>();
        for (var day = from; day <= through; day = day.AddDays(1))
        {
            // Days outside the validity range are skipped; a null ValidTo leaves the range
            // open-ended.
            if (day < calendar.ValidFrom || calendar.ValidTo is { } bitis && day > bitis)
            {
                continue;
            }
            var exception = calendar.Exceptions.SingleOrDefault(e => e.Date == day);
            // This maps DayOfWeek to 1 = Monday through 7 = Sunday, e.g. Sunday (0) gives
            // (0+6)%7+1 = 7. An exception on a date replaces the weekly slots completely, and a
            // closed exception yields none.
            var source = exception is null ? calendar.Slots.Where(s => s.Day == ((int)day.DayOfWeek + 6) % 7 + 1).ToArray() : exception.Closed ? [] : exception.Slots;
            var intervals = new List<UpdateWorkInterval>();
            foreach (var slot in source)
            {
                // A NextDay slot such as 22:00–02:00 ends at 02:00 on the following date.
                intervals.Add(new UpdateWorkInterval(At(day, slot.Start), At(slot.NextDay ? day.AddDays(1) : day, slot.End)));
            }
            if (intervals.Count > 0)
            {
                // All of a day's slots collapse into one span from the earliest start to the
                // latest end, so gaps between slots on the same day count as working time.
                result.Add(new UpdateWorkInterval(intervals.Min(i => i.Start), intervals.Max(i => i.End)));
            }
        }
        return Merge(result);
        DateTimeOffset At(DateOnly date, string time)
        {
            var local = date.ToDateTime(TimeOnly.FromTimeSpan(BusinessHoursRules.Time(time)), DateTimeKind.Unspecified);
            // Local times that are skipped or repeated at a daylight-saving change are rejected
            // rather than given a guessed offset.
            if (zone.IsInvalidTime(local) || zone.IsAmbiguousTime(local))
            {
                throw new ArgumentException("Çalışma saati saat dilimi geçişinde belirsiz; takvim düzeltilmelidir.");
            }
            return new DateTimeOffset(local, zone.GetUtcOffset(local));
        }
    }

    public static UpdateWorkInterval[] Merge(IEnumerable<UpdateWorkInterval> source)
    {
        var result = new List<UpdateWorkInterval>();
        // Because the spans are sorted by start, each item only needs to be compared with the last
        // merged span.
        foreach (var item in source.OrderBy(r => r.Start))
        {
            if (item.End <= item.Start) { throw new ArgumentException("Çalışma aralığı geçersiz."); }
            // A span that starts exactly at the previous end is joined, so 08:00–12:00 and
            // 12:00–18:00 become 08:00–18:00.
            if (result.Count > 0 && item.Start <= result[^1].End)
            {
                if (item.End > result[^1].End) { result[^1] = result[^1] with { End = item.End }; }
            }
            else
            {
                result.Add(item);
            }
        }
        return result.ToArray();
    }

    public static UpdateMaintenanceWindow Evaluate(DateTimeOffset now, IEnumerable<UpdateWorkInterval> intervals, TimeSpan afterClosing, TimeSpan requiredWindow)
    {
        // Kapanıştan en erken bir saat sonra başlanır.
        if (afterClosing < TimeSpan.FromHours(1) || requiredWindow <= TimeSpan.Zero)
        {
            throw new ArgumentException("Güncelleme kapanıştan en erken bir saat sonra başlamalıdır; bakım aralığı pozitif olmalıdır.");
        }
        var merged = Merge(intervals);
        // The start is inclusive and the end exclusive, so at the exact closing moment no span is
        // active.
        var active = merged.FirstOrDefault(r => r.Start <= now && r.End > now);
        if (active is not null)
        {
            // The last field carries the time the running span ends.
            return new UpdateMaintenanceWindow(false, "Şirketlerden en az biri çalışma saatinde.", null, null, active.End);
        }
        var last = merged.LastOrDefault(r => r.End <= now);
        var next = merged.FirstOrDefault(r => r.Start > now);
        if (last is null)
        {
            return new UpdateMaintenanceWindow(false, "Önceki kapanış belirlenemedi; çalışma takvimi tamamlanmalıdır.", null, null, next?.Start);
        }
        // Example: a last closing at 18:00 with a two-hour wait gives 20:00, so a call at 19:30 is
        // refused.
        var earliest = last.End + afterClosing;
        if (now < earliest)
        {
            return new UpdateMaintenanceWindow(false, "Son kapanıştan sonraki bekleme süresi dolmadı.", last.End, earliest, next?.Start);
        }
        if (next is null)
        {
            return new UpdateMaintenanceWindow(false, "Bir sonraki açılış belirlenemedi; takvim geçerliliği kontrol edilmelidir.", last.End, earliest, null);
        }
        // Example: at 21:00 with a three-hour window and an 08:00 opening, 00:00 is not past
        // 08:00, so the update is allowed.
        if (now + requiredWindow > next.Start)
        {
            return new UpdateMaintenanceWindow(false, "Bir sonraki açılışa yeterli bakım süresi kalmadı.", last.End, earliest, next.Start);
        }
        return new UpdateMaintenanceWindow(true, "Bütün şirketler kapalı ve bakım aralığı uygun.", last.End, earliest, next.Start);
    }
}
public sealed record UpdateWorkInterval(DateTimeOffset Start, DateTimeOffset End);
public sealed record UpdateMaintenanceWindow(bool Allowed, string Reason, DateTimeOffset? LastClosing, DateTimeOffset? EarliestStart, DateTimeOffset? NextOpening);
