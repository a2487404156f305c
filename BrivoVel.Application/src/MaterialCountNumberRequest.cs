/*
 * Request record holding two strings, a scope and a department, compared by value.
 */
namespace BrivoVel.Application;

public sealed record MaterialCountNumberRequest(
    string Scope,
    string Department);
