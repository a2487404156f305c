namespace BrivoVel.Server;

/// <summary>
/// Optional parameters for an NCR call. The endpoint <c>Options</c>, <c>Machine</c> and
/// <c>RequestId</c> are required; an omitted member keeps its default.
/// </summary>
/// <param name="Options">Required endpoint <c>Options</c>.</param>
/// <param name="Machine">Required <c>Machine</c>.</param>
/// <param name="RequestId">Required per-submit posting id.</param>
/// <param name="Job">Optional <c>Job</c> GUID.</param>
/// <param name="Mode">Optional <c>Mode</c> integer.</param>
/// <param name="Changed">Optional <c>Changed</c> flag.</param>
/// <param name="Since">Optional <c>Since</c> cursor.</param>
/// <param name="WeightPrefix">Optional <c>WeightPrefix</c>.</param>
internal sealed record NcrRequest(
    NcrOptions Options,
    string Machine,
    Guid RequestId,
    Guid Job = default,
    int Mode = 0,
    bool Changed = false,
    DateTime Since = default,
    string WeightPrefix = "27");
