namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UretimReceteleri as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UretimReceteleri
{
    public int ReceteId { get; set; }
    public string? SirketKodu { get; set; }
    public int? MalzemeId { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
    public bool? Aktif { get; set; }
}
