/*
 * Carries a log query's date range plus optional filters, whose defaults are zero, empty strings
 * or true.
 */
namespace BrivoVel.Server;

internal sealed record LogWorkspaceQuery(
    DateTime From,
    DateTime To,
    int UserId = 0,
    string Source = "",
    bool Add = true,
    bool Edit = true,
    string Plate = "",
    string Type = "",
    string Token = "",
    string Scope = "");
