/*
 * Request bodies for checking and releasing an outcome, plus a ticket carrying filter, scope, id,
 * two hashes, attempt id and expiry.
 */
namespace BrivoVel.Server;
using BrivoVel.Application;

internal sealed record PanoramaOutcomeCheck(
    PanoramaQuery Filter,
    string Scope,
    int Id,
    string Version);

internal sealed record PanoramaOutcomeRelease(string Ticket, bool Confirmed);

internal sealed record PanoramaOutcomeTicket(
    PanoramaQuery Filter,
    string Scope,
    int Id,
    string LocalHash,
    string ParameterHash,
    int AttemptId,
    DateTimeOffset Until);
