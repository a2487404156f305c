namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UrunAgacIsemirDetaylari as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UrunAgacIsemirDetaylari
{
    public int? UrunAgaciIsEmriId { get; set; }
    public int? MalzemeId { get; set; }
    public string? AmbarKodu { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
}
