namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UretimReceteDetaylari as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UretimReceteDetaylari
{
    public int? ReceteId { get; set; }
    public int? MalzemeId { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
    public decimal? FireOran { get; set; }
}
