namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.UrunAgaciDetaylari as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class UrunAgaciDetaylari
{
    public int? AgacId { get; set; }
    public int? MalzemeId { get; set; }
    public decimal? BrutMiktar { get; set; }
    public decimal? NetMiktar { get; set; }
    public bool? HizmetKalemi { get; set; }
}
