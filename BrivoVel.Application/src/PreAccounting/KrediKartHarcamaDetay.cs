namespace BrivoVel.Application.PreAccounting;

/// <summary>One instalment row of a company credit card spending: unpaid rows due before the cut-off are the card's debt.</summary>
public sealed class KrediKartHarcamaDetay
{
    public int Id { get; set; }
    public int? KrediKartId { get; set; }
    public DateTime? Vade { get; set; }
    public decimal? Tutar { get; set; }
    public bool? Odendi { get; set; }
}
