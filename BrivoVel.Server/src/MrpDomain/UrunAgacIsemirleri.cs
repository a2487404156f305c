namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UrunAgacIsemirleri as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UrunAgacIsemirleri
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public string? No { get; set; }
    public int? UrunAgaciId { get; set; }
    public int? MalzemeId { get; set; }
    public DateTime? Tarih { get; set; }
    public DateTime? TerminTarihi { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
    public int? Durumu { get; set; }
}
