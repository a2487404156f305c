/*
 * Builds a year's holiday list by combining fixed month/day holidays with one year's religious
 * holiday start dates, expanded into numbered days and sorted by date. IsReligious and IsAutomatic
 * then recognise names produced this way, so a caller can tell generated entries from manually
 * entered ones.
 */
namespace BrivoVel.Application;

public sealed record PersonnelFixedHoliday(int Month, int Day, string Name);

public sealed record PersonnelReligiousHoliday(int Year, DateTime Ramadan, DateTime Sacrifice);

public sealed record PersonnelHolidayCalendar(PersonnelFixedHoliday[] Fixed, PersonnelReligiousHoliday[] Religious)
{
    public IReadOnlyList<(DateTime Date, string Description)> ForYear(int year)
    {
        // Years outside 1753–9999 are rejected before any DateTime is built.
        if (year < 1753 || year > 9999) throw new ArgumentException("Tatil yılı geçersiz.");

        var output = Fixed
            .Select(h => (new DateTime(year, h.Month, h.Day), h.Name))
            .ToList();

        // At most one religious entry may exist per year, because SingleOrDefault throws on
        // duplicates; a missing year adds only the fixed holidays.
        var religious = Religious.SingleOrDefault(h => h.Year == year);

        if (religious is not null)
        {
            // Ramazan Bayramı spans three consecutive days and Kurban Bayramı four, each counted
            // from its stored start date.
            for (var day = 0; day < 3; day++)
                output.Add((
                    religious.Ramadan.AddDays(day),
                    $"Ramazan Bayramı {day + 1}. Gün"));

            for (var day = 0; day < 4; day++)
                output.Add((
                    religious.Sacrifice.AddDays(day),
                    $"Kurban Bayramı {day + 1}. Gün"));
        }

        // Sorting by date interleaves the religious days with the fixed holidays.
        return output
            .OrderBy(h => h.Item1)
            .ToArray();
    }

    /// <summary>
    /// Matches the descriptions generated by ForYear, after trimming and ignoring case; a null name
    /// becomes empty and returns false.
    /// </summary>
    public static bool IsReligious(string? name)
    {
        var value = name?.Trim() ?? "";
        return (
                value.StartsWith(
                    "Ramazan Bayramı ",
                    StringComparison.CurrentCultureIgnoreCase)
                ||
                value.StartsWith(
                    "Kurban Bayramı ",
                    StringComparison.CurrentCultureIgnoreCase))
            && value.EndsWith(
                ". Gün",
                StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// True for any religious day name or any name equal to a fixed holiday's name, with the same
    /// trimming and case rules.
    /// </summary>
    public bool IsAutomatic(string? name)
    {
        return IsReligious(name)
            || Fixed.Any(h =>
                string.Equals(
                    h.Name,
                    name?.Trim(),
                    StringComparison.CurrentCultureIgnoreCase));
    }
}
