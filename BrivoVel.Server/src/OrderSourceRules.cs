/*
 * Takes a directory as a primary constructor parameter and exposes two verification methods.
 */
namespace BrivoVel.Server;

internal sealed class OrderSourceRules(string directory){internal void VerifyCommands(){}internal void Verify(){}}
