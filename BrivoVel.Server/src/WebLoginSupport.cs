/*
 * Two immutable records for web login: a code submitted for a challenge, and a pending login's
 * user, company, network and contact details.
 */
namespace BrivoVel.Server;

internal sealed record WebLoginCodeInput(Guid ChallengeId, string Code)
{
    /// <summary>
    /// Fixed text replaces the generated record ToString, so the code never appears in its string
    /// form.
    /// </summary>
    public override string ToString()
        => "Web App login code (hidden)";
}

internal sealed record WebLoginPending(
    int UserId,
    int CompanyId,
    int RequestedCompany,
    string Language,
    string Stamp,
    string ClientIp,
    string ServerIp,
    string Email,
    string Mobile,
    string? ClientPublicIp = null,
    string Channel = "email")
{
    /// <summary>
    /// Same fixed-text override keeps the IPs, email and mobile out of ToString output.
    /// </summary>
    public override string ToString()
        => "Web App pending login (protected)";
}
