namespace BrivoVel.Server;

/// <summary>The command arguments for a Lantek tracking refresh.</summary>
internal sealed record LantekTrackingCommand(
    string Scope,
    string Version,
    bool Confirmed = false,
    int OperationId = 0,
    int DetailId = 0,
    bool RepeatConfirmed = false);

/// <summary>One Lantek pool row's command target.</summary>
internal sealed record ImportPoolSelection(int Id, string Version);

/// <summary>The command arguments for a Lantek pool import.</summary>
internal sealed record ImportPoolCommand(
    string Scope,
    ImportPoolSelection[] Records,
    int LineLimit = 25,
    bool Confirmed = false);

/// <summary>
/// Omitted arguments default to zero, empty text or false, except Priority, which defaults to 1,
/// and Materials, which stays null rather than becoming an empty dictionary.
/// </summary>
internal sealed record RsCommand(
    string Scope,
    string Version,
    bool Confirmed = false,
    int CustomerId = 0,
    int Priority = 1,
    string Description = "",
    Dictionary<int, int>? Materials = null,
    int WarehouseId = 0,
    string Department = "",
    string DetailsVersion = "",
    int MaterialId = 0,
    int PositionId = 0,
    bool AllPositions = false,
    int ProjectId = 0);

/// <summary>
/// Unlike the other commands, Confirmed has no default here, so every caller must pass it
/// explicitly.
/// </summary>
internal sealed record RsAssignment(
    string Scope,
    string Version,
    bool Confirmed);
