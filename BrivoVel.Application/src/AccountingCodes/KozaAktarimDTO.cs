using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Amounts appear both plain (HesapTutar, HesapKdv, HesapNeti) and Dovizli-prefixed next to
/// DovizKuru, and nothing here derives one from the other. Accounts appear both as nullable ids and
/// as code strings, and the two are not tied together within this type.
/// </summary>
public sealed class KozaAktarimDTO
{
    public bool? AracGiderKisitlamasinaTabi { get; set; }
    public short? BelgeDetayTuru { get; set; }
    public bool? BinekOtoKiralamaGiderKisitlamasinaTabi { get; set; }
    public string? DovizKodu { get; set; }
    public decimal? DovizKuru { get; set; }
    public decimal? DovizliKDVTutar { get; set; }
    public decimal? DovizliTutar { get; set; }
    public string? EkVergiAdi { get; set; }
    public string? EkVergiKodu { get; set; }
    public decimal? EkVergiTutar { get; set; }
    public decimal? HesapKdv { get; set; }
    public decimal? HesapNeti { get; set; }
    public decimal? HesapTutar { get; set; }
    public int ID { get; set; }
    public int? MasrafMerkeziId { get; set; }
    public int? MuhasebeHesapEkVergiId { get; set; }
    public int? MuhasebeHesapId { get; set; }
    public string? MuhasebeHesapKKEG { get; set; }
    public string? MuhasebeHesapKKEGAdi { get; set; }
    public string? MuhasebeHesapKKEGAdiEskiYeni { get; set; }
    public int? MuhasebeHesapKKEGId { get; set; }
    public string? MuhasebeHesapKdv { get; set; }
    public string? MuhasebeHesapKdvAdi { get; set; }
    public int? MuhasebeHesapKdvId { get; set; }
    public int? MuhasebeHesapTevkifatId { get; set; }
    public int? ProjeId { get; set; }
    public string? StokAdi { get; set; }
    public string? StokAlimIadeHesapKodu { get; set; }
    public string? StokAlimIadeKdvHesapKodu { get; set; }
    public string? StokAlisHesapKodu { get; set; }
    public string? StokAlisKdvHesapKodu { get; set; }
    public string? StokDigerHesapKodu { get; set; }
    public string? StokFireHesapKodu { get; set; }
    public string? StokIhracHesapKodu { get; set; }
    public string? StokKodu { get; set; }
    public string? StokSatisHesapKodu { get; set; }
    public string? StokSatisIadeHesapKodu { get; set; }
    public string? StokSatisIadeKdvHesapKodu { get; set; }
    public string? StokSatisKdvHesapKodu { get; set; }
    public string? StokSatisYurtdisiHesapKodu { get; set; }
    public string? StokUretimdenGirisHesapKodu { get; set; }
    public decimal? TevkifatHaricKDVTutari { get; set; }
}
