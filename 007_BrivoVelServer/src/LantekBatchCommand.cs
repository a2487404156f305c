namespace BrivoVel.Server;

/// <summary>
/// The command arguments for a Lantek job batch action: the selected jobs with their versions, and
/// the customer, work definition, lot or edit values the action needs.
/// </summary>
internal sealed record LantekBatchCommand(
    string Scope,
    ImportPoolSelection[] Records,
    bool Confirmed = false,
    int CustomerId = 0,
    int JobId = 0,
    int LotId = 0,
    LantekJobEdit? Edit = null);
