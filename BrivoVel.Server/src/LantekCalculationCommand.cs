/*
 * Immutable record bundling a scope, version and job edit, with Changed optional.
 */
namespace BrivoVel.Server;
internal sealed record LantekCalculationCommand(string Scope,string Version,LantekJobEdit Edit,string Changed="");
