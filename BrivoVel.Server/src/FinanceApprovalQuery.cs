/*
 * Finance approval filter; any omitted constructor argument takes its listed default, such as
 * Currency 1 and Types "0".
 */
namespace BrivoVel.Server;

internal sealed record FinanceApprovalQuery(
    int AccountId = 0,
    DateTime? From = null,
    DateTime? To = null,
    bool Unapproved = true,
    bool Recorded = true,
    int Currency = 1,
    string Types = "0")
{
}
