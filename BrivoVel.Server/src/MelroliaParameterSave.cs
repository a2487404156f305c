namespace BrivoVel.Server;

/// <summary>
/// Melrolia bağlantı tanımının kaydı; metne çevrilirken anahtar ve parola gösterilmez.
/// </summary>
internal sealed record MelroliaParameterSave(string Version, string Address, string Project, string Prefix, string Depot, string HttpUser, string ApiKey = null, bool ClearKey = false, string HttpPassword = null, bool ClearPassword = false, int CopyLegacyId = 0)
{
    /// <summary>
    /// Replaces the generated record text so the API key and HTTP password never appear.
    /// </summary>
    public override string ToString() => "Melrolia bağlantı tanımı";
}
