/*
 * Defines the filter arguments for electronic-tool listings: an optional date range, a status
 * string and an update flag.
 */
namespace BrivoVel.Server;

internal sealed record ElectronicToolsQuery(DateOnly? From = null, DateOnly? To = null, string Status = "all", bool Update = false);
