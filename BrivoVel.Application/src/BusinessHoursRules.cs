/*
 * Validates business-hours calendars before they are used: Validate checks header fields, the date
 * range and collection sizes, then runs ValidateSlots over the weekly slots and over each
 * exception's slots. Times are parsed through Time. Any rule failure throws ArgumentException with
 * a Turkish message, so callers get either a passing calendar or an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrivoVel.Application
{
    public sealed record BusinessHoursDelete(
        string Scope,
        int Id,
        string Version);

    public static class BusinessHoursRules
    {
        /// <summary>
        /// Accepts only two-digit hours and minutes in invariant culture, so "09:30" becomes 9h30m
        /// (570 minutes); any other form throws.
        /// </summary>
        public static TimeSpan Time(string value) =>
            !TimeSpan.TryParseExact(
                value,
                @"hh\:mm",
                CultureInfo.InvariantCulture,
                out var t) ||
                t.TotalHours >= 24
                    ? throw new ArgumentException("Saat HH:mm biçiminde olmalıdır.")
                    : t;

        public static void Validate(BusinessHoursCalendar c)
        {
            if (c is null)
                throw new ArgumentException("Takvim bilgisi gereklidir.");

            if (c.Id < 0
                || string.IsNullOrWhiteSpace(c.Code)
                || c.Code.Length > 50
                || string.IsNullOrWhiteSpace(c.Name)
                || c.Name.Length > 200)
                throw new ArgumentException(
                    "Takvim kodu (en çok 50) ve adı (en çok 200 karakter) gereklidir.");

            // An unset ValidFrom is rejected; ValidTo is optional, and when present it must not
            // precede ValidFrom.
            if (c.ValidFrom == default ||
                (c.ValidTo is { } to && to < c.ValidFrom))
                throw new ArgumentException(
                    "Geçerlilik tarih aralığı hatalı.");

            if (c.Slots == null
                || c.Exceptions == null
                || c.Slots.Length > 500
                || c.Exceptions.Length > 1000)
                throw new ArgumentException(
                    "Takvim satırları geçersiz veya çok fazla.");

            ValidateSlots(c.Slots, true);

            if (c.Exceptions.Any(e => e is null))
                throw new ArgumentException(
                    "İstisna bilgisi geçersiz.");

            // Counting distinct dates against the array length detects duplicates, because two
            // exceptions on the same date give fewer distinct values.
            if (c.Exceptions.Select(e => e.Date).Distinct().Count()
                != c.Exceptions.Length)
                throw new ArgumentException(
                    "Aynı tarih için birden fazla istisna tanımlanamaz.");

            foreach (var e in c.Exceptions)
            {
                // When ValidTo is null the lifted comparison with it is false, so open-ended
                // calendars bound exception dates only from below.
                if (e.Date < c.ValidFrom
                    || e.Date > c.ValidTo
                    || e.Description == null
                    || e.Description.Length > 500
                    || e.Slots == null
                    || e.Slots.Length > 100)
                    throw new ArgumentException(
                        "İstisna tarihi, açıklaması veya saatleri geçersiz.");

                // A closed exception must carry no slots, and an open one must carry at least one.
                if ((e.Closed && e.Slots.Length > 0)
                    || (!e.Closed && e.Slots.Length == 0))
                    throw new ArgumentException(
                        "Kapalı gün saat içeremez; açık istisna için saat girilmelidir.");

                ValidateSlots(e.Slots, false);
            }
        }

        /// <summary>
        /// Each slot becomes a minute range. Weekly slots are placed on a 7×1440-minute week by
        /// their day, while exception slots all share one day. The ranges are then sorted and
        /// checked for overlap.
        /// </summary>
        static void ValidateSlots(
            BusinessHoursSlot[] slots,
            bool weekly)
        {
            var ranges = new List<(double s, double e)>();

            foreach (var s in slots)
            {
                if (s is null)
                    throw new ArgumentException(
                        "Saat aralığı geçersiz.");

                if (s.Day is < 1 or > 7)
                    throw new ArgumentException(
                        "Haftanın günü 1–7 arasında olmalıdır.");

                var st = Time(s.Start).TotalMinutes;

                // NextDay adds a full day so overnight shifts stay positive: 22:00 to 02:00 gives
                // 1320 to 1560.
                var en = Time(s.End).TotalMinutes
                         + (s.NextDay ? 1440 : 0);

                if (en <= st || en - st > 1440)
                    throw new ArgumentException(
                        "Çalışma aralığı pozitif ve en çok 24 saat " +
                        "olmalıdır; gece için ertesi gün seçilmelidir.");

                var o = weekly
                    ? (s.Day - 1) * 1440
                    : 0;

                ranges.Add((o + st, o + en));
            }

            var ordered = ranges
                .OrderBy(r => r.s)
                .ToArray();

            // After sorting by start, each range must begin no earlier than the previous one ends,
            // so touching ranges such as 09:00–12:00 and 12:00–13:00 are allowed.
            for (var i = 1; i < ordered.Length; i++)
                if (ordered[i].s < ordered[i - 1].e)
                    throw new ArgumentException(
                        "Çalışma saatleri çakışıyor.");

            // A Sunday 22:00–02:00 slot ends at 10200, past the 10080-minute week, so a Monday
            // slot starting at 01:00 (60) gives 10140 and counts as an overlap.
            if (weekly
                && ordered.Length > 1
                && ordered[^1].e > 7 * 1440 + ordered[0].s)
                throw new ArgumentException(
                    "Pazar gecesi ile pazartesi çalışma saatleri çakışıyor.");
        }
    }
}
