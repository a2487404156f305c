namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UretimIsEmriDetaylari as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UretimIsEmriDetaylari
{
    public int IsEmriId { get; set; }
    public int? MalzemeId { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
}
