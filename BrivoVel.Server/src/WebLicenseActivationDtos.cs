namespace BrivoVel.Server;

/// <summary>
/// One-time Web App activation request: the license id and the account
/// credentials used to activate it. ToString never shows the credentials.
/// </summary>
internal sealed class ActivateWebLicense
{
    public string LicenseId { get; init; }

    public string UserName { get; init; }

    public string Password { get; init; }

    /// <summary>
    /// A fixed text, so logging or interpolating the request never writes UserName or Password, and
    /// any property added later stays out of it too.
    /// </summary>
    public override string ToString() => "Web App activation request (credentials hidden)";
}

/// <summary>
/// The Web App entry page's safe state: whether a license is required and present,
/// whether setup is ready, a message, the user limit, and whether licensing is
/// unavailable. No password or raw license content is carried.
/// </summary>
internal sealed record WebLicenseActivationState(
    bool Required,
    bool Licensed,
    bool SetupReady,
    string Message,
    int? UserLimit,
    bool Unavailable = false);

/// <summary>
/// Being a record, its generated ToString prints every property, so it must never carry
/// credentials.
/// </summary>
internal sealed record WebLicenseActivationResult(
    bool Activated,
    int Status,
    string Message);
