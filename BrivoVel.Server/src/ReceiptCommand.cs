
namespace BrivoVel.Server
{
    /// <summary>
    /// Confirmed defaults to false; callers must set it explicitly to confirm.
    /// </summary>
    internal sealed record ReceiptCommand(string Version, bool Confirmed = false); // DTO for receipt generation commands
}
