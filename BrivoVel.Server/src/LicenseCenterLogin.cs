/*
 * Declares the shapes of a license-center login: a request holding user name, password and tax
 * number, a result with status, message and an optional ticket, customer and settings, and the
 * matched customer record.
 */
using BrivoVel.Contracts;

namespace BrivoVel.Server;

internal sealed record MatchedLicenseCustomer(int Id, string Name, string TaxNumberHash);

internal sealed record CenterLoginResult(
    int Status,
    bool Authenticated,
    string Message,
    string? RegistrationTicket = null,
    MatchedLicenseCustomer? Customer = null,
    WebPlatformLisansAyarlari? Settings = null,
    bool SettingsSaved = false);

internal sealed class LicenseCenterLogin
{
    public string UserName { get; init; }
    public string Password { get; init; }
    public string TaxNumber { get; init; }

    // Keep credentials out of diagnostics.
    public override string ToString() => "Web App center login (credentials hidden)";
}
