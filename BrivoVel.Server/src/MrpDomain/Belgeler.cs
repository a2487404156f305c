namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.Belgeler as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class Belgeler
{
    public int BelgeId { get; set; }
    public int? CariId { get; set; }
    public string? No { get; set; }
    public string? BelgeNo { get; set; }
    public DateTime? Tarih { get; set; }
    public short? Turu { get; set; }
}
