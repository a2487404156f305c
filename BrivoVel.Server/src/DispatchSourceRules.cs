/*
 * Holds Verify, a parameterless static method with an empty body.
 */
namespace BrivoVel.Server;

internal static class DispatchSourceRules
{
    internal static void Verify() { }
}
