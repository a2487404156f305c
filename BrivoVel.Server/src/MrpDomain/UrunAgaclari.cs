namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UrunAgaclari as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UrunAgaclari
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public int? AnaMalzemeId { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktar { get; set; }
    public bool? Aktif { get; set; }
    public bool? Taslak { get; set; }
}
