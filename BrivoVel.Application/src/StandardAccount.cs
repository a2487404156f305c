/*
 * Immutable record of an account's code, name and optional description.
 */
namespace BrivoVel.Application;

public sealed record StandardAccount(string Code, string Name, string Description = "");
