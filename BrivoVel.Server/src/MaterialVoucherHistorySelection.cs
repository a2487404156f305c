/*
 * Bundles a price request with detail id, gross flag and version.
 */
namespace BrivoVel.Server;
internal sealed record MaterialVoucherHistorySelection(MaterialVoucherPriceRequest Price, int DetailId, bool Gross, string Version = "");
