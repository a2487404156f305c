using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Document header. BelgeId is its only non-nullable member. Each bool? flag has three states, so a
/// test needs == true for null to count as not set.
/// </summary>
public sealed class Belgeler
{
    public int? AnlasmazlikKanunenKabulEdilmeyenKdvMuhasebeKoduId { get; set; }
    /// <summary>
    /// BankHesapId and BankaHesapId (below) are separate members with near-identical names. The
    /// same holds for KrediKartID and KrediKartiId.
    /// </summary>
    public int? BankHesapId { get; set; }
    public bool? Banka { get; set; }
    public int? BankaId { get; set; }
    public int BelgeId { get; set; }
    public decimal? BorsaTescilUcretTutari { get; set; }
    public int? CariId { get; set; }
    public bool? DisTicaret { get; set; }
    public decimal? DovizGenelToplam { get; set; }
    public decimal? DovizKuru { get; set; }
    /// <summary>
    /// DovizTuru (short?) and DovizTuruId (int?) are stored independently. Nothing here keeps them
    /// in step.
    /// </summary>
    public short? DovizTuru { get; set; }
    public int? DovizTuruId { get; set; }
    public decimal? GenelToplam { get; set; }
    public decimal? GvStopajTutari { get; set; }
    public bool? IhracKayitli { get; set; }
    public decimal? IhracKayitliKdv { get; set; }
    public int? IhracKayitliKdvMuhasebeKoduId { get; set; }
    public int? KasaKartId { get; set; }
    public int? KrediKartID { get; set; }
    public decimal? MeraFonuTutari { get; set; }
    /// <summary>
    /// MuhasebeHesabi and MuhasebeHesapId are separate int? members. Setting one does not set the
    /// other.
    /// </summary>
    public int? MuhasebeHesabi { get; set; }
    public int? MuhasebeHesapId { get; set; }
    public int? MuhasebeHesapIhKayId { get; set; }
    public bool? Personel { get; set; }
    public int? PersonelId { get; set; }
    public bool? Pesin { get; set; }
    public int? PesinFirmaKKartId { get; set; }
    public bool? PesinKart { get; set; }
    public int? PesinKartHarcamaId { get; set; }
    public int? PesinKasaId { get; set; }
    public int? PesinPosId { get; set; }
    public bool? PesinVisaPos { get; set; }
    public int? ResmiFaturaCariId { get; set; }
    public bool? ResmiFaturaFarkli { get; set; }
    public decimal? SgkPrimKesintisiTutari { get; set; }
    public int? TevkifatHesapId { get; set; }
    public short? Turu { get; set; }
    public int? VisaPosId { get; set; }
    public decimal? YatirimTesvikKdvsi { get; set; }
    public decimal? YuvarlamaTutari { get; set; }
    public int? AgentId { get; set; }
    public int? BankaHesapId { get; set; }
    public int? KasaId { get; set; }
    public int? KrediKartiId { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public string? BolumKodu { get; set; }
    public string? AmbarKodu { get; set; }
    public string? Aciklama { get; set; }
    public string? BelgeNo { get; set; }
    public bool? GizliBelge { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
}
