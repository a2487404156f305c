/*
 * Row shapes for material data read from queries: the material record with prices, dimensions and
 * up to four units, plus images, alternative codes, customer codes, supplier entries and price
 * records. Only Malzeme and MalzemeResimleri have a non-nullable MalzemeId, so grouping the other
 * rows by material must handle rows whose MalzemeId is null.
 */
using System;

namespace BrivoVel.Application.ProductAnalysis
{
    public sealed class Malzeme
    {
        public int MalzemeId { get; set; }
        public string? Kodu { get; set; }
        public string? Adi { get; set; }
        public decimal? FiyatS1 { get; set; }
        public decimal? FiyatS2 { get; set; }
        public decimal? FiyatS3 { get; set; }
        public decimal? FiyatS1D { get; set; }
        public decimal? FiyatS2D { get; set; }
        public decimal? FiyatS3D { get; set; }
        public string? OlcuBrm { get; set; }
        public decimal? En { get; set; }
        public decimal? Boy { get; set; }
        public decimal? Yukseklik { get; set; }
        /// <summary>
        /// Brm1 has weight and volume fields but no Carpan or Bolen, whereas Brm2 to Brm4 each
        /// carry both.
        /// </summary>
        public string? Brm1 { get; set; }
        public decimal? Brm1NetKg { get; set; }
        public decimal? Brm1BrutKg { get; set; }
        public decimal? Brm1Hacim { get; set; }
        public string? Brm2 { get; set; }
        public decimal? Brm2Carpan { get; set; }
        public decimal? Brm2Bolen { get; set; }
        public decimal? Brm2NetKg { get; set; }
        public decimal? Brm2BrutKg { get; set; }
        public decimal? Brm2Hacim { get; set; }
        public string? Brm3 { get; set; }
        public decimal? Brm3Carpan { get; set; }
        public decimal? Brm3Bolen { get; set; }
        public decimal? Brm3NetKg { get; set; }
        public decimal? Brm3BrutKg { get; set; }
        public decimal? Brm3Hacim { get; set; }
        public string? Brm4 { get; set; }
        public decimal? Brm4Carpan { get; set; }
        public decimal? Brm4Bolen { get; set; }
        public decimal? Brm4NetKg { get; set; }
        public decimal? Brm4BrutKg { get; set; }
        public decimal? Brm4Hacim { get; set; }
        public decimal? OlcuDensity_kg_m3 { get; set; }
        public int? OlcuMiktarDonusumTuru { get; set; }
        public decimal? DisCapBoru { get; set; }
        public decimal? IcCapBoru { get; set; }
        public string? UreticiKodu { get; set; }
        public string? Marka { get; set; }
        public string? Aciklama1 { get; set; }
        /// <summary>
        /// FiyatS4, FiyatS5 and their D variants have no counterpart on
        /// MalzemeDetayliUrunAnalizSayfa, which exposes only S1 to S3.
        /// </summary>
        public decimal? FiyatS4 { get; set; }
        public decimal? FiyatS4D { get; set; }
        public decimal? FiyatS5 { get; set; }
        public decimal? FiyatS5D { get; set; }
    }
    /// <summary>
    /// Holds up to three images per material, each of which may be null, while the page type has a
    /// single Resim.
    /// </summary>
    public sealed class MalzemeResimleri
    {
        public int MalzemeId { get; set; }
        public byte[]? img1 { get; set; }
        public byte[]? img2 { get; set; }
        public byte[]? img3 { get; set; }
    }
    public sealed class MalzemeAlternatifKodlari
    {
        public int? MalzemeId { get; set; }
        public string? Aciklama { get; set; }
        public string? AlternatifKod { get; set; }
    }
    public sealed class MalzemeMusteriKodu
    {
        public int? MalzemeId { get; set; }
        public int? CariHesapId { get; set; }
        public string? MusteriKodu1 { get; set; }
        public string? MusteriKodu2 { get; set; }
    }
    public sealed class MalzemeTedarikciListesi
    {
        public int? MalzemeId { get; set; }
        public string? TedarikciSerbestAd { get; set; }
        /// <summary>
        /// Both fields are nullable, so an entry may carry a name string, a linked account id, both
        /// or neither.
        /// </summary>
        public int? TedarikciCariId { get; set; }
    }
    public sealed class Fiyatlar
    {
        public int? MalzemeId { get; set; }
        public short? Turu { get; set; }
        public DateTime? BaslangicTarihi { get; set; }
        /// <summary>
        /// Price rows refer to the account by a code string rather than by id as document lines do,
        /// so matching them to MalzemeDetayliUrunAnalizCari goes through Kodu.
        /// </summary>
        public string? CariKodu { get; set; }
        public string? No { get; set; }
        public string? Aciklama { get; set; }
        public decimal? Fiyat { get; set; }
        public short? DovizTuru { get; set; }
        /// <summary>
        /// The property name contains a non-ASCII letter, so any name-based column mapping must use
        /// exactly this spelling.
        /// </summary>
        public DateTime? KayıtTarihi { get; set; }
    }
}
