/*
 * Data records for the cash console: a filter, per-channel forecast amounts, channel definitions
 * and result rows with incoming, outgoing and average totals.
 */
namespace BrivoVel.Application
{
    public sealed record CashConsoleFilter(int Horizon = 1);

    public sealed record CashConsoleForecast(
        string Channel,
        decimal Amount);

    public sealed record CashConsoleChannel(
        string Key,
        string Name,
        string Group,
        bool Outgoing);

    public sealed record CashConsoleRow(
        string Id,
        string Description,
        string Group,
        string RowType,
        decimal Incoming,
        decimal Outgoing,
        decimal Average);
}
