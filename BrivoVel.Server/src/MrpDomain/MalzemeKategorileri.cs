namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.MalzemeKategorileri as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class MalzemeKategorileri
{
    public string? SirketKodu { get; set; }
    public string? Kategorikodu { get; set; }
    public string? Adi { get; set; }
}
