/*
 * Declares plain sealed data holders with public get/set auto-properties and no methods, so any
 * validation or consistency between fields is left to the code that fills or reads them. Each type
 * has one non-nullable int property named Id, ID or ending in Id, which is 0 on a fresh instance
 * until assigned. Every other property is nullable, except Malzeme.Turu, so null and zero (or
 * false) are distinct states. Money, rate and quantity values use decimal, which avoids the binary
 * rounding of double.
 */
using System;

namespace BrivoVel.Application.AccountingCodes;

/// <summary>
/// Apart from Id, every field can be null, so a reader must treat a missing Tutar or DovizKuru
/// separately from 0. The int? references such as HesapId, BankaHesapId, BankaHareketId, ProjeId,
/// HizmetKartiIdFaiz and MasrafMerkeziId are not checked against anything here.
/// </summary>
public sealed class Kredi
{
    public int Id { get; set; }
    public int? HesapId { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public int? Turu { get; set; }
    public decimal? Tutar { get; set; }
    public int? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
    public string? Aciklama { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public int? BankaHesapId { get; set; }
    public int? BankaHareketId { get; set; }
    public int? ProjeId { get; set; }
    public int? HizmetKartiIdFaiz { get; set; }
    public int? MasrafMerkeziId { get; set; }
}

/// <summary>
/// Muhasebelesti and MuhasebeFisId are independent nullable properties, and nothing in the class
/// keeps them consistent: a row can have Muhasebelesti true with a null MuhasebeFisId, or the
/// reverse. The added-by, edited-by and timestamp properties are never filled automatically, so the
/// caller must set them. Tutar, DovizTutari and DovizKuru are stored separately, and no property is
/// derived from the others.
/// </summary>
public sealed class KrediKartHarcama
{
    public int HarcamaId { get; set; }
    public int? KrediKartId { get; set; }
    public string? No { get; set; }
    public DateTime? Tarih { get; set; }
    public decimal? Tutar { get; set; }
    public string? Aciklama { get; set; }
    public int? CariId { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public int? BankaHareketId { get; set; }
    public int? ProjeId { get; set; }
    public bool? Muhasebelesti { get; set; }
    public int? MuhasebeFisId { get; set; }
    public bool? GizliBelge { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public int? IslemFisiMuhasebeHesapId { get; set; }
    public int? DovizTuru { get; set; }
    public decimal? DovizTutari { get; set; }
    public decimal? DovizKuru { get; set; }
    public DateTime? KilitTarihi { get; set; }
    public int? MuhasebeHesapId { get; set; }
    public int? MuhasebeHesapId2 { get; set; }
}

/// <summary>
/// BankaHesapId is an int? reference, while MuhasebeKodu and YetkiKodu are free strings, so a
/// lookup through MuhasebeKodu must match on text rather than on an id.
/// </summary>
public sealed class KrediKartlari
{
    public int Id { get; set; }
    public int? BankaHesapId { get; set; }
    public string? SirketKodu { get; set; }
    public string? YetkiKodu { get; set; }
    public string? MuhasebeKodu { get; set; }
}

/// <summary>
/// The identifier is spelled ID, not Id. C# member access is case-sensitive, so code written
/// against the other classes' Id will not compile here.
/// </summary>
public sealed class MalzemeAmbarlari
{
    public int ID { get; set; }
    public string? AmbarKodu { get; set; }
    public string? Adi { get; set; }
    public string? SirketKodu { get; set; }
    public int? RehberSira { get; set; }
}

/// <summary>
/// Most accounting-related properties here are strings, for example MuhasebeHesapAlis,
/// AlisHesapKodu and TevkifatSatisHesapKodu. GelirHesabi and GiderHesabi are int?, so values of the
/// two groups cannot be compared or copied into each other without conversion. YabanciMalzemeAlis
/// is also int?, not bool?.
/// </summary>
public sealed class Malzeme
{
    public int MalzemeId { get; set; }
    /// <summary>
    /// Unlike the other properties, Turu is a non-nullable short, so an unset value reads as 0
    /// rather than null and cannot be told apart from an explicit 0.
    /// </summary>
    public short Turu { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
    public string? Kategorikodu { get; set; }
    public string? GrupKodu { get; set; }
    public decimal? Kdv { get; set; }
    public string? MuhasebeHesapAlis { get; set; }
    public string? MuhasebeHesapSatis { get; set; }
    public string? MuhasebeHesapAlisKdv { get; set; }
    public string? MuhasebeHesapSatisKdv { get; set; }
    public string? MuhasebeHesapDiger { get; set; }
    public bool? Aktif { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public string? MuhasebeHesapUretimdenGiris { get; set; }
    public string? MuhasebeHesapFire { get; set; }
    public string? MuhasebeHesapSatisIade { get; set; }
    public string? MuhasebeHesapAlimIade { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
    public string? MuhasebeHesapSatisYurtDisi { get; set; }
    public string? MuhasebeHesapSatisIhracKayitli { get; set; }
    public string? EkVergiKodu { get; set; }
    public string? MuhasebeHesapSatisIadeKdv { get; set; }
    public string? MuhasebeHesapAlimIadeKdv { get; set; }
    public int? ProjeId { get; set; }
    public string? TevkifatKodu { get; set; }
    public bool? BinekAracGiderleri { get; set; }
    public bool? BinekAracKiralama { get; set; }
    public string? MuhasebeKKEGHesabi { get; set; }
    public string? YetkiKodu { get; set; }
    public string? MuhasebeKKEGHesabiKdv { get; set; }
    public string? MuhasebeHesapAlisTevkifatli { get; set; }
    public decimal? FiyatM1 { get; set; }
    public decimal? FiyatDovizliMaliyet1 { get; set; }
    public int? FiyatDovizliMaliyet1DovizTuru { get; set; }
    public string? AlisHesapKodu { get; set; }
    public string? AlisIadeHesapKodu { get; set; }
    public string? AmbarKodu { get; set; }
    public string? BinekAracHesapKodu { get; set; }
    public int? GelirHesabi { get; set; }
    public int? GiderHesabi { get; set; }
    public string? SatisHesapKodu { get; set; }
    public string? SatisIadeHesapKodu { get; set; }
    public string? TevkifatAlisHesapKodu { get; set; }
    public string? TevkifatSatisHesapKodu { get; set; }
    public int? YabanciMalzemeAlis { get; set; }
}

/// <summary>
/// Apart from Id, every property can be null, including TurKodu and HesapId, so readers must handle
/// rows where either is missing. KdvOrani is decimal?, so a rate of 0 is distinct from no rate at
/// all, and AmbarKodu, MalzemeKategoriKodu, CariGrupKodu and ProjeId can each be null
/// independently.
/// </summary>
public sealed class MuhasebeBaglantiKodlari
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public int? TurKodu { get; set; }
    public int? HesapId { get; set; }
    public string? Aciklama { get; set; }
    public decimal? KdvOrani { get; set; }
    public string? AmbarKodu { get; set; }
    public string? MalzemeKategoriKodu { get; set; }
    public string? CariGrupKodu { get; set; }
    public int? ProjeId { get; set; }
}

public sealed class MuhasebeBaglantiKodlariCekSenet
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    /// <summary>
    /// The lowercase t in Baslangictarihi differs from BitisTarihi, and callers must match that
    /// spelling exactly. Both dates are nullable and nothing here requires the start to be on or
    /// before the end.
    /// </summary>
    public DateTime? Baslangictarihi { get; set; }
    public DateTime? BitisTarihi { get; set; }
    public int? TurKodu { get; set; }
    public int? HesapId { get; set; }
    public string? Aciklama { get; set; }
    public int? DovizTuru { get; set; }
    public int? ProjeId { get; set; }
}

/// <summary>
/// Kod is a string and HesapTuru an int?, so code that matches string account codes from other
/// classes against this type compares them with Kod rather than Id.
/// </summary>
public sealed class MuhasebeHesapPlani
{
    public int Id { get; set; }
    public string? Kod { get; set; }
    public string? Adi { get; set; }
    public string? Aciklama { get; set; }
    public bool? Aktif { get; set; }
    public string? SirketKodu { get; set; }
    public int? HesapTuru { get; set; }
    public decimal? KdvOrani { get; set; }
}

/// <summary>
/// Every flag is bool?, so a condition such as BirebirMuhasebelestir == true treats null the same
/// as false, and GetValueOrDefault gives false for null. The five BelgeAciklamaSira properties are
/// separate int? fields rather than a collection, so any code that walks them must name all five,
/// and a null in any slot is allowed.
/// </summary>
public sealed class MuhasebelestirmeAyar
{
    public int Id { get; set; }
    public string? SirketKodu { get; set; }
    public bool? BirebirMuhasebelestir { get; set; }
    public bool? SatirAciklamaAktar { get; set; }
    public bool? GenelAciklamaAktar { get; set; }
    public bool? SifirTutarliSatirlarFiseAktarma { get; set; }
    public int? BelgeAciklamaSira1 { get; set; }
    public int? BelgeAciklamaSira2 { get; set; }
    public int? BelgeAciklamaSira3 { get; set; }
    public int? BelgeAciklamaSira4 { get; set; }
    public int? BelgeAciklamaSira5 { get; set; }
    public bool? FisKalemBirlestir { get; set; }
    public bool? EksikMuhasebeKoduGuncelleme { get; set; }
    public bool? KdvHesaplarindaProjeMasMerAyrilmasin { get; set; }
}

/// <summary>
/// MuhasebeKodu and No are free-text strings, and PersonelId is the only non-nullable property.
/// </summary>
public sealed class Personel
{
    public int PersonelId { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
    public string? Aciklama { get; set; }
    public bool? Aktif { get; set; }
    public string? SirketKodu { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
    public string? MuhasebeKodu { get; set; }
    public string? No { get; set; }
}

/// <summary>
/// The identifier is spelled ID. Turu, HareketModul, GirisCikisKodu and DovizTuru are short?, not
/// int?, so assigning an int to them needs a cast. Tutar, Borc, Alacak and DovizTutar are
/// independent decimal? fields, and none is computed from another here.
/// </summary>
public sealed class PersonelHareketleri
{
    public int ID { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public DateTime? Tarih { get; set; }
    public string? No { get; set; }
    public int? PersonelId { get; set; }
    public short? Turu { get; set; }
    public short? HareketModul { get; set; }
    public int? HareketBelgeId { get; set; }
    public short? GirisCikisKodu { get; set; }
    public decimal? Miktar { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? DovizTutar { get; set; }
    public short? DovizTuru { get; set; }
    public decimal? DovizKuru { get; set; }
    public decimal? Borc { get; set; }
    public decimal? Alacak { get; set; }
    public string? Aciklama { get; set; }
    public int? DekontId { get; set; }
}

/// <summary>
/// Durumu and Tur are two separate short? properties, and no rule in the class ties them together.
/// SabitGirisTarihi and SabitCikisTarihi are nullable and not ordered by the class.
/// </summary>
public sealed class Senetler
{
    public int Id { get; set; }
    public string? No { get; set; }
    public decimal? Tutar { get; set; }
    public decimal? DovizTutari { get; set; }
    public int? DovizTuru { get; set; }
    public string? Aciklama { get; set; }
    public short? Durumu { get; set; }
    public string? SirketKodu { get; set; }
    public string? Ozelkod { get; set; }
    public int? TahsileCikilanBankaHesapId { get; set; }
    public int? ProjeId { get; set; }
    public string? EkleyenKullaniciAdiSoyadi { get; set; }
    public DateTime? EklemeZamani { get; set; }
    public string? DuzeltenKullaniciAdiSoyadi { get; set; }
    public DateTime? DuzeltmeZamani { get; set; }
    public decimal? DovizKuru { get; set; }
    public bool? GizliBelge { get; set; }
    public string? BorcluAdi { get; set; }
    public DateTime? SabitGirisTarihi { get; set; }
    public DateTime? SabitCikisTarihi { get; set; }
    public short? Tur { get; set; }
}

/// <summary>
/// Both account-code properties are strings, so they are matched by text against other string
/// account codes.
/// </summary>
public sealed class TevkifatKodlari
{
    public int Id { get; set; }
    public string? Kodu { get; set; }
    public string? Adi { get; set; }
    public string? TevkifatIndKdvHesapKodu { get; set; }
    public string? TevkifatOdenecekVergiHesabi { get; set; }
    public string? SirketKodu { get; set; }
}

/// <summary>
/// The identifier property is PosId, and MuhasebeHesapKodu is a string code rather than an int
/// reference.
/// </summary>
public sealed class VisaPoslar
{
    public int PosId { get; set; }
    public int? BankaHesapId { get; set; }
    public string? Adi { get; set; }
    public string? Aciklama { get; set; }
    public string? Kodu { get; set; }
    public string? SirketKodu { get; set; }
    public string? BolumKodu { get; set; }
    public bool? Aktif { get; set; }
    public string? YetkiKodu { get; set; }
    public string? MuhasebeHesapKodu { get; set; }
}

/// <summary>
/// Unlike the other types, ID is not the first declared property, which matters only to code that
/// depends on declaration order, such as reflection. Flags are bool?, so null reads as false under
/// == true checks. MuhasebelestirmeYuvarlamaFarkTolerans is decimal?, and
/// MuhasebelestirmeYuvarlamaMetodu is a bare int? with no enum limiting its values.
/// </summary>
public sealed class Sirketler
{
    public bool? BankaFisleriTekFisdeMuhasebelessin { get; set; }
    public int ID { get; set; }
    public string? SirketKodu { get; set; }
    public string? Adi { get; set; }
    public int? DovizTuru { get; set; }
    public string? TevkifatKdvTerkinKodu { get; set; }
    public string? TevkifatKdvTecilKodu { get; set; }
    public string? IhracKayitliKdvTecilHesapKodu { get; set; }
    public string? AlinanCeklerMuhasebeHesabi { get; set; }
    public string? AlinanSenetlerMuhasebeHesabi { get; set; }
    public string? VerilenSenetlerMuhasebeHesabi { get; set; }
    public string? VerilenCeklerMuhasebeHesabi { get; set; }
    public string? SerbestMeslekMakbuzuStopajHesapKodu { get; set; }
    public string? KesilenSerbestMeslekMakbuzuStopajHesapKodu { get; set; }
    public string? MustahsilMakbuzuStopajHesapKodu { get; set; }
    public string? MustahsilMakbuzuMeraFonuHesapKodu { get; set; }
    public string? MustahsilMakbuzuBorsaTescilHesapKodu { get; set; }
    public string? MustahsilMakbuzuSgkPrimHesapKodu { get; set; }
    public string? KurFarkiKariMuhasebeHesabi { get; set; }
    public string? KurFarkiZarariMuhasebeHesabi { get; set; }
    public bool? KrediMuhasebelestirmesiBasitUsulolsun { get; set; }
    public bool? YuvarlamaMuhasebelestirilsin { get; set; }
    public string? TevkifatOdenecekVergiFonHesabi { get; set; }
    public bool? MuhasebelestirmeAnindaYuvarlamaYapilsin { get; set; }
    public int? MuhasebelestirmeYuvarlamaMetodu { get; set; }
    public string? MuhasebelestirmeYuvarlamaFarkHesabiBorc { get; set; }
    public string? MuhasebelestirmeYuvarlamaFarkHesabiAlacak { get; set; }
    public decimal? MuhasebelestirmeYuvarlamaFarkTolerans { get; set; }
    public string? KarsiliksizSenetlerMuhasebeHesabi { get; set; }
    public string? IhracatNavlunMuhasebeKodu { get; set; }
    public string? IhracatSigortaMuhasebeKodu { get; set; }
    public bool? TevkifatDetayliMuhasebelessin { get; set; }
    public bool? GizliBelgeMuhasebelestirilsin { get; set; }
    public bool? GizliBelgeYapisiFiiliGercekSeklindeOlsun { get; set; }
    /// <summary>
    /// This identifier contains the Turkish dotless ı in Kapalı and Kartı, and so does
    /// TevkifatKdvTevkifatKarsilık below. Code that names either property must use those exact
    /// characters, because an ASCII i spells a different identifier.
    /// </summary>
    public bool? KapalıFaturadaKrediKartıOtomatikMuhasebelesmesin { get; set; }
    public string? CariMusteriHesapTuru { get; set; }
    public string? CariTedarikciHesapTuru { get; set; }
    public string? TevkifatKdvTevkifatKarsilık { get; set; }
}
