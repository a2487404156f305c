/*
 * Scope-only request paired with a result of id, required flag, warning count and message.
 */
namespace BrivoVel.Server;

internal sealed record OrderPreShipmentControlInput(string Scope);
internal sealed record OrderPreShipmentControlResult(int Id, bool Required, int Warnings, string Message);
