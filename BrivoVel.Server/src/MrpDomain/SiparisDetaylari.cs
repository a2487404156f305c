namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.SiparisDetaylari as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class SiparisDetaylari
{
    public string? SirketKodu { get; set; }
    public int? MalzemeId { get; set; }
    public string? AmbarKodu { get; set; }
    public DateTime? Tarih { get; set; }
    public short? Turu { get; set; }
    public int? GirisCikisKodu { get; set; }
    public decimal? AnaMiktari { get; set; }
    public decimal? GerceklesenAnaMiktar { get; set; }
}
