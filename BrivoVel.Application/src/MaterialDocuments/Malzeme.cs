/*
 * Malzeme is a mutable data holder made only of public auto-properties, with no constructor,
 * methods or validation, so each setter stores whatever it is given and each getter returns the
 * last value set. MalzemeId and Turu are the only non-nullable members and start at 0; every other
 * member is a nullable value type or a nullable string and starts as null until assigned. Many
 * members come in numbered groups (Brm1–Brm4, the Fiyat slots, PazarYeri*, Reel*,
 * RestaurantSecenek1–6, EkAlan1–5, Tipi1–5). The class ties none of these groups together, so
 * keeping a group consistent is up to the code that fills it.
 */
namespace BrivoVel.Application.MaterialDocuments;

/// <summary>
/// Sealed, so no subclass can add members or override anything, and any change to its shape has to
/// be made in this class.
/// </summary>
public sealed class Malzeme
{
/// <summary>
/// A plain int, so an instance whose MalzemeId was never set reads 0 rather than null, and this
/// property alone cannot tell an unset id from an explicit 0.
/// </summary>
public int MalzemeId { get; set; }
/// <summary>
/// Turu is a short, so it holds -32768 to 32767, and like MalzemeId it defaults to 0 rather than
/// null.
/// </summary>
public short Turu { get; set; }
public string? Kodu { get; set; }
public string? Adi { get; set; }
public string? Kategorikodu { get; set; }
public string? AltKategorikodu { get; set; }
public string? GrupKodu { get; set; }
public string? Ozelkod1 { get; set; }
public string? Ozelkod2 { get; set; }
public string? Ozelkod3 { get; set; }
public string? Ozelkod4 { get; set; }
public string? Ozelkod5 { get; set; }
/// <summary>
/// Kdv and AlisKdv are decimal?, which keeps base-10 values exact (0.18 stays 0.18) and lets null
/// stand apart from 0; nothing here limits the range, so negative or very large values are stored
/// as given.
/// </summary>
public decimal?  Kdv { get; set; }
public decimal?  AlisKdv { get; set; }
public string? MuhasebeHesapAlis { get; set; }
public string? MuhasebeHesapSatis { get; set; }
public string? MuhasebeHesapAlisKdv { get; set; }
public string? MuhasebeHesapSatisKdv { get; set; }
public string? MuhasebeHesapDiger { get; set; }
public string? OdemeKodu { get; set; }
public int?  StokDurmaGunSayisi { get; set; }
/// <summary>
/// Brm1 to Brm4 are separate strings with no link enforced among them; Brm2 to Brm4 each have a
/// Carpan here and a Bolen further down, while Brm1 has neither, so there is no factor to read for
/// Brm1.
/// </summary>
public string? Brm1 { get; set; }
public string? Brm2 { get; set; }
/// <summary>
/// Brm2Carpan is nullable, and in C# arithmetic with a null decimal? gives null (5 * null is null,
/// not 5 or 0), so any conversion using it must decide how to handle null first.
/// </summary>
public decimal?  Brm2Carpan { get; set; }
public string? Brm3 { get; set; }
public decimal?  Brm3Carpan { get; set; }
public string? Brm4 { get; set; }
public decimal?  Brm4Carpan { get; set; }
public string? Aciklama1 { get; set; }
public string? Aciklama2 { get; set; }
/// <summary>
/// Aktif is a bool? with three states: true, false and null. A test written as Aktif == true treats
/// null like false, while Aktif != false treats null like true, so the comparison chosen decides
/// how records with no value behave.
/// </summary>
public bool?  Aktif { get; set; }
/// <summary>
/// The NetKg, BrutKg and Hacim triple repeats for each of Brm1 to Brm4, twelve properties in all;
/// the class does not check that BrutKg is at least NetKg or that any of them is positive.
/// </summary>
public decimal?  Brm1NetKg { get; set; }
public decimal?  Brm1BrutKg { get; set; }
public decimal?  Brm1Hacim { get; set; }
public decimal?  Brm2NetKg { get; set; }
public decimal?  Brm2BrutKg { get; set; }
public decimal?  Brm2Hacim { get; set; }
public decimal?  Brm3NetKg { get; set; }
public decimal?  Brm3BrutKg { get; set; }
public decimal?  Brm3Hacim { get; set; }
public decimal?  Brm4NetKg { get; set; }
public decimal?  Brm4BrutKg { get; set; }
public decimal?  Brm4Hacim { get; set; }
public string? SirketKodu { get; set; }
public string? BolumKodu { get; set; }
public bool?  TaritiliUrun { get; set; }
public string? DisProgramFiziksel { get; set; }
public bool?  TeknikServisTakipli { get; set; }
public int?  MalzemeSinifId { get; set; }
/// <summary>
/// The Tevfikat values come as Pay and Payda pairs for Satis and Alis, next to a TevfikatVar flag,
/// and nothing here stops a Payda of 0 or null. A division done elsewhere needs its own guard: 2m /
/// 0m throws DivideByZeroException, while a null decimal? operand just gives null.
/// </summary>
public decimal?  TevfikatSatisPay { get; set; }
public decimal?  TevfikatSatisPayda { get; set; }
public decimal?  TevfikatAlisPay { get; set; }
public decimal?  TevfikatAlisPayda { get; set; }
public bool?  TevfikatVar { get; set; }
public int?  DevirId { get; set; }
public string? WebResimYol { get; set; }
public decimal?  WebBasicFiyat { get; set; }
public bool?  WebKampanyaliUrun { get; set; }
public decimal?  WebBasicFiyatBrut { get; set; }
public bool?  WebOneCikanUrun { get; set; }
public string? WebResimYol2 { get; set; }
public string? WebResimYol3 { get; set; }
public string? WebResimYol4 { get; set; }
public string? WebResimYol5 { get; set; }
public decimal?  WebStok { get; set; }
public string? HtmlData { get; set; }
public bool?  LotTakibi { get; set; }
public string? MuhasebeHesapSarf { get; set; }
public string? MuhasebeHesapUretimdenGiris { get; set; }
public string? MuhasebeHesapFire { get; set; }
public string? MuhasebeHesapSatisIade { get; set; }
public string? MuhasebeHesapAlimIade { get; set; }
/// <summary>
/// En, Boy and Yukseklik are three independent decimal? values, with OlcuBrm as a separate string;
/// nothing here ties the numbers to that string or requires all three to be set together.
/// </summary>
public decimal?  En { get; set; }
public decimal?  Boy { get; set; }
public decimal?  Yukseklik { get; set; }
public string? OlcuBrm { get; set; }
public string? GtipKodu { get; set; }
/// <summary>
/// The name string and the id are stored side by side with no check that they match, and the same
/// holds for the Duzelten pair below.
/// </summary>
public string? EkleyenKullaniciAdiSoyadi { get; set; }
public int?  EkleyenKullaniciId { get; set; }
/// <summary>
/// EklemeZamani and DuzeltmeZamani are DateTime? values whose Kind this class never sets, so the
/// Kind given by the assigning code is kept. Comparing two DateTime values looks only at their
/// ticks and ignores Kind, so values with different Kinds are not converted before the comparison.
/// </summary>
public DateTime?  EklemeZamani { get; set; }
public string? DuzeltenKullaniciAdiSoyadi { get; set; }
public int?  DuzeltenKullaniciId { get; set; }
public DateTime?  DuzeltmeZamani { get; set; }
public int?  DinamikNumaraSablonuId { get; set; }
public string? MuhasebeHesapSatisYurtDisi { get; set; }
public string? MuhasebeHesapSatisIhracKayitli { get; set; }
public decimal?  EkVergiOrani { get; set; }
public decimal?  EkVergiKdvOrani { get; set; }
public string? EkVergiKodu { get; set; }
public decimal?  EkVergiOraniAlis { get; set; }
public decimal?  ETicaretFiyat { get; set; }
public decimal?  PazarYeriFiyatTrendyol { get; set; }
public decimal?  PazarYeriFiyatN11 { get; set; }
public decimal?  PazarYeriFiyatHepsiBurada { get; set; }
public decimal?  PazarYeriFiyatGittiGidiyor { get; set; }
public decimal?  PazarYeriFiyatCicekSepeti { get; set; }
public bool?  PazarYeriGonderTrendyol { get; set; }
public bool?  PazarYeriGonderN11 { get; set; }
public bool?  PazarYeriGonderHepsiburada { get; set; }
public bool?  PazarYeriGonderGittigidiyor { get; set; }
public bool?  PazarYeriGonderCicekSepeti { get; set; }
public bool?  ETicaretYayinla { get; set; }
public string? PazarYeriKategoriIdTrendyol { get; set; }
public string? PazarYeriMarkaiIdTrendyol { get; set; }
public string? PazarYeriKargoFirmasiTrendyol { get; set; }
public string? UretimYeriUlke { get; set; }
/// <summary>
/// EtiketCarpan and EtiketBolen are stored separately, and this class accepts 0 and null for both,
/// so any code that divides by EtiketBolen has to handle those cases itself.
/// </summary>
public decimal?  EtiketCarpan { get; set; }
public decimal?  EtiketBolen { get; set; }
public string? MuhasebeSayimEksikHesabi { get; set; }
public string? MuhasebeSayimFazlasiHesabi { get; set; }
public string? PazarYeriKargoFirmasiHepsiburada { get; set; }
public string? PazarYeriKargoFirmasiCicekSepeti { get; set; }
public string? PazarYeriHepsiBuradaSku { get; set; }
public string? MuhasebeHesapSatisIadeKdv { get; set; }
public string? MuhasebeHesapAlimIadeKdv { get; set; }
public decimal?  KimyasalAktifMaddeDegeri { get; set; }
public string? Adi2 { get; set; }
public string? Adi3 { get; set; }
public int?  ProjeId { get; set; }
public int?  TasinmazTipi { get; set; }
public string? InsaatBlok { get; set; }
public string? InsaatKat { get; set; }
public string? InsaatNo { get; set; }
public string? UreticiKodu { get; set; }
public string? PazarYeriEntegraId { get; set; }
public int?  DepozitoBaglantiId { get; set; }
public decimal?  PazarYeriFiyatAmazon { get; set; }
public bool?  PazarYeriGonderAmazon { get; set; }
public decimal?  PazarYeriFiyatAliexpress { get; set; }
public bool?  PazarYeriGonderAliexpress { get; set; }
public decimal?  PazarYeriFiyatEptt { get; set; }
public bool?  PazarYeriGonderEptt { get; set; }
public int?  DepoKonumBolum { get; set; }
public int?  DepoKonumBlok { get; set; }
public int?  DepoKonumKat { get; set; }
public int?  DepoKonumRaf { get; set; }
public int?  TedarikTuru { get; set; }
public string? TevkifatKodu { get; set; }
/// <summary>
/// Brm2Bolen to Brm4Bolen match Brm2Carpan to Brm4Carpan by number, but setting one never sets or
/// checks the other.
/// </summary>
public decimal?  Brm2Bolen { get; set; }
public decimal?  Brm3Bolen { get; set; }
public decimal?  Brm4Bolen { get; set; }
public decimal?  PazarYeriFiyatAmazonBrut { get; set; }
public decimal?  PazarYeriFiyatAliexpressBrut { get; set; }
public decimal?  PazarYeriFiyatEpttBrut { get; set; }
public decimal?  PazarYeriFiyatTrendyolBrut { get; set; }
public decimal?  PazarYeriFiyatN11Brut { get; set; }
public decimal?  PazarYeriFiyatCicekSepetiBrut { get; set; }
public decimal?  PazarYeriFiyatN11ProBrut { get; set; }
public decimal?  PazarYeriFiyatN11Pro { get; set; }
public int?  HksUrunCinsId { get; set; }
public int?  HksUrunMiktarBrm1Id { get; set; }
public bool?  HksAnalizeGonderilir { get; set; }
/// <summary>
/// The Fiyat properties are flat numbered slots (S1–S5, A1–A5, M1–M3, SI1–SI2, AI1–AI2, and S1D–S5D
/// further down), not a collection, so adding a slot means adding a property and updating every
/// place that maps them by name.
/// </summary>
public decimal?  FiyatS1 { get; set; }
public decimal?  FiyatS2 { get; set; }
public decimal?  FiyatS3 { get; set; }
public decimal?  FiyatS4 { get; set; }
public decimal?  FiyatS5 { get; set; }
public decimal?  FiyatA1 { get; set; }
public decimal?  FiyatA2 { get; set; }
public decimal?  FiyatA3 { get; set; }
public decimal?  FiyatA4 { get; set; }
public decimal?  FiyatA5 { get; set; }
public decimal?  FiyatM1 { get; set; }
public decimal?  FiyatM2 { get; set; }
public decimal?  FiyatM3 { get; set; }
public decimal?  FiyatSI1 { get; set; }
public decimal?  FiyatSI2 { get; set; }
public decimal?  FiyatAI1 { get; set; }
public decimal?  FiyatAI2 { get; set; }
public bool?  BinekAracGiderleri { get; set; }
public bool?  BinekAracKiralama { get; set; }
public string? MuhasebeKKEGHesabi { get; set; }
public string? PazarYeriSentosId { get; set; }
public decimal?  PazarYeriFiyatHepsiBuradaBrut { get; set; }
public int?  KaynakSirketMalzemeId { get; set; }
public string? YetkiKodu { get; set; }
public bool?  B2bYayinla { get; set; }
public string? Tipi1 { get; set; }
public string? Tipi2 { get; set; }
public string? Tipi3 { get; set; }
public string? Tipi4 { get; set; }
public string? Tipi5 { get; set; }
public string? EkAlan1 { get; set; }
public string? EkAlan2 { get; set; }
public string? EkAlan3 { get; set; }
public string? EkAlan4 { get; set; }
public string? EkAlan5 { get; set; }
public string? Marka { get; set; }
public decimal?  B2BEticaretEftKartIndirimOrani { get; set; }
public decimal?  MalFazlasi { get; set; }
public decimal?  MalFazlasiHediyesi { get; set; }
public decimal?  MalFazlasi2 { get; set; }
public decimal?  MalFazlasiHediyesi2 { get; set; }
public decimal?  MalFazlasi3 { get; set; }
public decimal?  MalFazlasiHediyesi3 { get; set; }
/// <summary>
/// The int? here and its decimal? amount above can each be null without the other, and the class
/// does not map the int to anything.
/// </summary>
public decimal?  FiyatDovizliMaliyet1 { get; set; }
public int?  FiyatDovizliMaliyet1DovizTuru { get; set; }
/// <summary>
/// The Reel* members, together with ReelStokZamani and ReelSonAlimdanSonraGecenGun, are plain
/// settable properties; nothing in this class computes them, so they hold whatever the assigning
/// code last stored.
/// </summary>
public decimal?  ReelStokGunu { get; set; }
public decimal?  ReelFifoDegeri { get; set; }
public decimal?  ReelStokMiktari { get; set; }
public DateTime?  ReelStokZamani { get; set; }
public decimal?  ReelAlisDegeri { get; set; }
public decimal?  ReelFifoFiyat { get; set; }
public decimal?  ReelSonAlisFiyat { get; set; }
public int?  PosPluNo { get; set; }
public string? RestaurantYazicisi { get; set; }
public bool?  RestaurantUrunu { get; set; }
public int?  ReelSonAlimdanSonraGecenGun { get; set; }
public string? RestaurantSecenek1 { get; set; }
public string? RestaurantSecenek2 { get; set; }
public string? RestaurantSecenek3 { get; set; }
public string? RestaurantSecenek4 { get; set; }
public string? RestaurantSecenek5 { get; set; }
public string? RestaurantSecenek6 { get; set; }
public bool?  MetalSacUrunu { get; set; }
public decimal?  FiyatS1D { get; set; }
public decimal?  FiyatS2D { get; set; }
public decimal?  FiyatS3D { get; set; }
public decimal?  FiyatS4D { get; set; }
public decimal?  FiyatS5D { get; set; }
public string? GiderTuru { get; set; }
public string? GiderKategorisi { get; set; }
public bool?  RaporlardaGizle { get; set; }
public bool?  TicimaxYayinla { get; set; }
public string? TicimaxUrunId { get; set; }
public bool?  RestaurantOtomatikUretilecek { get; set; }
public int?  FarmazonUrunId { get; set; }
public bool?  PazarYeriGonderFarmazon { get; set; }
public string? FarmazonUrunKodu { get; set; }
public decimal?  PazarYeriFiyatFarmazon { get; set; }
public string? RestaurantKategorisi { get; set; }
public string? EticaretBarkod1 { get; set; }
public decimal?  OlcuDensity_kg_m3 { get; set; }
public bool?  OlcuMiktarHesaplasin { get; set; }
public int?  OlcuMiktarDonusumTuru { get; set; }
public int?  OzellikOpsiyonSetId { get; set; }
public bool?  SeriNoZorunlu { get; set; }
public decimal?  DisCapBoru { get; set; }
public decimal?  IcCapBoru { get; set; }
/// <summary>
/// KesimTipi and TesterePayiTip are byte?, so they hold only 0 to 255 or null. Assigning a larger
/// int needs an explicit cast, which wraps in an unchecked context (300 becomes 44) and throws
/// OverflowException in a checked one.
/// </summary>
public byte?  KesimTipi { get; set; }
public bool?  TesterePayiKullan { get; set; }
public byte?  TesterePayiTip { get; set; }
public decimal?  TesterePayiDeger { get; set; }
public string? MuhasebeKKEGHesabiKdv { get; set; }
public string? YatirimTesvikKodu { get; set; }
public int?  UretimSeriDavranimi { get; set; }
public bool?  SeriNegatifSeviyeIzinli { get; set; }
public string? MuhasebeHesapAlisTevkifatli { get; set; }
public string? IlacTibbiCihazTipi { get; set; }
public string? IlacTibbiCihazSeriNo { get; set; }
public string? PazarYeriTrendyolId { get; set; }
public string? PazarYeriHepsiburadaId { get; set; }
public bool?  KullYeriMobil { get; set; }
public bool?  KullYeriSatis { get; set; }
public bool?  KullYeriAlis { get; set; }
public bool?  KullYeriUretim { get; set; }
public int?  BayiClientId { get; set; }
/// <summary>
/// YerlilikOraniBilgisi is a string, while other Orani members such as EkVergiOrani are decimal?,
/// so it accepts any text and any arithmetic on it needs a parse step first.
/// </summary>
public string? YerlilikOraniBilgisi { get; set; }
}
