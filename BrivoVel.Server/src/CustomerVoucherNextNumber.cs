/*
 * Positional record pairing an id and numeric type with three strings.
 */
namespace BrivoVel.Server
{
    internal sealed record CustomerVoucherNextNumber(int Id, int Type, string Department, string Scope, string Version);
}
