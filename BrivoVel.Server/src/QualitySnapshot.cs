namespace BrivoVel.Server;

/// <summary>
/// A serial's quality control state as read together: the serial, its result row, the criteria
/// of its definition and the values recorded before. SectoralDefinitionStore.Version of the whole
/// record is the version the client sends back.
/// </summary>
internal sealed record QualitySnapshot(
    Dictionary<string, object?> Serial,
    Dictionary<string, object?> Result,
    List<Dictionary<string, object?>> Definitions,
    List<Dictionary<string, object?>> Previous);
