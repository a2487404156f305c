namespace BrivoVel.Application.MaterialDocuments;

/// <summary>
/// Row of the MalzemeFisleri table (warehouse voucher header) as the costing engine and the
/// material posting read it; columns are named as in the table.
/// </summary>
public sealed class MalzemeFisleri
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public short? Turu { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public short? Durumu { get; set; }
    public int? AmbarId { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? Brut { get; set; }
    public decimal? Net { get; set; }
    public decimal? GenelToplam { get; set; }
    public decimal? MiktarNetKg { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? UretimId { get; set; }
    public int? SerbestUretimId { get; set; }
    public int? TaslakUretimId { get; set; }
    public int? UrunAgaciIsEmriId { get; set; }
    public bool? AntrepoTransferi { get; set; }
    public int? AntrepoTransferTakipId { get; set; }
    public bool? GizliBelge { get; set; }
}
