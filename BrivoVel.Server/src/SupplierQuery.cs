/*
 * Bundles optional date and text criteria; any left unset stays null.
 */
namespace BrivoVel.Server;

internal sealed record SupplierQuery(
    DateTime? From = null,
    DateTime? To = null,
    string? Status = null,
    string? Search = null,
    string? Type = null,
    string? Creator = null);
