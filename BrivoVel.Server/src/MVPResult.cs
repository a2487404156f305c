namespace BrivoVel.Server;

/// <summary>
/// The body of a small calculation answer: the value on success, the message on failure.
/// </summary>
internal sealed record MVPResult(bool Success, string? Value, string? Message)
{
    internal static MVPResult Ok(string? value) => new(true, value, null);
    internal static MVPResult Fail(string message) => new(false, null, message);
}
