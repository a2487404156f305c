namespace BrivoVel.Application.MaterialDocuments;

/// <summary>
/// Row of the BelgeDetaylari table (document and voucher lines) as the costing engine and the
/// material posting read and write it; columns are named as in the table.
/// </summary>
public sealed class BelgeDetaylari
{
    public int ID { get; set; }
    public string? SirketKodu { get; set; }
    public int? BelgeId { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public int? MalzemeId { get; set; }
    public string? AmbarKodu { get; set; }
    /// <summary>
    /// 1 marks an entry. FifoBrmHesapla multiplies AnaMiktari by this code, so only a negative code
    /// lowers stock there.
    /// </summary>
    public short? GirisCikisKodu { get; set; }
    public decimal? Miktar { get; set; }
    /// <summary>
    /// AnaMiktari drives stock quantities and the split of production cost. Miktar drives line
    /// amounts and unit prices.
    /// </summary>
    public decimal? AnaMiktari { get; set; }
    public decimal? BrmFiyati { get; set; }
    public decimal? Brut { get; set; }
    public decimal? Net { get; set; }
    public decimal? GenelTutar { get; set; }
    public bool? AmbarFisAltSatiri { get; set; }
    /// <summary>
    /// On a transfer, a child line that points to its parent here copies that parent's unit price.
    /// </summary>
    public int? AmbarFisiUstSatirId { get; set; }
    public decimal? YansiyanAntrepoMasraflariNet { get; set; }
    public decimal? YansiyanAntrepoMasraflariFiyat { get; set; }
    public decimal? YansiyanGiderlerNet { get; set; }
    public decimal? YansiyanGiderlerNetFiyat { get; set; }
    public decimal? YansiyanDisTicaretMasraflari { get; set; }
    public decimal? YansiyanDisTicaretMasraflariFiyat { get; set; }
    public decimal? YansiyanFiyatFarkiHizmetBedeliGelirleri { get; set; }
    public decimal? YansiyanFiyatFarkiHizmetBedeliGelirleriFiyat { get; set; }
    /// <summary>
    /// A null or 0 multiplier counts as 1 when a line is priced.
    /// </summary>
    public decimal? BrmCarpani { get; set; }
    public decimal? Kdv { get; set; }
    public decimal? IskTutari { get; set; }
    public int? MasrafMerkeziId { get; set; }
    public int? ProjeId { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizGenelTutar { get; set; }
    public decimal? EkVergiTutari { get; set; }
    public decimal? GvStopajTutari { get; set; }
    public decimal? MeraFonuTutari { get; set; }
    public decimal? BorsaTescilUcretTutari { get; set; }
    public decimal? SgkPrimKesintisiTutari { get; set; }
    public decimal? SigortaTutari { get; set; }
    public decimal? NavlunTutari { get; set; }
}
