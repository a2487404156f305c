/*
 * Immutable record grouping a document and its options with state, scope and expiry values.
 */
using BrivoVel.Application;
namespace BrivoVel.Server;

internal sealed record MelroliaSnapshot(
    MelroliaDocument Document,
    MelroliaOptions Options,
    string State,
    string Scope,
    long Expiry);
