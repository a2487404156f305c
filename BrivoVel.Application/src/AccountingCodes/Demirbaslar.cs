/*
 * Declares four sealed classes made only of public get/set auto-properties. They hold values and
 * carry no behavior, validation or computed members. Nearly every property is nullable, so an
 * unset amount, flag or date reads null rather than zero or false. The only non-nullable members
 * are the int keys and Demirbaslar.Turu, which read 0 until assigned. No navigation property or
 * constraint connects the classes, so callers must do any pairing of records themselves, for
 * instance through the same-named BelgeId members.
 */
namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Brut, Isk, Net, Masraf, Kdv, EkKdv and GenelToplam are stored independently. Nothing here
/// computes one from another or checks that they agree, so code that changes one must update the
/// others itself.
/// </summary>
public sealed class DemirbasBelgeleri
{
    /// <summary>
    /// Non-nullable, so a fresh instance has BelgeId 0 until it is set.
    /// </summary>
    public int BelgeId { get; set; }
    public short? Turu { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Durumu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public string? Ozelkod { get; set; }
    public string? BelgeNo { get; set; }
    public int? CariId { get; set; }
    public decimal? Brut { get; set; }
    public decimal? Isk { get; set; }
    public decimal? Net { get; set; }
    public decimal? Masraf { get; set; }
    public decimal? Kdv { get; set; }
    public decimal? EkKdv { get; set; }
    public decimal? GenelToplam { get; set; }
    public string? Aciklama { get; set; }
    public int? AmbarId { get; set; }
    public decimal? MiktarNetKg { get; set; }
    public decimal? MiktarBrutKg { get; set; }
    public decimal? MiktarHacimDs { get; set; }
    public int? PlasiyerId { get; set; }
    public DateTime? Vade { get; set; }
    public int? OdemeTipId { get; set; }
    public int? PerakendeDurumu { get; set; }
    public int? CariSubeId { get; set; }
    /// <summary>
    /// DovizKuru, DovizTuru and DovizGenelToplam sit beside the local totals. No conversion happens
    /// here, so GenelToplam and DovizGenelToplam can disagree if only one is assigned.
    /// </summary>
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizGenelToplam { get; set; }
    /// <summary>
    /// A nullable bool has three states. A null Pesin fails both `== true` and `== false` tests, so
    /// it must be handled explicitly.
    /// </summary>
    public bool? Pesin { get; set; }
    public int? PesinKasaId { get; set; }
    public int? KasaHareketId { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    /// <summary>
    /// The user's name and id are separate fields, so the text can drift from the id if only one of
    /// them is updated.
    /// </summary>
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public int? EkleyenKullaniciId { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public int? DuzeltenKullaniciId { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
    public decimal? EkVergiTutari { get; set; }
    /// <summary>
    /// Each code and its text, as with EFaturaTipi and EfaturaTipiText, are stored side by side,
    /// and nothing keeps the pair in step.
    /// </summary>
    public int? EFaturaTipi { get; set; }
    public string? EfaturaTipiText { get; set; }
    public int? EfaturaSenaryo { get; set; }
    public string? EfaturaSenaryoText { get; set; }
    public bool? IrsaliyeYerineGecer { get; set; }
    public string? EfaturaDurumKodu { get; set; }
    public string? EfaturaDurumYazi { get; set; }
    public string? EfaturaOdemeKodu { get; set; }
    public string? EfaturaOdemeYazi { get; set; }
    public bool? EarsivInternetSatis { get; set; }
    public bool? GizliBelge { get; set; }
    public bool? Efatura { get; set; }
    public bool? Earsivfatura { get; set; }
    public bool? GibeGonderildi { get; set; }
    public string? EBelgeDurumu { get; set; }
    public bool? EbelgeTamamlandi { get; set; }
    public string? KdvMuafiyetKodu { get; set; }
    public bool? KdvMuafiyetVar { get; set; }
    public decimal? TevfikatTutar { get; set; }
}

public sealed class DemirbasBelgeDetaylari
{
    /// <summary>
    /// Spelled ID in upper case, unlike Id in the other classes. Reflection or name-based mapping
    /// must match this exact casing.
    /// </summary>
    public int ID { get; set; }
    /// <summary>
    /// Nullable here, while BelgeId on DemirbasBelgeleri is a plain int, so a detail row can exist
    /// with no BelgeId at all.
    /// </summary>
    public int? BelgeId { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public short? Turu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public short? GirisCikisKodu { get; set; }
    /// <summary>
    /// Miktar, BrmCarpani and AnaMiktari are kept as separate values, and AnaMiktari is not derived
    /// from the other two here.
    /// </summary>
    public decimal? Miktar { get; set; }
    public string? Brm { get; set; }
    public decimal? BrmCarpani { get; set; }
    public int? BrmSira { get; set; }
    public decimal? AnaMiktari { get; set; }
    public decimal? BrmFiyati { get; set; }
    public decimal? Brut { get; set; }
    /// <summary>
    /// Isk1 through Isk8 are eight separate values beside IskTutari. No member combines them, so
    /// IskTutari holds only what a caller stores.
    /// </summary>
    public decimal? Isk1 { get; set; }
    public decimal? Isk2 { get; set; }
    public decimal? Isk3 { get; set; }
    public decimal? Isk4 { get; set; }
    public decimal? Isk5 { get; set; }
    public decimal? Isk6 { get; set; }
    public decimal? Isk7 { get; set; }
    public decimal? Isk8 { get; set; }
    public decimal? IskTutari { get; set; }
    public decimal? Net { get; set; }
    public decimal? Masraf { get; set; }
    public decimal? Kdv { get; set; }
    public decimal? EkKdv { get; set; }
    public decimal? GenelTutar { get; set; }
    public string? Aciklama { get; set; }
    public string? AmbarKodu { get; set; }
    public decimal? MiktarNetKg { get; set; }
    public decimal? MiktarBrutKg { get; set; }
    public decimal? MiktarHacimDs { get; set; }
    public int? PlasiyerId { get; set; }
    public bool? AmbarFisAltSatiri { get; set; }
    public DateTime? KayitTarihi { get; set; }
    public int? SiparisId { get; set; }
    public int? IrsaliyeId { get; set; }
    public int? OdemeId { get; set; }
    public int? RenkId { get; set; }
    public int? BedenId { get; set; }
    public string? DetayAciklama { get; set; }
    public decimal? DovizKuru { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizGenelTutar { get; set; }
    public decimal? DovizBirimFiyat { get; set; }
    public decimal? KdvOran { get; set; }
    public int? TeknikServisMalzemeId { get; set; }
    public int? DemirbasId { get; set; }
    public int? MasrafMerkeziId { get; set; }
    public int? ProjeId { get; set; }
    public int? MasrafMerkeziIdKarsi { get; set; }
    public decimal? EkVergiOrani { get; set; }
    public decimal? EkVergiTutari { get; set; }
    public decimal? EkVergiKdvOrani { get; set; }
    public string? EkVergiKodu { get; set; }
    /// <summary>
    /// TevfikatPay and TevfikatPayda are two separate decimals. Any ratio formed from them must
    /// guard against a null or zero TevfikatPayda, since decimal division by zero throws
    /// DivideByZeroException.
    /// </summary>
    public decimal? TevfikatPay { get; set; }
    public decimal? TevfikatPayda { get; set; }
    public decimal? TevfikatTutar { get; set; }
    public string? TevkifatKodu { get; set; }
    public string? KdvMuafiyetKodu { get; set; }
    public int? MalzemeId { get; set; }
}

public sealed class Demirbaslar
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    /// <summary>
    /// Non-nullable short here but short? on the two belge classes. Copying Turu from those classes
    /// into this one therefore needs a null check or a default.
    /// </summary>
    public short Turu { get; set; }
    public bool? Aktif { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
    public string? Kategori { get; set; }
    public string? AltKategori { get; set; }
    public string? Grup { get; set; }
    public string? Ozelkod1 { get; set; }
    public string? Ozelkod2 { get; set; }
    public string? Ozelkod3 { get; set; }
    public string? Ozelkod4 { get; set; }
    public string? Ozelkod5 { get; set; }
    public decimal? Kdv { get; set; }
    public decimal? AlisKdv { get; set; }
    public string? MuhasebeHesapAlisKdv { get; set; }
    public string? MuhasebeHesapSatisKdv { get; set; }
    public string? MuhasebeHesapDiger { get; set; }
    public string? Brm1 { get; set; }
    public decimal? Brm1NetKg { get; set; }
    public decimal? Brm1BrutKg { get; set; }
    public decimal? Brm1Hacim { get; set; }
    public string? Aciklama1 { get; set; }
    public string? Aciklama2 { get; set; }
    public string? DisProgramFiziksel { get; set; }
    public bool? TeknikServisTakipli { get; set; }
    public DateTime? AlimTarihi { get; set; }
    /// <summary>
    /// OmurAy (int?) and AmortismanSuresi (decimal?) are stored independently, and neither is
    /// computed from the other.
    /// </summary>
    public int? OmurAy { get; set; }
    /// <summary>
    /// Stok, Giris and Cikis are plain stored values, and nothing in the class derives Stok from
    /// Giris and Cikis.
    /// </summary>
    public decimal? Stok { get; set; }
    public decimal? Giris { get; set; }
    public decimal? Cikis { get; set; }
    public decimal? AlisFiyati { get; set; }
    public decimal? SatisFiyati { get; set; }
    public string? TanimliAlan1 { get; set; }
    public string? TanimliAlan2 { get; set; }
    public string? TanimliAlan3 { get; set; }
    public string? TanimliAlan4 { get; set; }
    public string? TanimliAlan5 { get; set; }
    public decimal? AmortismanOrani { get; set; }
    /// <summary>
    /// Being a byte?, AmortismanTuru accepts only null or 0 through 255.
    /// </summary>
    public byte? AmortismanTuru { get; set; }
    public bool? YenidenDegerleme { get; set; }
    public bool? KistAmortismani { get; set; }
    public bool? DegerlemeAmortismani { get; set; }
    public decimal? AmortismanSuresi { get; set; }
    public string? SeriNo { get; set; }
    public decimal? NetDegeri { get; set; }
    /// <summary>
    /// Two audit groups coexist. One is Ekleyen, EklemeTarihi, Duzenleyen and DuzenlemeTarihi; the
    /// other is the EkleyenKullanici and DuzeltenKullanici fields with their times. Nothing here
    /// keeps the two groups consistent.
    /// </summary>
    public string? Ekleyen { get; set; }
    public DateTime? EklemeTarihi { get; set; }
    public string? Duzenleyen { get; set; }
    public DateTime? DuzenlemeTarihi { get; set; }
    public int? DevirId { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public int? EkleyenKullaniciId { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public int? DuzeltenKullaniciId { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
    public string? MuhasebeHesabi { get; set; }
    public string? MuhasebeAmortismanHesabi { get; set; }
    public int? ProjeId { get; set; }
    public string? MuhasebeAmortismanHesabiGideri { get; set; }
    public string? TurFaydaliOmurKodu { get; set; }
    public string? TurFaydaliOmurAdi { get; set; }
    public decimal? ReelOlmayanFinansmanMaliyeti { get; set; }
    public bool? BinekArac { get; set; }
    public string? MuhasebeKKEGAmortismanHesabi { get; set; }
    public int? MalzemeId { get; set; }
}

public sealed class DemirbasAmortisman
{
    public int Id { get; set; }
    /// <summary>
    /// Cased DemirBasId, unlike DemirbasId on DemirbasBelgeDetaylari, so name-based mapping has to
    /// treat the two spellings separately.
    /// </summary>
    public int? DemirBasId { get; set; }
    public string? SirketKodu { get; set; }
    /// <summary>
    /// Yil and Ay are unconstrained int? values, so nothing here rejects a month outside 1 through
    /// 12.
    /// </summary>
    public int? Yil { get; set; }
    public int? Ay { get; set; }
    public decimal? Tutar { get; set; }
    public int? HesaplamaYontemi { get; set; }
    public decimal? Oran { get; set; }
    public DateTime? Tarih { get; set; }
    /// <summary>
    /// BirikmisAmortisman and KalanTutar are stored alongside Tutar rather than calculated from it.
    /// </summary>
    public decimal? BirikmisAmortisman { get; set; }
    public decimal? KalanTutar { get; set; }
    public string? Hesaplayan { get; set; }
    public DateTime? HesaplamaTarihi { get; set; }
    public string? Aciklama { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
}
