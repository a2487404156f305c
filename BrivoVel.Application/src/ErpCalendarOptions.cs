/*
 * Calendar option flags plus a color integer, each defaulting to false or zero when omitted.
 */
namespace BrivoVel.Application;

public sealed record ErpCalendarOptions(
    bool Financial = false,
    bool Planned = false,
    bool Notes = false,
    bool Other = false,
    bool Appointments = false,
    bool Dbs = false,
    bool Grouped = false,
    int Color = 0)
{
}
