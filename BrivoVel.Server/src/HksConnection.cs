namespace BrivoVel.Server;

/// <summary>
/// One company's HKS (Hal Kayıt Sistemi) service address and credentials.
/// </summary>
internal sealed record HksConnection(Uri Address, string UserName, string Password, string ServicePassword)
{
    public override string ToString() => "HKS connection (credentials hidden)";
}
