namespace BrivoVel.Server;

internal static class SqlInvoiceReadStore
{
    /// <summary>
    /// A line description as the invoice reader shows it: trimmed, and empty when missing.
    /// </summary>
    internal static string DescriptionNote(string? note) => note?.Trim() ?? "";
}
