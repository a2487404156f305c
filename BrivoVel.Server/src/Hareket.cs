namespace BrivoVel.Server;

/// <summary>
/// One row of a material's movement list; the property names are the list's column names.
/// </summary>
internal sealed class Hareket
{
    public DateTime Tarih { get; set; }
    public string? PKodu { get; set; }
    public string? PAdi { get; set; }
    public int? PlasiyerId { get; set; }
    public decimal? Isk7 { get; set; }
    public decimal? EkKdv { get; set; }
    public decimal? Bakiye { get; set; }
}
