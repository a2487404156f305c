/*
 * Immutable records for a business-hours calendar: weekly slots with a next-day flag, dated
 * exceptions that close a day or list their own slots, validity dates, and a save request carrying
 * scope and version.
 */
namespace BrivoVel.Application;

public sealed record BusinessHoursSlot(int Day, string Start, string End, bool NextDay);

public sealed record BusinessHoursException(
    DateOnly Date,
    bool Closed,
    string Description,
    BusinessHoursSlot[] Slots
);

public sealed record BusinessHoursCalendar(
    int Id,
    string Code,
    string Name,
    DateOnly ValidFrom,
    DateOnly? ValidTo,
    bool Active,
    BusinessHoursSlot[] Slots,
    BusinessHoursException[] Exceptions
);

public sealed record BusinessHoursSave(string Scope, string Version, BusinessHoursCalendar Calendar);
