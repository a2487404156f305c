namespace BrivoVel.Server.MrpDomain;

/// <summary>
/// A row of dbo.BelgeDetaylari as the MRP run reads it; property names are the column names.
/// </summary>
public sealed class BelgeDetaylari
{
    /// <summary>
    /// Only ID is non-nullable. Every other column may come back as null, which is not the same as
    /// zero or an empty string.
    /// </summary>
    public int ID { get; set; }
    public string? SirketKodu { get; set; }
    public int? BelgeId { get; set; }
    public int? MalzemeId { get; set; }
    public string? AmbarKodu { get; set; }
    public DateTime? Tarih { get; set; }
    public short? Turu { get; set; }
    public int? GirisCikisKodu { get; set; }
    public int? CariHesapId { get; set; }
    /// <summary>
    /// Miktar and AnaMiktari are separate columns, and nothing here converts one into the other, so
    /// use the one the calculation needs.
    /// </summary>
    public decimal? Miktar { get; set; }
    public decimal? AnaMiktari { get; set; }
    public string? Brm { get; set; }
    public decimal? BrmFiyati { get; set; }
    public decimal? Brut { get; set; }
    public decimal? Net { get; set; }
    public decimal? Isk1 { get; set; }
    public decimal? Isk2 { get; set; }
    public decimal? Isk3 { get; set; }
    public decimal? Isk4 { get; set; }
    public decimal? Isk5 { get; set; }
    public decimal? Isk6 { get; set; }
    public decimal? Isk7 { get; set; }
    public decimal? Isk8 { get; set; }
    public decimal? GenelIsk1 { get; set; }
    public decimal? GenelIsk2 { get; set; }
    public decimal? GenelIsk3 { get; set; }
    public decimal? YansiyanGiderlerNet { get; set; }
    public decimal? YansiyanDisTicaretMasraflari { get; set; }
    public decimal? YansiyanAntrepoMasraflariNet { get; set; }
    public decimal? YansiyanFiyatFarkiHizmetBedeliGelirleri { get; set; }
}
