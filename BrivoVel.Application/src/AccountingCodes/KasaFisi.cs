using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// A different KasaFisi type with another field set is declared in
/// BrivoVel.Application.AccountingControl. A file importing both namespaces has to qualify the
/// name. Every field but ID is nullable.
/// </summary>
public sealed class KasaFisi
{
    public string? Aciklama { get; set; }
    public int? BankaHesapId { get; set; }
    public decimal? Borc { get; set; }
    public int? CariId { get; set; }
    public int? CekSenId { get; set; }
    public decimal? DovizKuru { get; set; }
    public int? DovizTuru { get; set; }
    public string? EkAciklama { get; set; }
    public bool? GizliBelge { get; set; }
    public int ID { get; set; }
    public int? IslemFisiMuhasebeHesapId { get; set; }
    public int? KasaFisId { get; set; }
    public int? KasaId { get; set; }
    public int? KrediKartId { get; set; }
    public int? MuhasebeFisId { get; set; }
    public int? MuhasebeHesapId { get; set; }
    public int? MuhasebeHesapId2 { get; set; }
    public bool? Muhasebelesti { get; set; }
    public string? No { get; set; }
    public int? PersonelFisDetayId { get; set; }
    public string? SirketKodu { get; set; }
    public DateTime? Tarih { get; set; }
    public decimal? Toplam { get; set; }
    public short? Turu { get; set; }
    public string? BolumKodu { get; set; }
    public decimal? DovizToplami { get; set; }
    public decimal? Alacak { get; set; }
    public string? BelgeNo { get; set; }
    public short? Durumu { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public string? Ozelkod { get; set; }
    public int? ProjeId { get; set; }
}
