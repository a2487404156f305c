namespace BrivoVel.Server;

/// <summary>
/// The cheque receipt lookups' answer: the rows or options under Data.
/// </summary>
internal sealed record ApiResponse<T>(T Data);
