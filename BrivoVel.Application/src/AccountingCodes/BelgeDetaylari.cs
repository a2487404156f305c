using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Line row of a document. It refers to its header only through the nullable BelgeId value.
/// </summary>
public sealed class BelgeDetaylari
{
    public string? AmbarKodu { get; set; }
    public int? BelgeId { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public string? EkVergiKodu { get; set; }
    public decimal? EkVergiTutari { get; set; }
    public decimal? GenelTutar { get; set; }
    public int ID { get; set; }
    public decimal? Kdv { get; set; }
    public decimal? KdvOran { get; set; }
    public int? MalzemeId { get; set; }
    public int? MasrafMerkeziId { get; set; }
    public int? MuhasebeHesapEkVergiId { get; set; }
    public int? MuhasebeHesapId { get; set; }
    public int? MuhasebeHesapKKEGId { get; set; }
    public int? MuhasebeHesapKdvId { get; set; }
    public int? MuhasebeHesapTevkifatId { get; set; }
    public decimal? Net { get; set; }
    public int? ProjeId { get; set; }
    public string? SirketKodu { get; set; }
    public decimal? TevfikatTutar { get; set; }
    public short? Turu { get; set; }
    public int? ErpMalzemeId { get; set; }
    /// <summary>
    /// MalzemeID and MalzemeId (above) are separate members differing only in case. Case-sensitive
    /// name matching maps them independently.
    /// </summary>
    public int? MalzemeID { get; set; }
    /// <summary>
    /// Adet and Iskonto are strings here, not numbers, so arithmetic on them needs parsing first.
    /// </summary>
    public string? Adet { get; set; }
    public bool? BinekAracGiderleri { get; set; }
    public int? BinekAracMuhasebeHesabi { get; set; }
    public string? Birim { get; set; }
    public decimal? DovizTutar { get; set; }
    public decimal? DovizTutarKdv { get; set; }
    public int? EkVergiId { get; set; }
    public int? EkVergiMuhasebeHesabi { get; set; }
    public string? HizmetCinsi { get; set; }
    public string? Iskonto { get; set; }
    /// <summary>
    /// KdvMuhasebeHesabi and MuhasebeHesapKdv are decimal?, while the other account members are
    /// int? ids or string codes.
    /// </summary>
    public decimal? KdvMuhasebeHesabi { get; set; }
    public string? MalzemeAdi { get; set; }
    public string? MalzemeGrupAdi { get; set; }
    public string? MalzemeGrupKodu { get; set; }
    public string? MalzemeKodu { get; set; }
    public int? MuhasebeHesabi { get; set; }
    public string? MuhasebeHesapAlimIadeKdv { get; set; }
    public int? MuhasebeHesapAlis { get; set; }
    public string? MuhasebeHesapAlisKdv { get; set; }
    public int? MuhasebeHesapEkVergi { get; set; }
    public int? MuhasebeHesapKabulEdilmeyen { get; set; }
    public decimal? MuhasebeHesapKdv { get; set; }
    public int? MuhasebeHesapSatisIade { get; set; }
    public string? MuhasebeHesapSatisIadeKdv { get; set; }
    public string? MuhasebeHesapSatisKdv { get; set; }
    public int? PersonelId { get; set; }
    public string? ProjeKodu { get; set; }
    public string? TarifeKodu { get; set; }
    public int? TevkifatHesapId { get; set; }
}
