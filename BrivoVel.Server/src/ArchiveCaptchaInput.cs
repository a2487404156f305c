namespace BrivoVel.Server;

/// <summary>
/// The security code the user read from the GİB e-Archive captcha image.
/// </summary>
internal sealed record ArchiveCaptchaInput(string Code);
