namespace BrivoVel.Server;

/// <summary>
/// Record answers a permission code from the selected row; Log answers whether the user may read the business log.
/// </summary>
internal sealed record InsightPermissions(Func<int, bool> Record, Func<Task<bool>> Log);
