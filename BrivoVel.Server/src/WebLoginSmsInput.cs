namespace BrivoVel.Server;

/// <summary>
/// As a record, two inputs are equal when their ChallengeId values match.
/// </summary>
internal sealed record WebLoginSmsInput(Guid ChallengeId);
