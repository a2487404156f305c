/*
 * Exposes a shared, empty array of unsupported quote line field names.
 */
namespace BrivoVel.Server;

static class QuoteInvoiceCapabilities
{
    internal static readonly string[] UnsupportedLineFields = [];
}
