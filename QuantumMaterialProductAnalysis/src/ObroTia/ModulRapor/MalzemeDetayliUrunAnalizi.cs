/*
 * Plain data shapes for a per-material detail analysis: one page object per material holds its
 * identity, stock and price figures, an image, a warehouse list and several lists that all share
 * one row shape. The types carry no logic, and the entry point in Program.cs fills the page type
 * through Newtonsoft JSON deserialization, so any member missing from the input keeps its default:
 * null for strings, lists and the image, zero for decimals and false for bools.
 */
using System;
using System.Collections.Generic;
using DevExpress.Data;
using DevExpress.Drawing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using EPPlus = OfficeOpenXml;
using OfficeOpenXml;
using OfficeOpenXml.Drawing;
using OfficeOpenXml.Style;

namespace ObroTia.ModulRapor
{
    /// <summary>
    /// Code range, category and group criteria plus an active-only flag; SadeceAktif starts false,
    /// so only-active filtering holds only when a caller sets it.
    /// </summary>
    public class MalzemeDetayliUrunAnalizFiltre
    {
        public string KodBaslangic { get; set; }
        public string KodBitis { get; set; }
        public string KategoriKodu { get; set; }
        public string AltKategoriKodu { get; set; }
        public string GrupKodu { get; set; }
        public bool SadeceAktif { get; set; }
    }

    /// <summary>
    /// One warehouse entry with a quantity, kept in the page's Ambarlar list.
    /// </summary>
    public class MalzemeDetayliUrunAnalizAmbar
    {
        public string AmbarKodu { get; set; }
        public string Adi { get; set; }
        public decimal Miktar { get; set; }
    }

    /// <summary>
    /// Single row shape reused by every row list on a page, so a row in one list may leave many
    /// fields at their defaults; Tarih and Termin are strings here, so any date formatting happens
    /// before the row is built.
    /// </summary>
    public class MalzemeDetayliUrunAnalizSatir
    {
        public string Tarih { get; set; }
        public string CariKodu { get; set; }
        public string CariUnvan { get; set; }
        public string Cross { get; set; }
        public string FiyatListesi { get; set; }
        public decimal HpbFiyat { get; set; }
        public string Hpb { get; set; }
        public decimal YpbFiyat { get; set; }
        public string Ypb { get; set; }
        public decimal Kur { get; set; }
        public decimal Miktar { get; set; }
        public decimal AnaMiktar { get; set; }
        public string No { get; set; }
        public string BelgeNo { get; set; }
        public string Brm { get; set; }
        public string Termin { get; set; }
        public string DepoKodu { get; set; }
        public string Aciklama { get; set; }
        public string OemNo { get; set; }
        public string MalzemeKodu { get; set; }
        public decimal Satis { get; set; }
        public decimal Iade { get; set; }
        public decimal NetSatis { get; set; }
    }

    /// <summary>
    /// One page per material; the PDF and xlsx paths in Program.cs both take a list of these,
    /// between 1 and 250 long.
    /// </summary>
    public class MalzemeDetayliUrunAnalizSayfa
    {
        public int MalzemeId { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
        /// <summary>
        /// Like every list on this type, stays null rather than empty when the JSON omits it.
        /// </summary>
        public List<MalzemeDetayliUrunAnalizSatir> Olculer { get; set; }
        public decimal IrsaliyeMiktari { get; set; }
        public decimal ToplamStok { get; set; }
        /// <summary>
        /// Newtonsoft reads a byte array from a base64 JSON string, so the image travels as base64
        /// inside the request.
        /// </summary>
        public byte[] Resim { get; set; }
        public decimal FiyatS1 { get; set; }
        public decimal FiyatS2 { get; set; }
        public decimal FiyatS3 { get; set; }
        public decimal FiyatS1D { get; set; }
        public decimal FiyatS2D { get; set; }
        public decimal FiyatS3D { get; set; }
        public List<MalzemeDetayliUrunAnalizAmbar> Ambarlar { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> TedarikciCapraz { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> FiyatListeleri { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> LokasyonSatis { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> Oem { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> EnUcuzSatis { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> AlisFaturalari { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> SatisFaturalari { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> AlisIadeFaturalari { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> SatisSiparisleri { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> AlisSiparisleri { get; set; }
        public List<MalzemeDetayliUrunAnalizSatir> AlisTeklifleri { get; set; }
    }

    public class MalzemeDetayliUrunAnalizCari
    {
        public int CariId { get; set; }
        public string Kodu { get; set; }
        public string Adi { get; set; }
    }

    /// <summary>
    /// Document-level record keyed by MalzemeId and CariId; unlike the row shape, every numeric and
    /// date field is nullable, so a missing value stays distinct from zero.
    /// </summary>
    public class MalzemeDetayliUrunAnalizBelge
    {
        public int MalzemeId { get; set; }
        public short? Turu { get; set; }
        public DateTime? Tarih { get; set; }
        public string No { get; set; }
        public decimal? Miktar { get; set; }
        public decimal? AnaMiktari { get; set; }
        public decimal? BrmFiyati { get; set; }
        public decimal? Net { get; set; }
        public decimal? DovizBirimFiyat { get; set; }
        public decimal? DovizKuru { get; set; }
        public short? DovizTuru { get; set; }
        public decimal? BelgeDovizKuru { get; set; }
        public short? BelgeDovizTuru { get; set; }
        public string AmbarKodu { get; set; }
        public string Brm { get; set; }
        public int? CariId { get; set; }
        public DateTime? Termin { get; set; }
        public decimal? GerceklesenMiktar { get; set; }
        public string BelgeNo { get; set; }
        public string Aciklama { get; set; }
    }
}
