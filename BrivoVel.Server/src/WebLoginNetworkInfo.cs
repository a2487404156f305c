namespace BrivoVel.Server;

/// <summary>
/// The network a login comes from. Inside is null when the trusted address list could not be read.
/// </summary>
internal sealed record WebLoginNetworkInfo(string ClientIp, string? ClientPublicIp, string? ServerPublicIp, bool? Inside);
