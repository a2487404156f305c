namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.MalzemeAmbarParametreleri as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class MalzemeAmbarParametreleri
{
    public int? MalzemeId { get; set; }
    public int? AmbarId { get; set; }
    public decimal? GuvenliStok { get; set; }
}
