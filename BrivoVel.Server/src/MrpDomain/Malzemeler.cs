namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.Malzemeler as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class Malzemeler
{
    public int MalzemeId { get; set; }
    public string? SirketKodu { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
    public string? Brm1 { get; set; }
    public string? Kategorikodu { get; set; }
    public short Turu { get; set; }
    public bool? Aktif { get; set; }
}
