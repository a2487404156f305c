namespace BrivoVel.Application;

/// <summary>
/// Outcome of applying an import voucher's costs: whether it was written, whether it was skipped, and the message to show.
/// </summary>
public sealed record ImportCostResult(bool Applied, bool Skipped, string Message);
