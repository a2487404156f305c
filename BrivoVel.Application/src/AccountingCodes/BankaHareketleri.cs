using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// One bank movement. It refers to its slip only through the nullable BankaFisId value. Every
/// member except ID is nullable, so an unset amount reads as null rather than 0 and sums need ?? 0.
/// </summary>
public sealed class BankaHareketleri
{
    public decimal? Alacak { get; set; }
    public int? BankaFisId { get; set; }
    public int? BankaId { get; set; }
    public decimal? Borc { get; set; }
    public int? CariId { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizTutar { get; set; }
    public short? GirisCikisKodu { get; set; }
    public short? HareketModul { get; set; }
    public int ID { get; set; }
    public int? IslemFisiMuhasebeHesapId { get; set; }
    public decimal? Komisyon { get; set; }
    public int? KrediId { get; set; }
    public int? KrediKartiHarcamaFisId { get; set; }
    public int? MuhasebeHesapId { get; set; }
    public int? MuhasebeHesapId2 { get; set; }
    public int? MuhasebeHesapId3 { get; set; }
    public int? ProjeId { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public int? GirisBankaId { get; set; }
    public int? KasaId { get; set; }
    public int? PersonelFisHareketId { get; set; }
    public DateTime? Tarih { get; set; }
}
