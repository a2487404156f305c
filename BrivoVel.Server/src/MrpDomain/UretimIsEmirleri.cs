namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UretimIsEmirleri as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UretimIsEmirleri
{
    public int IsEmriId { get; set; }
    public string? SirketKodu { get; set; }
    public string? No { get; set; }
    public string? BelgeNo { get; set; }
    public int? MalzemeId { get; set; }
    public int? ReceteId { get; set; }
    public DateTime? Tarih { get; set; }
    public DateTime? PlanlananBitisTarihi { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
    public int? Durumu { get; set; }
    public bool? Kapatildi { get; set; }
}
