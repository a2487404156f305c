namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.Cariler as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class Cariler
{
    public int CariId { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
}
